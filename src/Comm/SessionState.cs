namespace Elravo.Comm
{
    /// <summary>
    /// State of a client session: connected (not logged in), logged in, or logging out.
    /// </summary>
    public enum SessionState
    {
        /// <summary>
        /// Connected is value 0, the default of an unset SessionState.
        /// </summary>
        Connected,
        Active,
        Leaving
    }
}
