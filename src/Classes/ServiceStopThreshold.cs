namespace SingleTask.Classes
{
    /// <summary>
    /// How many services a launch stops; each value names a service list in SystemProfile.xml
    /// </summary>
    public enum ServiceStopThreshold
    {
        Moderate
    }
}
