using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using SignaturePrinter.Core;
using static SignaturePrinter.Tests.TestSupport;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignaturePrinter.Tests;

public class ConfigLoaderTests : IDisposable
{
    private readonly string _path = Path.Combine(AppContext.BaseDirectory, "watcher-config.json");

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void The_chosen_instance_gives_its_endpoints_keycloak_and_expanded_watch_folders()
    {
        Environment.SetEnvironmentVariable("SP_TEST_ROOT", "/data");
        File.WriteAllText(_path, """
            { "serviceInstance": "Test",
              "serviceEndpoints": { "production": { "apiUrl": "https://p", "webAppUrl": "https://pw" },
                                    "test": { "apiUrl": "https://t", "webAppUrl": "https://tw" } },
              "keycloakEnvironments": { "test": { "authServerUrl": "https://kc", "realm": "r-test", "clientId": "c", "clientSecret": "s" } },
              "watchDirectories": [ "%SP_TEST_ROOT%/out" ],
              "uploadSettings": { "retryAttempts": 5 } }
            """);

        var config = ConfigLoader.LoadConfig();

        Assert.Equal("https://t/sign/api/external/signing/uploadDocument", config.UploadEndpoint);
        Assert.Equal("https://tw/cockpit/edit/{guid}", config.WebAppUrlTemplate);
        Assert.Equal(("https://kc", "r-test", "c", "s"), (config.KeycloakAuthServerUrl, config.KeycloakRealm, config.ClientId, config.ClientSecret));
        Assert.Equal(new[] { "/data/out" }, config.WatchDirectories);
        Assert.Equal((10, 5, true), (config.TimeoutMinutes, config.RetryAttempts, config.IncludeMetadata));
    }

    [Theory]
    [InlineData("QS", "https://qs")]
    [InlineData("Staging", "https://p")]
    public void An_unknown_endpoint_falls_back_to_production_and_missing_keycloak_to_the_legacy_object(string instance, string api)
    {
        File.WriteAllText(_path, $$"""
            { "serviceInstance": "{{instance}}",
              "serviceEndpoints": { "production": { "apiUrl": "https://p" }, "qs": { "apiUrl": "https://qs" } },
              "keycloakEnvironments": { "production": { "realm": "prod" } },
              "keycloak": { "realm": "legacy" } }
            """);

        var config = ConfigLoader.LoadConfig();

        Assert.Equal(api + "/sign/api/external/signing/uploadDocument", config.UploadEndpoint);
        Assert.Equal("legacy", config.KeycloakRealm);
    }

    [Fact]
    public void Without_a_file_the_defaults_apply_and_no_keycloak_is_set()
    {
        var config = ConfigLoader.LoadConfig();

        Assert.Equal("https://api.test.variasapps.com/sign/api/external/signing/uploadDocument", config.UploadEndpoint);
        Assert.Equal(3, config.WatchDirectories.Count);
        Assert.Null(config.ClientId);
    }
}

public class AuthenticationServiceTests
{
    public AuthenticationServiceTests() =>
        Directory.CreateDirectory(Path.GetDirectoryName(AuthenticationService.GetRefreshTokenPath())!);

    internal static WatcherConfig Config() => new()
    {
        KeycloakAuthServerUrl = ServerUrl, KeycloakRealm = "bralero", ClientId = "sign-printer",
        RetryAttempts = 2, WebAppUrlTemplate = ServerUrl + "/cockpit/edit/{guid}"
    };

    private static AuthenticationService Service(WatcherConfig config) =>
        new(NullLogger<AuthenticationService>.Instance, config);

