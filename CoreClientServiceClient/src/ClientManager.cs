/*
 * Wraps one RPC client proxy to a remote service behind static methods for connecting, logging in,
 * translating documents and running document conversions. Init must run first to set host, port
 * and a temp folder, and ConnectAsync must run before any other call, because every call goes
 * through the single proxy it creates. File operations share one flow: open the source file,
 * upload it with progress, download the reply stream as a zip into a temp folder, extract it, then
 * copy the result into the caller's target folder. Connection, disconnection and account-conflict
 * notices from the proxy are re-raised as static events.
 */
using Core.ClientService.DataContract;
using Core.Model;
using Lib.Base;
using Lib.Log;
using NetRpc;
using NetRpc.Grpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using ChatUrlClient;
using Lib.Transfer;
using Core.Model.PdfConvert;

namespace Core.ClientService.Client
{
    /// <summary>
    /// All state is static, so there is one connection per process. A second ConnectAsync disposes
    /// the previous proxy before creating a new one.
    /// </summary>
    public static class ClientManager
    {
        #region fields & props & event

        /// <summary>
        /// Set by Init and read only by ConnectAsync, so changing it takes effect on the next
        /// connect.
        /// </summary>
        static string _host;
        static int _port;
        /// <summary>
        /// Root for all temp folders made by GetNewTempDir and GetTgtDir. It is never empty after
        /// Init, because Init falls back to the personal folder.
        /// </summary>
        static string _tempFolder;
        /// <summary>
        /// Null until the first ConnectAsync. Proxy, LoginAsync and the heartbeat handler all
        /// dereference it without a check.
        /// </summary>
        static ClientProxy<IClientService> _clientProxy;
        /// <summary>
        /// The category name comes from nameof(ClientProxy), so log lines carry that label rather
        /// than this class's name.
        /// </summary>
        private static readonly LogWrapper Log = new LogWrapper(nameof(ClientProxy), false);
        /// <summary>
        /// PEM certificate text passed to CreateClientProxy together with the name after it, for
        /// the secured channel.
        /// </summary>
        private const string _publicKey = @"-----BEGIN CERTIFICATE-----
MIIDJjCCAg4CAQEwDQYJKoZIhvcNAQELBQAwWDELMAkGA1UEBhMCQ04xCzAJBgNV
BAgMAlNDMQswCQYDVQQHDAJDRDENMAsGA1UECgwERVNPTjEMMAoGA1UECwwDQ1RD
MRIwEAYDVQQDDAlDVENSb290Q0EwIBcNMTkwNjExMDgxMTAxWhgPMjExOTA1MTgw
ODExMDFaMFgxCzAJBgNVBAYTAkNOMQswCQYDVQQIDAJTQzELMAkGA1UEBwwCQ0Qx
DTALBgNVBAoMBEVTT04xDDAKBgNVBAsMA0NUQzESMBAGA1UEAwwJQ1RDUm9vdENB
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAmTy1PKXjSeQXkzHFBlNI
UEJwaAG/0h44bSl/IAbuYeAJ6mjngbxYDsimJmF5UgboFdMro8RMJ2swkiMFk1Wr
K6z+dsLQKPYL2I71hSkSBYkd3rAPYKSgfOSrw4S/kF/DcYzoai46mQvbKzSvjXvv
nSMPVcDxdO+as7J+836Y0WnjAyFtf3HMbhTrx1DcsZ81zNKT68Dgv/nLSLdVPqB2
5J2SfLj3Zq9vPTWj9n5T7Tzq3dA+BtyOEG1oN5CHKoeHu5gX8Q3VBJ2Z2QZmk91z
ticGWxJK5NXZMq6OUSPXpoRSKXk7UwGOnjVgjIUxHLSrW9gy2tnAXDWZ5nSTwxyU
KQIDAQABMA0GCSqGSIb3DQEBCwUAA4IBAQAzQmQqfBgqA+ENNgXsUhQikCTRiz4G
pyOvgQ3up7LPWsDIY4PXu5yJDoe5B5byn0TqEy+sFakgMrGt+/su/ebz8LHAU6ZL
Y8palk8Q7lAoTy8l4Upp6u58OBp4JsrXlv5pEnUF+58DOTDx04flF7Tqa2O0SYKd
QDzCVLhloIRGsYhsZTn68T4mxE0D1IY0Rq8vcUDN7Gc7P9DNXMccuN1+xDmw6WuB
ByfjhMbRH4gpPjerGB6TJNOXKF/E3PU671P6vASjeRcGLSHVcIKeBzF0MfmjDa1H
D0QfeuekYZQ59b1CIeTx1qvacFx+OOqC7qFuR1y2vbZ5jBpj2Pq6iiNj
-----END CERTIFICATE-----";

