using MessagePack;
using MySqlConnector;
using NonBlocking;
using System;
using ValtaRia;

namespace TWebApi
{
    /// <summary>
    /// This is a two-level cache. A process-local dictionary sits in front of the shared TFasterKV
    /// store. A store entry's key is the one-byte cacheKey followed by the 4 bytes of the uint key.
    /// On a miss in both levels, QueryFunc runs and its result is written back to the store.
    /// </summary>
    public class CacheUIntKey<V> : IDisposable
    {
        private readonly byte cacheKey;

        private readonly TFasterKV store;

        private readonly ConcurrentDictionary<uint, V> items;

        private readonly TConnection connection;

        private Func<MySqlCommand, uint, V> queryFunc;

        private bool disposed;

        public Func<MySqlCommand, uint, V> QueryFunc
        {
            get
            {
                return queryFunc;
            }
            set
            {
                queryFunc = value;
            }
        }

        public CacheUIntKey(int cacheKey, Func<MySqlCommand, uint, V> queryFunc)
        {
            // Only the low byte is kept, so 256 maps to 0, and two caches whose ids share a low
            // byte share store entries.
            this.cacheKey = (byte)cacheKey;
            QueryFunc = queryFunc;
            items = new ConcurrentDictionary<uint, V>();
            store = TFasterKV.Instance;
            connection = new TConnection();
        }

        public void Delete(uint key, bool notifyOthers = true)
        {
            V val;
            items.TryRemove(key, out val);
            // BitConverter uses host byte order, so on a little-endian host key 1 becomes 01 00 00
            // 00.
            store.Delete(TLookup.Combine(cacheKey, BitConverter.GetBytes(key)));
            // With notifyOthers false, the entry is removed from this process and the store only,
            // and the hub is not told.
            if (notifyOthers && TLookup.WithCacheClientHub)
            {
                AsyncHelper.RunSync(() => TLookup.CacheClientHub.DeleteUInt(cacheKey, key));
            }
        }

        /// <summary>
        /// On a store miss, this opens its own connection through TConnection. GetOrAdd instead
        /// runs the query on the caller's command.
        /// </summary>
        public V GetOrAddX(uint key)
        {
            return items.GetOrAdd(key, LoadItem);
        }

        public V GetOrAdd(MySqlCommand cm, uint key)
        {
            return items.GetOrAdd(key, delegate (uint itemKey)
            {
                byte[] array = TLookup.Combine(cacheKey, BitConverter.GetBytes(itemKey));
                byte[] value;
                if (store.TryGetValue(array, out value))
                {
                    return MessagePackSerializer.Deserialize<V>(value);
                }
                V val = QueryFunc(cm, itemKey);
                store.Put(array, MessagePackSerializer.Serialize(val));
                return val;
            });
        }

        public void Clear(bool notifyOthers = true)
        {
            // The store is cleared before the local items.
            store.Clear(cacheKey);
            items.Clear();
            if (notifyOthers && TLookup.WithCacheClientHub)
            {
                AsyncHelper.RunSync(() => TLookup.CacheClientHub.Clear(cacheKey));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Only the local dictionary is emptied; entries in the shared store remain.
                    items.Clear();
                }
                disposed = true;
            }
        }

        private V LoadItem(uint key)
        {
            byte[] array = TLookup.Combine(cacheKey, BitConverter.GetBytes(key));
            byte[] value;
            if (store.TryGetValue(array, out value))
            {
                return MessagePackSerializer.Deserialize<V>(value);
            }
            return connection.ExecFunc<V>(delegate (MySqlCommand command)
            {
                V val = QueryFunc(command, key);
                store.Put(array, MessagePackSerializer.Serialize(val));
                return val;
            });
        }
    }
}
