using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace ChatUrlClient
{
    /// <summary>
    /// The chat web app at baseAddress: its login answers a token, and its chat page takes it.
    /// </summary>
    public class WebAppClient
    {
        private readonly Uri _baseAddress;
        private readonly string _account;
        private readonly string _pwd;

        public WebAppClient(string baseAddress, string account, string pwd)
        {
            _baseAddress = new Uri(baseAddress);
            _account = account;
            _pwd = pwd;
        }

        /// <exception cref="HttpRequestException">The login is refused.</exception>
        public async Task<string> CreateChatUrlAsync()
        {
            using var http = new HttpClient();
            using var response = await http.PostAsJsonAsync(new Uri(_baseAddress, "api/login"), new LoginRequest(_account, _pwd));
            response.EnsureSuccessStatusCode();
            var login = await response.Content.ReadFromJsonAsync<LoginAnswer>();
            return new Uri(_baseAddress, "chat?token=" + Uri.EscapeDataString(login.Token)).ToString();
        }

        public record LoginRequest(string Account, string Pwd);

        public record LoginAnswer(string Token);
    }
}
