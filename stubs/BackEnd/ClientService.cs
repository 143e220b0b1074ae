// Stand-in for the back end's IClientService, which can't be had here: no translation or document
// conversion is done. A document is pages separated by form feeds, and every answer is computed from
// the request: parts and pages are cut from the upload, results carry its bytes under derived names.
using Core.ClientService.DataContract;
using Core.Model;
using NetRpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BackEnd
{
    public record User(string Name, string Password, UserEncryptionType Type);

    public class ClientService : IClientService
    {
        private const byte FormFeed = 0x0C;
        private readonly Dictionary<string, User> _users;
        private readonly ConcurrentDictionary<string, string> _sessionUsers = new();
        private readonly ConcurrentDictionary<string, string> _currentSessions = new();
        private readonly ConcurrentDictionary<Guid, Document> _documents = new();
        private readonly ConcurrentDictionary<long, Document> _fileLib = new();
        private long _lastFileLibId;

        public ClientService(IEnumerable<User> users)
        {
            _users = users.ToDictionary(u => u.Name);
        }

        /// <summary>
        /// Each login that reached the server: the user and the machine code sent, if any.
        /// </summary>
        public ConcurrentQueue<(string UserName, string MachineCode)> Logins { get; } = new();

        public ConcurrentDictionary<long, byte[]> MemoryLib { get; } = new();

        public Task HeartbeatAsync()
        {
            CheckSession();
            return Task.CompletedTask;
        }

        public Task<UserTypeResult> GetUserType(string userName)
        {
            return Task.FromResult(new UserTypeResult {SessionId = Guid.NewGuid().ToString("N"), Type = FindUser(userName).Type});
        }

        public Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type, byte[] runtime, MachineCode machineCode, string twoLetterISOLanguageName)
        {
            Logins.Enqueue((userName, machineCode?.Code));
            if (!IsPasswordRight(userName, password))
            {
                throw new UnauthorizedAccessException($"Wrong password for {userName}.");
            }

            if (machineCode != null)
            {
                Console.WriteLine($"{userName} logs in from {machineCode.ComputerName}, machine code {machineCode.Code}, MAC {machineCode.Mac}");
            }

            var sid = SessionId();
            _sessionUsers[sid] = userName;
            _currentSessions[userName] = sid;
            return Task.FromResult(new ClientLoginResult {UserName = userName});
        }

        public Task<PreTranslateFileResult> PreTranslateFileAsync(PreTranslateFileParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            var pages = Pages(Read(stream));
            var size = param.SplitPages ?? pages.Count;
            var parts = pages.Chunk(Math.Max(size, 1)).Select(Join).ToList();
            var document = new Document(param.FileName, param.TgtLanguageType, parts);
            var fileLibId = Interlocked.Increment(ref _lastFileLibId);
            _documents[param.MessageId] = document;
            _fileLib[fileLibId] = document;
            Console.WriteLine($"{param.FileName}: {parts.Count} part(s), file library id {fileLibId}");
            Report(cb, token);
            return Task.FromResult(new PreTranslateFileResult {SplitCount = parts.Count});
        }

        public Task<TgtFileResult> TranslateFileAsync(TranslateFileParam param, Action<StepInfo> cb, CancellationToken token)
        {
            var document = _documents[param.MessageId];
            Report(cb, token);
            return Task.FromResult(document.Translated(document.Parts[param.Index]));
        }

        public Task<TgtFileResult> MergeFileAsync(MergeFileParam param, Action<StepInfo> cb, CancellationToken token)
        {
            var document = _documents[param.MessageId];
            Report(cb, token);
            return Task.FromResult(new TgtFileResult {TgtFileName = document.TgtFileName, Stream = new MemoryStream(Join(document.Parts))});
        }

        public Task<TgtFileResult> TranslateFileByFileLibIdAsync(ExportFileParam param, Action<StepInfo> cb, CancellationToken token)
        {
            var document = _fileLib[param.FileLibId];
            Report(cb, token);
            return Task.FromResult(document.Translated(Join(document.Parts)));
        }

        public Task<StreamResult> PdfConvertAsync(PdfConvertParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            return Files(cb, token, (Name(param.FileName, $"{param.PdfConvertType}_{param.PdfConvertMode}"), Read(stream)));
        }

        public Task<StreamResult> ToPdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            return Files(cb, token, (Path.ChangeExtension(param.FileName, ".pdf"), Read(stream)));
        }

        public Task<StreamResult> PdfToImagePdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            return Files(cb, token, (Name(param.FileName, "image"), Read(stream)));
        }

        public Task<StreamResult> ExtractPdfPagesAsync(ExtractPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            return Files(cb, token, EachPage(param, stream));
        }

        public Task<StreamResult> PdfRotateAsync(PdfRotateParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            var rotations = string.Join("_", param.RotateList.Select(r => $"p{r.PageNum}r{r.Rotate}"));
            return Files(cb, token, (Name(param.FileName, rotations), Read(stream)));
        }

        public Task<StreamResult> SplitPdfAsync(SplitPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            return Files(cb, token, EachPage(param, stream));
        }

        public Task<StreamResult> MergePdfAsync(MergePdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            return Files(cb, token, Merged(param, stream));
        }

        public Task<StreamResult> MergeWordAsync(MergeWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            return Files(cb, token, Merged(param, stream));
        }

        public Task<StreamResult> SplitWordAsync(SplitWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            return Files(cb, token, EachPage(param, stream));
        }

        /// <summary>
        /// Wraps the bytes after a line with each password.
        /// </summary>
        public Task<StreamResult> EncryptPdfAsync(EncryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            var data = Encoding.UTF8.GetBytes($"{param.OpenPwd}\n{param.ModifyPwd}\n").Concat(Read(stream)).ToArray();
            return Files(cb, token, (Name(param.FileName, "encrypted"), data));
        }

        public Task<StreamResult> DecryptPdfAsync(DecryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            var data = Read(stream);
            var first = Array.IndexOf(data, (byte)'\n');
            var second = first < 0 ? -1 : Array.IndexOf(data, (byte)'\n', first + 1);
            if (second < 0 || Encoding.UTF8.GetString(data, 0, first) != param.OpenPwd)
            {
                throw new UnauthorizedAccessException($"Wrong open password for {param.FileName}.");
            }

            return Files(cb, token, (Name(param.FileName, "decrypted"), data[(second + 1)..]));
        }

        public Task<int> GetWordPageCountAsync(WordPageParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            var count = Pages(Read(stream)).Count;
            Report(cb, token);
            return Task.FromResult(count);
        }

        public Task ImportMemoryLibAsync(ImportMemoryLibParam param, Stream stream, Action<StepInfo> cb, CancellationToken token)
        {
            MemoryLib[param.MemoryLibId] = Read(stream);
            Console.WriteLine($"{param.InputFileName} imported into memory library {param.MemoryLibId}");
            Report(cb, token);
            return Task.CompletedTask;
        }

        public bool IsPasswordRight(string userName, string password)
        {
            return _users.TryGetValue(userName ?? "", out var user) && user.Password == password;
        }

        private User FindUser(string userName)
        {
            return _users.TryGetValue(userName ?? "", out var user) ? user : throw new UnauthorizedAccessException($"No user {userName}.");
        }

        /// <summary>
        /// Fails once the calling client's user has logged in under another session.
        /// </summary>
        private void CheckSession()
        {
            var sid = SessionId();
            if (sid != null && _sessionUsers.TryGetValue(sid, out var userName) && _currentSessions[userName] != sid)
            {
                throw new UserLoginedOnOtherPlaceException($"{userName} has logged in on another place.");
            }
        }

        private static string SessionId()
        {
            return ServiceHost.Header != null && ServiceHost.Header.TryGetValue("sid", out var sid) ? sid?.ToString() : null;
        }

        /// <summary>
        /// The call's one step of work (the first member of every step enum), then the session check.
        /// </summary>
        private void Report(Action<StepInfo> cb, CancellationToken token)
        {
            cb(new StepInfo {Step = 0, Progress = 100});
            token.ThrowIfCancellationRequested();
            CheckSession();
        }

        private Task<StreamResult> Files(Action<StepInfo> cb, CancellationToken token, params (string Name, byte[] Data)[] files)
        {
            Report(cb, token);
            return Task.FromResult(new StreamResult {Stream = Zip(files)});
        }

        private static (string, byte[])[] EachPage(PageListParam param, Stream stream)
        {
            var pages = Pages(Read(stream));
            return param.PageNumList.Select(n => (Name(param.FileName, $"page{n}"), pages[n - 1])).ToArray();
        }

        /// <summary>
        /// The uploaded archive's entries joined in entry order, under the upload's name.
        /// </summary>
        private static (string, byte[]) Merged(FileParam param, Stream stream)
        {
            using var zip = new ZipArchive(stream);
            var entries = zip.Entries.Select(e => Read(e.Open())).ToList();
            return (Path.ChangeExtension(param.FileName, Path.GetExtension(zip.Entries.FirstOrDefault()?.Name)), Join(entries));
        }

        private static MemoryStream Zip(IEnumerable<(string Name, byte[] Data)> files)
        {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, data) in files)
                {
                    using var entry = zip.CreateEntry(name).Open();
                    entry.Write(data);
                }
            }

            stream.Position = 0;
            return stream;
        }

        private static string Name(string fileName, string mark)
        {
            return $"{Path.GetFileNameWithoutExtension(fileName)}_{mark}{Path.GetExtension(fileName)}";
        }

        private static byte[] Read(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        private static List<byte[]> Pages(byte[] data)
        {
            var pages = new List<byte[]>();
            var start = 0;
            for (var i = 0; i <= data.Length; i++)
            {
                if (i == data.Length || data[i] == FormFeed)
                {
                    pages.Add(data[start..i]);
                    start = i + 1;
                }
            }

            return pages;
        }

        private static byte[] Join(IEnumerable<byte[]> pages)
        {
            return pages.Aggregate((a, b) => a.Append(FormFeed).Concat(b).ToArray());
        }

        private record Document(string FileName, LanguageType TgtLanguage, List<byte[]> Parts)
        {
            /// <summary>
            /// The source name marked with the target language, so "a.docx" becomes "a.English.docx".
            /// </summary>
            public string TgtFileName => $"{Path.ChangeExtension(FileName, null)}.{TgtLanguage}{Path.GetExtension(FileName)}";

            public TgtFileResult Translated(byte[] data)
            {
                return new TgtFileResult {TgtFileName = TgtFileName, Stream = Zip(new[] {("Tgt" + Path.GetExtension(FileName), data)})};
            }
        }
    }
}
