using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net;
using System.Text;
using System.Security.Cryptography;

namespace SignaturePrinter.Core;

/// <summary>
/// Handles Keycloak authentication via Authorization Code Flow with PKCE.
/// Opens the browser for login, starts a local callback listener,
/// exchanges the code for access + refresh tokens, and silently
/// refreshes before expiry.
/// </summary>
public class AuthenticationService : IDisposable
{
    private readonly ILogger<AuthenticationService> _logger;
    private readonly WatcherConfig _config;
    private readonly HttpClient _httpClient = new();
    private string? _cachedAccessToken;
    private string? _cachedRefreshToken;
    /// <summary>
    /// Expiries are UTC. DateTime.MinValue means no token yet, so every validity check fails until
    /// SetTokens runs.
    /// </summary>
    private DateTime _accessTokenExpiry = DateTime.MinValue;
    private DateTime _refreshTokenExpiry = DateTime.MinValue;

    /// <summary>Serialises interactive login: only one browser window/listener at a time.</summary>
    private readonly SemaphoreSlim _loginGate = new(1, 1);

    /// <summary>Fixed loopback callback path and port registered in Keycloak for this client.</summary>
    private const string CallbackPath = "/callback";
    private const int CallbackPort = 5000;

    /// <summary>
    /// Set only while an interactive login owns the callback port. CloseCallbackListener and the
    /// delayed close clear it.
    /// </summary>
    private HttpListener? _callbackListener;

    private static readonly string TokenCacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BraleroSignPrinter");
    /// <summary>
    /// Holds the raw refresh token string. SaveRefreshToken overwrites it, and a missing file means
    /// there is no stored session.
    /// </summary>
    private static readonly string RefreshTokenPath = Path.Combine(TokenCacheDir, "keycloak_refresh_token.dat");

    public static string GetRefreshTokenPath() => RefreshTokenPath;

    /// <summary>Human-readable reason the last interactive login attempt failed, if any.</summary>
    public string? LastLoginErrorMessage { get; private set; }

    public AuthenticationService(ILogger<AuthenticationService> logger, WatcherConfig config)
    {
        _logger = logger;
        _config = config;
        // Loads any refresh token left by an earlier run, so the first GetAuthTokenAsync can
        // refresh silently instead of opening the browser.
        LoadRefreshToken();
    }

    /// <summary>Get the Keycloak token endpoint URL for the current environment.</summary>
    private string TokenUrl => _config.KeycloakAuthServerUrl.TrimEnd('/') +
        $"/realms/{_config.KeycloakRealm}/protocol/openid-connect/token";

    /// <summary>Get the Keycloak authorize endpoint URL.</summary>
    private string AuthUrl => _config.KeycloakAuthServerUrl.TrimEnd('/') +
        $"/realms/{_config.KeycloakRealm}/protocol/openid-connect/auth";

    /// <summary>Build the loopback callback URI registered in Keycloak.</summary>
    private static string BuildRedirectUri(int port) => $"http://localhost:{port}{CallbackPath}";

    /// <summary>
    /// Main entry point: returns a valid access token.
    /// If no token is available, triggers interactive Keycloak login via browser.
    /// </summary>
    public async Task<string?> GetAuthTokenAsync()
    {
        // Without all three settings no Keycloak URL can be built. Returning null lets callers
        // upload without a token.
        if (string.IsNullOrEmpty(_config.ClientId) ||
            string.IsNullOrEmpty(_config.KeycloakAuthServerUrl) ||
            string.IsNullOrEmpty(_config.KeycloakRealm))
        {
            _logger.LogWarning("Keycloak not configured. Uploading without auth.");
            return null;
        }

        // Return cached token if still valid
        if (_cachedAccessToken != null && DateTime.UtcNow.AddSeconds(30) < _accessTokenExpiry)
        {
            _logger.LogInformation("Using cached access token (valid until {Expiry:HH:mm:ss} UTC).", _accessTokenExpiry);
            return _cachedAccessToken;
        }

        _logger.LogInformation("Access token expired or missing — attempting refresh...");
        // Re-reads the file on every call. If the file is missing, the in-memory refresh token is
        // kept as is.
        LoadRefreshToken();

        if (!string.IsNullOrEmpty(_cachedRefreshToken))
        {
            // A failed refresh falls through to the browser login rather than returning null.
            if (await TryRefreshTokenAsync())
                return _cachedAccessToken;
        }

        _logger.LogInformation("No valid token. Starting interactive Keycloak login...");
        if (await InteractiveLoginAsync())
            return _cachedAccessToken;

        _logger.LogError("Interactive login failed or timed out.");
        return null;
    }

