/*
 * Keeps a process-wide FASTER store of byte-array keys and values on disk under the app directory,
 * with a separate store for each database and branch. The constructor recovers the latest
 * checkpoint if there is one and opens a named session. It then starts a background loop that
 * every 7.5 seconds asks CheckPoint whether enough writes have built up to persist. Put, Delete
 * and Clear raise a dirty counter, and checkpoint resets it and records the time. Reads and writes
 * on the shared session take _sessionLock. Dispose checkpoints any pending writes before closing
 * the session, the store and the log devices.
 */
using FASTER.core;
using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValtaRia;

namespace TWebApi {
  public class TFasterKV : IDisposable {
    private static readonly Lazy<TFasterKV> lazy = new(() => new TFasterKV());
    /// <summary>
    /// Reading lazy.Value in a static initializer opens the store when the type is first
    /// initialized, not on the first read of Instance.
    /// </summary>
    static readonly TFasterKV instance = lazy.Value;
    public static TFasterKV Instance => instance;
    private ClientSession<Memory<byte>, Memory<byte>, Memory<byte>, (IMemoryOwner<byte>, int), Empty,
                IFunctions<Memory<byte>, Memory<byte>, Memory<byte>, (IMemoryOwner<byte>, int), Empty>> session;
    private LogSettings log;
    private FasterKV<Memory<byte>, Memory<byte>> fasterKV;
    /// <summary>
    /// _dirtyCount counts mutations since the last checkpoint; _lastCheckpointTicks is the
    /// Environment.TickCount at the last successful checkpoint, or at construction.
    /// </summary>
    private int _dirtyCount, _lastCheckpointTicks;
    private readonly object _sessionLock = new();
    private TFasterKV() {
      var path = Path.Combine(TApp.AppDir, ResourceStrings.LookupString(131560), $"{TApp.Database}{TLookup.BranchId}");
      System.IO.Directory.CreateDirectory(path);
      // Pages are 2^24 bytes (16 MB), and the in-memory log is 2^25 bytes (32 MB), which is two
      // pages.
      log = new LogSettings {
        LogDevice = Devices.CreateLogDevice(path + ResourceStrings.LookupString(131554), deleteOnClose: false),
        ObjectLogDevice = Devices.CreateLogDevice(path + ResourceStrings.LookupString(131551), deleteOnClose: false),
        PageSizeBits = 24,
        MemorySizeBits = 25,
        SegmentSizeBits = 27   // 128MB disk segment
      };
      // The hash index has 2^20 buckets, and RemoveOutdated keeps only the newest checkpoint on
      // disk.
      fasterKV = new FasterKV<Memory<byte>, Memory<byte>>(1048576L, log, new CheckpointSettings { CheckpointDir = path + ResourceStrings.LookupString(131540), RemoveOutdated = true });
      _lastCheckpointTicks = Environment.TickCount;
      bool found = true;
      try {
        // Recover throws when there is no usable checkpoint, as on first run; that case opens a
        // new session instead.
        fasterKV.Recover();
      }
      catch (Exception) {
        found = false;
      }
      // Resuming under the same session name continues from the recovered commit point;
      // commitPoint is not read afterwards.
      session = found ? fasterKV.ResumeSession(new MemoryFunctions<Memory<byte>, byte, Empty>(MemoryPool<byte>.Shared), ResourceStrings.LookupString(131538), out CommitPoint commitPoint)
      : fasterKV.NewSession(new MemoryFunctions<Memory<byte>, byte, Empty>(MemoryPool<byte>.Shared), ResourceStrings.LookupString(131538));
      _ = Task.Run(CommitCheck);
    }

