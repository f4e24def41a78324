/*
 * Holds the server-node elements of the configuration section, keyed by host and port. It supports
 * add, remove and clear entries and gives typed access by position or by key.
 */
using System.Configuration;

namespace Valvilio.AMC.Configuration
{
    /// <summary>
    /// Collection of MemcachedServerNodeConfiguration instances
    /// </summary>
    public class MemcachedNodeCollection : ConfigurationElementCollection
    {
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.AddRemoveClearMap; }
        }

        public MemcachedServerNodeConfiguration this[int index]
        {
            get { return (MemcachedServerNodeConfiguration)BaseGet(index); }
            // An existing element at the index is removed first, so the new one takes its position
            // instead of shifting the others along.
            set
            {
                if (BaseGet(index) != null)
                    BaseRemoveAt(index);

                BaseAdd(index, value);
            }
        }

        public MemcachedServerNodeConfiguration this[string name]
        {
            get { return (MemcachedServerNodeConfiguration)BaseGet(name); }
        }

        public int IndexOf(MemcachedServerNodeConfiguration element)
        {
            return BaseIndexOf(element);
        }

        public void Add(MemcachedServerNodeConfiguration element)
        {
            BaseAdd(element);
        }

        public void Clear()
        {
            BaseClear();
        }

        /// <summary>
        /// The key is rebuilt from host and port, so this removes whatever element has the same
        /// host and port, not necessarily this instance.
        /// </summary>
        public void Remove(MemcachedServerNodeConfiguration element)
        {
            BaseRemove(GetElementKeyValue(element));
        }

        public void Remove(string name)
        {
            BaseRemove(name);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            var key = (MemcachedServerNodeConfiguration)element;
            return GetElementKeyValue(key);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new MemcachedServerNodeConfiguration();
        }

        /// <summary>
        /// The key is host and TCP port joined by a colon. For example, the defaults give
        /// "localhost:11211".
        /// </summary>
        private static string GetElementKeyValue(MemcachedServerNodeConfiguration node)
        {
            return string.Format("{0}:{1}", node.HostName, node.TcpPortNumber);
        }

    }
}
