/*
 * Enums and small models that the service contracts share: login, language, output, translation
 * and PDF options, the kind of protection a user has, and a machine's identity.
 */
using System;

namespace Core.Model
{
    public enum LoginApp
    {
        Client,
        Web
    }

    public enum DomainType
    {
        Trans
    }

    public enum LanguageType
    {
        Chinese,
        English,
        Japanese
    }

    public enum TgtFileTypeForPdfOrImage
    {
        Docx,
        Pdf
    }

    public enum TranslateMode
    {
        FulltextTranslate
    }

    /// <summary>
    /// Flags: DongleUser | DongleMachineCode gives 3, and None is 0, with no bit set.
    /// </summary>
    [Flags]
    public enum UserEncryptionType
    {
        None = 0,
        DongleUser = 1,
        DongleMachineCode = 2
    }

    /// <summary>
    /// HardwareHelper.GetHardwareInformation produces these three values; its Code is the first 16
    /// hex digits of a SHA-256 hash over "name|mac".
    /// </summary>
    public class MachineCode
    {
        public string Code { get; set; }

        public string ComputerName { get; set; }

        public string Mac { get; set; }
    }

    public class PdfPageRotate
    {
        public int PageNum { get; set; }

        /// <summary>
        /// Degrees clockwise: 90, 180 or 270.
        /// </summary>
        public int Rotate { get; set; }
    }
}

namespace Core.Model.PdfConvert
{
    public enum PdfConvertType
    {
        ToWord,
        ToExcel,
        ToImage
    }

    public enum PdfConvertMode
    {
        Text,
        Ocr
    }

    public enum PdfFixSettings
    {
        None,
        Deskew
    }
}
