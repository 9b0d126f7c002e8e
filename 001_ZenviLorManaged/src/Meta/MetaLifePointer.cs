using ProtoBuf;
using DaltaDor.Meta;
using System;
using System.Collections.Generic;
using System.Linq;
using static ZenviLorManaged.Meta.MetaLife;
namespace ZenviLorManaged.Meta
{
    /// <summary>
    /// Describes a timespan and position of a meta by file and position in file
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public class MetaLifePointer : IDisposable
    {
        /// <summary>
        /// Possible file name extension
        /// </summary>
        public static readonly string FileName = "mlp";

        /// <summary>
        /// Target ID to determine one evolution of meta
        /// </summary>
        [ProtoMember(1)]
        public ulong TargetID { get; set; }

        /// <summary>
        /// Camera ID of meta
        /// </summary>
        public Guid CameraID
        {
            set
            {
                // The 16 bytes from Guid.ToByteArray are what protobuf serializes, so CameraID
                // itself has no ProtoMember.
                CameraIDByte = value.ToByteArray();
            }
            get
            {
                // Throws if CameraIDByte is null, which is the case after Dispose or before
                // CameraID was ever set.
                return new Guid(CameraIDByte);
            }
        }
        [ProtoMember(2)]
        public byte[] CameraIDByte { get; private set; }


        /// <summary>
        /// Stored values in file with filenname and position in file
        /// </summary>
        [ProtoMember(3)]
        public List<MetaElementFilePointer> MetaPointers { get; set; }

        /// <summary>
        /// Retrieves the earliest timestamp of meta, or the current time if there is none
        /// </summary>
        public DateTime DateOfBirthOfLifeCycle
        {
            get
            {
                if (MetaPointers != null && MetaPointers.Count > 0)
                {
                    // Null entries are skipped; if every entry is null, Min has nothing to compare
                    // and throws.
                    return MetaPointers.Where(t => t != null).Min(t => t.TimeStamp);
                }
                // Falls back to the current local time, so two reads of an empty pointer can give
                // different values.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Retrieves the latest timestamp of meta, or the current time if there is none
        /// </summary>
        public DateTime DateOfDeathOfLifeCycle
        {
            get
            {
                if (MetaPointers != null && MetaPointers.Count > 0)
                {
                    return MetaPointers.Where(t => t != null).Max(t => t.TimeStamp);
                }
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Descriptor of meta
        /// </summary>
        [ProtoMember(4)]
        public DaltaDor.Meta.Descriptor.DescriptorBase Descriptor { get; set; }

        public MetaLifePointer()
        {
            MetaPointers = new List<MetaElementFilePointer>();
        }

        /// <summary>
        /// Add pointers for several evolutions from last values
        /// </summary>
        /// <param name="p_CameraID"></param>
        /// <param name="p_LifeCycle"></param>
        public static MetaLifePointer CreateFromLifeCycle(Guid p_CameraID, List<MetaElement> p_LifeCycle)
        {
            MetaLifePointer pointer = new MetaLifePointer();
            pointer.CameraID = p_CameraID;
            // Throws on an empty life cycle; the target ID comes only from the first element.
            pointer.TargetID = p_LifeCycle[0].TargetID;
            pointer.MetaPointers = new List<MetaElementFilePointer>();
            foreach (MetaElement metaElement in p_LifeCycle)
            {
                // Only the center position and center timestamp of each element are kept, in life
                // cycle order.
                pointer.MetaPointers.Add(new MetaElementFilePointer(metaElement.CenterTimeStamp, metaElement.Center));
            }
            return pointer;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (MetaPointers != null)
                    {
                        for (int i = 0; i < MetaPointers.Count; i++)
                        {
                            // Entries are disposed and nulled in place, so the list keeps its
                            // length but holds only nulls afterwards.
                            MetaPointers[i]?.Dispose();
                            MetaPointers[i] = null;
                        }
                    }
                }
                // Runs on both the disposing and the finalizer path, unlike the list cleanup.
                CameraIDByte = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
