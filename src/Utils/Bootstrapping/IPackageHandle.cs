namespace Elravo.Utils.Bootstrapping
{
    /// <summary>
    /// A package that the host initializes at start and deinitializes at exit.
    /// </summary>
    public interface IPackageHandle
    {
        /// <summary>
        /// Both methods return an int; this interface gives it no meaning.
        /// </summary>
        int InitializePackage();

        int DeinitializePackage();
    }
}
