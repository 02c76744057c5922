using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Branelor.DataStream
{
    /// <summary>
    /// Container for general items (Groups, Channels, Sensors, ...)
    /// </summary>
    public class StreamItems<T> : IEnumerable<T> where T : InfoBase, new()
    {
        private const string name = "StreamItems";

        private const int writeVersion = 1;
        /// <summary>
        /// Keyed by item ID. The indexer setter stores under the given key even when it differs
        /// from value.ID.
        /// </summary>
        private Dictionary<int, T> items
        {
            get;
            set;
        }

        /// <summary>
        /// Event that is invoked when the actual state has changed
        /// </summary>
        public event System.Action EvtState;

        /// <summary>
        /// Enables or disables event that is invoked when state has changed
        /// </summary>
        public bool Notify
        {
            get;
            set;
        }


        /// <summary>
        /// Constructs standard StreamItems
        /// </summary>
        public StreamItems()
        {
            // Events are on by default. Set Notify to false to make several changes without
            // raising one event per call.
            Notify = true;

            items = new Dictionary<int, T>();
        }

        /// <summary>
        /// Checks if an item with the given ID is already in the StreamItems
        /// </summary>
        /// <param name="id">ID of the item</param>
        /// <returns>True if the StreamItems contains an item with the given ID</returns>
        public bool Contains(int id)
        {
            return items.ContainsKey(id);
        }

        /// <summary>
        /// Adds item to the StreamItems
        /// </summary>
        /// <param name="info">Item that shall be added</param>
        public void Add(T info)
        {
            // A duplicate ID is ignored: the existing item stays and no event is raised.
            if (!items.ContainsKey(info.ID))
            {
                items.Add(info.ID, info);

                if (Notify && EvtState != null)
                    EvtState();
            }
        }

        /// <summary>
        /// Adds items to the StreamItems
        /// </summary>
        /// <param name="infos">List of items that shall be added</param>
        public void AddRange(List<T> infos)
        {
            foreach (T info in infos)
            {
                if (!items.ContainsKey(info.ID))
                {
                    items.Add(info.ID, info);
                }
            }

            // Raised once per call, even if every item was a duplicate or the list was empty.
            if (Notify && EvtState != null)
                EvtState();
        }

        /// <summary>
        /// Clears the StreamItems
        /// </summary>
        public void Clear()
        {
            // The keys are copied first because the dictionary cannot be changed while its key
            // collection is being enumerated.
            List<int> keys = new List<int>(items.Keys);

            foreach (int key in keys)
            {
                items.Remove(key);
            }

            // Raised even when the collection was already empty.
            if (Notify && EvtState != null)
                EvtState();
        }

        /// <summary>
        /// Removes the item with the given ID from StreamItems
        /// </summary>
        /// <param name="id">ID of the item</param>
        public void Remove(int id)
        {
            if (items.ContainsKey(id))
            {
                items.Remove(id);

                if (Notify && EvtState != null)
                    EvtState();
            }
        }

        /// <summary>
        /// Removes the item from StreamItems
        /// </summary>
        /// <param name="info">Item that shall be removed</param>
        public void Remove(T info)
        {
            if (items.ContainsKey(info.ID))
            {
                items.Remove(info.ID);

                if (Notify && EvtState != null)
                    EvtState();
            }
        }

        /// <summary>
        /// Gets item with the given ID
        /// </summary>
        /// <param name="id">ID of the item</param>
        /// <returns>Item with the given ID</returns>
        public T GetItem(int id)
        {
            if (items.ContainsKey(id))
            {
                return items[id];
            }

            return default(T);
        }

        /// <summary>
        /// Gets or sets item with the given ID
        /// </summary>
        /// <param name="id">ID of the item</param>
        public T this[int id]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown ID, whereas GetItem returns
                // default(T).
                return items[id];
            }
            set
            {
                if (!items.ContainsKey(id))
                {
                    items.Add(id, value);
                }
                else
                {
                    items[id] = value;
                }

                // Raised both when an item is inserted and when one is replaced.
                if (Notify && EvtState != null)
                    EvtState();
            }
        }

        /// <summary>
        /// Gets the number of items in the StreamItems
        /// </summary>
        public int Count
        {
            get
            {
                return items.Count;
            }
            private set
            {
            }
        }

        /// <summary>
        /// Gets enumerator to iterate the StreamItems
        /// </summary>
        /// <returns>Enumerator of the items</returns>
        public IEnumerator<T> GetEnumerator()
        {
            return items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>
        /// Copies an item from StreamItems
        /// </summary>
        /// <param name="id">ID of the item</param>
        /// <returns>Copies item with the given ID</returns>
        public T CopyItem(int id)
        {
            if (items.ContainsKey(id))
            {
                // Returns a new T filled by Copy rather than the stored instance.
                T info = new T();
                info.Copy(items[id]);

                return info;
            }

            return default(T);
        }

        /// <summary>
        /// Gets all items in the StreamItems
        /// </summary>
        /// <returns>Dictionary of items (Key: ID of items)</returns>
        public Dictionary<int, T> GetItems()
        {
            // Returns the internal dictionary itself, so changes made through it raise no
            // EvtState.
            return items;
        }

        /// <summary>
        /// Gets IDs of all items in the StreamItems
        /// </summary>
        /// <returns>List of IDs</returns>
        public List<int> GetIDs()
        {
            return new List<int>(items.Keys);
        }

        /// <summary>
        /// Gets the distinct IDs of the groups the items belong to
        /// </summary>
        /// <returns>List of group IDs</returns>
        public List<int> GetGroupIDs()
        {
            List<int> ids = new List<int>();

            // IDs come out in order of first appearance. List.Contains makes this quadratic in the
            // number of items.
            foreach (InfoBase into in items.Values)
            {
                if (!ids.Contains(into.GroupID))
                    ids.Add(into.GroupID);
            }

            return ids;
        }

        /// <summary>
        /// Gets all items in the StreamItems that are in a given group
        /// </summary>
        /// <param name="groupID">ID of a group</param>
        /// <returns>List of items</returns>
        public List<T> GetItems(int groupID)
        {
            List<T> ids = new List<T>();

            foreach (T into in items.Values)
            {
                if (into.GroupID == groupID)
                    ids.Add(into);
            }

            return ids;
        }

        /// <summary>
        /// Gets all IDs of items in the StreamItems that are in a given group
        /// </summary>
        /// <param name="groupID">ID of a group</param>
        /// <returns>List of IDs</returns>
        public List<int> GetIDs(int groupID)
        {
            List<int> ids = new List<int>();

            foreach (T into in items.Values)
            {
                if (into.GroupID == groupID)
                    ids.Add(into.ID);
            }

            return ids;
        }


        /// <summary>
        /// Writes StreamItems into a Xml file
        /// </summary>
        /// <param name="writer">xml writer</param>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement(name);
            writer.WriteAttributeString("Version", writeVersion.ToString());

            writer.WriteStartElement("Items");
            // Read relies on this Count to know how many item elements follow.
            writer.WriteAttributeString("Count", items.Count.ToString());

            foreach (InfoBase info in items.Values)
            {
                info.Write(writer);
            }

            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads StreamItems from a Xml file
        /// </summary>
        /// <param name="reader">xml reader</param>
        public void Read(XmlReader reader)
        {
            // Moves onto the first node, then IsStartElement skips whitespace to the StreamItems
            // start element. Only that positioning matters, not the returned value.
            reader.Read();
            reader.IsStartElement();

            if (name == reader.Name)
            {
                string attVersion = reader.GetAttribute("Version");
                if (attVersion != null)
                {
                    int version = int.Parse(attVersion);
                } ;
            }
            else
            {
                // Any other root element stops the read before the existing items are cleared.
                throw new FieldAccessException("Cannot read StreamItems");
            }

            // Existing items are dropped without raising EvtState, whatever Notify is set to.
            items.Clear();

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == name)
                    break;

                // An empty Items element is skipped, so a stream written with no items reads back
                // as an empty collection.
                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    if ("Items" == reader.Name)
                    {
                        // Count is required; a missing attribute makes int.Parse throw. Write
                        // always emits it before the items.
                        int count = int.Parse(reader.GetAttribute("Count"));

                        for (int i = 0; i < count; i++)
                        {
                            T info = new T();
                            // Every item reads from the same reader in turn, so exactly Count item
                            // elements are expected inside Items.
                            info.Read(reader);

                            // Unlike Add, a duplicate ID here throws instead of being skipped.
                            items.Add(info.ID, info);
                        }
                    }
                }
            }
        }
    }
}
