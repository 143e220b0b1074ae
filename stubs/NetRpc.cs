// Stand-in for the NetRpc and NetRpc.Grpc packages, which no registry here serves, written from
// ClientManager's calls. Each call is one TCP connection carrying JSON and byte chunks: the method's
// name, the default header and the arguments go out, an argument Stream is uploaded, the service's
// progress, then its result (with its Stream's bytes) or its exception come back. ServiceHost is the
// service side of the same wire. The publicKey, sslTargetName and isSsl are not used: this replacement talks
// plain TCP on this machine, and no server here could hold a certificate signed by that root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace NetRpc.Grpc
{
    public static class NetRpcManager
    {
        public static ClientProxy<T> CreateClientProxy<T>(string host, int port, string publicKey, string sslTargetName,
            bool isSsl, int timeoutInterval, int heartbeatInterval) where T : class
        {
            return new ClientProxy<T>(host, port, timeoutInterval, heartbeatInterval);
        }
    }
}

namespace NetRpc
{
    public class EventArgsT<T> : EventArgs
    {
        public EventArgsT(T value) => Value = value;

        public T Value { get; }
    }

    public class Header : Dictionary<string, object>
    {
        public void CopyFrom(Dictionary<string, object> values)
        {
            foreach (var pair in values)
            {
                this[pair.Key] = pair.Value;
            }
        }
    }

    public class ClientContext
    {
        public Header DefaultHeader { get; } = new Header();
    }

    /// <summary>
    /// The calls over the wire; ClientProxy&lt;T&gt; adds the typed proxy and the heartbeat.
    /// </summary>
    public class ClientProxy : IMethodInvoker, IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly int _timeoutInterval;
        protected readonly CancellationTokenSource Disposed = new CancellationTokenSource();

        protected ClientProxy(string host, int port, int timeoutInterval)
        {
            _host = host;
            _port = port;
            _timeoutInterval = timeoutInterval;
        }

        public ClientContext Context { get; } = new ClientContext();

        public event EventHandler<EventArgsT<Exception>> ExceptionInvoked;

        object IMethodInvoker.Invoke(MethodInfo targetMethod, object[] args) => CallAsync(targetMethod, args).GetAwaiter().GetResult();

        Task IMethodInvoker.InvokeAsync(MethodInfo targetMethod, object[] args) => CallAsync(targetMethod, args);

        async Task<TResult> IMethodInvoker.InvokeAsyncT<TResult>(MethodInfo targetMethod, object[] args) => (TResult)await CallAsync(targetMethod, args);

        public void Dispose() => Disposed.Cancel();

