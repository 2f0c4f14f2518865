using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server
{
    /// <summary>
    /// The partitions of a project as the client sends them (PartData) and the server stores them (a Blob).
    /// Binary layout: the 4 ASCII bytes "AWPI", a version byte (1), an Int32 count (little-endian),
    /// then count partition Guids of 16 bytes each (Guid.ToByteArray order). The server keeps them distinct and
    /// writes them in ascending order of those 16 bytes (compared as unsigned, first byte first).
    /// </summary>
    public class AwsPartitionInfo
    {
        private const byte cVersion = 1;
        private static readonly byte[] sMagic = Encoding.ASCII.GetBytes("AWPI");

        /// <summary>
        /// Orders Guids by their ToByteArray bytes, not by Guid.CompareTo. Iteration and the
        /// written order therefore follow the stored byte layout, so equal sets always give
        /// identical bytes and hashes.
        /// </summary>
        private static readonly IComparer<Guid> sByteOrder = Comparer<Guid>.Create((a, b) => ((ReadOnlySpan<byte>)a.ToByteArray()).SequenceCompareTo(b.ToByteArray()));

        private readonly SortedSet<Guid> mPartitions = new SortedSet<Guid>(sByteOrder);

        public bool Valid { get; private set; }

        /// <summary>
        /// Wrong magic, wrong version or a length mismatch leave Valid false. A null aData also
        /// ends in Valid false, through the catch below.
        /// </summary>
        public AwsPartitionInfo(byte[] aData)
        {
            try
            {
                using (var lReader = new BinaryReader(new MemoryStream(aData)))
                {
                    byte[] lMagic = lReader.ReadBytes(4);
                    if (lMagic.Length != 4 || lMagic[0] != sMagic[0] || lMagic[1] != sMagic[1] || lMagic[2] != sMagic[2] || lMagic[3] != sMagic[3]
                        || lReader.ReadByte() != cVersion)
                    {
                        return;
                    }
                    int lCount = lReader.ReadInt32();
                    // The header takes 9 bytes: 4 magic, 1 version and 4 count. For example, 2
                    // partitions need exactly 41 bytes. Trailing or missing bytes reject the whole
                    // data.
                    if (lCount < 0 || aData.Length != 9 + lCount * 16)
                    {
                        return;
                    }
                    for (int i = 0; i < lCount; i++)
                    {
                        // Duplicate Guids are dropped without notice, so the stored count can be
                        // below lCount.
                        mPartitions.Add(new Guid(lReader.ReadBytes(16)));
                    }
                    Valid = true;
                }
            }
            catch (Exception)
            {
                Valid = false;
            }
        }

        public byte[] ToBytes()
        {
            var lStream = new MemoryStream();
            using (var lWriter = new BinaryWriter(lStream))
            {
                lWriter.Write(sMagic);
                lWriter.Write(cVersion);
                // This is the number of distinct partitions, not the count that was read in.
                lWriter.Write(mPartitions.Count);
                foreach (Guid lPartition in mPartitions)
                {
                    lWriter.Write(lPartition.ToByteArray());
                }
            }
            // MemoryStream.ToArray still works after the writer has closed the stream.
            return lStream.ToArray();
        }

        /// <summary>
        /// SHA-1 (lower-case hex) of the binary form: equal partition sets give equal hashes.
        /// </summary>
        public string GetPartitionHash()
        {
            return CryptoUtils.GetHashAsString(HashType.SHA1, ToBytes());
        }

        public bool HasPartition(Guid aPartition)
        {
            return mPartitions.Contains(aPartition);
        }

        /// <summary>
        /// aInThisOnly: partitions of this info missing in aOther; aInOtherOnly: the reverse.
        /// </summary>
        public void CalculateDifference(AwsPartitionInfo aOther, out List<Guid> aInThisOnly, out List<Guid> aInOtherOnly)
        {
            aInThisOnly = new List<Guid>();
            aInOtherOnly = new List<Guid>();
            // Both lists come out in the byte order of their sets.
            foreach (Guid lPartition in mPartitions)
            {
                if (!aOther.HasPartition(lPartition))
                {
                    aInThisOnly.Add(lPartition);
                }
            }
            foreach (Guid lPartition in aOther.mPartitions)
            {
                if (!HasPartition(lPartition))
                {
                    aInOtherOnly.Add(lPartition);
                }
            }
        }

        public override string ToString()
        {
            var lText = new StringBuilder();
            lText.AppendFormat("{0} partitions, hash {1}", mPartitions.Count, GetPartitionHash());
            foreach (Guid lPartition in mPartitions)
            {
                lText.Append("\r\n").Append(lPartition);
            }
            return lText.ToString();
        }
    }
}
