/*
 * Decides whether the app may run. IsLicensed loads a license from the profile file and caches it.
 * CheckAndShowReminder falls back to an evaluation dialog when no license is found.
 * ShowLicenseForm lets the user install a license and stores the result in the same cached field
 * that IsLicensed checks, so later calls see it without reading the file again.
 */
using System;
using System.Windows.Forms;
using Infralution.Licensing;

namespace SingleTask.Classes
{
    /// <summary>
    /// Check if valid license and evaluation dlg
    /// </summary>
    sealed class Licensing
    {
        //license key vars
        private const string LICENSE_PARAMETERS = "<EncryptedLicenseParameters>\r\n\t      <ProductName>SingleTask</ProductName>\r\n\t      <RSAKeyValue>\r\n\t        <Modulus>1JrrIXc5uh0zZmayNo7G+1TjvIMqUvCfcHgptObwRGSbvsRkkXeyOalyFY4YdsNxeGIAF8QPQd4j5yANVV9JOfzqvo9CqSDVKWBps4GfTlqbhGCXXWBUg8uEQTAICTRIppwuqPzP0JTN2wBK+EGeKFEr7hTeaOUB1CqozG5cvuM=</Modulus>\r\n\t        <Exponent>AQAB</Exponent>\r\n\t      </RSAKeyValue>\r\n\t      <DesignSignature>wQGUE+NtwSTmRgY/KSyWceUl5hQyr5hfnsZW9lqM03EHBgetNVxF1iHFRgPaytJIJnRgGHqVnqLXUS/PbAMlNtDtVRc5Eq+FLjmHBvE8apIqY1pPzSq69z0p4VxQQaVr+9iE14qAEeUG5Kb1u1ffc4yePPbk1D5aALXKfkKmTfI=</DesignSignature>\r\n\t      <RuntimeSignature>GpAuphFS/oWFrfpTBL6io5q2zloh0s09jJNLlkzENvUeZhHpTtmZW/ixGQmDaSnh0CXB1+r3h7Z1QVPxz44E16SRvuJLNPJ+dv1x5yIphs2abhGLo6XxaPlFW+VHYfAoiGxFjz4Ff5Affo6rQZCtm7ScBbqLOJYDT4n7eYp8Hao=</RuntimeSignature>\r\n\t      <KeyStrength>7</KeyStrength>\r\n\t    </EncryptedLicenseParameters>";
        /// <summary>
        /// Built once, when the class is first used, by appending the file name to
        /// SingleTaskModel.BriratiaProfilePath. Both the loader and the install form use this path.
        /// </summary>
        public static string _licenseFile = SingleTaskModel.BriratiaProfilePath + "\\SingleTask.clsc";
        /// <summary>
        /// Shared cache: once it is non-null, IsLicensed returns true without reading the file
        /// again.
        /// </summary>
        private static EncryptedLicense _license;
		
        /// <summary>
        /// Check if evaluting
        /// </summary>
        public static Boolean CheckAndShowReminder()
        {
            Boolean isLicensed = false;            
            isLicensed = IsLicensed();

            // Each pass builds a fresh monitor and dialog. Only Exit, Continue or the early-use
            // check leave the loop, so any other result, including a return from the install form,
            // shows the dialog again.
            while (!isLicensed)
            {
                EvaluationMonitor _evalMonitor = new EvaluationMonitor("mars2005");
                EvaluationDialog _evalDlg = new EvaluationDialog(Application.ProductName, "TEST");
                _evalDlg.EvaluationMonitor = _evalMonitor;
                _evalDlg.TrialDays = 15;
                _evalDlg.ExtendedTrialDays = 15;

                //check is eval has expired
                if (_evalMonitor.DaysInUse < 7)
                {
                    isLicensed = true;
                    break;
                }

                EvaluationDialogResult _rslt;
                _rslt = _evalDlg.ShowDialog();

                //exit app
                if (_rslt == EvaluationDialogResult.Exit)
                {
                    return false;
                }
                //evaluation
                if (_rslt == EvaluationDialogResult.Continue)
                {
                    return true;
                }
                //purchase, install
                if (_rslt == EvaluationDialogResult.InstallLicense)
                {
                    ShowLicenseForm();
                }
            }
            return isLicensed;
        }

        /// <summary>
		/// Check if valid license
		/// </summary>
        public static Boolean IsLicensed()
        {
            Boolean isLicensed = false;

            //check if no license
            if (_license == null)
            {
                EncryptedLicenseProvider _licenseProvider = new EncryptedLicenseProvider();
                // The provider reads the file using the embedded parameters. A null result leaves
                // the cache empty, so the next call tries the file again.
                _license = (EncryptedLicense)_licenseProvider.GetLicense(LICENSE_PARAMETERS, _licenseFile);

                //check again
                if (_license != null)
                {
                    // If License is VALID.
                    isLicensed = true;
                }
            }
            else
            {
                isLicensed = true;
            }
            return isLicensed;
        }


        /// <summary>
        /// Display license form
        /// </summary>
        public static void ShowLicenseForm()
        {
        EncryptedLicenseInstallForm licenseInstallForm =
            new EncryptedLicenseInstallForm();
            // Overwrites the cache with whatever the form returns, so a null here clears any
            // license loaded earlier.
            _license = (EncryptedLicense)licenseInstallForm.ShowDialog(
                _licenseFile, (EncryptedLicense)null);
        }
    }
}