        private async Task<object> CallAsync(MethodInfo method, object[] args)
        {
            var token = args.OfType<CancellationToken>().FirstOrDefault();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(_timeoutInterval);
            using var client = new TcpClient();
            try
            {
                await client.ConnectAsync(_host, _port, cts.Token);
                // Closing the connection ends the call here and tells the service to stop.
                using (cts.Token.Register(client.Dispose))
                {
                    return await Task.Run(() => Exchange(client.GetStream(), method, args));
                }
            }
            catch (Exception) when (cts.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
        }

        private object Exchange(Stream stream, MethodInfo method, object[] args)
        {
            var writer = new BinaryWriter(stream);
            var reader = new BinaryReader(stream);
            var sent = args.Select(a => a is Stream || a is Delegate || a is CancellationToken ? null : a).ToArray();
            writer.Write(JsonSerializer.Serialize(new Wire.Request(method.Name, Context.DefaultHeader, sent), Wire.Options));
            foreach (var upload in args.OfType<Stream>())
            {
                Wire.WriteChunks(writer, upload);
            }

            while (true)
            {
                switch (reader.ReadChar())
                {
                    case 'P':
                        var callback = args.OfType<Delegate>().First();
                        callback.DynamicInvoke(JsonSerializer.Deserialize(reader.ReadString(), callback.GetType().GetGenericArguments()[0], Wire.Options));
                        break;
                    case 'E':
                        var error = JsonSerializer.Deserialize<Wire.Error>(reader.ReadString());
                        var exception = Type.GetType(error.Type)?.GetConstructor(new[] {typeof(string)})?.Invoke(new object[] {error.Message}) as Exception
                                        ?? new Exception(error.Message);
                        ExceptionInvoked?.Invoke(this, new EventArgsT<Exception>(exception));
                        throw exception;
                    default:
                        var json = reader.ReadString();
                        var type = method.ReturnType == typeof(Task) ? null
                            : method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>) ? method.ReturnType.GetGenericArguments()[0]
                            : method.ReturnType;
                        if (type == null || type == typeof(void))
                        {
                            return null;
                        }

                        var result = JsonSerializer.Deserialize(json, type, Wire.Options);
                        Wire.StreamProperty(type)?.SetValue(result, Wire.ReadChunks(reader));
                        return result;
                }
            }
        }
    }

    public class ClientProxy<T> : ClientProxy where T : class
    {
        private readonly int _heartbeatInterval;
        private bool _isConnected;

        public ClientProxy(string host, int port, int timeoutInterval, int heartbeatInterval) : base(host, port, timeoutInterval)
        {
            _heartbeatInterval = heartbeatInterval;
            Proxy = DispatchProxyAsync.Create<T>(this);
        }

        public T Proxy { get; }

        public event EventHandler Connected;

        public event EventHandler DisConnected;

        public event Func<ClientProxy<T>, Task> Heartbeat;

        public async Task HeartbeatAsync()
        {
            try
            {
                foreach (var handler in Heartbeat?.GetInvocationList() ?? Array.Empty<Delegate>())
                {
                    await ((Func<ClientProxy<T>, Task>)handler)(this);
                }
            }
            catch
            {
                if (_isConnected)
                {
                    _isConnected = false;
                    DisConnected?.Invoke(this, EventArgs.Empty);
                }

                throw;
            }

            if (!_isConnected)
            {
                _isConnected = true;
                Connected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Repeats the heartbeat every interval, failures swallowed, until Dispose.
        /// </summary>
        public void StartHeartbeat(bool isImmediate)
        {
            Task.Run(async () =>
            {
                if (!isImmediate)
                {
                    await Task.Delay(_heartbeatInterval, Disposed.Token);
                }

                while (!Disposed.IsCancellationRequested)
                {
                    try
                    {
                        await HeartbeatAsync();
                    }
                    catch
                    {
                        // the next beat tries again
                    }

                    await Task.Delay(_heartbeatInterval, Disposed.Token);
                }
            });
        }
    }

    /// <summary>
    /// Serves an implementation of the interface T on a loopback port; the implementation reads the
    /// calling client's default header from <see cref="Header"/>.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        private static readonly AsyncLocal<Dictionary<string, object>> CurrentHeader = new AsyncLocal<Dictionary<string, object>>();
        private readonly TcpListener _listener;
        private readonly object _service;
        private readonly Type _contract;

        private ServiceHost(Type contract, object service, int port)
        {
            _contract = contract;
            _service = service;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        /// <summary>
        /// The calling client's default header; its values are JSON elements.
        /// </summary>
        public static Dictionary<string, object> Header => CurrentHeader.Value;

        public static ServiceHost Start<T>(T service, int port) => new ServiceHost(typeof(T), service, port);

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                var cts = new CancellationTokenSource();
                try
                {
                    var request = JsonSerializer.Deserialize<Wire.Request>(reader.ReadString(), Wire.Options);
                    var method = _contract.GetMethod(request.Method);
                    var parameters = method.GetParameters();
                    var args = new object[parameters.Length];
                    for (var i = 0; i < args.Length; i++)
                    {
                        var type = parameters[i].ParameterType;
                        args[i] = type == typeof(Stream) ? Wire.ReadChunks(reader)
                            : type == typeof(CancellationToken) ? cts.Token
                            : typeof(Delegate).IsAssignableFrom(type) ? CallbackMethod.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new object[] {writer})
                            : request.Args[i] is JsonElement element ? element.Deserialize(type, Wire.Options) : null;
                    }

                    // The client closes the connection when its call is cancelled.
                    _ = stream.ReadAsync(new byte[1]).AsTask().ContinueWith(_ => cts.Cancel());
                    CurrentHeader.Value = request.Header;
                    var result = method.Invoke(_service, BindingFlags.DoNotWrapExceptions, null, args, null);
                    if (result is Task task)
                    {
                        await task;
                        result = method.ReturnType.IsGenericType ? task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task) : null;
                    }

                    lock (writer)
                    {
                        writer.Write('R');
                        writer.Write(JsonSerializer.Serialize(result, Wire.Options));
                        if (Wire.StreamProperty(result?.GetType())?.GetValue(result) is Stream download)
                        {
                            using (download)
                            {
                                Wire.WriteChunks(writer, download);
                            }
                        }
                    }
                }
                catch (Exception e) when (!cts.IsCancellationRequested)
                {
                    lock (writer)
                    {
                        writer.Write('E');
                        writer.Write(JsonSerializer.Serialize(new Wire.Error(e.GetType().AssemblyQualifiedName, e.Message)));
                    }
                }
                catch (Exception)
                {
                    // the client has gone
                }
            }
        }

        private static readonly MethodInfo CallbackMethod = typeof(ServiceHost).GetMethod(nameof(Callback), BindingFlags.NonPublic | BindingFlags.Static);

        private static Action<TValue> Callback<TValue>(BinaryWriter writer) => value =>
        {
            lock (writer)
            {
                writer.Write('P');
                writer.Write(JsonSerializer.Serialize(value, Wire.Options));
            }
        };
    }

    internal static class Wire
    {
        internal record Request(string Method, Dictionary<string, object> Header, object[] Args);

        internal record Error(string Type, string Message);

        /// <summary>
        /// Stream properties travel as byte chunks after the JSON, so the JSON leaves them out.
        /// </summary>
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        foreach (var property in info.Properties.Where(p => typeof(Stream).IsAssignableFrom(p.PropertyType)).ToList())
                        {
                            info.Properties.Remove(property);
                        }
                    }
                }
            }
        };

        internal static PropertyInfo StreamProperty(Type type) => type?.GetProperties().FirstOrDefault(p => p.PropertyType == typeof(Stream));

        internal static void WriteChunks(BinaryWriter writer, Stream stream)
        {
            var buffer = new byte[81920];
            int count;
            while ((count = stream.Read(buffer)) > 0)
            {
                writer.Write(count);
                writer.Write(buffer, 0, count);
            }

            writer.Write(0);
        }

        internal static MemoryStream ReadChunks(BinaryReader reader)
        {
            var stream = new MemoryStream();
            int count;
            while ((count = reader.ReadInt32()) > 0)
            {
                stream.Write(reader.ReadBytes(count));
            }

            stream.Position = 0;
            return stream;
        }
    }
}
