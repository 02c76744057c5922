using System;
using System.Xml;
using Branelor.StreamDataTypes;

namespace Branelor.DataStream
{
    /// <summary>
    /// Generic base class for all InfoX classes.
    /// </summary>
    public abstract class InfoBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InfoBase"/> class.
        /// </summary>
        public InfoBase()
        {
            // ID and GroupID start at -1 and Label starts empty. The Read of InfoFrame and
            // InfoSegment overwrites them only when the matching element is present and not empty.
            Label = "";
            ID = -1;
            GroupID = -1;
        }

        /// <summary>
        /// Gets the name of the dynamic type of the info class.
        /// </summary>
        public String Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets or sets this entities identifier.
        /// </summary>
        public Int32 ID { get; set; }

        /// <summary>
        /// Gets or sets this entities group-identifier (signal group ID).
        /// </summary>
        public Int32 GroupID { get; set; }

        /// <summary>
        /// Gets the version number defining a modification state.
        /// </summary>
        public Int32 Version { get { return this.writeVersion; } }

        /// <summary>
        /// Gets or sets the label of the signal.
        /// </summary>
        public String Label { get; set; }

        /// <summary>
        /// Copies all content of another InfoChannel object to this instance.
        /// </summary>
        /// <param name="info">Object to copy. Source.</param>
        public virtual void Copy(InfoBase info)
        {
            // Copies only the shared fields. name and writeVersion stay as this instance's own
            // constructor set them, so the target keeps its own type's name and version.
            this.ID = info.ID;
            this.GroupID = info.GroupID;
            this.Label = info.Label;
        }

        /// <summary>
        /// The name of the dynamic type of the info class.
        /// </summary>
        protected String name = "";

        /// <summary>
        /// The version number defining a modification state, e.g. the added new 
        /// or modified properties.
        /// </summary>
        protected Int32 writeVersion = 1;

        /// <summary>
        /// Returns the size of datatype.
        /// </summary>
        /// <param name="type">The Type</param>
        /// <returns>Size of the type</returns>
        protected Int32 GetTypeSize(enRawDataType type)
        {
            // Size in bytes of one value. The aliases share these values, so Int32 or INT give 4,
            // as Int does.
            if (type == enRawDataType.Byte || type == enRawDataType.SByte)
            {
                return 1;
            }
            else if (type == enRawDataType.Short || type == enRawDataType.UShort)
            {
                return 2;
            }
            else if (type == enRawDataType.Int || type == enRawDataType.UInt)
            {
                return 4;
            }
            else if (type == enRawDataType.Long || type == enRawDataType.ULong)
            {
                return 8;
            }
            else if (type == enRawDataType.Single)
            {
                return 4;
            }
            else if (type == enRawDataType.Double)
            {
                return 8;
            }
            else if (type == enRawDataType.String)
            {
                // -1 marks types with no fixed size: variable-length strings, and Undefined below.
                return -1;
            }
            else if (type == enRawDataType.Undefined)
            {
                return -1;
            }
            
            // Reached only by values outside 0 to 11, e.g. an integer cast to the enum.
            throw new NotSupportedException("Unsupported data type.");
        }

        /// <summary>
        /// Writes this object to the output archive.
        /// </summary>
        /// <param name="writer">XML Writer</param>
        public abstract void Write(XmlWriter writer);

        /// <summary>
        /// Reads the version of this header-structure published header information.
        /// </summary>
        /// <param name="reader">XML Reader</param>
        public abstract void Read(XmlReader reader);
    }
}
namespace Branelor.StreamDataTypes { } // named by the usings of the Info* files; holds no types