    private async Task CommitCheck() {
      while (true) {
        try {
          // Exceptions are swallowed so the loop keeps running for the life of the process.
          await Task.Delay(7500);
          await CheckPoint();
        }
        catch (Exception) { }
      }
    }
    public void Put(byte[] key, byte[] value) {
      var k = new Memory<byte>(key);
      var v = new Memory<byte>(value);
      lock (_sessionLock) session.Upsert(ref k, ref v);
      Interlocked.Increment(ref _dirtyCount);
    }
    public void Delete(byte[] key) {
      var k = new Memory<byte>(key);
      lock (_sessionLock) session.Delete(ref k);
      Interlocked.Increment(ref _dirtyCount);
    }
    public byte[] Get(byte[] key) {
      var k = new Memory<byte>(key);
      (IMemoryOwner<byte> a, int b) v = (default, 0);
      var s = read(ref k, ref v);
      // The output holds a pooled buffer, and only its first b bytes are the value; those bytes
      // are copied out before the buffer goes back to the pool.
      if (s.Found) {
        var m = v.a.Memory;
        m = m.Slice(0, v.b);
        Memory<byte> t = m;
        var rt = t.ToArray();
        v.a.Dispose();
        return rt;
      }
      return null;
    }
    public bool TryGetValue(byte[] key, out byte[] value) {
      var k = new Memory<byte>(key);
      (IMemoryOwner<byte> a, int b) v = (default, 0);
      var s = read(ref k, ref v);
      if (s.Found) {
        var m = v.a.Memory;
        m = m.Slice(0, v.b);
        var t = m;
        value = t.ToArray();
        v.a.Dispose();
        return true;
      }
      else {
        value = default;
        return false;
      }
    }
    private Status read(ref Memory<byte> k, ref (IMemoryOwner<byte>, int) v) {
      lock (_sessionLock) {
        var s = session.Read(ref k, ref v);
        if (s.IsPending) {
          // A read served from disk returns pending; this waits for it, still under the lock, and
          // takes the final status and output from the completed list.
          session.CompletePendingWithOutputs(out var outputs, wait: true);
          using (outputs) {
            if (outputs.Next()) {
              s = outputs.Current.Status;
              v = outputs.Current.Output;
            }
          }
        }
        return s;
      }
    }
    public void Iterate(Action<byte[], byte[]> action) {
      using (var iter = session.Iterate()) {
        while (iter.GetNext(out _)) {
          action(iter.GetKey().ToArray(), iter.GetValue().ToArray());
        }
      }
    }
    /// <summary>
    /// Deletes every record whose first key byte equals cacheKey, so keys are expected to start
    /// with a one-byte cache prefix.
    /// </summary>
    public void Clear(byte cacheKey) {
      using (var iter = session.Iterate()) {
        while (iter.GetNext(out _)) {
          var key = iter.GetKey();
          if (key.Span[0] == cacheKey) {
            lock (_sessionLock) session.Delete(ref key);
            Interlocked.Increment(ref _dirtyCount);
          }
        }
      }
    }
    public async Task CheckPoint() {
      var dc = Interlocked.CompareExchange(ref _dirtyCount, 0, 0);
      if (dc <= 0)
        return;
      // Milliseconds since the last checkpoint; int subtraction of TickCount values stays correct
      // across wraparound.
      var _ticks = Environment.TickCount - Interlocked.CompareExchange(ref _lastCheckpointTicks, 0, 0);
      // The longer it has been since the last checkpoint, the fewer writes it takes to trigger
      // one: 1000 under 15 s, 200 under 30 s, 10 under 60 s, and any number past 2 minutes;
      // between 60 s and 2 minutes none is taken. For example, 50 writes after 40 s meets 50 >= 10
      // and checkpoints.
      if (_ticks < 15 * 1000) {
        if (dc >= 1000)
          await checkpoint();
      }
      else if (_ticks < 30 * 1000) {
        if (dc >= 200)
          await checkpoint();
      }
      else if (_ticks < 60 * 1000) {
        if (dc >= 10)
          await checkpoint();
      }
      else if (_ticks > 2 * 60 * 1000) {
        await checkpoint();
      }
    }
    private async Task checkpoint() {
      // The counter is reset before the checkpoint so that writes made during it count toward the
      // next one; if the checkpoint throws, the time is not updated.
      Interlocked.Exchange(ref _dirtyCount, 0);
      try {
        // Completes the session's outstanding operations before the log is folded over to disk.
        lock (_sessionLock) session.CompletePending(true);
        await fasterKV.TakeHybridLogCheckpointAsync(CheckpointType.FoldOver);
        Interlocked.Exchange(ref _lastCheckpointTicks, Environment.TickCount);
      }
      catch {
      }
    }
    private async Task CheckPointIfDirty() {
      if (Interlocked.CompareExchange(ref _dirtyCount, 0, 0) > 0)
        await checkpoint();
    }
    /// <summary>
    /// A full checkpoint also persists the hash index and blocks the caller; FoldOver flushes the
    /// log in place, while Snapshot writes a separate copy.
    /// </summary>
    public void TakeFullCheckPoint_FoldOver() {
      fasterKV.TakeFullCheckpointAsync(CheckpointType.FoldOver).GetAwaiter().GetResult();
    }
    public void TakeFullCheckPoint_Snapshot() {
      fasterKV.TakeFullCheckpointAsync(CheckpointType.Snapshot).GetAwaiter().GetResult();
    }
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    private bool disposedValue;
    protected virtual void Dispose(bool disposing) {
      if (!disposedValue) {
        if (disposing) {
          // Persists any pending writes while the session and devices are still open.
          AsyncHelper.RunSync(CheckPointIfDirty);

          session?.Dispose();
          fasterKV.Dispose();
          log.LogDevice.Dispose();
          log.ObjectLogDevice.Dispose();
        }
        disposedValue = true;
      }
    }
  }
}
