/*
 * Segment stream info: its XML element is named InfoStreamSegment, and Copy returns a new instance
 * whose InfoSegment entities are copied with InfoSegment.Copy.
 */
namespace Branelor.DataStream
{
    public class InfoStreamSegment : InfoStreamItems<enSegmentSubType, InfoSegment>
    {
        public InfoStreamSegment()
            : base("InfoStreamSegment")
        {
        }

        protected override InfoSegment CopyItem(InfoSegment info)
        {
            return info.Copy();
        }

        public override InfoStreamBase Copy()
        {
            var info = new InfoStreamSegment();
            info.Copy(this);

            return info;
        }
    }
}
