/*
 * Identifies an electrode by array and electrode ID and also keeps the array ID it was first
 * given; equality, hashing and ordering use only ArrayID and ElectrodeID.
 */
using System;

namespace Branelor.MeaConfigurations
{
    public class MultiWellID : IEquatable<MultiWellID>, IComparable<MultiWellID>
    {

        public int ArrayID { get; private set; }
        public int OriginalArrayID { get; private set; }
        public int ElectrodeID { get; private set; }

        public MultiWellID()
        {

        }


        public MultiWellID Copy()
        {
            return new MultiWellID() {ArrayID = this.ArrayID, OriginalArrayID = this.OriginalArrayID, ElectrodeID = this.ElectrodeID};
        }


        public MultiWellID(int arrayIndex, int electrodeID, int originalArrayID)
        {
            this.ArrayID = arrayIndex;
            this.ElectrodeID = electrodeID;
            this.OriginalArrayID = originalArrayID;
        }

        /// <summary>
        /// OriginalArrayID defaults to the array index.
        /// </summary>
        public MultiWellID(int arrayIndex, int electrodeID)
        {
            this.ArrayID = arrayIndex;
            this.ElectrodeID = electrodeID;
            this.OriginalArrayID = arrayIndex;
        }

        /// <summary>
        /// OriginalArrayID is ignored, so IDs that differ only there are equal; a null other throws
        /// a NullReferenceException.
        /// </summary>
        public bool Equals(MultiWellID other)
        {
            if ((this.ArrayID == other.ArrayID) && (this.ElectrodeID == other.ElectrodeID))
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example: ArrayID 2 and ElectrodeID 5 give 794 ^ 5 = 799; unchecked lets large
                // IDs wrap instead of throwing.
                return (this.ArrayID * 397) ^ this.ElectrodeID;
            }
        }

        /// <summary>
        /// Orders by ArrayID first and breaks ties by ElectrodeID.
        /// </summary>
        public int CompareTo(MultiWellID other)
        {
            if (this.ArrayID < other.ArrayID)
                return -1;
            if (this.ArrayID > other.ArrayID)
                return 1;
            return this.ElectrodeID.CompareTo(other.ElectrodeID);

        }
    }
}
