/*
 * Time value stream info: its XML element is named InfoStreamTimeValue, and Copy returns a new
 * instance holding copies of each InfoTimeValue entity.
 */
namespace Branelor.DataStream
{
    public class InfoStreamTimeValue : InfoStreamItems<enTimeValueSubType, InfoTimeValue>
    {
        public InfoStreamTimeValue()
            : base("InfoStreamTimeValue")
        {
        }

        protected override InfoTimeValue CopyItem(InfoTimeValue info)
        {
            return info.Copy();
        }

        public override InfoStreamBase Copy()
        {
            var info = new InfoStreamTimeValue();
            info.Copy(this);

            return info;
        }
    }
}
