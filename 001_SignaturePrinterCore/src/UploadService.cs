/*
 * Uploads a PDF to a remote API as a JSON body carrying the file in base64, then builds a URL by
 * putting the returned document guid into a configured template. UploadAndGetCockpitUrlAsync runs
 * a retry loop around UploadPdfAsync. UploadPdfAsync reads the file and picks a document name from
 * embedded PDF metadata, then a sidecar file, then the file name. It adds template, signer and
 * text fields and posts with a bearer token from the shared AuthenticationService. Missing or
 * rejected login stops the retries at once, while other failures are retried with growing delays.
 * The single HttpClient is owned by this class and released in Dispose.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;

namespace SignaturePrinter.Core;

/// <summary>
/// Handles uploading files to the Bralero API and retrieving cockpit URLs.
/// Uses shared authentication service for login management.
/// </summary>
public class UploadService : IDisposable
{
    private readonly ILogger<UploadService> _logger;
    private readonly WatcherConfig _config;
    private readonly AuthenticationService _authService;
    /// <summary>
    /// One HttpClient serves every upload, and its default Authorization header is overwritten
    /// before each post, so all calls on this instance share that header.
    /// </summary>
    private readonly HttpClient _httpClient;

    public UploadService(ILogger<UploadService> logger, WatcherConfig config, AuthenticationService authService)
    {
        _logger = logger;
        _config = config;
        _authService = authService;
        // The configured timeout applies to each request, including the large base64 bodies.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(_config.TimeoutMinutes) };
    }

    /// <summary>
    /// Returns the filled URL template. Throws UnauthorizedAccessException when the token is
    /// missing or rejected, and a plain Exception when every attempt fails.
    /// </summary>
    public async Task<string> UploadAndGetCockpitUrlAsync(string filePath)
    {
        string? documentGuid = null;
        bool authFailed = false;

        // If RetryAttempts is zero or less, the loop never runs, documentGuid stays null, and the
        // method throws "Upload failed after 0 attempts."
        for (int attempt = 1; attempt <= _config.RetryAttempts; attempt++)
        {
            try
            {
                documentGuid = await UploadPdfAsync(filePath);
                _logger.LogInformation("Upload succeeded: guid={Guid}", documentGuid);
                break;
            }
            catch (UnauthorizedAccessException)
            {
                // Another attempt would meet the same missing or rejected token, so the loop ends
                // here without a delay.
                authFailed = true;
                break; // don't retry — user must log in again
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Upload attempt {Attempt}/{Max} failed for {File}",
                    attempt, _config.RetryAttempts, filePath);

                // The backoff grows linearly. With 3 attempts it waits 2 s after attempt 1 and 4 s
                // after attempt 2, and there is no wait after the last attempt.
                if (attempt < _config.RetryAttempts)
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
            }
        }

        if (authFailed)
            throw new UnauthorizedAccessException("Not logged in — please log in via the tray app.");

        // This is reached only when every attempt threw a non-auth exception.
        if (string.IsNullOrEmpty(documentGuid))
            throw new Exception($"Upload failed after {_config.RetryAttempts} attempts.");

        // A plain replace of each "{guid}" occurrence, so a template without that token is
        // returned unchanged.
        return _config.WebAppUrlTemplate.Replace("{guid}", documentGuid);
    }

    /// <summary>
    /// Returns the guid from the response envelope. Throws UnauthorizedAccessException for a
    /// missing token or a 401/403 response, and a plain Exception for other HTTP, parse, API-error
    /// or missing-guid cases.
    /// </summary>
    private async Task<string> UploadPdfAsync(string filePath)
    {
        // The whole file is held in memory, and base64 grows it by about a third: 3 MB of PDF
        // becomes 4 MB of text.
        byte[] fileBytes = await File.ReadAllBytesAsync(filePath);
        string dataBase64 = Convert.ToBase64String(fileBytes);

        // Use embedded metadata for document name, fall back to sidecar, then filename
        PdfMetadataExtractor.ExtractedMetadata embeddedMetadata =
            PdfMetadataExtractor.Extract(filePath, _logger);

        // Also check sidecar .docname file as second fallback
        string sidecarPath = filePath + ".docname";
        string? sidecarDocName = null;
        // Any failure reading the sidecar is swallowed and treated as if no sidecar existed.
        if (File.Exists(sidecarPath))
        {
            try
            {
                sidecarDocName = (await File.ReadAllTextAsync(sidecarPath)).Trim();
            }
            catch { sidecarDocName = null; }
        }

        // For "scan.pdf" with no embedded name and no sidecar, this gives "scan".
        string documentName = !string.IsNullOrWhiteSpace(embeddedMetadata.DocumentName)
            ? embeddedMetadata.DocumentName
            : !string.IsNullOrWhiteSpace(sidecarDocName)
                ? sidecarDocName
                : Path.GetFileNameWithoutExtension(filePath);

        // ".pdf" is always appended, even if the chosen name already ends with it.
        string fileName = documentName + ".pdf";

        // draft is always true, and the optional keys below are added only when their data exists.
        var requestBody = new Dictionary<string, object?>
        {
            ["dataBase64"] = dataBase64,
            ["fileName"] = fileName,
            ["documentName"] = documentName,
            ["mimeType"] = "application/pdf",
            ["draft"] = true
        };

        // If a template GUID was embedded in the PDF, pass it along
        if (!string.IsNullOrWhiteSpace(embeddedMetadata.TemplateGuid))
        {
            requestBody["templateGuid"] = embeddedMetadata.TemplateGuid;
            _logger.LogInformation("Using embedded template GUID {TemplateGuid} for upload.", embeddedMetadata.TemplateGuid);
        }

        // Add signer info from metadata if available
        // Group signers by identity (a signer may appear multiple times, e.g. for different signature images)
        if (embeddedMetadata.SignerInfos.Count > 0)
        {
            // The key joins name, email, phone and role with "|" and lowercases it. Entries that
            // differ only in letter case therefore fall into one group, and null fields join as
            // empty text.
            var groupedSigners = embeddedMetadata.SignerInfos
                .GroupBy(s => string.Join("|", new[] { s.SignerName, s.SignerEmail, s.SignerPhone, s.SignerRole }).ToLowerInvariant())
                .ToList();

            // Each group becomes one signer object that carries all of its signature entries.
            requestBody["signerInfos"] = groupedSigners.Select(g => MapSignerInfo(g.ToList())).ToList();
            _logger.LogInformation("Including {SignerCount} embedded signer(s) with signature IDs [{Ids}] in upload.",
                groupedSigners.Count, string.Join(", ", embeddedMetadata.SignerInfos.Select(s => s.SignatureId)));
        }

        // Include full text so the cockpit can detect SIGSTART/SIGEND markers
        if (!string.IsNullOrWhiteSpace(embeddedMetadata.FullText))
        {
            requestBody["documentText"] = embeddedMetadata.FullText;
            _logger.LogDebug("Including documentText ({Length} chars) for SIGSTART/SIGEND detection.", embeddedMetadata.FullText.Length);
        }

        HttpContent jsonContent = new StringContent(
            JsonConvert.SerializeObject(requestBody),
            Encoding.UTF8,
            "application/json");

        // The token is fetched on every attempt, after the file and the sidecar are read, so those
        // steps run even when no login exists.
        string? token = await _authService.GetAuthTokenAsync();
        // An empty token is treated the same as no token.
        if (string.IsNullOrEmpty(token))
        {
            _logger.LogError("No auth token available — cannot upload. User must log in first.");
            throw new UnauthorizedAccessException("Not logged in — please log in via the tray app.");
        }

        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);

        _logger.LogInformation("Uploading {File} ({Size} bytes) to {Endpoint}",
            fileName, fileBytes.Length, _config.UploadEndpoint);

        HttpResponseMessage response = await _httpClient.PostAsync(_config.UploadEndpoint, jsonContent);
        string rawBody = await response.Content.ReadAsStringAsync();

        _logger.LogInformation("API response HTTP {StatusCode}: {Body}", (int)response.StatusCode, rawBody);

        // Both 401 and 403 become UnauthorizedAccessException, so the caller's loop stops instead
        // of retrying.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            _logger.LogWarning("API returned {Status} — auth token is invalid/expired.", (int)response.StatusCode);
            throw new UnauthorizedAccessException($"HTTP {(int)response.StatusCode}: {rawBody}");
        }

        // Any other non-success status throws a plain Exception, which the caller retries.
        if (!response.IsSuccessStatusCode)
            throw new Exception($"HTTP {(int)response.StatusCode}: {rawBody}");

        // Parse full API response envelope
        var apiResponse = JsonConvert.DeserializeObject<BraleroApiResponse>(rawBody);
        // Deserialization yields null for a body such as "null".
        if (apiResponse is null)
            throw new Exception("Failed to parse response: " + rawBody);

        // The Info and Warning flags only produce log entries, and only the Error flag below
        // aborts the upload.
        if (apiResponse.Info)
        {
            // Handle as info messages
            if (apiResponse.Infos?.Count > 0)
                _logger.LogInformation("API info: {Infos}", string.Join("; ", apiResponse.Infos));
        }

        // Handle warnings (API may return success with warnings)
        if (apiResponse.Warning)
        {
            if (apiResponse.Warnings?.Count > 0)
                _logger.LogWarning("API warnings: {Warnings}", string.Join("; ", apiResponse.Warnings));
            // Continue — don't throw, just log
        }

        if (apiResponse.Error)
        {
            // ErrorMessage is used when present. Otherwise the Errors list is joined with commas,
            // which gives an empty string when the list is null.
            string msg = apiResponse.ErrorMessage ?? string.Join(", ", apiResponse.Errors ?? new());
            throw new Exception("API error: " + msg);
        }

        // A missing Data object and a missing Guid both become "", which is then rejected.
        string guid = apiResponse.Data?.Guid ?? "";
        if (string.IsNullOrEmpty(guid))
            throw new Exception("No guid in response: " + rawBody);

        // The sidecar is consumed only once the upload has succeeded, so a retry still reads it.
        try { File.Delete(sidecarPath); } catch { }
        // This point is reached only after the sidecar delete above has been attempted, and any
        // failure of that delete is ignored.
        return guid;
    }

    /// <summary>
    /// GroupBy never yields an empty group, so signatures[0] exists. Signer-level fields and the
    /// four optional flags come from the first entry only, and later entries contribute only their
    /// per-signature fields.
    /// </summary>
    private static Dictionary<string, object?> MapSignerInfo(List<PdfMetadataExtractor.SignerInfoDescriptor> signatures)
    {
        var first = signatures[0];
        var info = new Dictionary<string, object?>();

        // Blank strings and unset flags are left out of the JSON entirely rather than sent as
        // empty or null.
        if (!string.IsNullOrWhiteSpace(first.SignerEmail))
            info["signerEmail"] = first.SignerEmail;
        if (!string.IsNullOrWhiteSpace(first.SignerName))
            info["signerName"] = first.SignerName;
        if (!string.IsNullOrWhiteSpace(first.SignerPhone))
            info["signerPhone"] = first.SignerPhone;
        if (!string.IsNullOrWhiteSpace(first.SignerRole))
            info["signerRole"] = first.SignerRole;
        if (first.SendEmailOnComplete.HasValue)
            info["sendEmailOnComplete"] = first.SendEmailOnComplete.Value;
        if (first.SendEmailForSign.HasValue)
            info["sendEmailForSign"] = first.SendEmailForSign.Value;
        if (first.SendSmsForSign.HasValue)
            info["sendSmsForSign"] = first.SendSmsForSign.Value;
        if (first.SignerHasToReadDocument.HasValue)
            info["signerHasToReadDocument"] = first.SignerHasToReadDocument.Value;

        info["signatureInfos"] = signatures.Select(MapSignatureInfo).ToList();
        return info;
    }

    private static Dictionary<string, object?> MapSignatureInfo(PdfMetadataExtractor.SignerInfoDescriptor src)
    {
        // signatureId is always sent, even when it is null.
        var dst = new Dictionary<string, object?>
        {
            ["signatureId"] = src.SignatureId
        };

        if (src.BlankBackground.HasValue)
            dst["blankBackground"] = src.BlankBackground.Value;
        if (src.FixedSizeAndPosition.HasValue)
            dst["fixedSizeAndPosition"] = src.FixedSizeAndPosition.Value;
        if (!string.IsNullOrWhiteSpace(src.SignerInfoStyle))
            dst["signerInfoStyle"] = src.SignerInfoStyle;
        if (src.SignerInfoOffset.HasValue)
            dst["signerInfoOffset"] = src.SignerInfoOffset.Value;

        return dst;
    }

    /// <summary>
    /// Only the HttpClient is disposed, since the logger, config and authentication service are
    /// passed in and not owned here.
    /// </summary>
    public void Dispose() => _httpClient?.Dispose();
}
