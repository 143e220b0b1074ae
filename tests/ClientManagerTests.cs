/*
 * Drives the static ClientManager the way a caller would, against a BackEndServer on two loopback
 * ports chosen by FreePort: one for the RPC service and one for the chat web login. xUnit builds a
 * new instance for each test. Each test therefore gets its own temporary directory with an "out"
 * target folder, a started server and a fresh ClientManager.Init, and Dispose undoes all three.
 * Tests that need a session call LoginAsync first. Event tests turn a subscription into a Task
 * through Raised and wait on it for at most HeartbeatWait.
 */
using BackEnd;
using Core.ClientService.Client;
using Core.ClientService.DataContract;
using Core.Model;
using Core.Model.PdfConvert;
using Lib.Base;
using NetRpc.Grpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// ClientManager is static: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test hosts the stand-in back end on free loopback ports and drives ClientManager as a caller does.
    /// </summary>
    public class ClientManagerTests : IDisposable
    {
        /// <summary>
        /// Three pages split by form feeds. The assertions expect the back end to treat each \f as
        /// a page break, so one page per part gives p1, p2 and p3, and a merge joins them back with
        /// \f.
        /// </summary>
        private const string Doc = "p1\fp2\fp3";
        /// <summary>
        /// Longest wait for an event that comes only from a later attempt, such as Connected after
        /// a failed connect or DisConnected after the server stops.
        /// </summary>
        private static readonly TimeSpan HeartbeatWait = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Both ports stay fixed for the instance, so a test that disposes and restarts the server
        /// comes back on the port ClientManager.Init was given.
        /// </summary>
        private readonly int _port = FreePort();
        private readonly int _webPort = FreePort();
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Target folder under _dir, kept apart from the source files so tests can assert it holds
        /// only what a call wrote.
        /// </summary>
        private readonly string _tgt;
        /// <summary>
        /// Not readonly: connection tests dispose the server and start a new one on the same ports,
        /// and Dispose then disposes whichever one is current.
        /// </summary>
        private BackEndServer _server;

        public ClientManagerTests()
        {
            _tgt = Path.Combine(_dir, "out");
            Directory.CreateDirectory(_tgt);
            _server = new BackEndServer(_port, _webPort);
            ClientManager.Init("127.0.0.1", _port, Path.Combine(_dir, "temp"));
        }

        public void Dispose()
        {
            // ClientManager is static, so Close here keeps one test's connection state from
            // carrying into the next; the recursive delete removes everything under _dir.
            ClientManager.Close();
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task Connect_ThrowsWithNoServer_ThenRaisesConnectedOnceTheServerIsUp()
        {
            // Stopping the server first leaves nothing listening on _port, so the connect is
            // refused and surfaces as a SocketException.
            _server.Dispose();
            await Assert.ThrowsAsync<SocketException>(ClientManager.ConnectAsync);
            // Subscribed only after the failure, so the task completes only if ClientManager keeps
            // trying on its own and reaches the restarted server within HeartbeatWait; otherwise
            // WaitAsync throws TimeoutException.
            var connected = Raised(h => ClientManager.Connected += h);

            _server = new BackEndServer(_port, _webPort);

            await connected.WaitAsync(HeartbeatWait);
        }

        [Fact]
        public async Task DisConnected_IsRaisedWhenTheServerGoesAway()
        {
            var connected = Raised(h => ClientManager.Connected += h);
            await ClientManager.ConnectAsync();
            // Connected is expected to be raised during ConnectAsync itself, not later.
            Assert.True(connected.IsCompleted);
            // Subscribed after connecting, so only a loss after this point counts.
            var disConnected = Raised(h => ClientManager.DisConnected += h);

            _server.Dispose();

            await disConnected.WaitAsync(HeartbeatWait);
        }

        [Fact]
        public async Task Close_StopsTheHeartbeats_AndConnectWorksAgain()
        {
            await ClientManager.ConnectAsync();
            var disConnected = Raised(h => ClientManager.DisConnected += h);

            ClientManager.Close();
            _server.Dispose();

            // WhenAny must finish with the delay rather than DisConnected, so this test always
            // takes at least HeartbeatWait.
            Assert.NotSame(disConnected, await Task.WhenAny(disConnected, Task.Delay(HeartbeatWait)));
            _server = new BackEndServer(_port, _webPort);
            var connected = Raised(h => ClientManager.Connected += h);
            // A fresh server on the same ports must be reachable again, which shows Close left
            // ClientManager reusable.
            await ClientManager.ConnectAsync();
            Assert.True(connected.IsCompleted);
        }

        [Fact]
        public async Task Login_ChecksThePassword()
        {
            await ClientManager.ConnectAsync();

            Assert.Equal("plain", (await ClientManager.LoginAsync("plain", "plain-pwd", LoginApp.Client)).UserName);
            // The service's exception type and message are expected to reach the caller unchanged.
            var wrong = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ClientManager.LoginAsync("plain", "bad", LoginApp.Client));
            Assert.Equal("Wrong password for plain.", wrong.Message);
        }

        [Fact]
        public async Task Login_FollowsTheUsersEncryptionType()
        {
            await ClientManager.ConnectAsync();
            var code = HardwareHelper.GetHardwareInformation().code;

            // The dongle account is expected to fail with InvalidOperationException, the exception
            // Dongle.EncryptionData throws when no dongle is attached.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ClientManager.LoginAsync("dongle", "dongle-pwd", LoginApp.Client));
            await ClientManager.LoginAsync("dongle-mc", "dongle-mc-pwd", LoginApp.Client);
            await ClientManager.LoginAsync("mc", "mc-pwd", LoginApp.Client);

            // Only the two successful logins are recorded, each with this machine's hardware code,
            // so the failed login left no entry on the server.
            Assert.Equal(new[] {("dongle-mc", code), ("mc", code)}, _server.Service.Logins);
        }

        [Fact]
        public async Task AccountLoginedOnOtherPlace_IsRaisedByTheNextCallAfterAnotherClientLogsIn()
        {
            await LoginAsync();
            var raised = Raised(h => ClientManager.AccountLoginedOnOtherPlace += h);
            // A second client built directly on the RPC layer. 60000 and 10000 are its timeout and
            // heartbeat intervals in milliseconds, and its heartbeat is never started.
            using var other = NetRpcManager.CreateClientProxy<IClientService>("127.0.0.1", _port, null, null, true, 60000, 10000);
            // The second client takes the session id that GetUserType returns for plain and sends
            // it as the sid header on its calls.
            other.Context.DefaultHeader.CopyFrom(new Dictionary<string, object> {["sid"] = (await other.Proxy.GetUserType("plain")).SessionId});
            await other.Proxy.LoginAsync("plain", "plain-pwd", LoginApp.Client, DomainType.Trans, null, null, null);

            // ClientManager's next call, here a manual heartbeat, is expected to fail with
            // UserLoginedOnOtherPlaceException and to have raised the event by the time it throws.
            await Assert.ThrowsAsync<UserLoginedOnOtherPlaceException>(ClientManager.Proxy.HeartbeatAsync);
            Assert.True(raised.IsCompleted);
        }

        [Fact]
        public async Task MergeTranslateFile_TranslatesEachPartAndMergesTheDocx()
        {
            await LoginAsync();
            var steps = new List<StepInfo<CS_MergeTranslateStep>>();
            var parts = new List<string>();
            var count = 0;

            // With splitPages 1, the three-page document becomes three parts, each reported
            // through splitCount, splitFileTranslated and the step callback.
            var res = await ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, WriteFile("doc.docx", Doc), _tgt, TgtFileTypeForPdfOrImage.Docx,
                LanguageType.Chinese, LanguageType.English, splitPages: 1, cb: steps.Add, splitCount: c => count = c, splitFileTranslated: parts.Add);

            Assert.Equal(3, count);
            Assert.Equal(new[] {"p1", "p2", "p3"}, parts.Select(File.ReadAllText));
            // The result lands in _tgt, named after the source file and the target language.
            Assert.Equal(Path.Combine(_tgt, "doc.English(3).docx"), res);
            Assert.Equal(Doc, File.ReadAllText(res));
            // SubStep counts parts as index/total, here the second of three at its download.
            Assert.Contains(steps, s => s.Step == CS_MergeTranslateStep.TranslateFile && s.SubStep == "2/3 Download");
            Assert.Equal(CS_MergeTranslateStep.EndStep, steps.Last().Step);
        }

        [Theory]
        [InlineData("doc.docx", null, "p1\fp2\fp3")]
        [InlineData("doc.txt", 1, "p3")]
        public async Task MergeTranslateFile_MergesOnlySeveralDocxOrPptxParts(string name, int? splitPages, string result)
        {
            await LoginAsync();

            // A docx without splitPages comes back whole. A txt split per page is not merged, so
            // the result holds only the last part, p3.
            var res = await ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, WriteFile(name, Doc), _tgt, TgtFileTypeForPdfOrImage.Docx,
                LanguageType.Chinese, LanguageType.English, splitPages: splitPages);

            Assert.Equal(result, File.ReadAllText(res));
        }

        [Fact]
        public async Task TranslateFileByFileLibId_ExportsUnderAFreeName()
        {
            await LoginAsync();
            // This first translation, written to _dir, gives the server a translated file for
            // TranslateFileByFileLibId to fetch; doc.English.docx in _tgt is then taken by other
            // content.
            await ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, WriteFile("doc.docx", Doc), _dir, TgtFileTypeForPdfOrImage.Docx,
                LanguageType.Chinese, LanguageType.English);
            File.WriteAllText(Path.Combine(_tgt, "doc.English.docx"), "kept");

            var res = await ClientManager.TranslateFileByFileLibId(Guid.NewGuid(), 1, _tgt, false, null, false, TranslateMode.FulltextTranslate);

            // The taken name gets the suffix (1) instead of being overwritten.
            Assert.Equal(Path.Combine(_tgt, "doc.English(1).docx"), res);
            Assert.Equal(Doc, File.ReadAllText(res));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(_tgt, "doc.English.docx")));
        }

        [Fact]
        public async Task TranslateFileByFileLibId_RefusesATargetNameThatClimbsOutOfTgtDir()
        {
            await LoginAsync();
            using var other = NetRpcManager.CreateClientProxy<IClientService>("127.0.0.1", _port, null, null, true, 60000, 10000);
            // Uploaded without logging in. This name would resolve from _tgt (_dir/out) to
            // _dir/evil.docx.
            var param = new PreTranslateFileParam {MessageId = Guid.NewGuid(), FileName = "../evil.docx"};
            await other.Proxy.PreTranslateFileAsync(param, new MemoryStream(new byte[] {1}), _ => { }, default);

            // Fetching it must throw ArgumentException and write nothing. _dir holds no files of
            // its own in this test, only subfolders, so any file there would have come from the
            // climb.
            await Assert.ThrowsAsync<ArgumentException>(() => ClientManager.TranslateFileByFileLibId(Guid.NewGuid(), 1, _tgt, false, null, false, TranslateMode.FulltextTranslate));
            Assert.Empty(Directory.GetFiles(_dir));
        }

        /// <summary>
        /// Each row names the call, then pairs of file name and content expected in _tgt, sorted by
        /// name; for example, ExtractPdfPages with pages 1 and 3 expects doc_page1.pdf holding p1
        /// and doc_page3.pdf holding p3.
        /// </summary>
        [Theory]
        [InlineData("PdfConvert", "doc_ToWord_Ocr.pdf", Doc)]
        [InlineData("ToPdf", "doc.pdf", Doc)]
        [InlineData("PdfToImagePdf", "doc_image.pdf", Doc)]
        [InlineData("ExtractPdfPages", "doc_page1.pdf", "p1", "doc_page3.pdf", "p3")]
        [InlineData("PdfRotate", "doc_p2r90.pdf", Doc)]
        [InlineData("SplitPdf", "doc_page2.pdf", "p2")]
        [InlineData("MergePdf", "MergePdf.pdf", "A\fB")]
        [InlineData("MergeWord", "MergeWord.docx", "A\fB")]
        [InlineData("SplitWord", "doc_page2.docx", "p2", "doc_page3.docx", "p3")]
        [InlineData("EncryptPdf", "doc_encrypted.pdf", "o\nm\n" + Doc)]
        [InlineData("DecryptPdf", "doc_decrypted.pdf", Doc)]
        public async Task PdfAndWordCalls_LandTheServersFilesInTgtDir(string call, params string[] expected)
        {
            await LoginAsync();
            var steps = new List<CS_PdfConvertStep>();
            Action<StepInfo<CS_PdfConvertStep>> cb = s => steps.Add(s.Step);
            var id = Guid.NewGuid();
            // Word calls need a docx source. DecryptPdf gets the two password lines that
            // EncryptPdf is expected to prepend.
            var src = WriteFile(call.Contains("Word") ? "doc.docx" : "doc.pdf", call == "DecryptPdf" ? "o\nm\n" + Doc : Doc);
            var ext = Path.GetExtension(src);
            // Inputs for the two merge calls only, written to _dir so they never show up among
            // _tgt's files.
            var list = new List<string> {WriteFile("a" + ext, "A"), WriteFile("b" + ext, "B")};

            await (call switch
            {
                "PdfConvert" => ClientManager.PdfConvertAsync(id, src, _tgt, LanguageType.English, PdfConvertType.ToWord, PdfConvertMode.Ocr, PdfFixSettings.None, 10, cb),
                "ToPdf" => ClientManager.ToPdfAsync(id, src, _tgt, cb),
                "PdfToImagePdf" => ClientManager.PdfToImagePdfAsync(id, src, _tgt, cb),
                "ExtractPdfPages" => ClientManager.ExtractPdfPagesAsync(id, src, _tgt, new List<int> {1, 3}, cb),
                "PdfRotate" => ClientManager.PdfRotateAsync(id, src, _tgt, new List<PdfPageRotate> {new PdfPageRotate {PageNum = 2, Rotate = 90}}, cb),
                "SplitPdf" => ClientManager.SplitPdfAsync(id, src, _tgt, new List<int> {2}, cb),
                "MergePdf" => ClientManager.MergePdfAsync(id, list, _tgt, cb),
                "MergeWord" => ClientManager.MergeWordAsync(id, list, _tgt, cb),
                "SplitWord" => ClientManager.SplitWordAsync(id, src, _tgt, new List<int> {2, 3}, cb),
                "EncryptPdf" => ClientManager.EncryptPdfAsync(id, src, _tgt, "o", "m", cb),
                _ => ClientManager.DecryptPdfAsync(id, src, _tgt, "o", null, cb)
            });

            // Sorted and flattened to name, content, name, content to line up with the params
            // array.
            var files = Directory.GetFiles(_tgt).Order().SelectMany(f => new[] {Path.GetFileName(f), File.ReadAllText(f)});
            Assert.Equal(expected, files);
            // Distinct keeps the order of first appearance, so a step may repeat but the steps
            // must first appear as Convert, Download, EndStep.
            Assert.Equal(new[] {CS_PdfConvertStep.Convert, CS_PdfConvertStep.Download, CS_PdfConvertStep.EndStep}, steps.Distinct());
        }

        [Fact]
        public async Task DecryptPdf_FailsOnAWrongOpenPassword()
        {
            await LoginAsync();

            // The file carries o as its first password line, so the open password x is expected to
            // be refused, leaving _tgt empty.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ClientManager.DecryptPdfAsync(Guid.NewGuid(), WriteFile("doc.pdf", "o\nm\n" + Doc), _tgt, "x", null));
            Assert.Empty(Directory.GetFiles(_tgt));
        }

        [Fact]
        public async Task GetWordPageCount_ReturnsTheServersCount()
        {
            await LoginAsync();

            // The two form feeds in Doc give three pages.
            Assert.Equal(3, await ClientManager.GetWordPageCountAsync(Guid.NewGuid(), WriteFile("doc.docx", Doc), _tgt));
        }

        [Fact]
        public async Task ImportMemoryLib_StoresTheFileUnderTheId()
        {
            await LoginAsync();

            await ClientManager.ImportMemoryLibAsync(Guid.NewGuid(), 42, WriteFile("memory.tmx", "tm"));

            // File.WriteAllText writes UTF-8 with no byte order mark, so the stored bytes equal
            // the UTF-8 literal.
            Assert.Equal("tm"u8.ToArray(), _server.Service.MemoryLib[42]);
        }

        [Fact]
        public async Task CreateChatUrl_CarriesTheLoginsToken_AndARefusedLoginThrows()
        {
            var baseAddress = $"http://127.0.0.1:{_webPort}/";

            // Goes to the web port's login, not the RPC service, so no ConnectAsync is needed.
            var url = await ClientManager.CreateChatUrl(baseAddress, "plain", "plain-pwd");

            // BackEndServer answers a GUID in N format, 32 lowercase hex digits, which must appear
            // as the token query value.
            Assert.Matches($"^{baseAddress}chat\\?token=[0-9a-f]{{32}}$", url);
            // The 401 for a wrong password is expected to surface as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => ClientManager.CreateChatUrl(baseAddress, "plain", "bad"));
        }

        [Fact]
        public async Task ACancelledCallStops()
        {
            await LoginAsync();
            using var cts = new CancellationTokenSource();

            // The progress callback cancels the token at the first step, so the call stops
            // partway. ThrowsAnyAsync also accepts TaskCanceledException, and no file may reach
            // _tgt.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, WriteFile("doc.docx", Doc), _tgt,
                TgtFileTypeForPdfOrImage.Docx, LanguageType.Chinese, LanguageType.English, cb: _ => cts.Cancel(), token: cts.Token));
            Assert.Empty(Directory.GetFiles(_tgt));
        }

        /// <summary>
        /// Static because ClientManager is static; it connects before logging in as plain.
        /// </summary>
        private static async Task LoginAsync()
        {
            await ClientManager.ConnectAsync();
            await ClientManager.LoginAsync("plain", "plain-pwd", LoginApp.Client);
        }

        private string WriteFile(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Completes on the first raise; TrySetResult ignores later raises instead of throwing.
        /// </summary>
        private static Task Raised(Action<EventHandler> subscribe)
        {
            var raised = new TaskCompletionSource();
            subscribe((_, _) => raised.TrySetResult());
            return raised.Task;
        }

        /// <summary>
        /// Binding port 0 makes the system pick a free port, which is read and then released so the
        /// server can bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
