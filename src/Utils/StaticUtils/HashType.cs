namespace Elravo.Utils.StaticUtils
{
    /// <summary>
    /// Hash algorithms of <see cref="CryptoUtils"/>; aliases share a value.
    /// </summary>
    public enum HashType
    {
        Default = 0,
        SHA1 = 1,
        Sha1Hash = 1,
        MD5 = 2,
        Md5 = 2,
        Sha256 = 3
    }
}
