namespace Elravo.Comm.Processors
{
    /// <summary>
    /// Handles the requests of the connections of a server.
    /// </summary>
    public interface IProcessor
    {
        MessageSender MessageSender { get; }
    }
}
