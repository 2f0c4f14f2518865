namespace Elravo.Utils.StaticUtils
{
    /// <summary>
    /// Which ends of the split entries are trimmed ("Both" and "Overall" trim both ends).
    /// </summary>
    public enum TrimmingType
    {
        None,
        Start,
        End,
        Both,
        Overall
    }
}
