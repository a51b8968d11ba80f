namespace SignaturePrinter.Core;

// watcher-config.json as written on disk. Json.NET matches the camelCase names case-insensitively.

public class RawConfig
{
    public string? ServiceInstance { get; set; }
    public RawServiceEndpoints? ServiceEndpoints { get; set; }
    /// <summary>Keyed by the lowercased instance name, e.g. "production", "test".</summary>
    public Dictionary<string, RawKeycloakSettings>? KeycloakEnvironments { get; set; }
    /// <summary>Legacy single Keycloak object, used when keycloakEnvironments has no entry.</summary>
    public RawKeycloakSettings? Keycloak { get; set; }
    public List<string>? WatchDirectories { get; set; }
    public RawUploadSettings? UploadSettings { get; set; }
}

public class RawServiceEndpoints
{
    public RawServiceEndpoint? Production { get; set; }
    public RawServiceEndpoint? QS { get; set; }
    public RawServiceEndpoint? Test { get; set; }
    public RawServiceEndpoint? Local { get; set; }
}

public class RawServiceEndpoint
{
    public string? ApiUrl { get; set; }
    public string? WebAppUrl { get; set; }
}

public class RawKeycloakSettings
{
    public string? AuthServerUrl { get; set; }
    public string? Realm { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
}

public class RawUploadSettings
{
    public int? TimeoutMinutes { get; set; }
    public int? RetryAttempts { get; set; }
    public bool? IncludeMetadata { get; set; }
}
