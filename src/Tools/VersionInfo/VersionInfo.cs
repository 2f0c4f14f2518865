using System;
using System.Collections.Generic;

namespace Elravo.Tools.VersionInfo
{
    /// <summary>
    /// The latest versions of the vendor's products, as the vendor's online service reports them.
    /// </summary>
    public class VersionInfo : ICloneable
    {
        public class Item
        {
            public Guid ProductGuid { get; set; }
            public string Version { get; set; }
        }

        public List<Item> Items { get; private set; }

        public VersionInfo()
        {
            Items = new List<Item>();
        }

        public object Clone()
        {
            var lClone = new VersionInfo();
            lClone.Items.AddRange(Items);
            return lClone;
        }
    }
}
