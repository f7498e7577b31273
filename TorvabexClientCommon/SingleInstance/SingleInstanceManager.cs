using System.IO.Pipes;
using System.Reflection;

namespace Torvabex.Client.Common.SingleInstance
{
    /// <summary>Thrown when another instance of this program already runs.</summary>
    public class InstanceAlreadyRunningException : Exception
    {
        public InstanceAlreadyRunningException(string name) : base($"Another instance of {name} is already running.")
        {
        }
    }

    /// <summary>
    /// Single-instance guard: a named mutex per program. With a callback, the instance listens on a named pipe for the
    /// arguments that later instances forward with <see cref="SendToInstance"/>.
    /// </summary>
    public class SingleInstanceManager : IDisposable
    {
        private const int ConnectTimeoutMs = 3000;
        private readonly Mutex _mutex;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public SingleInstanceManager() : this(null)
        {
        }

        public SingleInstanceManager(Action<string[]> onArgsReceived)
        {
            _mutex = new Mutex(true, $"Global\\{InstanceName}", out bool createdNew);
            if (!createdNew)
            {
                _mutex.Dispose();
                throw new InstanceAlreadyRunningException(InstanceName);
            }

            if (onArgsReceived != null)
            {
                Task.Run(() => ListenAsync(onArgsReceived, _stop.Token));
            }
        }

        private static string InstanceName => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name;

        /// <summary>Forwards <paramref name="args"/> to the running instance, one argument a line.</summary>
        public static void SendToInstance(string[] args)
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            pipe.Connect(ConnectTimeoutMs);
            using var writer = new StreamWriter(pipe);
            foreach (string arg in args)
            {
                writer.WriteLine(arg);
            }
        }

        private static async Task ListenAsync(Action<string[]> onArgsReceived, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(pipe);
                    var args = new List<string>();
                    string line;
                    while ((line = await reader.ReadLineAsync(token)) != null)
                    {
                        args.Add(line);
                    }

                    onArgsReceived(args.ToArray());
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                }
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
