// Stand-in for the back end program, which can't be had here: serves IClientService (ClientService)
// through the NetRpc replacement's ServiceHost, and the chat web app's login, both on 127.0.0.1.
// Usage: BackEnd <service port> <chat web app port>
using ChatUrlClient;
using Core.ClientService.DataContract;
using NetRpc;
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BackEnd
{
    public sealed class BackEndServer : IDisposable
    {
        private readonly HttpListener _web = new HttpListener();
        private readonly ServiceHost _host;

        public BackEndServer(int servicePort, int webPort)
        {
            var users = JsonSerializer.Deserialize<User[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")),
                new JsonSerializerOptions {Converters = {new JsonStringEnumConverter()}});
            Service = new ClientService(users);
            _host = ServiceHost.Start<IClientService>(Service, servicePort);
            _web.Prefixes.Add($"http://127.0.0.1:{webPort}/");
            _web.Start();
            Task.Run(ServeWebAsync);
        }

        public ClientService Service { get; }

        public static async Task Main(string[] args)
        {
            using var server = new BackEndServer(int.Parse(args[0]), int.Parse(args[1]));
            Console.WriteLine($"Back end stand-in: service on 127.0.0.1:{args[0]}, chat web app on http://127.0.0.1:{args[1]}/");
            await Task.Delay(Timeout.Infinite);
        }

        public void Dispose()
        {
            _host.Dispose();
            _web.Close();
        }

        /// <summary>
        /// The chat web app's login: the right password answers a new token, any other is refused.
        /// </summary>
        private async Task ServeWebAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _web.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                using var response = context.Response;
                if (context.Request.Url?.AbsolutePath != "/api/login")
                {
                    response.StatusCode = 404;
                    continue;
                }

                var login = await JsonSerializer.DeserializeAsync<WebAppClient.LoginRequest>(context.Request.InputStream, JsonSerializerOptions.Web);
                if (!Service.IsPasswordRight(login?.Account, login?.Pwd))
                {
                    response.StatusCode = 401;
                    continue;
                }

                response.ContentType = "application/json";
                await JsonSerializer.SerializeAsync(response.OutputStream, new WebAppClient.LoginAnswer(Guid.NewGuid().ToString("N")), JsonSerializerOptions.Web);
            }
        }
    }
}
