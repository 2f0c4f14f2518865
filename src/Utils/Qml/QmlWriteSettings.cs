namespace Elravo.Utils.Qml
{
    /// <summary>
    /// How Qml is written. IndentionMode None adds no whitespace at all.
    /// </summary>
    public class QmlWriteSettings
    {
        public QmlWriteSettings()
        {
            IndentionMode = IndentionMode.None;
            PreferEmptyElement = true;
        }

        public IndentionMode IndentionMode { get; set; }

        public bool SkipComments { get; set; }

        public bool AlignMultiLineComments { get; set; }

        public bool PreferEmptyElement { get; set; }

        public bool UseTabs { get; set; }
    }
}
