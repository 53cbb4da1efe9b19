namespace SingleTask
{
    /// <summary>
    /// Kind of a task program or browse entry; written to the task file by name
    /// </summary>
    public enum ProgramType
    {
        Program,
        Service,
        Folder,
        RootItem
    }
}
