/*
 * Base for stream descriptions. It holds the stream ID, stream type, source stream and label, and
 * exposes the element name and version that each subclass sets in its constructor. It declares
 * abstract Copy, Write and Read for the subclasses to supply. Four events let listeners react to
 * entity, tick, filter and conversion-factor changes.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Xml;

    public abstract class InfoStreamBase
    {
        public class EntitiesEventArgs : EventArgs
        {
            public EntitiesEventArgs(enStreamType type, Guid stream)
            {
                Type = type;
                Stream = stream;
            }

            public enStreamType Type { get; private set; }
            public Guid Stream { get; private set; }
        }

        public event Action<EntitiesEventArgs> EvtEntities;
        protected void SendEvtEntities()
        {
            // The delegate is read into a local before the null check, so an unsubscribe on
            // another thread between the check and the call cannot leave a null to invoke.
            var evt = EvtEntities;
            evt?.Invoke(new EntitiesEventArgs(StreamType, Stream));
        }


        public event Action EvtTick;

        public void SendEvtTick()
        {
            var evt = EvtTick;
            evt?.Invoke();
        }

        public event Action EvtFilter;
        public void SendEvtFilter()
        {
            var evt = EvtFilter;
            evt?.Invoke();
        }

        public event Action EvtConversionFactor;
        public void SendEvtConversionFactor()
        {
            var evt = EvtConversionFactor;
            evt?.Invoke();
        }


        public abstract InfoStreamBase Copy();

        public abstract void Write(XmlWriter writer);

        public abstract void Read(XmlReader reader);

        public int Version
        {
            get { return writeVersion; }
        }

        public string Name
        {
            get { return name; }
        }

        public Guid Stream { get; set; }
        public enStreamType StreamType { get; set; }
        public Guid SourceStream { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// Each subclass sets this to the XML element name its Write emits and its Read expects.
        /// </summary>
        protected string name = "";

        /// <summary>
        /// -1 until a subclass constructor sets its own version.
        /// </summary>
        protected int writeVersion = -1;

        public InfoStreamBase()
        {
            Label = "";
        }
        /// <summary>
        /// copies the stream properties
        /// </summary>
        public void Copy(InfoStreamBase info)
        {
            // Only the four identity properties are copied; name and writeVersion stay those of
            // this instance's own type.
            Stream = info.Stream;
            StreamType = info.StreamType;
            SourceStream = info.SourceStream;
            Label = info.Label;
        }
    }
}
