/*
 * Holds measurement metadata and carries it between memory and two formats: source file ID,
 * recording duration, tick unit, MEA device details, study and sample information, responsible
 * people, tags and notes. The HDF5 pair writes and reads every field as an attribute of an
 * Hdf5File, with the tag list joined into one comma-separated string. The XML pair writes and
 * reads a narrower set inside a single LabBook element; SourceFileID, RecordingDuration, TickUnit
 * and the three Mea fields do not appear there. Both readers append parsed tags to the existing
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;

using HDF.PInvoke;

using Branelor.DataStream;





namespace Branelor.Hdf5.FileIO
{
    /// <summary>
    /// This class is part of the BranelorHdf5FileLib. It acts as interface container
    /// to the measurement Meta Data. It is a tightly restricted copy of the LabBook met data interface
    /// 
    /// The meta data set resides in the Device Data file as extra file.
    /// </summary>
    public class LabBook
    {
        /// <summary>
        /// Stored in HDF5 as its string form and parsed back with Guid.Parse. It stays Guid.Empty
        /// until set.
        /// </summary>
        private Guid _SourceFileId;             // Id of the SourceFile for checking
        public Guid SourceFileID
        {
            get { return _SourceFileId; }
            set { _SourceFileId = value; }
        }
        
        /// <summary>
        /// Set to -1 by the constructor and read back unchanged from the RecordingDuration
        /// attribute.
        /// </summary>
        private long _RecordingDuration;        // total duration of recording
        public long RecordingDuration
        {
            get { return _RecordingDuration; }
            set { _RecordingDuration = value; }
        }
       
        /// <summary>
        /// Written as two attributes, the enUnit name and the exponent, and rebuilt from both on
        /// read.
        /// </summary>
        private Unit _TickUnit;                 // Microtics is smallest grid valid for all SWs see enUnit for details
        public Unit TickUnit
        {
            get { return _TickUnit; }
            set { _TickUnit = value; }
        }
        private String _MeaName;               // Name of MEA device
        public String MeaName
        {
            get { return _MeaName; }
            set { _MeaName = value; }
        }
        private String _MeaType;               // Type of MEA device
        public String MeaType
        {
            get { return _MeaType; }
            set { _MeaType = value; }
        }
        private String _MeaSN;                 // Serial number of MEA device
        public String MeaSN
        {
            get { return _MeaSN; }
            set { _MeaSN = value; }
        }

        private String _StudyID;        // Study ID
        public String StudyID
        {
            get { return _StudyID; }
            set { _StudyID = value; }
        }
        private String _StudyName;        // Study description
        public String StudyName
        {
            get { return _StudyName; }
            set { _StudyName = value; }
        }
        private String _ExperimentID;    // The Experiment ID
        public String ExperimentID
        {
            get { return _ExperimentID; }
            set { _ExperimentID = value; }
        }
        private String _CellType;        // The cell type
        public String CellType
        {
            get { return _CellType; }
            set { _CellType = value; }
        }
        private String _CellAge;         // The cell age
        public String CellAge
        {
            get { return _CellAge; }
            set { _CellAge = value; }
        }
        private String _Compound;        // Additional compund
        public String Compound
        {
            get { return _Compound; }
            set { _Compound = value; }
        }
        private String _Medium;          // Additional medium
        public String Medium
        {
            get { return _Medium; }
            set { _Medium = value; }
        }
        private String _Institution;     // Institution of recording
        public String Institution
        {
            get { return _Institution; }
            set { _Institution = value; }
        }
        private String _Director;        // Department 
        public String Director
        {
            get { return _Director; }
            set { _Director = value; }
        }
        private String _Lab;             // Lab
        public String Lab
        {
            get { return _Lab; }
            set { _Lab = value; }
        }
        private String _Scientist;       // Name of scientist
        public String Scientist
        {
            get { return _Scientist; }
            set { _Scientist = value; }
        }
        private String _Operator;        // Name of operator
        public String Operator
        {
            get { return _Operator; }
            set { _Operator = value; }
        }
        /// <summary>
        /// Written to both HDF5 and XML as one comma-joined string, so a tag that contains a comma
        /// comes back as two tags.
        /// </summary>
        private List<String> _Tags;        // Measurement Tags (character searchable list of label)
        public List<String> Tags
        {
            get { return _Tags; }
            set { _Tags = value; }
        }
        private String _Notes;           // Notes
        public String Notes
        {
            get { return _Notes; }
            set { _Notes = value; }
        }

        /// <summary>
        /// Written as the LabBookVersion attribute in both formats.
        /// </summary>
        private int FileVersion = 1;


        public LabBook()
        {
            SourceFileID = Guid.Empty;          // Id of the SourceFile for checking
            RecordingDuration = -1;             // Recording Durations
            // Defaults to enUnit.s with exponent -6, the microtick grid referred to at the
            // TickUnit field.
            TickUnit = new Unit(enUnit.s, -6);
            MeaName = "";               // Name of MEA device
            MeaType = "";               // Type of MEA device
            MeaSN = "";                 // Serial number of MEA device
            StudyID = "";   // Study ID
            StudyName = "";   // Study description
            ExperimentID = "";    //Experiment ID
            CellType = "";        //Cell type
            CellAge = "";
            Compound = "";        //Additional compund
            Medium = "";          //Additional medium
            Institution = ""; //Institution of recording
            Director = "";        //Department
            Lab = "";             //Lab
            Scientist = "";       //Name of scientist
            Operator = "";        //Name of operator
            Tags = new List<string>();
            Notes = "";           //Notes
        }


        //
        // copy the identical content from source
        //
        public void Copy(LabBook source)
        {
            SourceFileID = source.SourceFileID;
            RecordingDuration = source.RecordingDuration;
            TickUnit = source.TickUnit;
            MeaName = source.MeaName;
            MeaType = source.MeaType;
            MeaSN = source.MeaSN;
            StudyID = source.StudyID;
            StudyName = source.StudyName;
            ExperimentID = source.ExperimentID;
            CellType = source.CellType;
            CellAge = source.CellAge;
            Compound = source.Compound;
            Medium = source.Medium;
            Institution = source.Institution;
            Director = source.Director;
            Lab = source.Lab;
            Scientist = source.Scientist;
            Operator = source.Operator;
            // Assigns the same List instance, so later tag changes made through either object show
            // up in both.
            Tags = source.Tags;
            Notes = source.Notes;
        }

        //
        // write the data to the given hdf5 file
        //
        public void Write(Hdf5File file)
        {
            Hdf5Attribute attrib;
            
            // Attribute order has no effect on Read, which looks up each attribute by name.
            attrib = file.Attributes.Add<Int32>("LabBookVersion", FileVersion);

            attrib = file.Attributes.Add<String>("TickUnitUnit", TickUnit.Type.ToString());
            attrib = file.Attributes.Add<Int32>("TickUnitExponent", TickUnit.Exponent);
            // Stored as text, which Read parses back with Guid.Parse.
            file.Attributes.Add<String>("SourceFileID", SourceFileID.ToString());
            file.Attributes.Add<Int64>("RecordingDuration", RecordingDuration);

            file.Attributes.Add<String>("MeaName", MeaName);
            file.Attributes.Add<String>("MeaType", MeaType);
            file.Attributes.Add<String>("MeaSN", MeaSN);
            file.Attributes.Add<String>("StudyID", StudyID);
            file.Attributes.Add<String>("StudyName", StudyName);
            file.Attributes.Add<String>("ExperimentID", ExperimentID);
            file.Attributes.Add<String>("CellType", CellType);
            file.Attributes.Add<String>("CellAge", CellAge);
            file.Attributes.Add<String>("Compound", Compound);
            file.Attributes.Add<String>("Medium", Medium);
            file.Attributes.Add<String>("Institution", Institution);
            file.Attributes.Add<String>("Director", Director);
            file.Attributes.Add<String>("Lab", Lab);
            file.Attributes.Add<String>("Scientist", Scientist);
            file.Attributes.Add<String>("Operator", Operator);
            // Joins non-empty tags with commas. k counts the tags emitted so far, and no comma is
            // added once k reaches Tags.Count. Example: ["a", "b", "c"] gives "a," at k 1, "b," at
            // k 2 and "c" at k 3, so the result is "a,b,c".
            string s = "";
            int k = 1;
            foreach (string element in Tags)
            {
                // Empty tags are dropped and do not advance k.
                if (element.Length > 0)
                {
                    s += element;
                    if (k < Tags.Count) 
                    {
                        s += ",";
                    }
                    k++;
                }
            }
            file.Attributes.Add<String>("Tags", s);
            file.Attributes.Add<String>("Notes", Notes);

        }
        //
        // read the data from the given hdf5 file
        //
        public void Read(Hdf5File file)
        {
            try
            {
                // Fetched so that a file without LabBookVersion falls into the catch below; the
                // value does not change how the later attributes are read.
                int Version = (int)file.Attributes["LabBookVersion"].Value;     //just in case we can implement different versions

                // A malformed GUID string makes Guid.Parse throw, and the catch turns that into
                // the generic message.
                SourceFileID = Guid.Parse((string)file.Attributes["SourceFileID"].Value);
                RecordingDuration = (long)file.Attributes["RecordingDuration"].Value;
                // The stored name must match an enUnit member, as produced by Type.ToString in
                // Write; otherwise Enum.Parse throws.
                enUnit type = (enUnit)Enum.Parse(typeof(enUnit), (string)file.Attributes["TickUnitUnit"].Value);
                int exponent = (int)file.Attributes["TickUnitExponent"].Value;
                TickUnit = new Unit(type, exponent);
                MeaName = (string)file.Attributes["MeaName"].Value;
                MeaType = (string)file.Attributes["MeaType"].Value;
                MeaSN = (string)file.Attributes["MeaSN"].Value;
                StudyID = (string)file.Attributes["StudyID"].Value;
                StudyName = (string)file.Attributes["StudyName"].Value;
                ExperimentID = (string)file.Attributes["ExperimentID"].Value;
                CellType = (string)file.Attributes["CellType"].Value;
                CellAge = (string)file.Attributes["CellAge"].Value;
                Compound = (string)file.Attributes["Compound"].Value;
                Medium = (string)file.Attributes["Medium"].Value;
                Institution = (string)file.Attributes["Institution"].Value;
                Director = (string)file.Attributes["Director"].Value;
                Lab = (string)file.Attributes["Lab"].Value;
                Scientist = (string)file.Attributes["Scientist"].Value;
                Operator = (string)file.Attributes["Operator"].Value;
                
                //Tags need special cnvert and decomposition
                string[] AllTags = ((string)file.Attributes["Tags"].Value).Split(',');
                // Splits on commas, trims each piece and keeps only the non-empty ones, so "a,
                // b,,c" yields a, b and c. Results are appended, so tags already in the list stay.
                int c = 0;
                while (c < AllTags.Length)
                {
                    string t = AllTags[c].Trim();
                    if (t.Length > 0)
                    {
                        Tags.Add(t);
                    }
                    c++;
                }

                // Notes is read last, so a failure here leaves every earlier field and the
                // appended tags already applied.
                Notes = (string)file.Attributes["Notes"].Value;
            }
            catch (Exception)
            {
                // Any failure above becomes this one generic exception: a missing attribute, a
                // wrong cast or a parse error. Fields set before the failure keep their new
                // values.
                throw new System.Exception("Could not find all required Meta elements in file.");
            }
        }

        //
        // write the data to the given xml file
        //
        public void Write(XmlWriter writer)
        {
            // Build structure
            writer.WriteStartElement("LabBook");

            // Owr specific version
            writer.WriteAttributeString("LabBookVersion", FileVersion.ToString());

            
            // Identification
            writer.WriteElementString("StudyID", StudyID);   // Study ID
            // Each element name written here must match a branch in Read(XmlReader); any element
            // name the reader does not list is passed over.
            writer.WriteElementString("StudyName", StudyName);   // Study description

            // Sample
            writer.WriteElementString("ExperimentID", ExperimentID);    //Experiment ID
            writer.WriteElementString("CellType", CellType);        //Cell type
            writer.WriteElementString("CellAge", CellAge);
            writer.WriteElementString("Compound", Compound);        //Additional compund
            writer.WriteElementString("Medium", Medium);          //Additional medium

            // Responsability
            writer.WriteElementString("Institution", Institution); //Institution of recording
            writer.WriteElementString("Director", Director);        //Department
            writer.WriteElementString("Lab", Lab);             //Lab
            writer.WriteElementString("Scientist", Scientist);       //Name of scientist
            writer.WriteElementString("Operator", Operator);        //Name of operator

            // Tags
            string csv = "";
            // Every tag gets a trailing comma, including the last, so ["a", "b"] becomes "a,b,".
            // The reader drops the empty piece after the final comma.
            foreach (string element in Tags)
            {
                csv += element;
                csv += ",";
            }
            writer.WriteElementString("Tags", csv);

            // Notes
            writer.WriteElementString("Notes", Notes);           //Notes

            // Closes the LabBook element; the writer itself is left open.
            writer.WriteEndElement();
        }
        //
        // read the data from the given xml file
        //
        public void Read(XmlReader reader)
        {
            // walk through the structure and pick the wanted data
            reader.Read();
            // Called for its side effect: it moves the reader past whitespace and the XML
            // declaration onto the first content node, whose name is checked next.
            reader.IsStartElement();
            // Any other root element name ends in the FieldAccessException below.
            if ("LabBook" == reader.Name)
            {
                // A version that is present but not numeric makes int.Parse throw; the parsed
                // number does not steer the reading that follows.
                string version = reader.GetAttribute("LabBookVersion");
                if (version != null)
                {
                    int versionInt = int.Parse(version);
                }

                // Walks node by node until the closing LabBook tag or the end of input.
                while (true)
                {
                    // Checked before any element handling, so the loop stops exactly on
                    // </LabBook>.
                    if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "LabBook"))
                    {
                        break;
                    }

                    // Empty elements such as <Notes/> are skipped, so their fields keep their
                    // earlier values rather than becoming empty strings.
                    if ((reader.NodeType == XmlNodeType.Element) && (!reader.IsEmptyElement))
                    {
                        // Each branch uses ReadString to collect the element's text content; the
                        // Read at the loop's end then advances the reader.
                        if ("StudyID" == reader.Name)
                        {
                            StudyID = reader.ReadString();
                        }
                        else if ("StudyName" == reader.Name)
                        {
                            StudyName = reader.ReadString();
                        }
                        else if ("ExperimentID" == reader.Name)
                        {
                            ExperimentID = reader.ReadString();
                        }
                        else if ("CellType" == reader.Name)
                        {
                            CellType = reader.ReadString();
                        }
                        else if ("CellAge" == reader.Name)
                        {
                            CellAge = reader.ReadString();
                        }
                        else if ("Compound" == reader.Name)
                        {
                            Compound = reader.ReadString();
                        }
                        else if ("Medium" == reader.Name)
                        {
                            Medium = reader.ReadString();
                        }
                        else if ("Institution" == reader.Name)
                        {
                            Institution = reader.ReadString();
                        }
                        else if ("Director" == reader.Name)
                        {
                            Director = reader.ReadString();
                        }
                        else if ("Lab" == reader.Name)
                        {
                            Lab = reader.ReadString();
                        }
                        else if ("Scientist" == reader.Name)
                        {
                            Scientist = reader.ReadString();
                        }
                        else if ("Operator" == reader.Name)
                        {
                            Operator = reader.ReadString();
                        }
                        else if ("Tags" == reader.Name)
                        {
                            // the tags are stored within a csv-style list
                            string[] tags = reader.ReadString().Split(',');
                            // Same splitting rule as the HDF5 reader: "a,b," from Write(XmlWriter)
                            // gives a and b, and the empty last piece is dropped. Results are
                            // appended to the current list.
                            int c = 0;
                            while (c < tags.Length)
                            {
                                string t = tags[c].Trim();
                                if (t.Length>0)
                                {
                                    Tags.Add(t);
                                }
                                c++;
                             }
                        }
                        else if ("Notes" == reader.Name)
                        {
                            Notes = reader.ReadString();
                        };

                    }

                    // Read returns false at the end of input, which ends the loop even if no
                    // closing LabBook tag was reached.
                    if (!(reader.Read()))
                    {
                        break;
                    }
                }
            }
            else
            {
                // Thrown when the first content node is not named LabBook; no fields have been
                // changed at that point.
                throw new FieldAccessException("This Reader is unable to read the given file.");
            }
        }
    }



}
