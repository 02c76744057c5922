/*
 * Spike stream info: its XML element is named InfoStreamSpike, and Copy returns a new instance
 * holding copies of each InfoSpike entity.
 */
namespace Branelor.DataStream
{
    public class InfoStreamSpike : InfoStreamItems<enSpikeSubType, InfoSpike>
    {
        public InfoStreamSpike()
            : base("InfoStreamSpike")
        {
        }

        protected override InfoSpike CopyItem(InfoSpike info)
        {
            return info.Copy();
        }

        public override InfoStreamBase Copy()
        {
            var info = new InfoStreamSpike();
            info.Copy(this);

            return info;
        }
    }
}
