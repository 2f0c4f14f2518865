/*
 * Enumerates four outcomes of a blob request: not found, access denied, fingerprint match,
 * delivered.
 */
namespace Elravo.Server.Server.Content
{
    public enum BlobState
    {
        NotFound,
        AccessDenied,
        FingerPrintMatch,
        Delivered
    }
}