    // ── Token Refresh ──

    private async Task<bool> TryRefreshTokenAsync()
    {
        try
        {
            var parameters = new List<KeyValuePair<string, string>>
            {
                new("grant_type",    "refresh_token"),
                new("client_id",     _config.ClientId),
                new("refresh_token", _cachedRefreshToken!)
            };

            // Confidential / sensitive client (e.g. QS variant): Keycloak requires
            // the client secret as a form param, not just HTTP Basic auth.
            if (!string.IsNullOrEmpty(_config.ClientSecret))
                parameters.Add(new("client_secret", _config.ClientSecret));

            var response = await _httpClient.PostAsync(TokenUrl, new FormUrlEncodedContent(parameters));
            var json = await response.Content.ReadAsStringAsync();

            // A rejected refresh token is dropped from memory and disk, so the next call goes
            // straight to interactive login instead of retrying it.
            if (!response.IsSuccessStatusCode)
            {
                var detail = json;
                try
                {
                    // Keycloak error bodies are JSON with error and error_description. A body that
                    // is not JSON is logged as is.
                    var err = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    if (err != null)
                        detail = err.TryGetValue("error_description", out var d) ? d : err.TryGetValue("error", out var e) ? e : json;
                }
                catch { }
                _logger.LogWarning("Refresh token failed ({Status}): {Detail}", response.StatusCode, detail);
                _cachedRefreshToken = null;
                DeleteRefreshToken();
                return false;
            }

            var tokenResponse = JsonConvert.DeserializeObject<KeycloakTokenResponse>(json)!;
            SetTokens(tokenResponse);
            _logger.LogInformation("Token refreshed silently (access expires in {AccessSec}s, refresh expires in {RefreshSec}s)", tokenResponse.ExpiresIn, tokenResponse.RefreshExpiresIn);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Token refresh failed with exception.");
            // Network or parse failures clear only the in-memory copy. The file stays, so the next
            // GetAuthTokenAsync reloads it and tries again.
            _cachedRefreshToken = null;
            return false;
        }
    }

    // ── Interactive Login via Browser ──

    /// <summary>
    /// Opens the browser to Keycloak login and waits for the callback.
    /// Uses Authorization Code Flow with PKCE for security.
    /// Concurrent callers wait for the same browser login (no second listener / URL).
    /// </summary>
    public async Task<bool> InteractiveLoginAsync()
    {
        // Callers queue here. The first one opens the browser, and later ones reuse its result
        // through the check below.
        await _loginGate.WaitAsync();
        try
        {
            // 30-second margin: a token with under 30 s left counts as expired. For example, a
            // token expiring at 12:00:00 is no longer used after 11:59:30, so it cannot lapse in
            // flight.
            if (_cachedAccessToken != null && DateTime.UtcNow.AddSeconds(30) < _accessTokenExpiry)
            {
                _logger.LogInformation("Skipping interactive login — a concurrent login already succeeded.");
                return true;
            }

            return await InteractiveLoginCoreAsync();
        }
        finally
        {
            _loginGate.Release();
        }
    }

