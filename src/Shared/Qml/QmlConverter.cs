/*
 * Converts between message objects and Qml element trees by reflection. Outgoing, ToReply wraps a
 * reply in a Reply element holding the request id and status, ToPush wraps a server-initiated
 * message in Push, and ToQml dispatches on the object's kind before falling back to reading its
 * public properties. Incoming, ToMessage picks the class from the element's tag through a table
 * built once from this assembly, and FromQml writes attributes and row or dictionary children onto
 * a new instance. ToRpcMessage reads the status and error tags of a reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;
using Elravo.Comm.Message;
using Elravo.Comm.Message.Headers;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.VersionInfo;
using Elravo.Utils.Data;
using Elravo.Utils.Qml;

namespace Elravo.Server.Shared.Qml
{
    /// <summary>
    /// The wire form of messages, rows and payload fragments. An object is an element named after its class;
    /// its simple properties are attributes (Guid as text, byte[] as base64, DateTime as ticks, enums by name),
    /// its rows and property dictionaries are child elements named after the property, its Qml nodes child
    /// elements as they are.
    /// </summary>
    public static class QmlConverter
    {
        /// <summary>
        /// Filled once by the static constructor and only read afterwards; if two message classes
        /// shared a simple name, the one enumerated later would replace the earlier one.
        /// </summary>
        private static readonly Dictionary<string, Type> sMessageTypes = new Dictionary<string, Type>();

        static QmlConverter()
        {
            // GetTypes lists the types of this assembly only, so only message classes declared
            // here can be received; abstract bases are skipped because Activator cannot create
            // them.
            foreach (Type lType in typeof(QmlConverter).Assembly.GetTypes())
            {
                if (!lType.IsAbstract && typeof(MessageBase).IsAssignableFrom(lType))
                {
                    sMessageTypes[lType.Name] = lType;
                }
            }
        }

        #region to Qml

        public static QmlElementNode ToReply(string aRequestId, MessageBase aReply)
        {
            // A reply that is an RpcMessage is treated as an envelope whose status, error tags and
            // content fragments are written instead of its own properties; any other message is
            // written whole under NoError.
            var lEnvelope = aReply as RpcMessage;
            // A null request id becomes an empty Id attribute rather than being omitted.
            var lNode = new QmlElementNode("Reply", "Id", aRequestId ?? string.Empty,
                "Status", (lEnvelope != null ? lEnvelope.StatusCode : RpcStatusCodes.NoError).ToString());
            if (lEnvelope == null)
            {
                lNode.AddNode(ToQml(aReply));
                return lNode;
            }
            if (lEnvelope.ErrorTags.Count > 0)
            {
                var lTags = new QmlElementNode("ErrorTags");
                foreach (var lTag in lEnvelope.ErrorTags)
                {
                    // Tag keys may hold characters that are not allowed in an XML name, so they
                    // are encoded here and decoded again in ToRpcMessage; for example, the key "a
                    // b" becomes "a_x0020_b".
                    lTags.Attributes[XmlConvert.EncodeLocalName(lTag.Key)] = lTag.Value;
                }
                lNode.AddNode(lTags);
            }
            // Payload is added even when there are no fragments, and then stays empty.
            var lPayload = new QmlElementNode("Payload");
            foreach (object lFragment in lEnvelope.ContentFrags)
            {
                lPayload.AddNode(ToQml(lFragment));
            }
            lNode.AddNode(lPayload);
            return lNode;
        }

        public static QmlElementNode ToPush(MessageBase aMessage)
        {
            var lNode = new QmlElementNode("Push");
            lNode.AddNode(ToQml(aMessage));
            return lNode;
        }

        /// <summary>
        /// A message, row, ItemList, AwsPropertyDictionary, VersionInfo or Qml node as an element.
        /// </summary>
        public static QmlElementNode ToQml(object aObject)
        {
            // The order of the checks matters: a node is passed through as it is, lists and
            // property dictionaries become containers of converted items, and only what matches
            // none of these is read by reflection.
            var lQml = aObject as QmlElementNode;
            if (lQml != null)
            {
                return lQml;
            }
            var lList = aObject as ItemList;
            if (lList != null)
            {
                // The list's Name becomes the tag, and each item goes back through ToQml, so lists
                // can nest.
                return ToListNode(lList.Name, lList.Items);
            }
            if (aObject is AwsPropertyDictionary)
            {
                // The container tag is the runtime class name, which may be a subclass name.
                return ToListNode(aObject.GetType().Name, (AwsPropertyDictionary)aObject);
            }
            var lVersionInfo = aObject as VersionInfo;
            if (lVersionInfo != null)
            {
                var lNode = new QmlElementNode("VersionInfo");
                foreach (var lItem in lVersionInfo.Items)
                {
                    // A null Version is written as an empty attribute, so every Item carries both
                    // attributes.
                    lNode.AddNode(new QmlElementNode("Item", "ProductGuid", lItem.ProductGuid.ToString(), "Version", lItem.Version ?? string.Empty));
                }
                return lNode;
            }
            return ToQml(aObject, aObject.GetType().Name);
        }

        private static QmlElementNode ToListNode(string aName, System.Collections.IEnumerable aItems)
        {
            var lNode = new QmlElementNode(aName);
            foreach (object lItem in aItems)
            {
                lNode.AddNode(ToQml(lItem));
            }
            return lNode;
        }

        private static QmlElementNode ToQml(object aObject, string aTagName)
        {
            var lNode = new QmlElementNode(aTagName);
            var lRow = aObject as IRow;
            var lUser = aObject as User;
            // For a row the Guid is written first, even when it is Guid.Empty, and the loop below
            // skips it so it appears only once.
            if (lRow != null)
            {
                lNode.Attributes["Guid"] = lRow.Guid.ToString();
            }
            foreach (PropertyInfo lInfo in aObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped because GetValue would need index arguments.
                if (lInfo.GetIndexParameters().Length > 0 || (lRow != null && lInfo.Name == "Guid"))
                {
                    continue;
                }
                object lValue = lInfo.GetValue(aObject, null);
                // Null and Guid.Empty values are left out, so the reader keeps the defaults of a
                // new instance; for a User, the row itself hides properties through IsHidden.
                if (lValue == null || Guid.Empty.Equals(lValue) || (lUser != null && lUser.IsHidden(lInfo.Name)))
                {
                    continue;
                }
                var lDict = lValue as PropertyDictionary;
                var lQml = lValue as QmlElementNode;
                if (lDict != null)
                {
                    var lDictNode = new QmlElementNode(lInfo.Name);
                    foreach (var lPair in lDict)
                    {
                        lDictNode.Attributes[lPair.Key] = lPair.Value;
                    }
                    lNode.AddNode(lDictNode);
                }
                else if (lQml != null)
                {
                    // The node is added under its own tag, not under the property name.
                    lNode.AddNode(lQml);
                }
                else if (lValue is IRow)
                {
                    // A nested row becomes a child named after the property, such as Project on
                    // UpdateProjectMessage, which is the name FromQml looks up.
                    lNode.AddNode(ToQml(lValue, lInfo.Name));
                }
                else
                {
                    lNode.Attributes[lInfo.Name] = FormatValue(lValue);
                }
            }
            return lNode;
        }

        private static string FormatValue(object aValue)
        {
            // For example, the bytes {1,2,3} give "AQID", and true gives "true" rather than
            // bool.ToString's "True".
            if (aValue is byte[])
            {
                return Convert.ToBase64String((byte[])aValue);
            }
            if (aValue is DateTime)
            {
                // Only the ticks are written; ParseValue rebuilds the value with DateTimeKind.Utc.
                return ((DateTime)aValue).Ticks.ToString(CultureInfo.InvariantCulture);
            }
            if (aValue is bool)
            {
                return (bool)aValue ? "true" : "false";
            }
            // Invariant culture keeps 1.5 as "1.5" on any locale; enums give a member name.
            return Convert.ToString(aValue, CultureInfo.InvariantCulture);
        }

        #endregion

        #region from Qml

        public static MessageBase ToMessage(QmlElementNode aNode)
        {
            Type lType;
            // An unknown tag is rejected with ArgumentException before any object is created.
            if (!sMessageTypes.TryGetValue(aNode.TagName, out lType))
            {
                throw new ArgumentException("Unknown message: " + aNode.TagName);
            }
            return (MessageBase)FromQml(aNode, lType);
        }

        public static RpcMessage ToRpcMessage(QmlElementNode aReply)
        {
            var lMessage = new RpcMessage();
            // Enum.Parse ignores case here, and a text that names no status throws.
            lMessage.StatusCode = (RpcStatusCodes)Enum.Parse(typeof(RpcStatusCodes), aReply.Attributes["Status", "ServerFail"], true);
            var lTags = aReply.Element("ErrorTags");
            if (lTags != null)
            {
                foreach (var lTag in lTags.Attributes)
                {
                    // Reverses the encoding done in ToReply, so "a_x0020_b" becomes "a b" again.
                    lMessage.ErrorTags[XmlConvert.DecodeName(lTag.Key)] = lTag.Value;
                }
            }
            return lMessage;
        }

        private static object FromQml(QmlElementNode aNode, Type aType)
        {
            // The type needs a public parameterless constructor, which every message class here
            // has.
            object lObject = Activator.CreateInstance(aType);
            foreach (var lAttribute in aNode.Attributes)
            {
                PropertyInfo lInfo = aType.GetProperty(lAttribute.Key, BindingFlags.Public | BindingFlags.Instance);
                // Attributes without a matching writable public property are dropped rather than
                // rejected.
                if (lInfo != null && lInfo.CanWrite)
                {
                    lInfo.SetValue(lObject, ParseValue(lAttribute.Value, lInfo.PropertyType), null);
                }
            }
            foreach (var lChild in aNode.Elements)
            {
                PropertyInfo lInfo = aType.GetProperty(lChild.TagName, BindingFlags.Public | BindingFlags.Instance);
                if (lInfo == null || !lInfo.CanWrite)
                {
                    continue;
                }
                // Child elements fill only PropertyDictionary and row properties; any other child
                // is passed over.
                if (lInfo.PropertyType == typeof(PropertyDictionary))
                {
                    var lDict = new PropertyDictionary();
                    foreach (var lAttribute in lChild.Attributes)
                    {
                        lDict[lAttribute.Key] = lAttribute.Value;
                    }
                    lInfo.SetValue(lObject, lDict, null);
                }
                else if (typeof(IRow).IsAssignableFrom(lInfo.PropertyType))
                {
                    // Recurses with the declared property type, so the child becomes a new
                    // instance of that row type.
                    lInfo.SetValue(lObject, FromQml(lChild, lInfo.PropertyType), null);
                }
            }
            return lObject;
        }

        /// <summary>
        /// Mirrors FormatValue: Guid text goes through the Guid constructor, base64 goes back to
        /// bytes, ticks go back to a UTC DateTime, and enum names are matched ignoring case;
        /// anything else goes through Convert.ChangeType, so "42" becomes 42 for an int. Malformed
        /// text throws the parser's exception.
        /// </summary>
        private static object ParseValue(string aText, Type aType)
        {
            if (aType == typeof(string))
            {
                return aText;
            }
            if (aType == typeof(Guid))
            {
                return new Guid(aText);
            }
            if (aType == typeof(byte[]))
            {
                return Convert.FromBase64String(aText);
            }
            if (aType == typeof(DateTime))
            {
                return new DateTime(long.Parse(aText, CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }
            if (aType.IsEnum)
            {
                return Enum.Parse(aType, aText, true);
            }
            return Convert.ChangeType(aText, aType, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
