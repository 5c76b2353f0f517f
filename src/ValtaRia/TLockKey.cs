using System;
using System.Collections.Concurrent;

namespace ValtaRia
{
	public class TLockKey<KeyType>
	{
		/// <summary>
		/// Static, so every instance with the same KeyType shares these locks. Entries are never
		/// removed.
		/// </summary>
		private static readonly ConcurrentDictionary<KeyType, TLock> tTypeLock = new ConcurrentDictionary<KeyType, TLock>();

		private TLock AddLock(KeyType key)
		{
			if (TLockKey<KeyType>.tTypeLock.TryGetValue(key, out TLock lock_))
				return lock_;
			// If TryAdd fails, another thread added this key first. GetOrAdd then returns that
			// lock, so every caller gets the same lock per key.
			lock_ = new TLock();
			if (TLockKey<KeyType>.tTypeLock.TryAdd(key, lock_))
				return lock_;
			return TLockKey<KeyType>.tTypeLock.GetOrAdd(key, lock_);
		}

		public void ReadLock(KeyType name, Action action)
		{
			AddLock(name).ReadLock(action);
		}

		public T ReadLock<T>(KeyType name, Func<T> func)
		{
			return AddLock(name).ReadLock<T>(func);
		}

		public void WriteLock(KeyType name, Action action)
		{
			AddLock(name).WriteLock(action);
		}

		public T WriteLock<T>(KeyType name, Func<T> func)
		{
			return AddLock(name).WriteLock<T>(func);
		}

		public void UpgradeableReadLock(KeyType name, Action<TLock> action)
		{
			AddLock(name).UpgradeableReadLock(action);
		}

		public T UpgradeableReadLock<T>(KeyType name, Func<TLock, T> func)
		{
			return AddLock(name).UpgradeableReadLock<T>(func);
		}
	}
}