    [Fact]
    public async Task Browser_login_saves_the_refresh_token_that_later_refreshes_silently()
    {
        File.Delete(AuthenticationService.GetRefreshTokenPath());
        using (var auth = Service(Config()))
            Assert.True(await auth.InteractiveLoginAsync(), auth.LastLoginErrorMessage);
        Assert.True(File.Exists(AuthenticationService.GetRefreshTokenPath()));

        // A fresh start has only the stored refresh token; no browser is needed.
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            using var later = Service(Config());
            Assert.True(await later.KeepAliveAsync());
            Assert.NotNull(await later.GetAuthTokenAsync());
            Assert.True(later.HasValidRefreshToken());
        }
        finally { Environment.SetEnvironmentVariable("PATH", oldPath); }
    }

    [Fact]
    public async Task A_rejected_refresh_token_is_deleted()
    {
        File.WriteAllText(AuthenticationService.GetRefreshTokenPath(), "unknown-token");
        using var auth = Service(Config());

        Assert.False(await auth.KeepAliveAsync());
        Assert.False(File.Exists(AuthenticationService.GetRefreshTokenPath()));
    }

    [Fact]
    public async Task A_keycloak_error_or_a_forged_state_fails_the_login()
    {
        var config = Config();
        config.ClientId = "";
        using (var auth = Service(config))
        {
            Assert.False(await auth.InteractiveLoginAsync());
            Assert.Equal("Keycloak error: invalid_request", auth.LastLoginErrorMessage);
        }

        // A browser that answers the callback with another state, as a stale tab would.
        var browserDir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(browserDir, "xdg-open"),
            "#!/bin/sh\ncurl -s 'http://localhost:5000/callback?code=abc&state=forged' >/dev/null\n");
        File.SetUnixFileMode(Path.Combine(browserDir, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", browserDir + ":" + oldPath);
        try
        {
            using var auth = Service(Config());
            Assert.False(await auth.InteractiveLoginAsync());
            Assert.Equal("Login failed (state mismatch). Please try again.", auth.LastLoginErrorMessage);
        }
        finally { Environment.SetEnvironmentVariable("PATH", oldPath); }
    }

    [Fact]
    public async Task A_taken_callback_port_names_the_process_holding_it()
    {
        var holder = new TcpListener(IPAddress.Any, 5000);
        holder.Start();
        try
        {
            var blocker = PortDiagnostics.FindBlocker(5000, NullLogger.Instance);
            Assert.Equal(Environment.ProcessId, blocker?.ProcessId);

            using var auth = Service(Config());
            Assert.False(await auth.InteractiveLoginAsync());
            Assert.Equal($"Login not possible: callback port 5000 is blocked by {Process.GetCurrentProcess().ProcessName} (PID {Environment.ProcessId}).",
                auth.LastLoginErrorMessage);
        }
        finally { holder.Stop(); }
    }

    [Theory]
    [InlineData(-3600, false)]
    [InlineData(3600, true)]
    public void HasValidRefreshToken_reads_the_expiry_of_the_stored_jwt(int expiresInSeconds, bool valid)
    {
        var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresInSeconds;
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"sub\":\"u\",\"exp\":{exp}}}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        File.WriteAllText(AuthenticationService.GetRefreshTokenPath(), $"eyJhbGciOiJIUzI1NiJ9.{payload}.sig");
        using var auth = Service(Config());

        Assert.Equal(valid, auth.HasValidRefreshToken());
    }
}

/// <summary>A signing API that answers every request alike and keeps what it was sent.</summary>
internal sealed class FakeApi : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; } = $"http://localhost:{FreePort()}/upload";
    public List<(string? Authorization, string Body)> Requests { get; } = new();

    public FakeApi(int status, string answer)
    {
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Requests.Add((context.Request.Headers["Authorization"], new StreamReader(context.Request.InputStream).ReadToEnd()));
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

public class UploadServiceTests : IDisposable
{
    private readonly List<AuthenticationService> _logins = new();

    // Disposing frees the login callback port at once for the next test.
    public void Dispose() => _logins.ForEach(login => login.Dispose());

    private UploadService Service(WatcherConfig config, ILoggerFactory? logs = null)
    {
        _logins.Add(new AuthenticationService(NullLogger<AuthenticationService>.Instance, config));
        return new((logs ?? NullLoggerFactory.Instance).CreateLogger<UploadService>(), config, _logins[^1]);
    }

    [Fact]
    public async Task The_upload_carries_the_embedded_metadata_with_signers_grouped_and_gives_the_cockpit_url()
    {
        using var api = new FakeApi(200, """{ "info": true, "infos": ["stored"], "data": { "guid": "g-1" } }""");
        var config = AuthenticationServiceTests.Config();
        config.UploadEndpoint = api.Url;
        var dir = Directory.CreateTempSubdirectory().FullName;
        var pdf = MakePdf(Path.Combine(dir, "print-1.pdf"), "Purchase contract", "[[DocumentName=Contract 42]]",
            "[[TemplateGuid=0f8fad5b-d9cb-469f-a165-70867728950e]]",
            "[[Signer: SignatureId=1; SignerName=Anna Berg; SignerEmail=anna@example.com; SendEmailForSign=true]]",
            "[[Signer: SignatureId=2; SignerName=anna berg; SignerEmail=ANNA@example.com; BlankBackground=true; SignerInfoOffset=12]]",
            "SIGSTART 1 SIGEND");
        File.WriteAllText(pdf + ".docname", "Sidecar name");
        using var upload = Service(config);

        Assert.Equal(ServerUrl + "/cockpit/edit/g-1", await upload.UploadAndGetCockpitUrlAsync(pdf));

        var (authorization, json) = api.Requests.Single();
        Assert.StartsWith("Bearer ey", authorization);
        var body = JObject.Parse(json);
        Assert.Equal(("Contract 42", "Contract 42.pdf", "0f8fad5b-d9cb-469f-a165-70867728950e"),
            ((string?)body["documentName"], (string?)body["fileName"], (string?)body["templateGuid"]));
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(Convert.FromBase64String((string)body["dataBase64"]!)));
        var signer = (JObject)Assert.Single((JArray)body["signerInfos"]!);
        Assert.Equal(("Anna Berg", true), ((string?)signer["signerName"], (bool?)signer["sendEmailForSign"]));
        Assert.Equal("""[{"signatureId":"1"},{"signatureId":"2","blankBackground":true,"signerInfoOffset":12}]""",
            signer["signatureInfos"]!.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Contains("SIGSTART 1 SIGEND", (string?)body["documentText"]);
        Assert.False(File.Exists(pdf + ".docname"));

        // Without an embedded name the sidecar's text names the document.
        var plain = MakePdf(Path.Combine(dir, "print-2.pdf"), "No markers here");
        File.WriteAllText(plain + ".docname", "Offer 7\n");
        await upload.UploadAndGetCockpitUrlAsync(plain);
        Assert.Equal("Offer 7", (string?)JObject.Parse(api.Requests[1].Body)["documentName"]);
        Assert.Null(JObject.Parse(api.Requests[1].Body)["signerInfos"]);
    }

    [Fact]
    public async Task A_rejected_token_stops_at_once_and_an_api_error_is_retried_then_fails()
    {
        var pdf = MakePdf(Path.Combine(Directory.CreateTempSubdirectory().FullName, "doc.pdf"), "text");
        var config = AuthenticationServiceTests.Config();

        using (var api = new FakeApi(401, "token expired"))
        {
            config.UploadEndpoint = api.Url;
            using var upload = Service(config);
            var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => upload.UploadAndGetCockpitUrlAsync(pdf));
            Assert.Equal("Not logged in — please log in via the tray app.", error.Message);
            Assert.Single(api.Requests);
        }

        var logPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "upload.log");
        using (var api = new FakeApi(200, """{ "error": true, "errorMessage": "Template unknown" }"""))
        using (var logs = LoggerFactory.Create(b => b.AddProvider(new FileLoggerProvider(logPath, 1 << 20))))
        {
            config.UploadEndpoint = api.Url;
            using var upload = Service(config, logs);
            var error = await Assert.ThrowsAsync<Exception>(() => upload.UploadAndGetCockpitUrlAsync(pdf));
            Assert.Equal("Upload failed after 2 attempts.", error.Message);
            Assert.Equal(2, api.Requests.Count);
            Assert.Contains("API error: Template unknown", File.ReadAllText(logPath));
        }
    }
}

