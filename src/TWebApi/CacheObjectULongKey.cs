/*
 * Caches values of type V per ulong key in an in-process dictionary backed by the shared TFasterKV
 * store. In the store, values are held as MessagePack bytes under the key's eight BitConverter
 * bytes combined with a one-byte cache key. On a miss in both layers, the query function reads V
 * from the database and the result is serialized into the store. Delete and Clear remove entries
 * from both layers and can forward the change to the cache client hub with the ulong key.
 */
using System;
using System.Text;
using NonBlocking;
using MySqlConnector;
using MessagePack;
using ValtaRia;

namespace TWebApi

{
  public class CacheObjectULongKey<K, V> : IDisposable
  {
    private readonly byte _cacheKey;
    private readonly TFasterKV _cache;
    /// <summary>
    /// Maps K to the ulong that indexes both layers; two K values that map to the same ulong share
    /// one entry.
    /// </summary>
    private readonly Func<K, ulong> _keyFunc;
    private readonly ConcurrentDictionary<ulong, V> _dataCache;
    private readonly TConnection _conn;
    private Func<MySqlCommand, K, V> _queryFunc;
    private bool disposed = false;

    public CacheObjectULongKey(int cacheKey, Func<K, ulong> keyFunc, Func<MySqlCommand, K, V> queryFunc)
    {
      _cacheKey = (byte)cacheKey;
      _keyFunc = keyFunc;
      QueryFunc = queryFunc;
      _dataCache = new ConcurrentDictionary<ulong, V>();
      _cache = TFasterKV.Instance;
      _conn = new TConnection();
    }

    public Func<MySqlCommand, K, V> QueryFunc
    {
      get { return _queryFunc; }
      set { _queryFunc = value; }
    }

    public void Delete(K key, bool notifyOthers = true)
    {
      var converted = _keyFunc.Invoke(key);

      _dataCache.TryRemove(converted, out V value);
      // The store key must be built exactly as in GetOrAddX, or the stored entry would not be
      // found.
      _cache.Delete(TLookup.Combine(_cacheKey, BitConverter.GetBytes(converted)));

      if (notifyOthers && TLookup.WithCacheClientHub)
      {
        AsyncHelper.RunSync(() => TLookup.CacheClientHub.DeleteULong(_cacheKey, converted));
      }
    }

    /// <summary>
    /// Takes the already-converted ulong and skips keyFunc.
    /// </summary>
    public void Delete(ulong key, bool notifyOthers = true)
    {
      var converted = key;

      _dataCache.TryRemove(converted, out V value);
      _cache.Delete(TLookup.Combine(_cacheKey, BitConverter.GetBytes(converted)));

      if (notifyOthers && TLookup.WithCacheClientHub)
      {
        AsyncHelper.RunSync(() => TLookup.CacheClientHub.DeleteULong(_cacheKey, converted));
      }
    }

    public V GetOrAddX(K key)
    {
      return _dataCache.GetOrAdd(_keyFunc.Invoke(key), (ik) =>
      {
        var combined = TLookup.Combine(_cacheKey, BitConverter.GetBytes(ik));

        if (_cache.TryGetValue(combined, out byte[] bytes))
        {
          // A store hit fills the dictionary without touching the database.
          return MessagePackSerializer.Deserialize<V>(bytes);
        }
        else
        {
          // Runs the query through this instance's connection; the factory may run more than once
          // for one key under contention.
          return _conn.ExecFunc((cmd) =>
          {
            V result = QueryFunc.Invoke(cmd, key);
            _cache.Put(combined, MessagePackSerializer.Serialize(result));
            return result;
          });
        }
      });
    }

    /// <summary>
    /// Like GetOrAddX, but a miss uses the caller's command and so works on the caller's
    /// connection.
    /// </summary>
    public V GetOrAdd(MySqlCommand cm, K key)
    {
      return _dataCache.GetOrAdd(_keyFunc.Invoke(key), (ik) =>
      {
        var combined = TLookup.Combine(_cacheKey, BitConverter.GetBytes(ik));

        if (_cache.TryGetValue(combined, out byte[] bytes))
        {
          return MessagePackSerializer.Deserialize<V>(bytes);
        }
        else
        {
          V result = _queryFunc.Invoke(cm, key);
          _cache.Put(combined, MessagePackSerializer.Serialize(result));
          return result;
        }
      });
    }

    public void Clear(bool notifyOthers = true)
    {
      _cache.Clear(_cacheKey);
      _dataCache.Clear();

      if (notifyOthers && TLookup.WithCacheClientHub)
      {
        AsyncHelper.RunSync(() => TLookup.CacheClientHub.Clear(_cacheKey));
      }
    }

    public void Dispose()
    {
      Dispose(true);
      // Suppress finalization.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Clears only the dictionary; the store and the connection are left as they are.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          // Free any other managed objects here.
          _dataCache.Clear();
        }

        disposed = true;
      }
    }
  }
}