        /// <summary>
        /// Raised with a null sender, since the class is static. The same holds for the other two
        /// events.
        /// </summary>
        public static event EventHandler Connected;

        public static event EventHandler DisConnected;

        /// <summary>
        /// Raised only when the proxy reports a UserLoginedOnOtherPlaceException through its
        /// exception event.
        /// </summary>
        public static event EventHandler AccountLoginedOnOtherPlace;

        /// <summary>
        /// Throws NullReferenceException if ConnectAsync has not run, because _clientProxy is still
        /// null.
        /// </summary>
        public static IClientService Proxy => _clientProxy.Proxy;

        #endregion

        #region public

        /// <summary>
        /// Only stores settings and opens no connection. ConnectAsync reads host and port later.
        /// </summary>
        public static void Init(string host, int port, string tempFolder)
        {
            Log.Info($@"ClientManager Init start. {host}, {tempFolder}");

            _host = host;
            _port = port;

            // Null and "" are treated alike. Both fall back to the user's personal folder, so temp
            // paths always have a root.
            if (string.IsNullOrEmpty(tempFolder))
            {
                _tempFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            else
            {
                _tempFolder = tempFolder;
            }

            Log.Info($@"ClientManager Init end");
        }

        /// <summary>
        /// Builds a new proxy and hooks its events before the first heartbeat, so a Connected or
        /// DisConnected raised by that heartbeat already reaches the handlers below.
        /// </summary>
        public static async Task ConnectAsync()
        {
            Log.Info($@"Close before Connect, start.");
            // Disposes any earlier proxy, so its timers and events stop before the field is
            // replaced. On the first call the field is null and nothing happens.
            Close();
            Log.Info($@"Connect, start.");

            // The two numeric arguments are passed through unchanged to the proxy factory.
            _clientProxy = NetRpcManager.CreateClientProxy<IClientService>(_host, _port, _publicKey, "CTCRootCA", true, 1200000, 10000);

            // The proxy calls this handler for each periodic heartbeat. The handler sends the
            // heartbeat RPC through the current proxy.
            _clientProxy.Heartbeat += ClientProxyHeartbeat;
            _clientProxy.Connected += ClientProxyConnected;
            _clientProxy.DisConnected += ClientDisConnected;
            _clientProxy.ExceptionInvoked += ClientExceptionInvoked;

            Log.Info($@"Connect, HeartbeatAsync.");
            // The first heartbeat is awaited so connection failures surface to the caller. The
            // finally block still starts periodic heartbeats when that first call throws, and the
            // exception then propagates.
            try
            {
                await _clientProxy.HeartbeatAsync();
            }
            finally
            {
                _clientProxy.StartHeartbeat(false);
            }
            Log.Info($@"Connect, end.");
        }
        
        /// <summary>
        /// Leaves _clientProxy pointing at the disposed instance, so calls made after Close and
        /// before the next ConnectAsync use a disposed proxy.
        /// </summary>
        public static void Close()
        {
            Log.Info($@"Close, start.");
            _clientProxy?.Dispose();
            Log.Info($@"Close, end.");
        }

        /// <summary>
        /// Runs as two RPCs. GetUserType returns a session id and the user's encryption flags.
        /// Those flags decide whether dongle data, machine data, both or neither are attached to
        /// the actual login call.
        /// </summary>
        public static async Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type = DomainType.Trans, string twoLetterISOLanguageName = null)
        {
            var response = await Proxy.GetUserType(userName);
            // Copies "sid" into the default header, so this call and every later call on this
            // proxy carries the session id from GetUserType.
            _clientProxy.Context.DefaultHeader.CopyFrom(new Dictionary<string, object>
            {
                ["sid"] = response.SessionId
            });

            byte[] runtime = null;
            MachineCode machinecode = null;

            // Both flags set: the dongle step is best-effort here. If it throws, runtime stays
            // null and login goes on with machine data only.
            if (response.Type.HasFlag(UserEncryptionType.DongleUser) &&
                response.Type.HasFlag(UserEncryptionType.DongleMachineCode))
            {
                try
                {
                    runtime = Dongle.EncryptionData(response.DongleUserPassword, response.DongleToken);
                }
                catch
                {
                    // ignored
                }

                // Hardware details are read and packed into a MachineCode sent with the login.
                var (code, mac, computerName) = HardwareHelper.GetHardwareInformation();
                machinecode = new MachineCode {Code = code, ComputerName = computerName, Mac = mac};
            } else if (response.Type.HasFlag(UserEncryptionType.DongleUser))
            {
                // Dongle-only users: unlike the combined branch, an exception here is not caught
                // and aborts the login.
                runtime = Dongle.EncryptionData(response.DongleUserPassword, response.DongleToken);
            }
            else if (response.Type.HasFlag(UserEncryptionType.DongleMachineCode))
            {
                var (code, mac, computerName) = HardwareHelper.GetHardwareInformation();
                machinecode = new MachineCode {Code = code, ComputerName = computerName, Mac = mac};
            }

            // When neither flag is set, runtime and machinecode stay null and are sent as null.
            return await Proxy.LoginAsync(userName, password, app, type, runtime, machinecode, twoLetterISOLanguageName);
        }