public class PdfMetadataExtractorTests
{
    [Fact]
    public void Markers_give_the_fields_and_a_pdf_without_them_or_unreadable_gives_none()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var marked = MakePdf(Path.Combine(dir, "a.pdf"), "[[DocumentName = Lease]]",
            "[[Signer: SignatureId=7; SignerPhone=+45 1234; SignerRole=Tenant; SendSmsForSign=false; FixedSizeAndPosition=true; SignerInfoStyle=compact; SignerInfoOffset=x]]");

        var metadata = PdfMetadataExtractor.Extract(marked, NullLogger.Instance);

        Assert.Equal("Lease", metadata.DocumentName);
        Assert.Null(metadata.TemplateGuid);
        var signer = Assert.Single(metadata.SignerInfos);
        Assert.Equal(("7", "+45 1234", "Tenant", false, true, "compact", null),
            (signer.SignatureId, signer.SignerPhone, signer.SignerRole, signer.SendSmsForSign, signer.FixedSizeAndPosition, signer.SignerInfoStyle, signer.SignerInfoOffset));

        var plain = PdfMetadataExtractor.Extract(MakePdf(Path.Combine(dir, "b.pdf"), "Page one"), NullLogger.Instance);
        Assert.Equal(("Page one", null, 0), (plain.FullText?.Trim(), plain.DocumentName, plain.SignerInfos.Count));

        File.WriteAllText(Path.Combine(dir, "c.pdf"), "not a pdf");
        var broken = PdfMetadataExtractor.Extract(Path.Combine(dir, "c.pdf"), NullLogger.Instance);
        Assert.Equal((null, 0), (broken.FullText, broken.SignerInfos.Count));
    }
}

public class FileLoggerProviderTests
{
    [Fact]
    public void Lines_are_written_and_the_file_stays_under_its_size()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logs", "app.log");
        using (var factory = LoggerFactory.Create(b => b.AddProvider(new FileLoggerProvider(path, 2000))))
        {
            var logger = factory.CreateLogger("Test");
            for (var i = 0; i < 100; i++)
                logger.LogWarning("Line {Number}", i);
        }

        Assert.InRange(new FileInfo(path).Length, 1, 2000);
        Assert.Contains("[Warning] Test: Line 99", File.ReadAllText(path));
        Assert.Contains("Line 98", File.ReadAllText(path + ".1") + File.ReadAllText(path));
    }
}
