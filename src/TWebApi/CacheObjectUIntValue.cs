/*
 * Caches uint results of a database query per key in two layers: an in-process dictionary keyed by
 * the byte form of K, and the shared TFasterKV store under that form combined with a one-byte
 * cache key. A miss in both runs the query function and writes the result to the store as four
 * bytes, while the dictionary keeps it in memory. Delete and Clear drop entries from both layers
 * and, when a cache client hub is enabled, tell it synchronously; passing notifyOthers as false
 * keeps the change local.
 */
using System;
using System.Text;
using MySqlConnector;
using NonBlocking;
using ValtaRia;

namespace TWebApi

{
  public class CacheObjectUIntValue<K> : IDisposable
  {
    private readonly byte _cacheKey;
    private readonly TFasterKV _cache;
    // Converts K to ByteArray
    private readonly Func<K, byte[]> _keyFunc;
    // Byte Array to UInt
    private readonly ConcurrentDictionary<byte[], uint> _dataCache;
    private readonly TConnection _conn;
    private Func<MySqlCommand, K, uint> _queryFunc;
    private bool disposed = false;

    public CacheObjectUIntValue(int cacheKey, Func<K, byte[]> keyFunc, Func<MySqlCommand, K, uint> queryFunc)
    {
      _cacheKey = (byte)cacheKey;
      _keyFunc = keyFunc;
      QueryFunc = queryFunc;
      // ByteArrayComparer makes lookups compare array contents rather than references.
      _dataCache = new ConcurrentDictionary<byte[], uint>(new ByteArrayComparer());
      _cache = TFasterKV.Instance;
      _conn = new TConnection();
    }

    public Func<MySqlCommand, K, uint> QueryFunc
    {
      get { return _queryFunc; }
      set { _queryFunc = value; }
    }

    public void Delete(K key, bool notifyOthers = true)
    {
      var converted = _keyFunc.Invoke(key);

      // The removed value is discarded, and a missing key is not an error.
      _dataCache.TryRemove(converted, out uint value);
      _cache.Delete(TLookup.Combine(_cacheKey, converted));

      if (notifyOthers && TLookup.WithCacheClientHub)
      {
        AsyncHelper.RunSync(() => TLookup.CacheClientHub.DeleteByteArray(_cacheKey, converted));
      }
    }

    public void Delete(byte[] key, bool notifyOthers = true)
    {
      var converted = key;

      _dataCache.TryRemove(converted, out uint value);
      _cache.Delete(TLookup.Combine(_cacheKey, converted));

      if (notifyOthers && TLookup.WithCacheClientHub)
      {
        AsyncHelper.RunSync(() => TLookup.CacheClientHub.DeleteByteArray(_cacheKey, converted));
      }
    }

    public uint GetOrAddX(K key)
    {
      // A miss opens its own command through this instance's connection; under contention
      // ConcurrentDictionary may run the factory more than once, so the query can repeat for one
      // key.
      return _dataCache.GetOrAdd(_keyFunc.Invoke(key), (ik) =>
      {
        var combined = TLookup.Combine(_cacheKey, ik);

        if (_cache.TryGetValue(combined, out var value))
        {
          // Decoded with the same BitConverter byte order that was used when the value was stored.
          return BitConverter.ToUInt32(value, 0);
        }
        else
        {
          return _conn.ExecFunc(cmd =>
          {
            uint result = _queryFunc.Invoke(cmd, key);
            _cache.Put(combined, BitConverter.GetBytes(result));
            return result;
          });
        }
      });
    }

    /// <summary>
    /// Same lookup as GetOrAddX, but a miss runs the query on the caller's command.
    /// </summary>
    public uint GetOrAdd(MySqlCommand cm, K key)
    {
      return _dataCache.GetOrAdd(_keyFunc.Invoke(key), (ik) =>
      {
        var combined = TLookup.Combine(_cacheKey, ik);        

        if (_cache.TryGetValue(combined, out var value))
        {
          return BitConverter.ToUInt32(value, 0);
        }
        else
        {
          uint result = _queryFunc.Invoke(cm, key);
          _cache.Put(combined, BitConverter.GetBytes(result));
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
    /// Only the in-process dictionary is emptied; entries in the shared store remain.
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
