/*
 * Request and result types for the IClientService calls. All requests form one inheritance tree
 * rooted at MessageParam, so every request carries a MessageId. FileParam adds a file name,
 * PageListParam a page list, PdfPasswordParam two passwords, and TranslateOptionParam the
 * translation options that the pre-translate and export requests share. The results only hold
 * values, and TgtFileResult adds a target name to StreamResult's stream.
 */
using Core.Model;
using Core.Model.PdfConvert;
using System;
using System.Collections.Generic;
using System.IO;

namespace Core.ClientService.DataContract
{
    public class MessageParam
    {
        /// <summary>
        /// This id ties a request to the other calls of the same job. MergeFileParam carries
        /// nothing but this id, and TranslateFileParam only this and an index, so those two name
        /// their file only through it.
        /// </summary>
        public Guid MessageId { get; set; }
    }

    public class FileParam : MessageParam
    {
        public string FileName { get; set; }
    }

    public class PageListParam : FileParam
    {
        /// <summary>
        /// Holds the pages that the extract, split-PDF and split-Word requests act on; those three
        /// classes derive from this one and add no field.
        /// </summary>
        public List<int> PageNumList { get; set; }
    }

    public class PdfPasswordParam : FileParam
    {
        public string OpenPwd { get; set; }

        public string ModifyPwd { get; set; }
    }

    public class TranslateOptionParam : MessageParam
    {
        public bool IsBilingual { get; set; }

        /// <summary>
        /// Nullable, unlike IsBilingual, so a request can leave it unset.
        /// </summary>
        public bool? IsSrcBefore { get; set; }

        public bool IsSaveDebugXlsx { get; set; }

        public TranslateMode TranslateMode { get; set; }
    }

    public class PreTranslateFileParam : TranslateOptionParam
    {
        /// <summary>
        /// This class has its own FileName because it derives from TranslateOptionParam, not from
        /// FileParam.
        /// </summary>
        public string FileName { get; set; }

        public LanguageType SrcLanguageType { get; set; }

        public LanguageType TgtLanguageType { get; set; }

        public string TranslateEngineType { get; set; }

        public bool IsDetectSrcLanguage { get; set; }

        public TgtFileTypeForPdfOrImage TgtFileTypeForPdfOrImage { get; set; }

        /// <summary>
        /// SplitPages and PreviousPages are both nullable, so either can be left unset.
        /// </summary>
        public int? SplitPages { get; set; }

        public int? PreviousPages { get; set; }
    }

    public class ExportFileParam : TranslateOptionParam
    {
        /// <summary>
        /// Names the file by its library id instead of by an upload; TranslateFileByFileLibIdAsync
        /// takes no stream.
        /// </summary>
        public long FileLibId { get; set; }
    }

    public class TranslateFileParam : MessageParam
    {
        /// <summary>
        /// Picks one part of the job named by MessageId; no file name or stream comes with it.
        /// </summary>
        public int Index { get; set; }
    }

    /// <summary>
    /// Carries only the MessageId, so the merge has to find its parts from earlier calls made under
    /// that id.
    /// </summary>
    public class MergeFileParam : MessageParam
    {
    }

    public class PdfConvertParam : FileParam
    {
        public PdfConvertType PdfConvertType { get; set; }

        public PdfConvertMode PdfConvertMode { get; set; }

        public PdfFixSettings PdfFixSettings { get; set; }

        public int BlockSize { get; set; }

        public LanguageType Language { get; set; }
    }

    public class ToPdfParam : FileParam
    {
    }

    public class ExtractPdfParam : PageListParam
    {
    }

    public class SplitPdfParam : PageListParam
    {
    }

    public class SplitWordParam : PageListParam
    {
    }

    public class PdfRotateParam : FileParam
    {
        public List<PdfPageRotate> RotateList { get; set; }
    }

    public class MergePdfParam : FileParam
    {
    }

    public class MergeWordParam : FileParam
    {
    }

    public class WordPageParam : FileParam
    {
    }

    public class EncryptPdfParam : PdfPasswordParam
    {
    }

    public class DecryptPdfParam : PdfPasswordParam
    {
    }

    public class ImportMemoryLibParam : MessageParam
    {
        public long MemoryLibId { get; set; }

        public string InputFileName { get; set; }
    }

    public class UserTypeResult
    {
        public string SessionId { get; set; }

        /// <summary>
        /// A flags value, so it can hold both dongle kinds at once.
        /// </summary>
        public UserEncryptionType Type { get; set; }

        public string DongleUserPassword { get; set; }

        public string DongleToken { get; set; }
    }

    public class ClientLoginResult
    {
        public string UserName { get; set; }
    }

    public class PreTranslateFileResult
    {
        public int SplitCount { get; set; }
    }

    public class StreamResult
    {
        public Stream Stream { get; set; }
    }

    public class TgtFileResult : StreamResult
    {
        public string TgtFileName { get; set; }
    }

    /// <summary>
    /// Adds no field to Exception, so callers tell it apart only by its type.
    /// </summary>
    public class UserLoginedOnOtherPlaceException : Exception
    {
        public UserLoginedOnOtherPlaceException(string message) : base(message)
        {
        }
    }
}
