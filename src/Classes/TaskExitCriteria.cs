namespace SingleTask.Classes
{
    /// <summary>
    /// When a launched task counts as finished
    /// </summary>
    public enum TaskExitCriteria
    {
        WaitParentExit
    }
}
