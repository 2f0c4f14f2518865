using System;

namespace Elravo.Utils.StaticUtils
{
    /// <summary>
    /// Which entries are removed after splitting.
    /// </summary>
    [Flags]
    public enum CleanupType
    {
        None = 0,
        RemoveEmptyEntries = 1,
        Duplicates = 2,
        Both = 3
    }
}
