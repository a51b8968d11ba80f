namespace SignaturePrinter.Core;

/// <summary>
/// Resolved settings for the current service instance, as built by <see cref="ConfigLoader"/>.
/// </summary>
public class WatcherConfig
{
    public List<string> WatchDirectories { get; set; } = new();
    public string UploadEndpoint { get; set; } = "";
    public string WebAppUrlTemplate { get; set; } = "";
    public int TimeoutMinutes { get; set; } = 10;
    public int RetryAttempts { get; set; } = 3;
    public bool IncludeMetadata { get; set; } = true;

    // Unset when no Keycloak settings exist for the instance; uploads then go without a token.
    public string? KeycloakAuthServerUrl { get; set; }
    public string? KeycloakRealm { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
}
