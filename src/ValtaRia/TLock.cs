/*
 * Wraps a ReaderWriterLockSlim that allows recursion behind IDisposable handles, so read, write
 * and upgradeable-read sections can be scoped with using. Each delegate overload takes the lock,
 * runs the callback and releases it through using, even when the callback throws. The upgradeable
 * overloads pass this instance to the callback, so the callback can call WriteLock while still
 * holding the upgradeable lock.
 */
using System;
using System.Threading;

namespace ValtaRia {
  public class TLock: IDisposable {
    /// <summary>
    /// SupportsRecursion lets a thread that already holds this lock enter it again, for example by
    /// taking WriteLock inside an upgradeable section.
    /// </summary>
    private readonly ReaderWriterLockSlim rwls = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public IDisposable ReadLock() {
      // A timeout of -1 waits without limit for the lock.
      if (!rwls.TryEnterReadLock(-1))
        throw new SynchronizationLockException("Could not acquire the lock");
      return new LockReleaser(rwls.ExitReadLock);
    }

    public void ReadLock(Action action) {
      using (ReadLock()) {
        action();
      }
    }

    public T ReadLock<T>(Func<T> func) {
      using (ReadLock()) {
        return func();
      }
    }

    public IDisposable WriteLock() {
      if (!rwls.TryEnterWriteLock(-1))
        throw new SynchronizationLockException("Could not acquire the lock");
      return new LockReleaser(rwls.ExitWriteLock);
    }

    public void WriteLock(Action action) {
      using (WriteLock()) {
        action();
      }
    }

    public T WriteLock<T>(Func<T> func) {
      using (WriteLock()) {
        return func();
      }
    }

    public IDisposable UpgradeableReadLock() {
      if (!rwls.TryEnterUpgradeableReadLock(-1))
        throw new SynchronizationLockException("Could not acquire the lock");
      return new LockReleaser(rwls.ExitUpgradeableReadLock);
    }

    public void UpgradeableReadLock(Action<TLock> action) {
      using (UpgradeableReadLock()) {
        action(this);
      }
    }

    public T UpgradeableReadLock<T>(Func<TLock, T> func) {
      using (UpgradeableReadLock()) {
        return func(this);
      }
    }

    /// <summary>
    /// Any exception from disposing the underlying lock, such as one thrown while the lock is still
    /// held, is swallowed.
    /// </summary>
    public void Dispose() {
      try {
        rwls.Dispose();
      } catch (Exception) {
      }
    }

    /// <summary>
    /// Holds the matching Exit method and runs it on Dispose, which pairs one exit with the enter
    /// made just before the handle was created.
    /// </summary>
    private class LockReleaser: IDisposable {
      private Action releaseAction;

      public LockReleaser(Action a) {
        releaseAction = a;
      }

      public void Dispose() {
        releaseAction();
      }
    }
  }
}
