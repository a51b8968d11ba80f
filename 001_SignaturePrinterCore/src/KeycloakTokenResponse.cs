using Newtonsoft.Json;

namespace SignaturePrinter.Core;

/// <summary>The JSON answer of Keycloak's token endpoint.</summary>
public class KeycloakTokenResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonProperty("refresh_token")]
    public string? RefreshToken { get; set; }

    /// <summary>Seconds until the access token expires.</summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    /// <summary>Seconds until the refresh token expires; 0 when Keycloak does not say.</summary>
    [JsonProperty("refresh_expires_in")]
    public int RefreshExpiresIn { get; set; }
}