        /// <summary>
        /// Three phases in order: a pre-translate call uploads the file and returns how many split
        /// parts the server made, each part is translated and downloaded by index, and for some
        /// formats the parts are merged. The returned path is the merged file, or else the last
        /// part downloaded.
        /// </summary>
        public static async Task<string> MergeTranslateFileAsync(Guid messageId, bool isDetectSrcLanguage, string srcFullPath,
            string tgtDir, TgtFileTypeForPdfOrImage tgtFileTypeForPdfOrImage, LanguageType srcLanguageType,
            LanguageType tgtLanguageType, bool isBilingual = false, bool? isSrcBefore = null,
            string engineType = null, bool isSaveDebugXlsx = false, TranslateMode translateMode = TranslateMode.FulltextTranslate,
            int? splitPages = null, int? previousPages = null,
            Action<StepInfo<CS_MergeTranslateStep>> cb = null, Action<int> splitCount = null, 
            Action<string> splitFileTranslated = null, CancellationToken token = default)
        {
            // Pre-translate progress is reported as the PreTranslateFile step. The returned count
            // is the number of parts to fetch below.
            var count = await PreTranslateFileAsync(messageId, isDetectSrcLanguage, srcFullPath, tgtFileTypeForPdfOrImage, srcLanguageType, tgtLanguageType, isBilingual, isSrcBefore, engineType,
                isSaveDebugXlsx, translateMode, splitPages, previousPages, i => cb?.Set(CS_MergeTranslateStep.PreTranslateFile, i), token);
            splitCount?.Invoke(count);
            // The step value for each part depends on the count, so per-part progress is reported
            // under the step chosen for that split size.
            var mStep = Prog.Get_CS_MergeTranslateStep(count);

            string tgtRawPath = null;
            // Parts are fetched one after another, and tgtRawPath keeps only the last one. With
            // count 0 the loop never runs and tgtRawPath stays null.
            for (var i = 0; i < count; i++)
            {
                tgtRawPath = await TranslateFileAsync(messageId, i, tgtDir, e => cb?.Set(mStep, i, e), token);
                splitFileTranslated?.Invoke(tgtRawPath);
            }

            // Example: count 3 with parts ending in ".docx" triggers a merge. Count 1 returns the
            // single part. ".pdf" parts with count 3 return the third part's path unmerged.
            if (NeedMergeFile(tgtRawPath, count))
            {
                tgtRawPath = await MergeFileAsync(messageId, tgtDir, i => cb?.Set(CS_MergeTranslateStep.MergeFile, i), token);
            }

            cb.Set(CS_MergeTranslateStep.EndStep);

            return tgtRawPath;
        }