    private async Task<bool> InteractiveLoginCoreAsync()
    {
        LastLoginErrorMessage = null;
        try
        {
            // Frees the port from an earlier attempt whose delayed close has not run yet.
            // Otherwise binding the fixed port below would fail.
            CloseCallbackListener();

            var codeVerifier = GenerateCodeVerifier();
            var codeChallenge = GenerateCodeChallenge(codeVerifier);
            // 32 hex characters, so it needs no URL escaping. It ties the callback to this
            // attempt.
            var state = Guid.NewGuid().ToString("N");

            // Acquire the callback port. If something is blocking it, diagnose the
            // blocker and try to take the port back before giving up.
            var (listener, port) = await AcquireCallbackListenerAsync();
            if (listener == null)
                return false;

            _callbackListener = listener;
            // The same URI is sent again in ExchangeCodeAsync, and the code exchange depends on
            // both matching.
            var redirectUri = BuildRedirectUri(port);
            _logger.LogInformation("Listening on {Uri} for Keycloak callback.", redirectUri);

            // Build authorization URL
            var authUrl =
                $"{AuthUrl}?response_type=code" +
                $"&client_id={Uri.EscapeDataString(_config.ClientId)}" +
                $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                $"&scope={Uri.EscapeDataString("openid profile offline_access")}" +
                $"&state={state}" +
                $"&code_challenge={codeChallenge}" +
                $"&code_challenge_method=S256" +
                $"&kc_remember_me=on";

            _logger.LogInformation("Authorization URL: {Url}", authUrl);
            _logger.LogInformation("Opening browser for Keycloak login...");

            // Open system browser
            try
            {
                // UseShellExecute hands the URL to the default browser instead of treating it as
                // an executable to run.
                Process.Start(new ProcessStartInfo { FileName = authUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open browser. URL: {Url}", authUrl);
                LastLoginErrorMessage = "Could not open the browser for login.";
                CloseCallbackListener();
                return false;
            }

            // Wait for the OAuth callback, ignoring unrelated browser probes (e.g. favicon)
            // so a stray request cannot end the login before Keycloak redirects back.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            HttpListenerContext? context = null;

            while (!cts.IsCancellationRequested)
            {
                var contextTask = listener.GetContextAsync();
                // The infinite delay only ends when it is cancelled after 2 minutes. WhenAny
                // returns it without throwing, and that ends the loop.
                var completed = await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, cts.Token));
                if (completed != contextTask)
                    break;

                // Reading Result is safe here: WhenAny returned this task, so it has completed.
                var incoming = contextTask.Result;
                var incomingPath = incoming.Request.Url?.AbsolutePath;
                if (!string.Equals(incomingPath, CallbackPath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("Ignoring stray request {Path} on callback port.", incomingPath);
                    try { SendBrowserResponse(incoming, "<html><body>Not found.</body></html>", 404); }
                    catch { }
                    continue;
                }

                context = incoming;
                break;
            }

            // Reached on timeout. The pending GetContextAsync is abandoned, and the close below
            // stops the listener.
            if (context == null)
            {
                _logger.LogError("Login timed out (2 minutes).");
                LastLoginErrorMessage = "Login timed out (2 minutes).";
                CloseCallbackListener();
                return false;
            }

            var query = context.Request.QueryString;
            var code = query["code"];
            var returnedState = query["state"];
            var error = query["error"];

            // Error is checked before state, so a Keycloak error is shown even if state is
            // missing.
            if (!string.IsNullOrEmpty(error))
            {
                var errHtml = $"<html><body><h2>Login failed</h2><p>{error}: {query["error_description"]}</p></body></html>";
                SendBrowserResponse(context, errHtml, 400);
                ScheduleListenerClose(listener);
                _logger.LogError("Keycloak login error: {Error}", error);
                LastLoginErrorMessage = "Keycloak error: " + error;
                return false;
            }

            // Rejects a callback not started by this attempt. The code is never exchanged in that
            // case.
            if (returnedState != state)
            {
                var badHtml = "<html><body><h2>Login failed</h2><p>State mismatch.</p></body></html>";
                SendBrowserResponse(context, badHtml, 400);
                ScheduleListenerClose(listener);
                _logger.LogError("State mismatch in Keycloak callback.");
                LastLoginErrorMessage = "Login failed (state mismatch). Please try again.";
                return false;
            }

            // Respond in browser immediately (Keycloak's deprecated JS returnLink breaks Authorization Code flow)
            const string okHtml = "<html><body><h2>Login successful!</h2><p>You can close this tab.</p><script>setTimeout(function(){window.close();},1500);</script></body></html>";
            // The browser gets its answer before the token exchange, so the tab does not hang
            // while Keycloak is called. A failed exchange is reported only in the app.
            SendBrowserResponse(context, okHtml, 200);
            // The delayed close gives the response time to reach the browser before the listener
            // stops.
            ScheduleListenerClose(listener);

            var exchangeOk = await ExchangeCodeAsync(code!, codeVerifier, redirectUri);
            if (!exchangeOk)
                LastLoginErrorMessage = "Token exchange with Keycloak failed.";
            return exchangeOk;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Interactive login failed.");
            LastLoginErrorMessage = "Login failed: " + ex.Message;
            // ExchangeCodeAsync has no catch of its own, so its network and parse errors end up
            // here.
            CloseCallbackListener();
            return false;
        }
    }

    // ── Port / listener helpers ──

    /// <summary>
    /// Tries to start the callback listener on the fixed port, diagnoses any blocker,
    /// tries to kill it and our own zombie sessions, and retries once.
    /// Returns the started listener and the port, or (null, 0) when unusable.
    /// </summary>
    private async Task<(HttpListener? Listener, int Port)> AcquireCallbackListenerAsync()
    {
        if (TryStartListener(CallbackPort, out var listener))
            return (listener, CallbackPort);

        // Something blocked the port — find out what before giving up.
        var blocker = PortDiagnostics.FindBlocker(CallbackPort, _logger);
        if (blocker != null)
            _logger.LogWarning("Callback port {Port} is blocked by {Blocker}.", CallbackPort, blocker);
        else
            _logger.LogWarning("Callback port {Port} is blocked by an unidentified process.", CallbackPort);

        // Try to kill the blocker and our own zombie sessions,
        // then give the port a moment to free up.
        if (PortDiagnostics.TryKillBlocker(blocker, _logger) |
            PortDiagnostics.KillOwnSessionZombies(_logger) > 0)
        {
            // The single | above makes both cleanups run even when the first succeeds. The 1 s
            // wait gives the port time to free up before the one retry.
            await Task.Delay(1000);
            if (TryStartListener(CallbackPort, out listener))
            {
                _logger.LogInformation("Port {Port} recovered after zombie cleanup.", CallbackPort);
                return (listener, CallbackPort);
            }
        }

        // The message is kept for display. The (null, 0) return makes the caller stop without
        // opening the browser.
        var culprit = blocker?.ToString() ?? "an unknown process";
        LastLoginErrorMessage =
            $"Login not possible: callback port {CallbackPort} is blocked by {culprit}.";
        _logger.LogError("Callback port {Port} blocked by {Blocker}", CallbackPort, culprit);
        return (null, 0);
    }

    private bool TryStartListener(int port, out HttpListener listener)
    {
        listener = new HttpListener();
        // Bound to every path on this port, matching the redirect URI's host. That is why the
        // login loop filters by path.
        listener.Prefixes.Add($"http://localhost:{port}/");
        try
        {
            listener.Start();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogInformation("Could not bind callback port {Port}: {Message}", port, ex.Message);
            try { listener.Close(); } catch { }
            // Callers must check the return value, because listener is null after a failed start.
            listener = null!;
            return false;
        }
    }

    /// <summary>Close the browser-facing callback listener after Keycloak has received our response.</summary>
    private void ScheduleListenerClose(HttpListener listener, int delayMs = 3000)
    {
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delayMs); } catch { }

