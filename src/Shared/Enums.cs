namespace Elravo.Server.Shared
{
    /// <summary>
    /// Mode of a project update. The names UpdateProjectImpl admits share their value with the names
    /// DatabaseBase.UpdateProject acts on.
    /// </summary>
    public enum ProjectUpdateMode
    {
        /// <summary>property change while nobody else works on the project</summary>
        CreateOrUpdate = 0,
        RegularLockToExclusiveLock = 0,

        /// <summary>publishing</summary>
        Publish = 1,
        PublishingTimestampOnly = 1,

        /// <summary>leaving exclusive mode</summary>
        LockOnly = 2,
        ExclusiveLockToRegularLock = 2
    }

    public enum PartitioningMode
    {
        Normal,
        Setup,
        Start,
        Prepare,
        Publish,
        Commit,
        CommitAndUnlockMyPartitions,
        Abort,
        Notify,
        Restore,
        CleanupRun,
        ContentCheck,
        PartitioningFileBuilding,
        UpdateCheck
    }
}
