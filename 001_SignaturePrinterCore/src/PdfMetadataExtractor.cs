using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace SignaturePrinter.Core;

/// <summary>
/// Reads the upload metadata that a document carries in its printed text, since a document reaches
/// this program only through a printer. Markers (see README):
///   [[DocumentName=Contract 42]]
///   [[TemplateGuid=0f8fad5b-d9cb-469f-a165-70867728950e]]
///   [[Signer: SignatureId=1; SignerName=Anna Berg; SignerEmail=anna@example.com; SendEmailForSign=true]]
/// One Signer marker per signature; markers of the same signer are grouped by UploadService.
/// </summary>
public static class PdfMetadataExtractor
{
    private static readonly Regex Marker =
        new(@"\[\[\s*(DocumentName|TemplateGuid|Signer)\s*[=:](.*?)\]\]", RegexOptions.Singleline);

    public class ExtractedMetadata
    {
        public string? DocumentName { get; set; }
        public string? TemplateGuid { get; set; }
        public List<SignerInfoDescriptor> SignerInfos { get; set; } = new();
        /// <summary>The document's text, page by page.</summary>
        public string? FullText { get; set; }
    }

    public class SignerInfoDescriptor
    {
        public string? SignatureId { get; set; }
        public string? SignerName { get; set; }
        public string? SignerEmail { get; set; }
        public string? SignerPhone { get; set; }
        public string? SignerRole { get; set; }
        public bool? SendEmailOnComplete { get; set; }
        public bool? SendEmailForSign { get; set; }
        public bool? SendSmsForSign { get; set; }
        public bool? SignerHasToReadDocument { get; set; }
        public bool? BlankBackground { get; set; }
        public bool? FixedSizeAndPosition { get; set; }
        public string? SignerInfoStyle { get; set; }
        public int? SignerInfoOffset { get; set; }
    }

    /// <summary>Never throws: a PDF that cannot be read gives empty metadata.</summary>
    public static ExtractedMetadata Extract(string filePath, ILogger logger)
    {
        var result = new ExtractedMetadata();
        try
        {
            using var document = PdfDocument.Open(filePath);
            result.FullText = string.Join("\n", document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not read PDF text of {File}; uploading without metadata.", filePath);
            return result;
        }

        foreach (Match marker in Marker.Matches(result.FullText))
        {
            var value = Regex.Replace(marker.Groups[2].Value, @"\s+", " ").Trim();
            switch (marker.Groups[1].Value)
            {
                case "DocumentName": result.DocumentName = value; break;
                case "TemplateGuid": result.TemplateGuid = value; break;
                default: result.SignerInfos.Add(ParseSigner(value)); break;
            }
        }
        return result;
    }

    private static SignerInfoDescriptor ParseSigner(string fields)
    {
        var signer = new SignerInfoDescriptor();
        foreach (var field in fields.Split(';'))
        {
            var eq = field.IndexOf('=');
            if (eq < 0) continue;
            var value = field.Substring(eq + 1).Trim();
            switch (field.Substring(0, eq).Trim().ToLowerInvariant())
            {
                case "signatureid": signer.SignatureId = value; break;
                case "signername": signer.SignerName = value; break;
                case "signeremail": signer.SignerEmail = value; break;
                case "signerphone": signer.SignerPhone = value; break;
                case "signerrole": signer.SignerRole = value; break;
                case "sendemailoncomplete": signer.SendEmailOnComplete = ParseBool(value); break;
                case "sendemailforsign": signer.SendEmailForSign = ParseBool(value); break;
                case "sendsmsforsign": signer.SendSmsForSign = ParseBool(value); break;
                case "signerhastoreaddocument": signer.SignerHasToReadDocument = ParseBool(value); break;
                case "blankbackground": signer.BlankBackground = ParseBool(value); break;
                case "fixedsizeandposition": signer.FixedSizeAndPosition = ParseBool(value); break;
                case "signerinfostyle": signer.SignerInfoStyle = value; break;
                case "signerinfooffset": signer.SignerInfoOffset = int.TryParse(value, out var n) ? n : null; break;
            }
        }
        return signer;
    }

    private static bool? ParseBool(string value) => bool.TryParse(value, out var b) ? b : null;
}