            try
            {
                listener.Stop();
                listener.Close();
            }
            catch { }

            // Clears the field only if no newer login has replaced the listener in the meantime.
            if (ReferenceEquals(_callbackListener, listener))
                _callbackListener = null;

            _logger.LogInformation("Callback listener closed — port released.");
        });
    }

    private void CloseCallbackListener()
    {
        try
        {
            _callbackListener?.Stop();
            _callbackListener?.Close();
        }
        catch { }
        _callbackListener = null;
    }

    /// <summary>Exchange the authorization code for tokens.</summary>
    private async Task<bool> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri)
    {
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("grant_type",    "authorization_code"),
            new("client_id",     _config.ClientId),
            new("code",          code),
            new("redirect_uri",  redirectUri),
            new("code_verifier", codeVerifier)
        };

        // Confidential / sensitive client: Keycloak needs the secret as a form param.
        if (!string.IsNullOrEmpty(_config.ClientSecret))
            parameters.Add(new("client_secret", _config.ClientSecret));

        var content = new FormUrlEncodedContent(parameters);

        _logger.LogInformation("Exchanging authorization code for tokens...");

        var response = await _httpClient.PostAsync(TokenUrl, content);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var detail = json;
            try
            {
                var err = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (err != null)
                    detail = err.TryGetValue("error_description", out var d) ? d : err.TryGetValue("error", out var e) ? e : json;
            }
            catch { }
            _logger.LogError("Token exchange failed ({Status}): {Detail}", response.StatusCode, detail);
            return false;
        }

        var tokenResponse = JsonConvert.DeserializeObject<KeycloakTokenResponse>(json)!;
        SetTokens(tokenResponse);

        _logger.LogInformation("Login succeeded! Token expires in {Sec}s", tokenResponse.ExpiresIn);
        return true;
    }

    // ── Keep-Alive ──

    /// <summary>
    /// Actively keeps the session alive by refreshing the access token.
    /// Call this periodically (e.g. every 4 minutes) to prevent the
    /// refresh token from expiring (typically 30 min for KC 24+).
    /// Returns true if session is still alive after refresh.
    /// </summary>
    public async Task<bool> KeepAliveAsync()
    {
        // Returns false without a network call when there is no refresh token. It returns true
        // without refreshing while the access token has more than 2 minutes left.
        LoadRefreshToken();
        if (string.IsNullOrEmpty(_cachedRefreshToken))
            return false;

        // If access token is still valid for > 2 min, skip refresh
        if (_cachedAccessToken != null && DateTime.UtcNow.AddMinutes(2) < _accessTokenExpiry)
            return true;

        _logger.LogInformation("Keep-alive: refreshing token proactively...");
        var ok = await TryRefreshTokenAsync();
        if (!ok)
            _logger.LogWarning("Keep-alive: refresh failed — user may need to re-login.");
        return ok;
    }

    /// <summary>
    /// Quick check: is the stored refresh token likely still valid?
    /// Decodes the JWT payload and checks the `exp` claim.
    /// </summary>
    public bool HasValidRefreshToken()
    {
        // Reads only the file, not the in-memory token. Any read, decode or parse failure reports
        // false.
        try
        {
            if (!File.Exists(RefreshTokenPath)) return false;
            var token = File.ReadAllText(RefreshTokenPath).Trim();
            if (string.IsNullOrEmpty(token)) return false;

            // Decode JWT payload (base64url → JSON)
            var parts = token.Split('.');
            // A token without dots cannot be checked here and counts as valid. Only an exp claim
            // in the payload can make it invalid.
            if (parts.Length < 2) return true; // not a JWT, accept

            // Converts base64url to base64 by swapping - and _ back, then pads to a multiple of 4.
            // For example, a 22-char payload gets "==" and a 23-char one gets "=".
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));

            // Look for "exp" claim (Unix timestamp)
            var match = System.Text.RegularExpressions.Regex.Match(json, @"""exp""\s*:\s*(\d+)");
            if (!match.Success) return true; // no exp claim, accept

            var expUnix = long.Parse(match.Groups[1].Value);
            var expDate = DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
            // 5-minute margin: a token expiring at 12:00 UTC reports false from 11:55 on.
            return DateTime.UtcNow.AddMinutes(5) < expDate;
        }
        catch { return false; }
    }


    // ── Token Persistence ──

    private void SetTokens(KeycloakTokenResponse tokenResponse)
    {
        _cachedAccessToken  = tokenResponse.AccessToken;
        // Expiry is measured from when the response is processed here. For example, ExpiresIn 300
        // at 10:00:00 gives 10:05:00.
        _accessTokenExpiry  = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn);

        // If a response carries no refresh token, the previous one is kept in memory and on disk.
        if (!string.IsNullOrEmpty(tokenResponse.RefreshToken))
        {
            _cachedRefreshToken = tokenResponse.RefreshToken;
            // Zero or a missing refresh_expires_in falls back to 30 days. This expiry only feeds
            // the log line below.
            _refreshTokenExpiry = tokenResponse.RefreshExpiresIn > 0
                ? DateTime.UtcNow.AddSeconds(tokenResponse.RefreshExpiresIn)
                : DateTime.UtcNow.AddDays(30);  // Assume KC default
            SaveRefreshToken(tokenResponse.RefreshToken);
            _logger.LogInformation("Refresh token saved (expires {Expiry:yyyy-MM-dd HH:mm:ss} UTC)", _refreshTokenExpiry);
        }
    }

    private void LoadRefreshToken()
    {
        try
        {
            _logger.LogInformation("Looking for refresh token at: {Path}", RefreshTokenPath);
            if (File.Exists(RefreshTokenPath))
            {
                var info = new FileInfo(RefreshTokenPath);
                _logger.LogInformation("Token file exists: {Size} bytes, modified {Time}", info.Length, info.LastWriteTime);
                // Replaces the in-memory token with the file content, trimmed of surrounding
                // whitespace.
                _cachedRefreshToken = File.ReadAllText(RefreshTokenPath).Trim();
                _logger.LogInformation("Loaded cached refresh token from disk ({Len} chars).", _cachedRefreshToken.Length);
            }
            else
            {
                _logger.LogWarning("No refresh token file found at {Path}", RefreshTokenPath);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not load cached refresh token."); }
    }

    private void SaveRefreshToken(string refreshToken)
    {
        try
        {
            // Creates the folder on first save. A failed write is only logged, so the session then
            // survives only in memory.
            Directory.CreateDirectory(TokenCacheDir);
            File.WriteAllText(RefreshTokenPath, refreshToken);
            _logger.LogInformation("Saved refresh token to {Path} ({Len} chars)", RefreshTokenPath, refreshToken.Length);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not save refresh token to disk at {Path}", RefreshTokenPath); }
    }

    public void DeleteRefreshToken()
    {
        try
        {
            if (File.Exists(RefreshTokenPath))
            {
                File.Delete(RefreshTokenPath);
                _logger.LogWarning("Deleted refresh token file at {Path}", RefreshTokenPath);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete refresh token file."); }
    }

    // ── Helpers ──

    private static void SendBrowserResponse(HttpListenerContext context, string html, int statusCode)
    {
        var buffer = Encoding.UTF8.GetBytes(html);
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "text/html; charset=utf-8";
        // The length is set before writing, so the body is sent with a Content-Length. Closing the
        // stream completes the response.
        context.Response.ContentLength64 = buffer.Length;
        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        context.Response.OutputStream.Close();
    }

    private static string GenerateCodeVerifier()
    {
        // 32 random bytes give 44 base64 chars ending in one '='. Trimming it leaves a 43-char
        // base64url verifier, the shortest length PKCE allows.
        var bytes = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string GenerateCodeChallenge(string codeVerifier)
    {
        using var sha256 = SHA256.Create();
        // SHA-256 of the ASCII verifier, encoded as base64url without padding (43 chars), as
        // code_challenge_method=S256 expects.
        var hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
        return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public void Dispose()
    {
        CloseCallbackListener();
        // After Dispose, InteractiveLoginAsync throws because the gate is disposed.
        _loginGate.Dispose();
        _httpClient?.Dispose();
    }
}
