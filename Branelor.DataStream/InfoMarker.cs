/*
 * Holds metadata for a marker item whose raw data type starts as String and changes only by
 * copying from another InfoMarker.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Xml;

    public class InfoMarker : InfoBase
    {
        public enRawDataType RawDataType { get; private set; }

        public InfoMarker()
        {
            writeVersion = 1;
            name = "InfoMarker";
            RawDataType = enRawDataType.String;
        }

        /// <summary>
        /// Copy InfoMarker to this instance. Only if copyFrom is of type InfoMarker.
        /// </summary>
        public override void Copy(InfoBase copyFrom)
        {
            // Any other InfoBase type is ignored silently, leaving this instance unchanged.
            if (copyFrom is InfoMarker)
            {
                var info = (InfoMarker)copyFrom;
                base.Copy(info);
                RawDataType = info.RawDataType;
            }
        }

        /// <summary>
        /// Returns a new InfoMarker filled from this one through Copy(InfoBase).
        /// </summary>
        public InfoMarker Copy()
        {
            var info = new InfoMarker();
            info.Copy(this);
            return info;
        }

        public override void Read(XmlReader reader)
        {
            throw new NotImplementedException();
        }

        public override void Write(XmlWriter writer)
        {
            throw new NotImplementedException();
        }
    }
}
