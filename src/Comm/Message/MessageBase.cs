namespace Elravo.Comm.Message
{
    /// <summary>
    /// Base of every message. A message is sent as an element named after its class,
    /// its simple properties as attributes.
    /// </summary>
    public abstract class MessageBase
    {
    }
}
