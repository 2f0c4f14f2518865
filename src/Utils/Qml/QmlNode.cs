namespace Elravo.Utils.Qml
{
    /// <summary>
    /// A node of a Qml (XML) tree.
    /// </summary>
    public abstract class QmlNode
    {
        public QmlElementNode Parent { get; internal set; }
    }

    /// <summary>
    /// A text node (text and CDATA content).
    /// </summary>
    public class QmlTextNode : QmlNode
    {
        public QmlTextNode(string aText)
        {
            Text = aText;
        }

        public string Text { get; set; }
    }

    /// <summary>
    /// A comment node.
    /// </summary>
    public class QmlCommentNode : QmlNode
    {
        public QmlCommentNode(string aText)
        {
            Text = aText;
        }

        public string Text { get; set; }
    }
}
