/*
 * Models one electrode of a layout: its identity, grid placement, physical position, group and
 * role. An instance is built from explicit values or copied from another electrode. It can also be
 * filled by YAXLib through the parameterless constructor, or read from an XElement by ReadXml,
 * which passes each child's text to ReadXmlFromStrings. GetXml writes the same children back. The
 * private referringToMe2100ReferenceElectrode flag, set through SetMe2100ReferenceElectrode,
 * changes what Name and ElectrodeType report without touching the stored fields, while hardware ID
 * and array index are set after construction through SetHardwareID and SetArrayIndex.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using System.Text;
using YAXLib;

namespace Branelor.MeaConfigurations
{
    public class MeaElectrode
    {
        #region enum Type

        /// <summary>
        /// Each member has an explicit number, so a stored integer keeps its meaning if members are
        /// reordered; Unknown is 0 and is therefore the type of any instance whose type field was
        /// never assigned.
        /// </summary>
        public enum EnElectrodeType
        {
            Unknown = 0,
            Recording = 1,
            Reference = 2,
            Stimulation = 3,
            RecordingStimulation = 4,
            RecordingReference = 5,
            Void = 6
        }

        #endregion


        #region Members and Properties

        /// <summary>
        /// When true, the Name and ElectrodeType getters hide the stored name and type and report a
        /// fixed string-table name and Reference. It defaults to false and is neither copied by the
        /// copy constructor nor written by GetXml.
        /// </summary>
        private bool referringToMe2100ReferenceElectrode;
        private string name;
        private EnElectrodeType electrodeType;
        private int gridRow;
        private int gridColumn;
        private int id;
        private int hardwareID;
        private int arrayIndex;
        private int hardwareIDOffset;
        private int posX;
        private int posY;
        private int posZ;
        private int group;
        private int diameter;

        public int GridRow
        {
            get { return this.gridRow; }
            private set { this.gridRow = value; }
        }

        public int GridColumn
        {
            get { return this.gridColumn; }
            private set { this.gridColumn = value; }
        }

        public int ID
        {
            get { return this.id; }
            private set { this.id = value; }
        }

        public int HardwareID
        {
            get { return this.hardwareID; }
            private set { this.hardwareID = value; }
        }

        /// <summary>
        /// When this element is missing during YAXLib deserialization, a warning is reported rather
        /// than an error.
        /// </summary>
        [YAXErrorIfMissed(
            YAXExceptionTypes.Warning)]
        public int ArrayIndex
        {
            get { return this.arrayIndex; }
            private set { this.arrayIndex = value; }
        }

        /// <summary>
        /// This is the only property with a public setter. YAXLib ignores its absence and uses 0,
        /// and no constructor, ReadXml or GetXml touches it, so it stays 0 unless it is assigned
        /// directly.
        /// </summary>
        [YAXErrorIfMissed(
            YAXExceptionTypes.Ignore,
            DefaultValue = 0)]
        public int HardwareIDOffset
        {
            get { return this.hardwareIDOffset; }
            set { this.hardwareIDOffset = value; }
        }

        public string Name
        {
            get
            {
                // While the flag is set, the substituted name is returned. The stored name stays
                // intact and is reported again once the flag is cleared.
                if (this.referringToMe2100ReferenceElectrode)
                {
                    return StringTable.GetString(21542);
                }
                return this.name;
            }
            private set { this.name = value; }
        }

        public int PosX
        {
            get { return this.posX; }
            private set { this.posX = value; }
        }

        public int PosY
        {
            get { return this.posY; }
            private set { this.posY = value; }
        }

        public int PosZ
        {
            get { return this.posZ; }
            private set { this.posZ = value; }
        }

        public EnElectrodeType ElectrodeType
        {
            get
            {
                // This is the same override as Name. With the flag set, the stored type is hidden
                // and Reference is reported, and GetXml and GetElectrodeTypeString then pass that
                // on.
                if (this.referringToMe2100ReferenceElectrode)
                {
                    return EnElectrodeType.Reference;
                }

                return this.electrodeType; 
            }
            private set { this.electrodeType = value; }
        }

        public int Group
        {
            get { return this.group; }
            private set { this.group = value; }
        }

        public int Diameter
        {
            get { return this.diameter; }
            private set { this.diameter = value; }
        }

        #endregion

        #region CTORs
        public MeaElectrode()
        {
            // this ctor is used to deserialize the configuration
            // so no stuff in it !!
        }

        /// <summary>
        /// HardwareID starts as MeaLayout.InvalidHardwareID until SetHardwareID is called.
        /// Positions and diameter stay 0, and group is 0 when omitted.
        /// </summary>
        public MeaElectrode(int id, int arrayIndex, string name, int gridRow, int gridColumn, EnElectrodeType electrodeType, int group = 0)
        {
            this.ID = id;
            this.HardwareID = MeaLayout.InvalidHardwareID;
            this.ArrayIndex = arrayIndex;
            this.Name = name;
            this.GridColumn = gridColumn;
            this.GridRow = gridRow;
            this.ElectrodeType = electrodeType;
            this.Group = group;
        }

        /// <summary>
        /// Values are copied through the public getters, so if the source has the reference flag
        /// set, the copy stores the substituted name and Reference as its own fields. The flag
        /// itself and HardwareIDOffset are not copied, so the copy's offset is 0.
        /// </summary>
        public MeaElectrode(MeaElectrode e)
        {
            this.ID = e.ID;
            this.HardwareID = e.HardwareID;
            this.ArrayIndex = e.ArrayIndex;
            this.Name = e.Name;
            this.GridColumn = e.GridColumn;
            this.GridRow = e.GridRow;
            this.Group = e.Group;
            this.PosX = e.PosX;
            this.PosY = e.PosY;
            this.PosZ = e.PosZ;
            this.Diameter = e.Diameter;
            this.ElectrodeType = e.ElectrodeType;
        }


        #endregion
        

        #region static Methods for electrode type mapping
        /// <summary>
        /// Text containing the first string-table value yields Unknown outright. Otherwise the text
        /// is compared for exact, case-sensitive equality against six values in turn, and a later
        /// match overwrites an earlier one. Text matching none gives Unknown, and a null argument
        /// throws at the Contains call.
        /// </summary>
        static EnElectrodeType
        GetElectrodeTypeFromString(string c)
        {
            EnElectrodeType electrodeType = EnElectrodeType.Unknown;
            if (c.Contains(StringTable.GetString(21537)))
            {
                electrodeType = EnElectrodeType.Unknown;
            }
            else
            {
                if (c == StringTable.GetString(21551))
                {
                    electrodeType = EnElectrodeType.Recording;
                }
                if (c == StringTable.GetString(21557))
                {
                    electrodeType = EnElectrodeType.Reference;
                }
                if (c == StringTable.GetString(21563))
                {
                    electrodeType = EnElectrodeType.Stimulation;
                }
                if (c == StringTable.GetString(21519))
                {
                    electrodeType = EnElectrodeType.RecordingStimulation;
                }
                if (c == StringTable.GetString(21528))
                {
                    electrodeType = EnElectrodeType.RecordingReference;
                }
                if (c == StringTable.GetString(21751))
                {
                    electrodeType = EnElectrodeType.Void;
                }
            }
            return electrodeType;
        }
        #endregion

        #region XML Methods
        /// <summary>
        /// One child is built per persisted property, in a fixed order, with the same child names
        /// ReadXml looks up. HardwareID, HardwareIDOffset and the flag are not written, and name
        /// and type go through the getters, so a set flag writes the substituted values.
        /// </summary>
        public XElement GetXml()
        {
            var e = new XElement(StringTable.GetString(21744));
            e.Add(new XElement(StringTable.GetString(21568), this.ID));
            e.Add(new XElement(StringTable.GetString(22091), this.Name));
            e.Add(new XElement(StringTable.GetString(21583), this.ArrayIndex));
            e.Add(new XElement(StringTable.GetString(21702), this.GridColumn));
            e.Add(new XElement(StringTable.GetString(21716), this.GridRow));
            e.Add(new XElement(StringTable.GetString(21671), this.Group));
            e.Add(new XElement(StringTable.GetString(21665), this.PosX));
            e.Add(new XElement(StringTable.GetString(21674), this.PosY));
            e.Add(new XElement(StringTable.GetString(21687), this.PosZ));
            e.Add(new XElement(StringTable.GetString(21680), this.Diameter));
            e.Add(new XElement(StringTable.GetString(21689), this.GetElectrodeTypeString()));
            return e;
        }

        /// <summary>
        /// Every numeric field is parsed with int.Parse, which throws FormatException on
        /// non-numeric text, and fields assigned before a failing parse keep their new values.
        /// HardwareID is reset to MeaLayout.InvalidHardwareID, so any hardware ID held before the
        /// read is dropped.
        /// </summary>
        void ReadXmlFromStrings(
            string iD,
            string name,
            string arrayIndex,
            string column,
            string row,
            string group,
            string posX,
            string posY,
            string posZ,
            string diameter,
            string type)
        {
            this.ID = int.Parse(iD);
            this.HardwareID = MeaLayout.InvalidHardwareID;
            this.Name = name;
            this.ArrayIndex = int.Parse(arrayIndex);
            this.GridColumn = int.Parse(column);
            this.GridRow = int.Parse(row);
            this.PosX = int.Parse(posX);
            this.PosY = int.Parse(posY);
            this.PosZ = int.Parse(posZ);
            this.Diameter = int.Parse(diameter);
            this.Group = int.Parse(group);
            this.ElectrodeType = GetElectrodeTypeFromString(type);
        }

        public string GetElectrodeTypeString()
        {
            // The enum member name of the effective type is returned, so it is Reference when the
            // flag is set, and for example RecordingStimulation for a stored value of 4.
            return this.ElectrodeType.ToString();
        }

        public void SetGridPosition(int row, int col)
        {
            this.GridRow = row;
            this.GridColumn = col;
        }

        public void ReadXml(XElement element)
        {
            // Every child except the array index is required. If one is missing, Element returns
            // null and the Value access throws NullReferenceException.
            String xmlID = element.Element(StringTable.GetString(21568)).Value;
            String xmlName = element.Element(StringTable.GetString(22091)).Value;
            // The array index is optional. When its element is absent, a fixed string-table value
            // is passed on for parsing instead.
            XElement xmlArrayIndex = element.Element(StringTable.GetString(21583));
            string xmlArrayIndexValue = xmlArrayIndex == null ? null : xmlArrayIndex.Value;
            if (xmlArrayIndexValue == null)
                xmlArrayIndexValue = StringTable.GetString(21643);

            String xmlColumn = element.Element(StringTable.GetString(21702)).Value;
            String xmlRow = element.Element(StringTable.GetString(21716)).Value;
            String xmlGroup = element.Element(StringTable.GetString(21671)).Value;
            String xmlPosX = element.Element(StringTable.GetString(21665)).Value;
            String xmlPosY = element.Element(StringTable.GetString(21674)).Value;
            String xmlPosZ = element.Element(StringTable.GetString(21687)).Value;
            String xmlDiameter = element.Element(StringTable.GetString(21680)).Value;
            String xmlType = element.Element(StringTable.GetString(21689)).Value;

            this.ReadXmlFromStrings(
                xmlID,
                xmlName,
                xmlArrayIndexValue,
                xmlColumn,
                xmlRow,
                xmlGroup,
                xmlPosX,
                xmlPosY,
                xmlPosZ,
                xmlDiameter,
                xmlType);
        }

        public void SetHardwareID(int hardwareID)
        {
            this.HardwareID = hardwareID;
        }

        public void SetArrayIndex(int arrayIndex)
        {
            this.ArrayIndex = arrayIndex;
        }

        public void SetNamePrefix(string prefix)
        {
            // Name is read through the getter, so with the reference flag set the prefix is added
            // to the substituted name and the result is stored. Each call adds the prefix again.
            this.Name = prefix + this.Name;
        }

        public void SetMe2100ReferenceElectrode(bool isMe2100ExtReference)
        {
            // Only the override is switched. The stored name and type stay as they are, so
            // clearing the flag restores them unless SetNamePrefix already stored a substituted
            // name.
            this.referringToMe2100ReferenceElectrode = isMe2100ExtReference;
        }
        #endregion
    }
}
