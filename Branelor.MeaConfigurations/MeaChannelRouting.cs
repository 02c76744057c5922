/*
 * Holds a two-way mapping between hardware channel IDs and (array, electrode) pairs for an MEA,
 * plus a list of electrodes that have no hardware channel. The mapping is filled either from a
 * MaxOneData XML document or by one of the Create methods, and each of these replaces
 * ChannelRouting with a fresh dictionary. Only ReadXml also resets AdditionalChannels.
 * GetIDsForArray and GetSingleWellRoutingForArray read one array out of the mapping. Copy and
 * CopyAndSwap build new instances from copied entries, and CopyAndSwap rebuilds one array from a
 * new hardware ID list.
 */
using Branelor.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Branelor.MeaConfigurations
{
    public class MeaChannelRouting
    {
        private int mVersion;
        private string mMeaID;
        private BiDirectionalDictionary<int, MultiWellID> mChannelRouting;
        /// <summary>
        /// Holds electrodes read from XML whose SamplingChannel equals MeaLayout.InvalidHardwareID.
        /// They cannot serve as routing keys, so they are kept apart.
        /// </summary>
        private List<MultiWellID> mAdditionalChannels;

        /// <summary>
        /// Version of Configuration
        /// </summary>
        public int Version
        {
            get { return mVersion; }
            private set { mVersion = value; }
        }

        /// <summary>
        /// ID of MEA
        /// </summary>
        public string MeaID
        {
            get { return mMeaID; }
            private set { mMeaID = value; }
        }

        /// <summary>
        /// Routing of hardware ids to sample on channel
        /// </summary>
        public BiDirectionalDictionary<int, MultiWellID> ChannelRouting
        {
            get { return mChannelRouting; }
            set { mChannelRouting = value; }
        }

        public List<MultiWellID> AdditionalChannels
        {
            get { return mAdditionalChannels; }
            set { mAdditionalChannels = value; }
        }

        public MeaChannelRouting()
        {
            Version = 1;
            AdditionalChannels = new List<MultiWellID>();
            ChannelRouting = new BiDirectionalDictionary<int, MultiWellID>();
        }

        public void ReadXml(XDocument xDoc)
        {
            // Both collections are replaced first. A document whose root is missing or not
            // MaxOneData therefore leaves them empty, while MeaID and Version keep their earlier
            // values.
            ChannelRouting = new BiDirectionalDictionary<int, MultiWellID>();
            AdditionalChannels = new List<MultiWellID>();

            XElement xElem = xDoc.Root;

            if (xElem != null && xElem.Name == "MaxOneData")
            {
                // If an element on this path is missing, Element returns null and the chained
                // access throws NullReferenceException. A non-numeric version makes int.Parse
                // throw FormatException.
                MeaID = xElem.Element("RequestedDataSource").Element("MeaID").Value;
                Version = int.Parse(xElem.Element("RequestedDataSource").Element("DataSourceConfigVersion").Value);


                var routingData = xElem.Element("DataSourceConfiguration").Elements("RoutingData");

                foreach (var routingChannel in routingData)
                {
                    var hwid = int.Parse(routingChannel.Element("SamplingChannel").Value);
                    var arrayid = int.Parse(routingChannel.Element("ArrayID").Value);
                    var elId = int.Parse(routingChannel.Element("SamplingElectrode").Value);

                    if (hwid == MeaLayout.InvalidHardwareID)
                    {
                        AdditionalChannels.Add(new MultiWellID(arrayid, elId));
                    }
                    else
                    {
                        ChannelRouting.Add(hwid, new MultiWellID(arrayid, elId));
                    }

                }
            }

        }

        /// <summary>
        /// Keys each electrode by its HardwareID, with its ArrayIndex and ID as the value.
        /// AdditionalChannels is left as it was.
        /// </summary>
        public void CreateRoutingFromElectrodeDescription(List<MeaElectrode> electrodes)
        {
            ChannelRouting = new BiDirectionalDictionary<int, MultiWellID>();

            foreach (var electrode in electrodes)
            {
                ChannelRouting.Add(electrode.HardwareID, new MultiWellID(electrode.ArrayIndex, electrode.ID));
            }
        }


        /// <summary>
        /// Puts every listed hardware ID on array 0 and sets the electrode ID to its list position;
        /// the inner loop runs once with jj 0. For hwids 5 and 9, 5 maps to (0,0) and 9 to (0,1).
        /// </summary>
        public void CreateStandardRouting(List<int> hwids)
        {
            ChannelRouting = new BiDirectionalDictionary<int, MultiWellID>();

            for (int ii = 0; ii < hwids.Count; ii++)
            {
                int hwid = hwids[ii];

                for (int jj = 0; jj < 1; jj++)
                {
                    ChannelRouting.Add(hwid, new MultiWellID(jj, ii));
                }

            }
        }

        /// <summary>
        /// Works like the list overload for consecutive IDs starting at offset. With numChannels 3
        /// and offset 10, IDs 10, 11 and 12 map to electrodes 0, 1 and 2 of array 0.
        /// </summary>
        public void CreateStandardRouting(int numChannels, int offset)
        {
            ChannelRouting = new BiDirectionalDictionary<int, MultiWellID>();

            
            for (int ii = 0; ii < numChannels; ii++)
            {
                int hwid = offset + ii;

                for (int jj = 0; jj < 1; jj++)
                {
                    ChannelRouting.Add(hwid, new MultiWellID(jj, ii));
                }

            }
        }


        /// <summary>
        /// Only entries with value true are routed, but the index advances for every entry, so
        /// electrode IDs keep gaps. For 3 true, 4 false and 7 true in enumeration order, 3 maps to
        /// (0,0) and 7 to (0,2).
        /// </summary>
        public void CreateStandardRouting(Dictionary<int, bool> electrodes)
        {
            ChannelRouting = new BiDirectionalDictionary<int, MultiWellID>();

            int ii = 0;
            foreach (var electrode in electrodes)
            {
                if (electrode.Value)
                {
                    var hwid = electrode.Key;
                    int jj = 0;
                    var electrodeIndex = ii;
                    ChannelRouting.Add(hwid, new MultiWellID(jj, electrodeIndex));
                }
                ii++;
            }
        }




        /// <summary>
        /// Uses each serial number's Index from WithIndex as the array ID and the Index of each of
        /// its hardware IDs as the electrode ID.
        /// </summary>
        public void CreateFromMultiLinear(MultiLinearLayoutInfo multiLinear)
        {
            ChannelRouting = new BiDirectionalDictionary<int, MultiWellID>();

            foreach (var item in multiLinear.GetSerialNumbers().WithIndex())
            {
                foreach (var hw in multiLinear.GetHardwareIDsForSerialNumber(item.Value).WithIndex())
                {
                    ChannelRouting.Add(hw.Value, new MultiWellID(item.Index, hw.Index));
                }
            }
        }

        /// <summary>
        /// Returns (hardware ID, electrode ID) pairs for the given array in enumeration order, or
        /// an empty list when the array has no entries.
        /// </summary>
        public List<Tuple<int, int>> GetIDsForArray(int arrayIndex)
        {
            var ret = new List<Tuple<int, int>>();

            foreach (var item in ChannelRouting)
            {
                if (item.Value.ArrayID == arrayIndex)
                {
                    var it = Tuple.Create(item.Key, item.Value.ElectrodeID);
                    ret.Add(it);
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds a routing for one array alone. Its entries keep their hardware and electrode IDs
        /// but get array ID 0, and the source array index is passed as the third MultiWellID
        /// argument. AdditionalChannels is not carried over.
        /// </summary>
        public MeaChannelRouting GetSingleWellRoutingForArray(int arrayIndex)
        {
            MeaChannelRouting retVal = new MeaChannelRouting() { Version = this.Version, MeaID = this.MeaID };

            retVal.ChannelRouting = new BiDirectionalDictionary<int, MultiWellID>();

            foreach (var item in ChannelRouting)
            {
                if (item.Value.ArrayID != arrayIndex)
                {
                    continue;
                }
                var mWellID = new MultiWellID(0, item.Value.ElectrodeID, arrayIndex);
                retVal.ChannelRouting.Add(item.Key, mWellID);
            }

            return retVal;
        }

        /// <summary>
        /// The new instance gets its own dictionary and list, filled with each item's Copy result.
        /// </summary>
        public MeaChannelRouting Copy()
        {
            MeaChannelRouting retVal = new MeaChannelRouting();

            foreach (var item in AdditionalChannels)
            {
                retVal.AdditionalChannels.Add(item.Copy());
            }

            foreach (var item in ChannelRouting)
            {
                retVal.ChannelRouting.Add(item.Key, item.Value.Copy());
            }
            retVal.MeaID = this.MeaID;
            retVal.Version = this.Version;
            return retVal;
        }

        /// <summary>
        /// Copies everything except the entries of swapArrayIndex, then routes hwidsForSwappedArray
        /// to that array by list position. For example, swapping array 2 with IDs 40 and 41 gives
        /// 40 to (2,0) and 41 to (2,1).
        /// </summary>
        public MeaChannelRouting CopyAndSwap(int swapArrayIndex, List<int> hwidsForSwappedArray)
        {
            MeaChannelRouting retVal = new MeaChannelRouting();

            foreach (var item in AdditionalChannels)
            {
                retVal.AdditionalChannels.Add(item.Copy());
            }

            foreach (var item in ChannelRouting)
            {
                if (item.Value.ArrayID == swapArrayIndex)
                {
                    continue;
                }
                retVal.ChannelRouting.Add(item.Key, item.Value.Copy());
            }

            for (int ii = 0; ii < hwidsForSwappedArray.Count; ii++)
            {
                var item = hwidsForSwappedArray[ii];
                retVal.ChannelRouting.Add(item, new MultiWellID(swapArrayIndex, ii));
            }

            retVal.MeaID = this.MeaID;
            retVal.Version = this.Version;

            return retVal;
        }
    }
}
