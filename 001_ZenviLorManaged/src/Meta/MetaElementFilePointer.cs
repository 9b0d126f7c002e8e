/*
 * Holds a protobuf-serializable entry that pairs an element center and a compact timestamp with
 * two integer positions, FilePositionFrom and FilePositionTo, plus a map cell derived from the
 * center. The timestamp is kept as a SmallTime byte array and converted on each access, and
 * Dispose drops the references to both the center and that array.
 */
using ZenviLorManaged.Utils;

using ProtoBuf;
using System.Drawing;

namespace ZenviLorManaged.Meta
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public class MetaElementFilePointer : IDisposable
    {
        [ProtoMember(1)]
        public SPoint Center { get; set; }
        /// <summary>
        /// Integer division by MetaGeometry.MetaAxisStep gives the same grid cell as
        /// MetaElement.MapLocation, here as a System.Drawing.Point.
        /// </summary>
        public Point MapLocation { get { return new System.Drawing.Point(Center.X / MetaGeometry.MetaAxisStep, Center.Y / MetaGeometry.MetaAxisStep); } }

        [ProtoMember(2, DataFormat = DataFormat.TwosComplement)]
        public int FilePositionFrom { get; set; }
        [ProtoMember(3, DataFormat = DataFormat.TwosComplement)]
        public int FilePositionTo { get; set; }

        [ProtoMember(4)]
        public byte[] TimeStampSmall { get; set; }
        public DateTime TimeStamp
        {
            get
            {
                return SmallTime.GetDate(TimeStampSmall);
            }
            set
            {
                TimeStampSmall = SmallTime.GetArray(value);
            }
        }

        public MetaElementFilePointer() { }

        public MetaElementFilePointer(DateTime p_TimeStamp, SPoint p_Center)
        {
            this.TimeStamp = p_TimeStamp;
            this.Center = p_Center;
        }


        #region IDisposable Support
        private bool disposedValue = false; // 중복 호출을 검색하려면

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes every Dispose call after the first do nothing, and fields are cleared
            // only when disposing is true.
            if (!disposedValue)
            {
                if (disposing)
                {
                    TimeStampSmall = null;
                    Center = null;
                }

                disposedValue = true;
            }
        }

        // 삭제 가능한 패턴을 올바르게 구현하기 위해 추가된 코드입니다.
        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 위의 Dispose(bool disposing)에 정리 코드를 입력하세요.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
