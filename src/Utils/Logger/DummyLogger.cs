namespace Elravo.Utils.Logger
{
    /// <summary>
    /// A logger that writes nothing.
    /// </summary>
    public class DummyLogger : Logger
    {
        public DummyLogger()
        {
            SetLogLevel(string.Empty);
        }

        protected override void Write(string aLine)
        {
        }
    }
}
