using System.Collections;
using System.Collections.Generic;
using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Shared
{
    /// <summary>
    /// A named list of rows, sent as an element with that name holding the rows.
    /// </summary>
    public abstract class ItemList
    {
        public string Name { get; private set; }

        /// <summary>
        /// Lets callers enumerate the rows without knowing T.
        /// </summary>
        public abstract IEnumerable Items { get; }

        protected ItemList(string aName)
        {
            Name = aName;
        }
    }

    public class ItemList<T> : ItemList where T : IRow
    {
        private readonly List<T> mItems;

        public ItemList(IEnumerable<T> aItems, string aName)
            : base(aName)
        {
            // Copies the sequence once, so later changes to the source do not reach this list. A
            // null sequence throws here.
            mItems = new List<T>(aItems);
        }

        public override IEnumerable Items
        {
            get { return mItems; }
        }
    }

    /// <summary>
    /// Named values (PropertyValue rows) for the client.
    /// </summary>
    public class AwsPropertyDictionary : List<PropertyValue>
    {
    }
}