        /// <summary>
        /// The conversion options are copied into one parameter object. Only the file name, not the
        /// full path, is sent with the uploaded bytes.
        /// </summary>
        public static async Task PdfConvertAsync(Guid messageId, string srcFullPath, string tgtDir, LanguageType lang, PdfConvertType pdfConvertType, PdfConvertMode pdfConvertMode, PdfFixSettings pdfFixSettings, int blockSize, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var pdfConvertParam = new PdfConvertParam();
            pdfConvertParam.MessageId = messageId;
            pdfConvertParam.FileName = Path.GetFileName(srcFullPath);
            pdfConvertParam.PdfConvertType = pdfConvertType;
            pdfConvertParam.PdfConvertMode = pdfConvertMode;
            pdfConvertParam.PdfFixSettings = pdfFixSettings;
            pdfConvertParam.BlockSize = blockSize;
            pdfConvertParam.Language = lang;
            string zipFullPath;
            string tempDir;
            // FileShare.ReadWrite lets the source be read while another process still has it open
            // for writing.
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Server-side step progress is converted to CS_PdfConvertStep values before
                // reaching cb. Upload and conversion finish before the reply stream is returned.
                var response = await Proxy.PdfConvertAsync(pdfConvertParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                // Disposing the reply stream ends the server download after it has been fully
                // written to disk.
                using (response.Stream)
                {
                    // The reply is saved as Download.zip in a timestamp-named folder under the
                    // temp root.
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            // Extracts into a "tgt" subfolder, so the downloaded zip does not end up among the
            // copied results.
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            // Only the extracted files are copied into tgtDir. The temp folder and zip stay under
            // the temp root.
            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Same upload, download, extract and copy flow as PdfConvertAsync. It differs only in the
        /// parameter type and the RPC it calls.
        /// </summary>
        public static async Task ToPdfAsync(Guid messageId, string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var toPdfParam = new ToPdfParam();
            toPdfParam.MessageId = messageId;
            toPdfParam.FileName = Path.GetFileName(srcFullPath);

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.ToPdfAsync(toPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Reuses ToPdfParam with a different RPC. Only the message id and file name are sent.
        /// </summary>
        public static async Task PdfToImagePdfAsync(Guid messageId, string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var toPdfParam = new ToPdfParam();
            toPdfParam.MessageId = messageId;
            toPdfParam.FileName = Path.GetFileName(srcFullPath);

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.PdfToImagePdfAsync(toPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// pageNumList is sent as-is. Which page numbers are valid, and from what base, is left to
        /// the server.
        /// </summary>
        public static async Task ExtractPdfPagesAsync(Guid messageId, string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var extractPdfParam = new ExtractPdfParam();
            extractPdfParam.MessageId = messageId;
            extractPdfParam.FileName = Path.GetFileName(srcFullPath);
            extractPdfParam.PageNumList = pageNumList;

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.ExtractPdfPagesAsync(extractPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Each PdfPageRotate entry in rotateList is passed to the server unchanged. The rest
        /// follows the shared download, extract and copy flow.
        /// </summary>
        public static async Task PdfRotateAsync(Guid messageId, string srcFullPath, string tgtDir,List<PdfPageRotate> rotateList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var pdfRotateParam = new PdfRotateParam();
            pdfRotateParam.MessageId = messageId;
            pdfRotateParam.FileName = Path.GetFileName(srcFullPath);
            pdfRotateParam.RotateList = rotateList;

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.PdfRotateAsync(pdfRotateParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Same flow as ExtractPdfPagesAsync. The page list is sent in a SplitPdfParam to the split
        /// RPC.
        /// </summary>
        public static async Task SplitPdfAsync(Guid messageId, string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var splitPdfParam = new SplitPdfParam();
            splitPdfParam.MessageId = messageId;
            splitPdfParam.FileName = Path.GetFileName(srcFullPath);
            splitPdfParam.PageNumList = pageNumList;

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.SplitPdfAsync(splitPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Several inputs are uploaded as one zip. Entries are named by list index plus the
        /// original extension, so the server sees order and never two entries with the same name.
        /// </summary>
        public static async Task MergePdfAsync(Guid messageId, List<string> srcFullPathList, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            // Unlike the other temp folders, this one must exist before ZipFile.Open creates a
            // file in it.
            var uploadTempDir = GetNewTempDir();
            if (!Directory.Exists(uploadTempDir))
            {
                Directory.CreateDirectory(uploadTempDir);
            }

            var zipPath = Path.Combine(uploadTempDir, @"MergePdf.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (var i = 0; i < srcFullPathList.Count; i++)
                {
                    // Example: ["a.pdf", "dir/b.pdf"] becomes entries "0.pdf" and "1.pdf". A path
                    // that does not exist makes CreateEntryFromFile throw before any upload.
                    zip.CreateEntryFromFile(srcFullPathList[i], i + Path.GetExtension(srcFullPathList[i]));
                }
            }

            var mergePdfParam = new MergePdfParam();
            mergePdfParam.MessageId = messageId;
            mergePdfParam.FileName = Path.GetFileName(zipPath);

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(zipPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.MergePdfAsync(mergePdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            // The upload zip is removed once the download has finished, and before extraction. The
            // download folder is kept.
            await FileHelper.DeleteDirectoryAsync(uploadTempDir);

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Same index-named zip upload as MergePdfAsync, sent to the Word merge RPC.
        /// </summary>
        public static async Task MergeWordAsync(Guid messageId, List<string> srcFullPathList, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var uploadTempDir = GetNewTempDir();
            if (!Directory.Exists(uploadTempDir))
            {
                Directory.CreateDirectory(uploadTempDir);
            }

            var zipPath = Path.Combine(uploadTempDir, @"MergeWord.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (var i = 0; i < srcFullPathList.Count; i++)
                {
                    zip.CreateEntryFromFile(srcFullPathList[i], i + Path.GetExtension(srcFullPathList[i]));
                }
            }

            var mergeWordParam = new MergeWordParam();
            mergeWordParam.MessageId = messageId;
            mergeWordParam.FileName = Path.GetFileName(zipPath);

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(zipPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.MergeWordAsync(mergeWordParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            await FileHelper.DeleteDirectoryAsync(uploadTempDir);

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Page-list split for Word files, following the shared download, extract and copy flow.
        /// </summary>
        public static async Task SplitWordAsync(Guid messageId, string srcFullPath, string tgtDir, List<int> pageNumList, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var splitWordParam = new SplitWordParam();
            splitWordParam.MessageId = messageId;
            splitWordParam.FileName = Path.GetFileName(srcFullPath);
            splitWordParam.PageNumList = pageNumList;

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.SplitWordAsync(splitWordParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Returns the server's count directly with no download. tgtDir is accepted but not read.
        /// </summary>
        public static async Task<int> GetWordPageCountAsync(Guid messageId, string srcFullPath, string tgtDir, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var wordPageParam = new WordPageParam();
            wordPageParam.MessageId = messageId;
            wordPageParam.FileName = Path.GetFileName(srcFullPath);

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.GetWordPageCountAsync(wordPageParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                // EndStep is reported while the upload stream is still open, just before the count
                // is returned.
                cb?.Set(CS_PdfConvertStep.EndStep);

                return response;
            }
        }

        /// <summary>
        /// Both passwords travel in the parameter object. The encrypted result comes back as a zip
        /// like the other conversions.
        /// </summary>
        public static async Task EncryptPdfAsync(Guid messageId, string srcFullPath, string tgtDir, string openPwd, string modifyPwd, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var encryptPdfParam = new EncryptPdfParam();
            encryptPdfParam.MessageId = messageId;
            encryptPdfParam.FileName = Path.GetFileName(srcFullPath);
            encryptPdfParam.OpenPwd = openPwd;
            encryptPdfParam.ModifyPwd = modifyPwd;

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.EncryptPdfAsync(encryptPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Mirrors EncryptPdfAsync with the decrypt RPC. The returned zip is handled the same way.
        /// </summary>
        public static async Task DecryptPdfAsync(Guid messageId, string srcFullPath, string tgtDir, string openPwd, string modifyPwd, Action<StepInfo<CS_PdfConvertStep>> cb = null, CancellationToken token = default)
        {
            var decryptPdfParam = new DecryptPdfParam();
            decryptPdfParam.MessageId = messageId;
            decryptPdfParam.FileName = Path.GetFileName(srcFullPath);
            decryptPdfParam.OpenPwd = openPwd;
            decryptPdfParam.ModifyPwd = modifyPwd;

            string zipFullPath;
            string tempDir;
            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var response = await Proxy.DecryptPdfAsync(decryptPdfParam, stream, i => cb?.Invoke(i.To<CS_PdfConvertStep>()), token);
                using (response.Stream)
                {
                    tempDir = GetNewTempDir();
                    zipFullPath = Path.Combine(tempDir, "Download.zip");
                    await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_PdfConvertStep.Download, i), token);
                }
            }

            var tgtPath = Path.Combine(tempDir, "tgt");
            ZipFile.ExtractToDirectory(zipFullPath, tgtPath);

            DirectoryHelper.CopyFolder(tgtPath, tgtDir);

            cb?.Set(CS_PdfConvertStep.EndStep);
        }

        /// <summary>
        /// Upload only: nothing is downloaded or returned.
        /// </summary>
        public static async Task ImportMemoryLibAsync(Guid messageId, long memoryLibId, string srcFullPath, CancellationToken token = default)
        {
            var importMemoryLibParam = new ImportMemoryLibParam();
            importMemoryLibParam.MessageId = messageId;
            importMemoryLibParam.MemoryLibId = memoryLibId;
            importMemoryLibParam.InputFileName = Path.GetFileName(srcFullPath);

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Progress from the server is discarded through an empty callback.
                await Proxy.ImportMemoryLibAsync(importMemoryLibParam, stream, i => { }, token);
            }
        }

        /// <summary>
        /// Translates a file the server already stores, found by fileLibId, so nothing is uploaded.
        /// The reply zip holds the result under the entry name "Tgt" plus the target extension.
        /// </summary>
        public static async Task<string> TranslateFileByFileLibId(Guid messageId, long fileLibId, string tgtDir,
            bool isBilingual, bool? isSrcBefore,
            bool isSaveDebugXlsx, TranslateMode translateMode,
            Action<StepInfo<CS_TranslateStep>> cb = null, CancellationToken token = default)
        {
            var exportFileParam = new ExportFileParam();
            exportFileParam.MessageId = messageId;
            exportFileParam.FileLibId = fileLibId;
            exportFileParam.IsBilingual = isBilingual;
            exportFileParam.IsSrcBefore = isSrcBefore;
            exportFileParam.IsSaveDebugXlsx = isSaveDebugXlsx;
            exportFileParam.TranslateMode = translateMode;

            // Translation runs during this call. Download starts only after it returns.
            var response = await Proxy.TranslateFileByFileLibIdAsync(exportFileParam, i => cb?.Invoke(i.To<CS_TranslateStep>()), token);

            string zipFullPath;
            string tempDir;
            string tgtFileName;
            using (response.Stream)
            {
                tgtFileName = response.TgtFileName;
                // A per-file folder named after the target file. Example: "report.docx" gives a
                // folder named "report" under the temp root, which GetTgtDir creates.
                tempDir = GetTgtDir(response.TgtFileName);
                zipFullPath = Path.Combine(tempDir, "Download.zip");
                await DownloadAsync(response.Stream, zipFullPath, i => cb?.Set(CS_TranslateStep.Download, i), token);
            }

            // Extracts into the same folder as the zip. The zip is deleted right after, so only
            // its contents stay.
            ZipFile.ExtractToDirectory(zipFullPath, tempDir);

            await FileHelper.DeleteFileAsync(zipFullPath);

            // Example: TgtFileName "report.docx" means the file is read from "Tgt.docx" inside the
            // extract folder.
            var tgtPath = Path.Combine(tempDir, "Tgt" + Path.GetExtension(tgtFileName));
            // CombineWithinDir rejects server-given names that resolve outside tgtDir. The result
            // is then passed through GetNotExistFilePath, because File.Copy without overwrite
            // throws if the target already exists.
            var res = CombineWithinDir(tgtDir, tgtFileName).GetNotExistFilePath();

            File.Copy(tgtPath, res);

            cb?.Set(CS_TranslateStep.EndStep);

            return res;
        }

        #endregion

        #region private

        /// <summary>
        /// Uploads the source together with every translation option. Only the split count of the
        /// reply is used, and later calls refer to the parts by messageId and index.
        /// </summary>
        private static async Task<int> PreTranslateFileAsync(Guid messageId, 
            bool isDetectSrcLanguage,
            string srcFullPath, 
            TgtFileTypeForPdfOrImage tgtFileTypeForPdfOrImage,
            LanguageType srcLanguageType, 
            LanguageType tgtLanguageType,
            bool isBilingual = false, 
            bool? isSrcBefore = null,
            string engineType = null, 
            bool isSaveDebugXlsx = false,
            TranslateMode translateMode = TranslateMode.FulltextTranslate,
            int? splitPages = null, 
            int? previousPages = null,
            Action<StepInfo<CS_PreTranslateStep>> cb = null,
            CancellationToken token = default)
        {
            var preTranslateFileParam = new PreTranslateFileParam();
            preTranslateFileParam.MessageId = messageId;
            preTranslateFileParam.FileName = Path.GetFileName(srcFullPath);
            preTranslateFileParam.SrcLanguageType = srcLanguageType;
            preTranslateFileParam.TgtLanguageType = tgtLanguageType;
            preTranslateFileParam.IsBilingual = isBilingual;
            preTranslateFileParam.IsSrcBefore = isSrcBefore;
            preTranslateFileParam.IsSaveDebugXlsx = isSaveDebugXlsx;
            preTranslateFileParam.TranslateEngineType = engineType;
            preTranslateFileParam.IsDetectSrcLanguage = isDetectSrcLanguage;
            preTranslateFileParam.TgtFileTypeForPdfOrImage = tgtFileTypeForPdfOrImage;
            preTranslateFileParam.SplitPages = splitPages;
            preTranslateFileParam.PreviousPages = previousPages;
            preTranslateFileParam.TranslateMode = translateMode;

            using (var stream = File.Open(srcFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The upload stream stays open until the RPC finishes, because the return happens
                // inside the using block.
                return (await Proxy.PreTranslateFileAsync(preTranslateFileParam, stream, i => cb?.Invoke(i.To<CS_PreTranslateStep>()), token)).SplitCount;
            }
        }

        /// <summary>
        /// Fetches one translated part. cb is invoked without a null check, which holds because
        /// MergeTranslateFileAsync always passes a lambda.
        /// </summary>
        private static async Task<string> TranslateFileAsync(Guid messageId, int index, string tgtDir, Action<StepInfo<CS_TranslateStep>> cb, CancellationToken token)
        {
            var param = new TranslateFileParam();
            param.MessageId = messageId;
            param.Index = index;
            var response = await Proxy.TranslateFileAsync(param, i => cb.Invoke(i.To<CS_TranslateStep>()), token);
            string zipFullPath;
            string tempDir;
            string tgtFileName;
            using (response.Stream)
            {
                tgtFileName = response.TgtFileName;
                // Each part gets its own created folder. The folder name comes from the part's
                // file name, so different parts do not share extraction folders.
                tempDir = GetTgtDir(response.TgtFileName);
                zipFullPath = Path.Combine(tempDir, "Download.zip");
                await DownloadAsync(response.Stream, zipFullPath, i => cb.Set(CS_TranslateStep.Download, i), token);
            }

            // Extraction also removes the zip and copies the part into tgtDir. The copied path is
            // what the caller sees.
            var res = await ExtractAsync(tgtDir, zipFullPath, tempDir, tgtFileName);

            cb.Set(CS_TranslateStep.EndStep);

            return res;
        }

        /// <summary>
        /// Unlike the other downloads, the merged file is written straight into tgtDir with no zip
        /// and no temp folder.
        /// </summary>
        private static async Task<string> MergeFileAsync(Guid messageId, string tgtDir, Action<StepInfo<CS_MergeFileStep>> cb, CancellationToken token)
        {
            var param = new MergeFileParam();
            param.MessageId = messageId;

            var response = await Proxy.MergeFileAsync(param, i => cb?.Invoke(i.To<CS_MergeFileStep>()), token);
            // The server-given name is checked against tgtDir, then passed through
            // GetNotExistFilePath before the download writes to it.
            var tgtPath = CombineWithinDir(tgtDir, response.TgtFileName);
            tgtPath = tgtPath.GetNotExistFilePath();

            using (response.Stream)
            {
                await DownloadAsync(response.Stream, tgtPath, i => cb.Set(CS_MergeFileStep.Download, i), token);
            }

            return tgtPath;
        }

        /// <summary>
        /// Saves a whole stream to a file while reporting progress percentages. Every download
        /// above goes through here.
        /// </summary>
        private static async Task DownloadAsync(Stream stream, string tgtFullPath, Action<double> prog, CancellationToken token)
        {
            // A leftover file at the target is deleted first, with errors logged rather than
            // thrown.
            await FileHelper.DeleteFileAsync(tgtFullPath, Log.Error, false);

            // stream.Length gives the transfer's total size, and 81920 is its buffer size. The
            // stream must therefore report its length.
            var transfer = new SimpleTransfer(
                new TransferPath(
                    new SourcePath(new StreamPath(stream, stream.Length, 81920)),
                    new TargetPath(new LocalDiskPath(tgtFullPath, false, false))));
            // Each progress event is posted through a RateAction built with 500 instead of calling
            // prog directly. The using block disposes it once the transfer ends.
            using (var ra = new RateAction(500))
            {
                transfer.Progress += (sender, args) =>
                {
                    // Example: CurrSize 250 of TotalSize 1000 is passed to GetProgressPercent, and
                    // prog receives the value it returns.
                    ra.Post(() => prog(args.CurrSize.GetProgressPercent(args.TotalSize)));
                };

                await transfer.TransferAsync(token);
            }
        }

        /// <summary>
        /// Same steps as the tail of TranslateFileByFileLibId, plus creating the destination's
        /// parent folder.
        /// </summary>
        private static async Task<string> ExtractAsync(string tgtDir, string zipFullPath, string tempDir, string tgtFileName)
        {
            ZipFile.ExtractToDirectory(zipFullPath, tempDir);

            await FileHelper.DeleteFileAsync(zipFullPath);

            // The zip stores the translated file as "Tgt" plus the target extension, not under its
            // real name.
            var tgtPath = Path.Combine(tempDir, "Tgt" + Path.GetExtension(tgtFileName));
            var res = CombineWithinDir(tgtDir, tgtFileName).GetNotExistFilePath();

            // tgtFileName may contain subfolders that CombineWithinDir still allows, such as
            // "sub/a.docx", so the parent is created before File.Copy.
            var d = Path.GetDirectoryName(res);
            if (!Directory.Exists(d))
            {
                Directory.CreateDirectory(d);
            }

            File.Copy(tgtPath, res);

            return res;
        }

        /// <summary>
        /// Returns a timestamp-named path under the temp root without creating it. Two calls that
        /// get the same timestamp return the same folder.
        /// </summary>
        private static string GetNewTempDir()
        {
            var date = OtherExtensions.GetTimeStampString();
            return Path.Combine(_tempFolder, date);
        }

        /// <summary>
        /// Guards against file names from the server that would escape dir. Example: dir "C:\out"
        /// with "..\x.docx" resolves to "C:\x.docx", which does not start with "C:\out\", so it
        /// throws. An absolute fileName is caught the same way, because Path.Combine returns it
        /// unchanged.
        /// </summary>
        private static string CombineWithinDir(string dir, string fileName)
        {
            var path = Path.Combine(dir, fileName);
            // A null or empty dir means the current directory. The trailing separator is trimmed
            // and one is added back, so "C:\out2\a" does not match root "C:\out\".
            var root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir)
                           .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case, so "C:\OUT\a.docx" counts as inside "C:\out".
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Invalid file name: {fileName}", nameof(fileName));
            }

            return path;
        }

        /// <summary>
        /// Unlike GetNewTempDir, this creates the folder. GetNotExistDirPath is applied first, so
        /// an existing folder with that name is not reused.
        /// </summary>
        private static string GetTgtDir(string fileName)
        {
            var res = (Path.Combine(_tempFolder, Path.GetFileNameWithoutExtension(fileName))).GetNotExistDirPath();
            Directory.CreateDirectory(res);
            return res;
        }

        /// <summary>
        /// Forwards the proxy's disconnect to the static DisConnected event after logging it.
        /// </summary>
        private static void ClientDisConnected(object? sender, EventArgs e)
        {
            Log.Info(nameof(DisConnected) + ".");
            OnDisConnected();
        }

        /// <summary>
        /// Forwards the proxy's connect to the static Connected event after logging it.
        /// </summary>
        private static void ClientProxyConnected(object? sender, EventArgs e)
        {
            Log.Info(nameof(Connected) + ".");
            OnConnected();
        }

        /// <summary>
        /// Called by the proxy for each periodic heartbeat. It sends the heartbeat through whatever
        /// proxy _clientProxy holds at that moment.
        /// </summary>
        private static async Task ClientProxyHeartbeat(ClientProxy<IClientService> arg)
        {
            Console.WriteLine(nameof(ClientProxyHeartbeat));
            await _clientProxy.Proxy.HeartbeatAsync();
        }

        /// <summary>
        /// Only UserLoginedOnOtherPlaceException is acted on. Any other exception passes through
        /// this handler with no effect.
        /// </summary>
        private static void ClientExceptionInvoked(object? sender, EventArgsT<Exception> e)
        {
            switch (e.Value)
            {
                case UserLoginedOnOtherPlaceException:
                    OnAccountLoginedOnOtherPlace();
                    break;
            }
        }

        private static void OnConnected()
        {
            Connected?.Invoke(null, EventArgs.Empty);
        }

        private static void OnDisConnected()
        {
            DisConnected?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// The extension test is exact and case-sensitive. ".DOCX" or ".xlsx" never merges, and a
        /// null path gives a null extension, which never matches.
        /// </summary>
        private static bool NeedMergeFile(string tgtPath, int count)
        {
            var ext = Path.GetExtension(tgtPath);
            return (ext == ".docx" || ext == ".pptx") && count > 1;
        }

        /// <summary>
        /// Internal rather than private, so other code in the assembly can raise
        /// AccountLoginedOnOtherPlace as well.
        /// </summary>
        internal static void OnAccountLoginedOnOtherPlace()
        {
            AccountLoginedOnOtherPlace?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Does not use the RPC proxy or any state set by Init. It makes its own web client from
        /// the given address and credentials.
        /// </summary>
        public static async Task<string> CreateChatUrl(string baseAddress, string account, string pwd)
        {
            var client = new WebAppClient(baseAddress, account, pwd);
            return await client.CreateChatUrlAsync();
        }

        #endregion
    }
}
