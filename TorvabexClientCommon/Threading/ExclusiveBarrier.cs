namespace Torvabex.Client.Common.Threading
{
    /// <summary>Non-blocking "one at a time" flag: <see cref="Acquire"/> returns false while another holds it.</summary>
    public class ExclusiveBarrier
    {
        private int _held;

        public bool Acquire() => Interlocked.CompareExchange(ref _held, 1, 0) == 0;

        public void Release() => Interlocked.Exchange(ref _held, 0);

        public bool IsAcquired() => Volatile.Read(ref _held) == 1;
    }

    /// <summary>Tries an <see cref="ExclusiveBarrier"/> for a using block; releases it only if it was acquired.</summary>
    public sealed class SingleAcquire : IDisposable
    {
        private readonly ExclusiveBarrier _barrier;

        public SingleAcquire(ExclusiveBarrier barrier)
        {
            _barrier = barrier;
            Acquired = barrier.Acquire();
        }

        public bool Acquired { get; }

        public void Dispose()
        {
            if (Acquired)
            {
                _barrier.Release();
            }
        }
    }

    /// <summary>A read lock for a using block.</summary>
    public sealed class SingleRead : IDisposable
    {
        private readonly ReaderWriterLockSlim _rwl;

        public SingleRead(ReaderWriterLockSlim rwl)
        {
            _rwl = rwl;
            _rwl.EnterReadLock();
        }

        public void Dispose() => _rwl.ExitReadLock();
    }

    /// <summary>A write lock for a using block.</summary>
    public sealed class SingleWrite : IDisposable
    {
        private readonly ReaderWriterLockSlim _rwl;

        public SingleWrite(ReaderWriterLockSlim rwl)
        {
            _rwl = rwl;
            _rwl.EnterWriteLock();
        }

        public void Dispose() => _rwl.ExitWriteLock();
    }
}
