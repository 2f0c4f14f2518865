/*
 * Enumerates three choices, None, Spaces and Tabs, with no behaviour attached.
 */
namespace Elravo.Utils.Qml
{
    public enum IndentionMode
    {
        None,
        Spaces,
        Tabs
    }
}
