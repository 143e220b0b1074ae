/*
 * Contract for every back-end call. Each method takes one request type from the data contract and
 * returns a task. Most of them upload a Stream, take a CancellationToken and report progress
 * through an Action<StepInfo> callback; StepInfo.To<T> turns that callback's int Step into a
 * member of a step enum. Translation is split over three calls tied together by the request's
 * MessageId: PreTranslateFileAsync uploads the file and returns a part count, TranslateFileAsync
 * handles one part by its index, and MergeFileAsync, whose request holds only the id, returns a
 * TgtFileResult.
 */
using Core.Model;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Core.ClientService.DataContract
{
    /// <summary>
    /// The back end's service, shared by the client and the server.
    /// </summary>
    public interface IClientService
    {
        Task HeartbeatAsync();

        Task<UserTypeResult> GetUserType(string userName);

        /// <summary>
        /// Unlike the file calls, login takes no callback or token, and its result holds only the
        /// user name.
        /// </summary>
        Task<ClientLoginResult> LoginAsync(string userName, string password, LoginApp app, DomainType type, byte[] runtime, MachineCode machineCode, string twoLetterISOLanguageName);

        Task<PreTranslateFileResult> PreTranslateFileAsync(PreTranslateFileParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<TgtFileResult> TranslateFileAsync(TranslateFileParam param, Action<StepInfo> cb, CancellationToken token);

        Task<TgtFileResult> MergeFileAsync(MergeFileParam param, Action<StepInfo> cb, CancellationToken token);

        /// <summary>
        /// The one translation call that uploads nothing: ExportFileParam names the file by
        /// FileLibId.
        /// </summary>
        Task<TgtFileResult> TranslateFileByFileLibIdAsync(ExportFileParam param, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> PdfConvertAsync(PdfConvertParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> ToPdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> PdfToImagePdfAsync(ToPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> ExtractPdfPagesAsync(ExtractPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> PdfRotateAsync(PdfRotateParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> SplitPdfAsync(SplitPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> MergePdfAsync(MergePdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> MergeWordAsync(MergeWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> SplitWordAsync(SplitWordParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> EncryptPdfAsync(EncryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task<StreamResult> DecryptPdfAsync(DecryptPdfParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        /// <summary>
        /// Returns a plain count instead of a stream.
        /// </summary>
        Task<int> GetWordPageCountAsync(WordPageParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);

        Task ImportMemoryLibAsync(ImportMemoryLibParam param, Stream stream, Action<StepInfo> cb, CancellationToken token);
    }
}
