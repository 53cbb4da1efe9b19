namespace SingleTask
{
    public enum ErrorType
    {
        Critical
    }

    /// <summary>
    /// An error met during this session, kept for the user to see
    /// </summary>
    public class Error
    {
        private ErrorType m_ErrorType;
        private string m_Message;

        public ErrorType ErrorType
        {
            get { return m_ErrorType; }
            set { m_ErrorType = value; }
        }

        public string Message
        {
            get { return m_Message; }
            set { m_Message = value; }
        }
    }
}
