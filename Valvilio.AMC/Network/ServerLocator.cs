/*
 * Maps cache keys to server nodes by consistent hashing. Each server contributes 100 Jenkins96
 * hashes of "address:port-n" to one sorted array, and a key's UTF-8 hash selects a point by binary
 * search, which the dictionary then turns into its node. The constructor generates all points
 * first and sorts them once; lookups only read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valvilio.AMC.Collections;

namespace Valvilio.AMC.Network
{
    public class ServerLocator
    {
        #region Constants
        private const Int32 ServerPermutations = 100;
        #endregion

        #region Private Fields
        /// <summary>
        /// Maps each point's hash to its node; Add throws on a repeated hash, so listing the same
        /// address and port twice fails construction.
        /// </summary>
        private readonly SortedDictionary<UInt32, IMemcachedServerNode> serverKeys =
            new SortedDictionary<UInt32, IMemcachedServerNode>();
        private readonly UInt32[] allKeys;
        private readonly Int32 lastKeyIndex;
        private readonly Int32 allKeysLength;
        #endregion

        #region Constructor
        public ServerLocator(IList<IMemcachedServerNode> servers)
        {
            this.allKeys = new UInt32[servers.Count*ServerPermutations];

            for (var i = 0;i < servers.Count;i++)
            {
                this.GenerateKeys(servers[i], i);
            }

            this.allKeysLength = this.allKeys.Length;
            this.lastKeyIndex = this.allKeysLength - 1;

            // Sorting must follow key generation because BinarySearch in LocateServer needs
            // ascending order.
            Array.Sort(this.allKeys);
        }
        #endregion

        #region Public Methods
        public IMemcachedServerNode LocateServer(String cacheKey)
        {
            var hasher = new Jenkins96();
            var keyHash = hasher.ComputeHash(Encoding.UTF8.GetBytes(cacheKey));

            // With points 10, 20 and 30: hash 20 matches index 1; hash 25 gives ~2, so the next
            // larger point, 30, serves it; hash 35 gives ~3, past the end, and wraps to 0; hash 5
            // gives ~0, which is mapped to the last point, 30.
            var allKeysIndex = Array.BinarySearch(this.allKeys, keyHash);
            if (allKeysIndex < 0)
            {
                allKeysIndex = ~allKeysIndex;
                if (allKeysIndex == 0)
                {
                    allKeysIndex = this.lastKeyIndex;
                }
                else if(allKeysIndex >= this.allKeysLength)
                {
                    allKeysIndex = 0;
                }
            }

            if (allKeysIndex > this.lastKeyIndex)
            {
                throw new InvalidOperationException(String.Format("Invalid index calculated: {0}, max value is: {1}", allKeysIndex, this.allKeys.Length-1));
            }

            var serverKey = this.allKeys[allKeysIndex];
            IMemcachedServerNode serverNode;
            if (!this.serverKeys.TryGetValue(serverKey, out serverNode))
            {
                throw new InvalidOperationException(String.Format("Could not find server node in server tree with key:{0}", serverKey));
            }

            return serverNode;
        }
        #endregion

        #region Private Methods
        private void GenerateKeys(IMemcachedServerNode serverNode, Int32 serverIndex)
        {
            for (var i = 0; i < ServerPermutations; i++)
            {
                var asciiKey = Encoding.ASCII.GetBytes(string.Format("{0}:{1}-{2}", serverNode.ServerAddress, serverNode.PortNumber, i));
                var hasher = new Jenkins96();
                var key = hasher.ComputeHash(asciiKey);

                // Slot i + serverIndex * 100 holds permutation i of that server, so server 2,
                // permutation 5 lands at slot 205.
                this.allKeys[i + (serverIndex * ServerPermutations)] = key;
                this.serverKeys.Add(key, serverNode);
            }
        }
        #endregion
    }
}
