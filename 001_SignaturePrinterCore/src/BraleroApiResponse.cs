namespace SignaturePrinter.Core;

/// <summary>The envelope every answer of the signing API comes in.</summary>
public class BraleroApiResponse
{
    public bool Info { get; set; }
    public List<string>? Infos { get; set; }
    public bool Warning { get; set; }
    public List<string>? Warnings { get; set; }
    public bool Error { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string>? Errors { get; set; }
    public ResponseData? Data { get; set; }

    public class ResponseData
    {
        /// <summary>The stored document's id, used in the cockpit URL.</summary>
        public string? Guid { get; set; }
    }
}
