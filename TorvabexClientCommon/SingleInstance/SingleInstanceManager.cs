using System.IO.Pipes;
using System.Reflection;
using Newtonsoft.Json;

namespace Torvabex.Client.Common.SingleInstance
{
    /// <summary>
    /// Single-instance guard: a machine-wide named mutex, named after the program unless a name is given. Creating a
    /// second manager of the same name throws <see cref="InstanceAlreadyRunningException"/>. With a callback, the first
    /// instance listens on a named pipe of the same name and passes it the arguments that later instances send with
    /// <see cref="SendToInstance(string[])"/>.
    /// </summary>
    public class SingleInstanceManager : IDisposable
    {
        private const int ConnectTimeoutMs = 5000;
        private readonly Mutex _mutex;
        private readonly string _name;
        private readonly Action<string[]> _onArgsReceived;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly Task _listener;

        public SingleInstanceManager() : this(null, DefaultName)
        {
        }

        public SingleInstanceManager(Action<string[]> onArgsReceived) : this(onArgsReceived, DefaultName)
        {
        }

        public SingleInstanceManager(Action<string[]> onArgsReceived, string instanceName)
        {
            _name = instanceName;
            _onArgsReceived = onArgsReceived;
            bool createdNew;
            try
            {
                _mutex = new Mutex(false, $@"Global\{instanceName}", out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                // It exists, created by an instance under another account.
                throw new InstanceAlreadyRunningException(instanceName);
            }

            if (!createdNew)
            {
                _mutex.Dispose();
                throw new InstanceAlreadyRunningException(instanceName);
            }

            if (onArgsReceived != null)
            {
                _listener = Task.Run(ListenAsync);
            }
        }

        /// <summary>The entry program's name, which names the mutex and the pipe.</summary>
        public static string DefaultName => $"{(Assembly.GetEntryAssembly()?.GetName().Name ?? "Torvabex")}.SingleInstance";

        /// <summary>Hands <paramref name="args"/> to the running instance of this program.</summary>
        public static void SendToInstance(string[] args) => SendToInstance(args, DefaultName);

        public static void SendToInstance(string[] args, string instanceName)
        {
            using var pipe = new NamedPipeClientStream(".", instanceName, PipeDirection.Out);
            pipe.Connect(ConnectTimeoutMs);
            using var writer = new StreamWriter(pipe);
            writer.Write(JsonConvert.SerializeObject(args ?? Array.Empty<string>()));
        }

        public void Dispose()
        {
            _cancel.Cancel();
            try
            {
                _listener?.Wait(ConnectTimeoutMs);
            }
            catch (AggregateException)
            {
            }

            _mutex.Dispose();
            _cancel.Dispose();
        }

        private async Task ListenAsync()
        {
            while (!_cancel.IsCancellationRequested)
            {
                try
                {
                    string[] args;
                    using (var pipe = new NamedPipeServerStream(_name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await pipe.WaitForConnectionAsync(_cancel.Token).ConfigureAwait(false);
                        using var reader = new StreamReader(pipe);
                        args = JsonConvert.DeserializeObject<string[]>(await reader.ReadToEndAsync(_cancel.Token).ConfigureAwait(false));
                    }

                    _onArgsReceived(args ?? Array.Empty<string>());
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception)
                {
                    // A broken or malformed message is dropped; the next sender gets a fresh pipe.
                }
            }
        }
    }
}
