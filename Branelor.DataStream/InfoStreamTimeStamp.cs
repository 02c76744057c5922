/*
 * Time stamp stream info: its XML element is named InfoStreamTimeStamp, and Copy returns a new
 * instance holding copies of each InfoTimeStamp entity.
 */
namespace Branelor.DataStream
{
    public class InfoStreamTimeStamp : InfoStreamItems<enTimeStampSubType, InfoTimeStamp>
    {
        public InfoStreamTimeStamp()
            : base("InfoStreamTimeStamp")
        {
        }

        protected override InfoTimeStamp CopyItem(InfoTimeStamp info)
        {
            return info.Copy();
        }

        public override InfoStreamBase Copy()
        {
            var info = new InfoStreamTimeStamp();
            info.Copy(this);

            return info;
        }
    }
}
