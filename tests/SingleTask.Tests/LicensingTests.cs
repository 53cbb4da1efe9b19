using System.IO;
using SingleTask.Classes;
using Xunit;

namespace SingleTask.Tests
{
    public class LicensingTests
    {
        public LicensingTests()
        {
            // Licensing fixes its file's path when it is first used, which under Mono can be as
            // soon as a method that reads it is compiled: the profile comes first
            Directory.CreateDirectory(Profile.TaskFolder);
        }

        [Fact]
        public void Start_LetsAFreshTrialThrough_AndAcceptsNoLicenceFile()
        {
            File.WriteAllText(Licensing._licenseFile, "<License><Key>ANY-KEY-AT-ALL</Key></License>");

            Assert.False(Licensing.IsLicensed());
            Assert.True(Licensing.CheckAndShowReminder());
        }
    }
}
