/*
 * Keeps a process-wide pool of reusable WebSocketStream buffers and also defines small data
 * carriers for events and socket threads. GetStream takes the pooled stream that fits best, or
 * creates one. ReturnStream puts a stream back in the pool, and a counter tracks how many streams
 * have been handed out and not yet returned. WebSocketClient uses this pool for encryption output:
 * it gets a stream sized to the data and returns it in both the success and the error callback of
 * the send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace LanraVik.One.Messaging.WebSocketLib;

/// <summary>
/// Holds a snapshot built by GetStreamCacheInfo. Its pool figures cover only streams waiting in the
/// pool, not streams that are currently handed out.
/// </summary>
public class StreamCacheInfo
{
    public int NumberAllocatedStreams { get; set; }
    public int CurrentAllocatedBytes { get; set; }
    public int AverageAllocatedBytes { get; set; }
    public long OutstandingActiveStreams { get; set; }

    public List<long> StreamSizes { get; set; }
}

public class WsSocketLib
{
    public const int DEFAULT_BUFFER_SIZE = 2048;

    // pooling memory streams for reuse
    private static object _streamLock = new object();
    private static List<WebSocketStream> _memoryPool = new List<WebSocketStream>();

    private static long _outstandingActiveStreams = 0;

    public static long OutstandingActiveStreams
    {
        get
        {
            return Interlocked.Read(ref _outstandingActiveStreams);
        }
    }

    /// <summary>
    /// With minCapacity 0, this takes the largest pooled stream. Otherwise it takes the smallest
    /// pooled stream whose capacity is at least minCapacity. For example, with a pool of 2048 and
    /// 8192 and a request for 3000, it picks 8192. If nothing fits, it creates a new stream of
    /// minCapacity, or of 2048 when minCapacity is 0.
    /// </summary>
    public static WebSocketStream GetStream(int minCapacity = 0)
    {
        WebSocketStream stream = null;

        lock (_streamLock)
        {
            if (minCapacity == 0 && _memoryPool.Count > 0)
            {
                stream = _memoryPool.Aggregate((agg, next) => (next.Capacity > agg.Capacity) ? next : agg);
            }
            else if (_memoryPool.Count > 0)
            {
                var candidates = _memoryPool.Where(ms => ms.Capacity >= minCapacity);
                if (candidates.Count() > 0)
                {
                    stream = candidates.Aggregate((agg, next) => (next.Capacity < agg.Capacity) ? next : agg);
                }
            }

            if (stream != null)
            {
                // Clears the stream's earlier contents so the new user starts at length zero.
                stream.SetLength(0);
                _memoryPool.Remove(stream);
            }
        }

        if (stream == null)
        {
            stream = (minCapacity > 0) ? new WebSocketStream(minCapacity) : new WebSocketStream(DEFAULT_BUFFER_SIZE);
        }

        Interlocked.Increment(ref _outstandingActiveStreams);
        return stream;
    }

    /// <summary>
    /// Throws on a null or closed stream, so only live streams return to the pool. The Contains
    /// check keeps a stream from being listed twice.
    /// </summary>
    public static void ReturnStream(WebSocketStream stream)
    {
        if (stream == null)
        {
            throw new ArgumentNullException("WebSocketLib::ReturnStream() - MemoryStream cannot be null!");
        }

        if (stream.IsClosed)
        {
            throw new ObjectDisposedException("WebSocketLib::ReturnStream() - The returned WebSocketStream is either closed or disposed! Do not return expired streams to the library.");
        }

        lock (_streamLock)
        {
            if (!_memoryPool.Contains(stream))
            {
                _memoryPool.Add(stream);
            }
        }

        Interlocked.Decrement(ref _outstandingActiveStreams);

    }

    /// <summary>
    /// Disposes only the pooled streams; streams that are currently handed out are left as they
    /// are.
    /// </summary>
    public static void CleanUpAllStreams()
    {
        lock (_streamLock)
        {
            foreach (var stream in _memoryPool)
            {
                stream.Dispose();
            }

            _memoryPool.Clear();
        }
    }

    public static StreamCacheInfo GetStreamCacheInfo()
    {
        lock (_streamLock)
        {

            int bytes = 0;
            List<long> sizes = new List<long>();
            foreach (var stream in _memoryPool)
            {
                bytes += stream.Capacity;
                sizes.Add(stream.Capacity);
            }

            // Integer division: pooled capacities of 2048 and 4096 give 6144 bytes in total and an
            // average of 3072. An empty pool gives an average of 0 instead of dividing by zero.
            return new StreamCacheInfo()
            {
                CurrentAllocatedBytes = bytes,
                NumberAllocatedStreams = _memoryPool.Count,
                AverageAllocatedBytes = (_memoryPool.Count > 0) ? bytes / _memoryPool.Count : 0,
                OutstandingActiveStreams = Interlocked.Read(ref _outstandingActiveStreams),
                StreamSizes = sizes
            };
        }

    }
}
public class WebSocketEventArgs : EventArgs
{
    public WebSocket Socket { get; set; }
    public IWSEndpointContext EndpointContext { get; set; }
}
internal class WebSocketContextHelper
{
    public Thread ThreadProc { get; set; }
    public WebSocket SocketClient { get; set; }
}
public class WebSocketServerExceptionArgs : EventArgs
{
    public WebSocket Socket { get; set; }
    public Exception Exception { get; set; }
}
public class WebSocketDataEventArgs : EventArgs
{
    public WebSocketMessage Message { get; set; }
}
