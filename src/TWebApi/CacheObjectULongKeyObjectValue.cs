/*
 * Caches values of any type per ulong key, storing them as object in the dictionary and as
 * MessagePack bytes in the shared TFasterKV store. The value type and the query are supplied on
 * each call, so the instance fixes nothing about V. Deletion and clearing work as in the typed
 * caches, including optional hub notification.
 */
using System;
using System.Text;
using MySqlConnector;
using MessagePack;
using NonBlocking;
using ValtaRia;

namespace TWebApi

{
  public class CacheObjectULongKeyObjectValue<K> : IDisposable
  {
    private readonly byte _cacheKey;
    private readonly TFasterKV _cache;
    private readonly Func<K, ulong> _keyFunc;
    /// <summary>
    /// Values are boxed here, and each read casts back to the caller's V, so every call for a given
    /// key must use the same V or the cast throws.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, object> _dataCache;

    private bool disposed = false;

    public CacheObjectULongKeyObjectValue(int cacheKey, Func<K, ulong> keyFunc)
    {
      _cacheKey = (byte)cacheKey;
      _keyFunc = keyFunc;
      _dataCache = new ConcurrentDictionary<ulong, object>();
      _cache = TFasterKV.Instance;
    }

    public void Delete(K key, bool notifyOthers = true)
    {
      var converted = _keyFunc.Invoke(key);

      _dataCache.TryRemove(converted, out object value);
      _cache.Delete(TLookup.Combine(_cacheKey, BitConverter.GetBytes(converted)));

      if (notifyOthers && TLookup.WithCacheClientHub)
      {
        AsyncHelper.RunSync(() => TLookup.CacheClientHub.DeleteULong(_cacheKey, converted));
      }
    }

    public void Delete(ulong key, bool notifyOthers = true)
    {
      var converted = key;

      _dataCache.TryRemove(converted, out object value);
      _cache.Delete(TLookup.Combine(_cacheKey, BitConverter.GetBytes(converted)));

      if (notifyOthers && TLookup.WithCacheClientHub)
      {
        AsyncHelper.RunSync(() => TLookup.CacheClientHub.DeleteULong(_cacheKey, converted));
      }
    }

    /// <summary>
    /// Unlike the typed caches, a miss runs through TApp.Conn instead of a connection owned by this
    /// instance.
    /// </summary>
    public V GetOrAddX<V>(K key, Func<MySqlCommand, K, V> queryFunc)
    {
      return (V)_dataCache.GetOrAdd(_keyFunc.Invoke(key), (ik) =>
      {
        var combined = TLookup.Combine(_cacheKey, BitConverter.GetBytes(ik));

        if (_cache.TryGetValue(combined, out byte[] bytes))
        {
          // The stored bytes are deserialized as the V of this call, whatever type first wrote
          // them.
          return MessagePackSerializer.Deserialize<V>(bytes);
        }
        else
        {
          return TApp.Conn.ExecFunc((cmd) =>
          {
            V result = queryFunc.Invoke(cmd, key);
            _cache.Put(combined, MessagePackSerializer.Serialize(result));
            return result;
          });
        }
      });
    }

    /// <summary>
    /// A miss runs queryFunc on the caller's command; the query passed on a later hit is ignored.
    /// </summary>
    public V GetOrAdd<V>(MySqlCommand cm, K key, Func<MySqlCommand, K, V> queryFunc)
    {
      return (V)_dataCache.GetOrAdd(_keyFunc.Invoke(key), (ik) =>
      {
        var combined = TLookup.Combine(_cacheKey, BitConverter.GetBytes(ik));

        if (_cache.TryGetValue(combined, out byte[] bytes))
        {
          return MessagePackSerializer.Deserialize<V>(bytes);
        }
        else
        {
          V result = queryFunc.Invoke(cm, key);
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
    /// Only the dictionary is cleared; the shared store keeps its entries.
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
