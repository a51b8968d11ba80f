using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace SignaturePrinter.Core;

/// <summary>
/// Loads watcher configuration from watcher-config.json.
/// Supports per-instance service endpoints and per-environment Keycloak settings.
/// </summary>
public static class ConfigLoader
{
    public static WatcherConfig LoadConfig()
    {
        // Look for config file next to the exe, then repo root, then Program Files
        var exeDir = AppContext.BaseDirectory;
        // Search order is the exe folder, then three levels up from it, then Program Files. The
        // first file that exists wins.
        var configPath = Path.Combine(exeDir, "watcher-config.json");

        // If not next to exe, check repo root (dev scenario)
        if (!File.Exists(configPath))
            configPath = Path.Combine(exeDir, "..", "..", "..", "watcher-config.json");

        // Also check Program Files for installed scenarios
        if (!File.Exists(configPath))
            configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "BraleroSignPrinter", "Watcher", "watcher-config.json");

        // If no file exists or it deserialises to null, the defaults below apply. They set no
        // Keycloak fields, so GetAuthTokenAsync returns null and uploads go without a token.
        if (File.Exists(configPath))
        {
            Console.WriteLine($"Config loaded from: {configPath}");
            var json = File.ReadAllText(configPath);
            var raw = JsonConvert.DeserializeObject<RawConfig>(json);
            if (raw != null)
            {
                Console.WriteLine($"Service instance: {raw.ServiceInstance ?? "(null)"}");

                var svc = ResolveEndpoint(raw);
                var kc  = ResolveKeycloak(raw);

                // %VAR% placeholders in watch folders are expanded. ApiUrl and WebAppUrl are
                // joined to fixed paths starting with '/', so they must not end in '/'. Unset
                // upload settings give 10 minutes, 3 attempts and metadata on.
                return new WatcherConfig
                {
                    WatchDirectories = (raw.WatchDirectories ?? new List<string>())
                        .Select(d => Environment.ExpandEnvironmentVariables(d)).ToList(),
                    UploadEndpoint      = svc.ApiUrl    + "/sign/api/external/signing/uploadDocument",
                    WebAppUrlTemplate   = svc.WebAppUrl + "/cockpit/edit/{guid}",
                    TimeoutMinutes      = raw.UploadSettings?.TimeoutMinutes ?? 10,
                    RetryAttempts       = raw.UploadSettings?.RetryAttempts  ?? 3,
                    IncludeMetadata     = raw.UploadSettings?.IncludeMetadata ?? true,
                    KeycloakAuthServerUrl = kc?.AuthServerUrl,
                    KeycloakRealm         = kc?.Realm,
                    ClientId              = kc?.ClientId,
                    ClientSecret          = kc?.ClientSecret
                };
            }
        }

        // Fallback to defaults
        return new WatcherConfig
        {
            WatchDirectories = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            },
            UploadEndpoint    = "https://api.test.variasapps.com/sign/api/external/signing/uploadDocument",
            WebAppUrlTemplate = "https://test.variasapps.com/cockpit/edit/{guid}"
        };
    }

    /// <summary>
    /// Resolve the service endpoint for the current instance.
    /// Falls back to production if the selected instance is unknown.
    /// </summary>
    private static RawServiceEndpoint ResolveEndpoint(RawConfig raw)
    {
        // The name is lowercased, and a missing name means production. An unrecognised name also
        // gets production.
        var instance = (raw.ServiceInstance ?? "production").ToLowerInvariant();
        var endpoints = raw.ServiceEndpoints;
        // Without serviceEndpoints, the endpoint has no URLs set.
        if (endpoints == null) return new RawServiceEndpoint();

        return instance switch
        {
            "production" => endpoints.Production ?? new RawServiceEndpoint(),
            "qs"         => endpoints.QS         ?? new RawServiceEndpoint(),
            "test"       => endpoints.Test       ?? new RawServiceEndpoint(),
            "local"      => endpoints.Local      ?? new RawServiceEndpoint(),
            _            => endpoints.Production ?? new RawServiceEndpoint()
        };
    }

    /// <summary>
    /// Resolve Keycloak settings for the current instance.
    /// Tries keycloakEnvironments first, falls back to legacy single keycloak object.
    /// </summary>
    private static RawKeycloakSettings? ResolveKeycloak(RawConfig raw)
    {
        // The lookup uses the lowercased name, so keys must be lowercase unless the dictionary
        // ignores case. Unlike ResolveEndpoint, a missing entry falls back to the legacy keycloak
        // object, which may be null, not to production.
        var instance = (raw.ServiceInstance ?? "production").ToLowerInvariant();

        // New style: per-instance keycloak
        if (raw.KeycloakEnvironments != null && raw.KeycloakEnvironments.TryGetValue(instance, out var kcEnv))
            return kcEnv;

        // Legacy fallback: single keycloak object
        return raw.Keycloak;
    }
}
