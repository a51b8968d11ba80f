using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SignaturePrinter.Core;

namespace SignaturePrinter.TrayApp;

/// <summary>
/// Per-user system tray app that lives in the logged-in session.
/// Watches this user's inbox folder for new PDFs, uploads to backend, opens cockpit in browser.
/// Manages user authentication via Keycloak with auto-login.
/// Also watches for dispatch error notifications from the service when it can't determine
/// who triggered a print job (e.g. jobs submitted at the printer console).
/// </summary>
internal class TrayApplicationContext : ApplicationContext
{
    // Native Win32 imports for reliable window focus
    private const int SW_RESTORE = 9;
    private const byte VK_MENU = 0x12;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    private readonly NotifyIcon _trayIcon;
    private readonly FileSystemWatcher _pdfWatcher;
    private FileSystemWatcher? _dispatchErrorWatcher;
    private bool _isLoggedIn;
    private ToolStripMenuItem? _statusMenuItem;
    private ToolStripMenuItem? _cockpitMenuItem;
    private ToolStripMenuItem? _cockpitBaseMenuItem;
    private ToolStripMenuItem? _envProductionItem;
    private ToolStripMenuItem? _envTestItem;
    private string? _lastCockpitUrl;
    private string? _cockpitBaseUrl;
    private string? _currentEnvironment;
    private System.Windows.Forms.Timer? _healthTimer;
    private DateTime _lastDispatchError = DateTime.MinValue;
    private const string DispatcherServiceName = "Bralero Sign Printer Dispatcher";
    private bool _isServiceRunning = true;

    // Icons for normal vs warning states
    private Icon? _normalIcon;
    private Icon? _warningIcon;
    private bool _hasWarning;

    private static readonly string AppVersion =
        typeof(TrayApplicationContext).Assembly.GetName().Version?.ToString(3) ?? "?";
    private static readonly string SharedDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BraleroSignPrinter");

    private static readonly string UserDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BraleroSignPrinter");

    /// <summary>
    /// The per-user queue is keyed by Environment.UserName, so the folder this app watches is
    /// derived from the logged-in account name.
    /// </summary>
    private static readonly string UserQueueDir = Path.Combine(SharedDataDir, "Users", Environment.UserName);

    // Mutable so environment switches can reconfigure the upload target at runtime.
    private WatcherConfig? _config;
    private AuthenticationService? _authService;
    private UploadService? _uploadService;
    private ILoggerFactory? _loggerFactory;
    private ILogger<TrayApplicationContext>? _logger;
    private readonly ConcurrentDictionary<string, DateTime> _processedFiles = new();

    public TrayApplicationContext()
    {
        // Set up user-level directories and logging FIRST (before anything else can fail)
        Directory.CreateDirectory(UserDataDir);
        Directory.CreateDirectory(UserQueueDir);

        var appLogPath = Path.Combine(UserDataDir, "trayapp.log");

        _loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            // The log size limit is 5 × 1024 × 1024 = 5,242,880 bytes.
            builder.AddProvider(new FileLoggerProvider(appLogPath, 5L * 1024 * 1024));
        });
        _logger = _loggerFactory.CreateLogger<TrayApplicationContext>();

        // Load config (from shared ProgramData)
        _config = ConfigLoader.LoadConfig();

        // Create auth and upload services
        _authService = new AuthenticationService(_loggerFactory.CreateLogger<AuthenticationService>(), _config);
        _uploadService = new UploadService(_loggerFactory.CreateLogger<UploadService>(), _config, _authService);

        _logger.LogInformation("TrayApp starting for user {User}", Environment.UserName);
        _logger.LogInformation("Per-user queue: {Dir}", UserQueueDir);

        // Build context menu. Its handle is made now, on this (the UI) thread, so InvokeUI can
        // hand work to this thread before the menu is first opened.
        var contextMenu = new ContextMenuStrip();
        _ = contextMenu.Handle;

        // Header with version
        var versionItem = new ToolStripMenuItem($"Bralero Sign Printer v{AppVersion}")
        {
            Enabled = false
        };
        contextMenu.Items.Add(versionItem);

        _statusMenuItem = new ToolStripMenuItem("Status: checking...")
        {
            Enabled = false
        };
        contextMenu.Items.Add(_statusMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());

        // ── Cockpit URLs (primary & most frequently used) ──
        _cockpitBaseUrl = ReadCockpitBaseUrl();
        _cockpitBaseMenuItem = new ToolStripMenuItem(
            "Open Cockpit",
            null,
            OnOpenCockpitBase)
        {
            Enabled = !string.IsNullOrEmpty(_cockpitBaseUrl)
        };
        contextMenu.Items.Add(_cockpitBaseMenuItem);

        _cockpitMenuItem = new ToolStripMenuItem(
            "Open Last File in Cockpit",
            null,
            OnOpenCockpit)
        {
            Enabled = false
        };
        contextMenu.Items.Add(_cockpitMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());

        // ── Environment submenu (Production / Test) ──
        _currentEnvironment = ReadEnvironmentFromConfig();
        _envProductionItem = new ToolStripMenuItem("Production", null, OnSwitchToProduction);
        _envTestItem = new ToolStripMenuItem("Test", null, OnSwitchToTest);
        // Must run after both environment items exist, because it dereferences them.
        UpdateEnvironmentMenuChecks();

        var environmentMenu = new ToolStripMenuItem("Environment");
        environmentMenu.DropDownItems.Add(_envProductionItem);
        environmentMenu.DropDownItems.Add(_envTestItem);
        contextMenu.Items.Add(environmentMenu);
        contextMenu.Items.Add(new ToolStripSeparator());

        // ── Actions ──
        contextMenu.Items.Add("Re-Login to Bralero Sign", null, OnRelogin);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Exit", null, OnExit);

        _normalIcon = LoadIcon();
        _warningIcon = CreateWarningOverlayIcon(_normalIcon);

        _trayIcon = new NotifyIcon
        {
            Icon = _normalIcon,
            Text = "Bralero Sign Printer",
            Visible = true,
            ContextMenuStrip = contextMenu
        };

        // Initialize tray icon and tooltip BEFORE startup scan fires events
        _isLoggedIn = _authService.HasValidRefreshToken();
        _isServiceRunning = CheckServiceRunning();
        UpdateHealthState();

        _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
        if (!_isServiceRunning)
        {
            _trayIcon.BalloonTipText = "⚠ Dispatcher service is not running!";
        }
        else if (!_isLoggedIn)
        {
            _trayIcon.BalloonTipText = "Not logged in — please authenticate.";
        }
        else
        {
            _trayIcon.BalloonTipText = "Ready — waiting for print jobs...";
        }
        _trayIcon.ShowBalloonTip(2000);

        // Periodic health check — detect service crashes, login expiry, etc.
        _healthTimer = new System.Windows.Forms.Timer { Interval = 300_000 }; // 5 minutes
        _healthTimer.Tick += OnHealthTimerTick;
        _healthTimer.Start();

        // Process any existing PDFs in user queue, removing orphaned sidecars first
        try
        {
            foreach (var sidecar in Directory.GetFiles(UserQueueDir, "*.pdf.docname"))
            {
                // Strips the ".docname" suffix to get the PDF it belongs to: "job1.pdf.docname"
                // becomes "job1.pdf". Only sidecars whose PDF is gone are removed; sidecars of
                // PDFs still queued are left for DeleteQueuedFile.
                var owningPdf = sidecar[..^".docname".Length];
                if (!File.Exists(owningPdf))
                {
                    try
                    {
                        File.Delete(sidecar);
                        _logger.LogInformation("Startup scan: removed orphaned sidecar {File}", sidecar);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Startup scan: could not remove orphaned sidecar {File}", sidecar);
                    }
                }
            }

            foreach (var file in Directory.GetFiles(UserQueueDir, "*.pdf"))
            {
                _logger.LogInformation("Startup scan: found existing file {File}", file);
                // Discarding the task is possible because HandlePdfFileAsync catches every
                // exception itself.
                _ = HandlePdfFileAsync(file);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error scanning existing files in user queue.");
        }

        // Watch user queue for incoming PDFs
        _pdfWatcher = new FileSystemWatcher(UserQueueDir)
        {
            Filter = "*.pdf",
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };
        // Both Created and Changed feed the same handler; the 5-second dedup in HandlePdfFileAsync
        // absorbs the duplicates.
        _pdfWatcher.Created += (s, e) => _ = HandlePdfFileAsync(e.FullPath);
        _pdfWatcher.Changed += (s, e) => _ = HandlePdfFileAsync(e.FullPath);

        // Watch shared ProgramData for dispatch error notifications from the service.
        // The service writes this file when it can't determine who triggered a print job
        // (e.g. submitted directly at the printer console). The tray app notifies the user.
        try
        {
            // FileSystemWatcher throws if its directory does not exist, so the directory is
            // created first.
            Directory.CreateDirectory(SharedDataDir);
            _dispatchErrorWatcher = new FileSystemWatcher(SharedDataDir)
            {
                Filter = "dispatch-error.txt",
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            _dispatchErrorWatcher.Changed += OnDispatchError;
            _dispatchErrorWatcher.Created += OnDispatchError;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not watch for dispatch errors.");
        }

        // Start periodic Keycloak token refresh loop.
        // This keeps the session alive as long as the app is open —
        // even if the user doesn't print for hours.
        _ = TokenKeepAliveLoop();
    }

    private async Task HandlePdfFileAsync(string filePath)
    {
        try
        {
            var now = DateTime.UtcNow;

            // Dedup
            if (_processedFiles.TryGetValue(filePath, out var lastProcessed))
            {
                // Created and Changed can both fire for a single write. Anything within 5 seconds
                // of the last accepted event is ignored: accepted at t=0, skipped at t=1.2 s,
                // handled again at t=6 s. Entries are never removed, so a later file reusing the
                // same path is only held back inside that 5-second window.
                if ((now - lastProcessed).TotalSeconds < 5)
                    return;
            }
            // Recorded before the upload starts, so a second watcher event for the same path
            // during a slow upload is dropped.
            _processedFiles[filePath] = now;

            var fileName = Path.GetFileName(filePath);
            _logger!.LogInformation("New PDF in user queue: {File}", fileName);

            InvokeUI(() =>
            {
                _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
                _trayIcon.BalloonTipText = "Print job received — uploading...";
                _trayIcon.ShowBalloonTip(2000);
            });

            // Upload and get cockpit URL
            string cockpitUrl;
            try { cockpitUrl = await _uploadService!.UploadAndGetCockpitUrlAsync(filePath); }
            catch (UnauthorizedAccessException)
            {
                _logger.LogError("Upload failed — not authenticated.");
                _isLoggedIn = false;
                // The PDF is deleted before the re-login attempt, so a successful login does not
                // upload it. The user has to print again, as the balloon says.
                DeleteQueuedFile(filePath, "auth failure");

                InvokeUI(() =>
                {
                    UpdateHealthState();
                    _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
                    _trayIcon.BalloonTipText =
                        "Not logged in — document discarded. Please log in, then print again.";
                    _trayIcon.ShowBalloonTip(5000);
                });

                // Attempt automatic re-login
                _ = Task.Run(async () =>
                {
                    if (await _authService!.InteractiveLoginAsync())
                    {
                        _isLoggedIn = true;
                        InvokeUI(() => UpdateHealthState());
                    }
                });
                return;
            }
            catch (Exception uploadEx)
            {
                // Discard the file on any upload failure (DenyForm, network error, etc.)
                // so the user does not accidentally upload it a second time.
                _logger.LogError(uploadEx, "Upload failed for {File}", fileName);
                DeleteQueuedFile(filePath, "upload failure");

                InvokeUI(() =>
                {
                    _trayIcon.BalloonTipTitle = "Bralero Sign Printer — Error";
                    _trayIcon.BalloonTipText =
                        "Upload failed — document discarded. Please try printing again.";
                    _trayIcon.ShowBalloonTip(5000);
                });
                return;
            }

            _logger.LogInformation("Upload succeeded, cockpit URL: {Url}", cockpitUrl);

            InvokeUI(() =>
            {
                _lastCockpitUrl = cockpitUrl;
                _cockpitMenuItem!.Enabled = true;
                _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
                _trayIcon.BalloonTipText = "Document uploaded successfully!";
                _trayIcon.ShowBalloonTip(2000);
            });

            // Give the "print finished" balloon a moment to be seen,
            // then open the cockpit in the user's browser
            await Task.Delay(300);

            try
            {
                var browserProc = Process.Start(new ProcessStartInfo
                {
                    FileName = cockpitUrl,
                    UseShellExecute = true
                });

                BringBrowserToFront(browserProc);
            }
            catch (Exception browserEx)
            {
                _logger.LogWarning(browserEx, "Failed to open browser for {Url}", cockpitUrl);
            }

            // Clean up queued file
            DeleteQueuedFile(filePath, "processed");
        }
        catch (Exception ex)
        {
            _logger!.LogError(ex, "Unexpected error processing {File}", filePath);
        }
    }

    private void DeleteQueuedFile(string filePath, string reason)
    {
        // Remove the job PDF from the user queue so it is not reprocessed
        // (e.g. when the user logs back in and the queue scan runs again).
        try
        {
            // Each deletion has its own try, so a locked PDF does not stop the sidecar from being
            // removed.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger!.LogInformation("Deleted queued PDF ({Reason}): {File}", reason, Path.GetFileName(filePath));
            }
        }
        catch (Exception ex)
        {
            _logger!.LogWarning(ex, "Could not delete queued PDF ({Reason}): {File}", reason, filePath);
        }

        // Remove the .docname sidecar that accompanies the queued PDF
        var sidecarPath = filePath + ".docname";
        try
        {
            if (File.Exists(sidecarPath))
            {
                File.Delete(sidecarPath);
                _logger!.LogInformation("Deleted sidecar ({Reason}): {File}", reason, Path.GetFileName(sidecarPath));
            }
        }
        catch (Exception ex)
        {
            _logger!.LogWarning(ex, "Could not delete sidecar ({Reason}): {File}", reason, sidecarPath);
        }
    }

    /// <summary>
    /// Periodic keep-alive loop that proactively refreshes the Keycloak token.
    /// Runs every 10 minutes as long as the tray app is alive.
    /// This keeps the refresh token from expiring while the user is using the PC,
    /// even if they don't print for hours (e.g. lunch break).
    /// </summary>
    private async Task TokenKeepAliveLoop()
    {
        // Initial delay — don't compete with the login flow on startup
        await Task.Delay(TimeSpan.FromMinutes(10));

        while (true)
        {
            try
            {
                var success = await _authService!.KeepAliveAsync();
                // The state is only updated when it changes, so the UI is not touched on every
                // successful refresh. An exception leaves the current state as it is.
                if (success && !_isLoggedIn)
                {
                    _isLoggedIn = true;
                    InvokeUI(() => UpdateHealthState());
                }
                else if (!success && _isLoggedIn)
                {
                    _isLoggedIn = false;
                    InvokeUI(() => UpdateHealthState());
                }
            }
            catch (Exception ex)
            {
                _logger!.LogWarning(ex, "Token keep-alive error.");
            }

            // Repeat every 10 minutes
            await Task.Delay(TimeSpan.FromMinutes(10));
        }
    }

    private void OnDispatchError(object sender, FileSystemEventArgs e)
    {
        try
        {
            var now = DateTime.UtcNow;
            // One throttle for all dispatch-error events: the Created and Changed events raised by
            // a single write produce only one balloon. It is set once the file has been read, so an
            // event whose read fails leaves the next one through.
            if ((now - _lastDispatchError).TotalSeconds < 5)
            {
                return;
            }

            var content = File.ReadAllText(e.FullPath).Trim();
            _lastDispatchError = now;
            // Expects fields separated by '|' with the file name second: "x|report.pdf" yields
            // "report.pdf". Content without a '|' shows "unknown file".
            var parts = content.Split('|');
            var fileName = parts.Length > 1 ? parts[1] : "unknown file";

            _logger!.LogWarning("Dispatch error received: {Content}", content);

            InvokeUI(() =>
            {
                _trayIcon.BalloonTipTitle = "Bralero Sign Printer — Warning";
                _trayIcon.BalloonTipText =
                    $"Could not determine who printed '{fileName}'. " +
                    "The file was not uploaded. Please try printing again.";
                _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
                _trayIcon.ShowBalloonTip(10000);
            });
        }
        catch (Exception ex)
        {
            _logger!.LogWarning(ex, "Error reading dispatch error notification.");
        }
    }

    private void OnOpenCockpit(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_lastCockpitUrl)) return;
        try
        {
            var browserProc = Process.Start(new ProcessStartInfo
            {
                FileName = _lastCockpitUrl,
                UseShellExecute = true
            });
            // Waits for the browser window, so not on the UI thread.
            _ = Task.Run(() => BringBrowserToFront(browserProc));
        }
        catch (Exception ex)
        {
            ShowBalloonError("Failed to open cockpit: " + ex.Message);
        }
    }

    private void OnOpenCockpitBase(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_cockpitBaseUrl)) return;
        try
        {
            var browserProc = Process.Start(new ProcessStartInfo
            {
                FileName = _cockpitBaseUrl,
                UseShellExecute = true
            });
            // Waits for the browser window, so not on the UI thread.
            _ = Task.Run(() => BringBrowserToFront(browserProc));
        }
        catch (Exception ex)
        {
            ShowBalloonError("Failed to open cockpit: " + ex.Message);
        }
    }

    private void OnSwitchToProduction(object? sender, EventArgs e) => SwitchEnvironment("Production");
    private void OnSwitchToTest(object? sender, EventArgs e) => SwitchEnvironment("Test");

    /// <summary>
    /// Switches the dispatcher between Production and Test environments.
    /// Updates serviceInstance in watcher-config.json, restarts the dispatcher
    /// service (needs admin — prompts UAC), then reloads the upload target
    /// in this tray app and starts a fresh login on the new environment.
    /// </summary>
    private void SwitchEnvironment(string environment)
    {
        // Choosing the environment already active is a no-op; the comparison ignores case.
        if (string.Equals(_currentEnvironment, environment, StringComparison.OrdinalIgnoreCase))
            return;

        var configPath = GetConfigPath();
        if (configPath == null)
        {
            ShowBalloonError("Config file not found. Cannot switch environment.");
            return;
        }

        var confirm = MessageBox.Show(
            $"Switch to {environment} environment?\n\n" +
            "This will clear your current login and restart the dispatcher. " +
            "You will need to log in again.",
            "Bralero Sign Printer",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (confirm != DialogResult.Yes)
            return;

        // The new environment is shown before the elevated step runs. Every failure path below
        // restores _currentEnvironment from the config file.
        _currentEnvironment = environment;
        _isLoggedIn = false;
        UpdateEnvironmentMenuChecks();
        UpdateTrayTooltip();

        _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
        _trayIcon.BalloonTipText = $"Switching to {environment}...";
        _trayIcon.ShowBalloonTip(2000);

        _ = Task.Run(() =>
        {
            try
            {
                // Delete the refresh token directly. A different environment uses a
                // different Keycloak realm, but the same client ID — so the token from
                // the previous environment would cause an infinite RefreshFailed loop.
                _authService!.DeleteRefreshToken();

                // Do everything in a single elevated PowerShell process via a script
                // file (avoids command-line escaping issues with multi-line strings):
                // 1. Edit watcher-config.json (serviceInstance)
                // 2. Stop → wait for Stopped → start the dispatcher service
                var psPath = configPath.Replace("'", "''");
                var psServiceName = DispatcherServiceName.Replace("'", "''");
                var scriptPath = Path.Combine(Path.GetTempPath(), "BraleroEnvSwitch.ps1");
                var script =
                    "$ErrorActionPreference = 'Stop'\r\n" +
                    "try {\r\n" +
                    "  $cfg = Get-Content -Raw '" + psPath + "'\r\n" +
                    "  $cfg = $cfg -replace '(\"serviceInstance\"\\s*:\\s*\")([^\"]+)(\")', ('$1" + environment + "$3')\r\n" +
                    "  Set-Content -Path '" + psPath + "' -Value $cfg -NoNewline\r\n" +
                    "  Stop-Service -Name '" + psServiceName + "' -ErrorAction SilentlyContinue\r\n" +
                    "  $sw = [Diagnostics.Stopwatch]::StartNew()\r\n" +
                    "  while ((Get-Service -Name '" + psServiceName + "' -ErrorAction SilentlyContinue).Status -ne 'Stopped' -and $sw.Elapsed.TotalSeconds -lt 15) { Start-Sleep -Milliseconds 500 }\r\n" +
                    "  Start-Service -Name '" + psServiceName + "'\r\n" +
                    "  exit 0\r\n" +
                    "} catch {\r\n" +
                    "  Write-Error $_.Exception.Message\r\n" +
                    "  exit 1\r\n" +
                    "}\r\n";
                File.WriteAllText(scriptPath, script, System.Text.Encoding.UTF8);
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                var ps = Process.Start(psi);
                if (ps == null)
                {
                    InvokeUI(() => ShowBalloonError("Failed to start environment switch process."));
                    return;
                }

                // The 30-second wait is longer than the script's own 15-second stop wait. A
                // timeout or a non-zero exit code both count as failure, and the menu is re-read
                // from the config file rather than trusting the optimistic state.
                ps.WaitForExit(30000);
                if (!ps.HasExited || ps.ExitCode != 0)
                {
                    InvokeUI(() =>
                    {
                        ShowBalloonError("Environment switch may have failed. Check if the dispatcher is running.");
                        _currentEnvironment = ReadEnvironmentFromConfig();
                        UpdateEnvironmentMenuChecks();
                        UpdateTrayTooltip();
                    });
                    return;
                }

                // Reconfigure this tray app for the new environment. Without this,
                // uploads and cockpit URLs would keep pointing at the old Backend URL.
                _config = ConfigLoader.LoadConfig();
                // Each old service is disposed before its replacement is built. The new
                // UploadService is tied to the new AuthenticationService.
                _authService?.Dispose();
                _authService = new AuthenticationService(_loggerFactory!.CreateLogger<AuthenticationService>(), _config);
                _uploadService?.Dispose();
                _uploadService = new UploadService(_loggerFactory!.CreateLogger<UploadService>(), _config, _authService);

                // Give the service a few seconds to finish (re)creating its queue watcher
                // before the user starts printing.
                Thread.Sleep(3000);

                // Update UI to show the service is done and ready for login
                InvokeUI(() =>
                {
                    _cockpitBaseUrl = ReadCockpitBaseUrl();
                    _cockpitBaseMenuItem!.Enabled = !string.IsNullOrEmpty(_cockpitBaseUrl);
                    _lastCockpitUrl = null;
                    _cockpitMenuItem!.Enabled = false;

                    _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
                    _trayIcon.BalloonTipText = $"Switched to {environment}. Please log in...";
                    _trayIcon.ShowBalloonTip(3000);

                    // Start login on the new environment — the old refresh token has been
                    // deleted, so without this the user would be stuck "not authenticated".
                    StartKeycloakLogin();
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // User cancelled UAC prompt
                InvokeUI(() =>
                {
                    _currentEnvironment = ReadEnvironmentFromConfig();
                    UpdateEnvironmentMenuChecks();
                    UpdateTrayTooltip();
                    _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
                    _trayIcon.BalloonTipText = "Environment switch cancelled.";
                    _trayIcon.ShowBalloonTip(2000);
                });
            }
            catch (Exception ex)
            {
                InvokeUI(() =>
                {
                    ShowBalloonError("Environment switch failed: " + ex.Message);
                    _currentEnvironment = ReadEnvironmentFromConfig();
                    UpdateEnvironmentMenuChecks();
                    UpdateTrayTooltip();
                });
            }
        });
    }

    // Background tasks and file watcher events run on thread pool threads,
    // so UI updates must go through the UI thread via BeginInvoke.
    private void InvokeUI(Action action)
    {
        // The menu's handle is made in the constructor, so InvokeRequired is true on every other
        // thread.
        if (_trayIcon.ContextMenuStrip?.InvokeRequired == true)
        {
            _trayIcon.ContextMenuStrip.BeginInvoke(action);
        }
        else
        {
            action();
        }
    }

    private void UpdateEnvironmentMenuChecks()
    {
        // Anything other than "Production", including null, checks Test.
        var isProduction = string.Equals(_currentEnvironment, "Production", StringComparison.OrdinalIgnoreCase);
        _envProductionItem!.Checked = isProduction;
        _envTestItem!.Checked = !isProduction;
    }

    private string? GetConfigPath()
    {
        var programFilesConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BraleroSignPrinter", "Watcher", "watcher-config.json");
        // Only the Program Files location is looked up. Null disables environment switching.
        if (File.Exists(programFilesConfig)) return programFilesConfig;
        return null;
    }

    private string? ReadEnvironmentFromConfig()
    {
        try
        {
            var configPath = GetConfigPath();
            if (configPath != null)
            {
                var content = File.ReadAllText(configPath);
                // Takes the first string value of "serviceInstance". A missing file, no match or a
                // read error all give "Production".
                var match = Regex.Match(content, @"""serviceInstance""\s*:\s*""([^""]+)""");
                if (match.Success) return match.Groups[1].Value;
            }
        }
        catch { }
        return "Production";
    }

    private string? ReadCockpitBaseUrl()
    {
        try
        {
            var path = Path.Combine(SharedDataDir, "cockpit-url.txt");
            if (File.Exists(path))
                return File.ReadAllText(path).Trim();
        }
        catch { }
        return null;
    }

    private void ShowBalloonError(string message)
    {
        _trayIcon.BalloonTipTitle = "Bralero Sign Printer — Error";
        _trayIcon.BalloonTipText = message;
        _trayIcon.ShowBalloonTip(5000);
    }

    private void UpdateTrayTooltip()
    {
        var env = _currentEnvironment ?? "Production";
        var status = !_isServiceRunning ? "Service stopped!" : !_isLoggedIn ? "Not logged in" : "Ready";
        // Both strings use the same priority: a stopped service is shown ahead of a missing login.
        var statusItem = !_isServiceRunning
            ? $"⚠ Service stopped ({env})"
            : !_isLoggedIn
                ? $"❌ Not logged in ({env})"
                : $"✅ Ready ({env})";

        var tooltipText = $"Bralero Sign Printer v{AppVersion} ({env}) — {status}";
        // The tooltip is capped at 63 characters. With version 1.2.3, the longest form, "Bralero
        // Sign Printer v1.2.3 (Production) — Service stopped!", is 60 characters; longer versions
        // get cut at the end.
        _trayIcon.Text = tooltipText.Length > 63
            ? tooltipText.Substring(0, 63)
            : tooltipText;

        if (_statusMenuItem != null)
        {
            _statusMenuItem.Text = statusItem;
        }
    }

    private void OnHealthTimerTick(object? sender, EventArgs e)
    {
        var wasServiceRunning = _isServiceRunning;
        var wasLoggedIn = _isLoggedIn;

        _isServiceRunning = CheckServiceRunning();
        // The login state is re-derived from the stored refresh token every 5 minutes. This can
        // override what the keep-alive loop last set.
        _isLoggedIn = _authService!.HasValidRefreshToken();

        // At most one balloon per tick, and a stopped service takes priority. A lost login is only
        // reported while the service is running.
        if (wasServiceRunning && !_isServiceRunning)
        {
            _trayIcon.BalloonTipTitle = "Bralero Sign Printer — Warning";
            _trayIcon.BalloonTipText = "⚠ The dispatcher service has stopped! Printing will not work.";
            _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
            _trayIcon.ShowBalloonTip(10000);
        }
        else if (wasLoggedIn && !_isLoggedIn && _isServiceRunning)
        {
            _trayIcon.BalloonTipTitle = "Bralero Sign Printer — Warning";
            _trayIcon.BalloonTipText = "⚠ Not authenticated. Please log in to upload documents.";
            _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
            _trayIcon.ShowBalloonTip(10000);
        }
        else if (!wasServiceRunning && _isServiceRunning)
        {
            _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
            _trayIcon.BalloonTipText = "Service is running again.";
            _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            _trayIcon.ShowBalloonTip(3000);
        }

        UpdateHealthState();
    }

    private bool CheckServiceRunning()
    {
        try
        {
            using var sc = new ServiceController(DispatcherServiceName);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    private void UpdateHealthState()
    {
        // The icon is swapped only when the warning state actually changes; the tooltip and status
        // text are refreshed every time.
        var hasIssue = !_isServiceRunning || !_isLoggedIn;
        if (hasIssue != _hasWarning)
        {
            _hasWarning = hasIssue;
            _trayIcon.Icon = hasIssue ? _warningIcon : _normalIcon;
        }
        UpdateTrayTooltip();
    }

    /// <summary>
    /// Creates a warning overlay icon: base signature icon, faded, with a red "!" warning triangle on top.
    /// </summary>
    private static Icon CreateWarningOverlayIcon(Icon baseIcon)
    {
        using var bitmap = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);

        // Draw the base icon
        g.DrawIcon(baseIcon, new Rectangle(0, 0, 32, 32));

        // Alpha 140 of 255 washes out the base icon so the red triangle stands out.
        using var fill = new SolidBrush(Color.FromArgb(140, 255, 255, 255)); // semi-transparent white bg
        g.FillRectangle(fill, 0, 0, 32, 32); // semi-transparent overlay

        // Red warning triangle
        var badgePoints = new[]
        {
            new PointF(16, 1),
            new PointF(1, 30),
            new PointF(31, 30)
        };
        using var bgBrush = new SolidBrush(Color.FromArgb(210, 220, 38, 38)); // red
        g.FillPolygon(bgBrush, badgePoints);

        // "!" text
        using var font = new Font("Segoe UI", 16, FontStyle.Bold);
        using var textBrush = new SolidBrush(Color.White);
        var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The text rectangle is shifted down 3 px so the "!" sits in the wider lower part of the
        // triangle.
        g.DrawString("!", font, textBrush, new RectangleF(0, 3, 32, 32), sf);

        return Icon.FromHandle(bitmap.GetHicon());
    }

    private void OnRelogin(object? sender, EventArgs e)
    {
        StartKeycloakLogin();
    }

    private void StartKeycloakLogin()
    {
        _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
        _trayIcon.BalloonTipText = "Keycloak login started...";
        _trayIcon.ShowBalloonTip(2000);

        _ = Task.Run(async () =>
        {
            try
            {
                var success = await _authService!.InteractiveLoginAsync();
                if (success)
                {
                    _isLoggedIn = true;
                    InvokeUI(() =>
                    {
                        UpdateHealthState();
                        _trayIcon.BalloonTipTitle = "Bralero Sign Printer";
                        _trayIcon.BalloonTipText = "Login successful!";
                        _trayIcon.ShowBalloonTip(2000);
                    });
                }
                else
                {
                    var detail = _authService!.LastLoginErrorMessage;
                    InvokeUI(() =>
                    {
                        _trayIcon.BalloonTipTitle = "Bralero Sign Printer — Error";
                        _trayIcon.BalloonTipText = string.IsNullOrEmpty(detail)
                            ? "Login failed. Please try again."
                            : detail;
                        _trayIcon.ShowBalloonTip(8000);
                    });
                }
            }
            catch (Exception ex)
            {
                _logger!.LogError(ex, "Interactive login failed.");
                InvokeUI(() =>
                {
                    ShowBalloonError("Login failed: " + ex.Message);
                });
            }
        });
    }

    private void OnExit(object? sender, EventArgs e)
    {
        _healthTimer?.Stop();
        _healthTimer?.Dispose();
        _pdfWatcher.EnableRaisingEvents = false;
        _pdfWatcher.Dispose();
        _dispatchErrorWatcher?.Dispose();
        _uploadService?.Dispose();
        _authService?.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        Application.Exit();
    }

    /// <summary>
    /// Uses native Win32 APIs to bring a window to the foreground reliably.
    /// Works even for background processes that could not previously grab focus.
    /// </summary>
    private static void ForceForegroundWindow(IntPtr hwnd)
    {
        // A zero handle means no window was found; there is nothing to restore or focus.
        if (hwnd == IntPtr.Zero) return;

        // Restore window if minimized
        ShowWindow(hwnd, SW_RESTORE);

        // Hold the ALT key while calling SetForegroundWindow so it succeeds
        // from a background process (Windows security restriction)
        keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY, UIntPtr.Zero);
        SetForegroundWindow(hwnd);
        keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    /// <summary>
    /// Waits for the browser window to appear after the process starts,
    /// then forces it into the foreground using native Win32 APIs.
    /// </summary>
    private static void BringBrowserToFront(Process? proc)
    {
        try
        {
            // Some browsers (Edge, Chrome) delegate to an existing instance
            // and exit early — proc.MainWindowHandle stays zero. Give the
            // browser time to open the URL and create its window.
            Thread.Sleep(2500);

            if (proc != null && !proc.HasExited)
            {
                proc.Refresh();
                var hwnd = proc.MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                {
                    ForceForegroundWindow(hwnd);
                    return;
                }
            }

            // Fallback: search for the most recently started browser process
            // (handles Edge/Chrome delegation and new-task-in-existing-instance)
            var browserNames = new[] { "chrome", "msedge", "firefox", "brave", "opera" };
            foreach (var name in browserNames)
            {
                var procs = Process.GetProcessesByName(name);
                if (procs.Length > 0)
                {
                    Process? target = null;
                    foreach (var p in procs)
                    {
                        try
                        {
                            if (p.MainWindowHandle != IntPtr.Zero)
                            {
                                // StartTime and MainWindowHandle can throw for processes this user
                                // cannot inspect; the empty catch skips those.
                                if (target == null || p.StartTime > target.StartTime)
                                {
                                    target = p;
                                }
                            }
                        }
                        catch { }
                    }
                    if (target != null)
                    {
                        ForceForegroundWindow(target.MainWindowHandle);
                        return;
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Loads the logo icon from the app directory (printer.ico).
    /// Falls back to a generated icon if the file is missing or unreadable.
    /// </summary>
    private static Icon LoadIcon()
    {
        var icoPath = Path.Combine(AppContext.BaseDirectory, "printer.ico");
        if (File.Exists(icoPath))
        {
            // An unreadable icon file falls back to the generated icon, just like a missing one.
            try { return new Icon(icoPath); }
            catch { /* fall through */ }
        }

        // Fallback: generated signature icon (Lucide logo)
        return CreateSignatureIcon();
    }

    /// <summary>
    /// Generates the Lucide "file-signature" logo as a 32x32 emergency fallback icon.
    /// </summary>
    private static Icon CreateSignatureIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);

        // File outline
        var fileRect = new RectangleF(2, 2, 18, 24);
        using var fileFill = new SolidBrush(Color.FromArgb(250, 252, 255));
        using var filePen = new Pen(Color.FromArgb(160, 180, 210), 1.2f);
        g.FillRectangle(fileFill, fileRect);
        g.DrawRectangle(filePen, fileRect.X, fileRect.Y, fileRect.Width, fileRect.Height);

        // Text lines
        using var linePen = new Pen(Color.FromArgb(180, 195, 220), 1.2f);
        g.DrawLine(linePen, 5, 7, 17, 7);
        g.DrawLine(linePen, 5, 11, 16, 11);
        g.DrawLine(linePen, 5, 15, 13, 15);

        // Signature line (the checkmark-like stroke that serves as a signature)
        using var sigPen = new Pen(Color.FromArgb(22, 163, 74), 3f);
        sigPen.StartCap = LineCap.Round;
        sigPen.EndCap = LineCap.Round;
        sigPen.LineJoin = LineJoin.Round;
        g.DrawLines(sigPen, new[]
        {
            new PointF(5, 16), new PointF(11, 23), new PointF(19, 8)
        });

        // Pen being used (Lucide file-signature penSquiggle element)
        g.TranslateTransform(23, 26);
        g.RotateTransform(-50);
        using var penGold = new SolidBrush(Color.FromArgb(245, 158, 11));
        g.FillRectangle(penGold, -3, -22, 6, 19);
        using var penBrown = new SolidBrush(Color.FromArgb(217, 119, 6));
        g.FillRectangle(penBrown, -3, -5, 6, 3);
        using var penDark = new SolidBrush(Color.FromArgb(180, 100, 0));
        g.FillRectangle(penDark, -3, -22, 6, 3);
        using var nibPen = new SolidBrush(Color.FromArgb(50, 50, 60));
        g.FillPolygon(nibPen, new[]
        {
            new PointF(-3, -2), new PointF(3, -2), new PointF(0, 5)
        });
        using var inkPen = new Pen(Color.FromArgb(100, 100, 115), 0.8f);
        g.DrawLine(inkPen, 0, -1, 0, 4);
        g.ResetTransform();

        return Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// Besides the watchers and services, this also releases the logger factory and both tray
    /// icons.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _healthTimer?.Stop();
            _healthTimer?.Dispose();
            _pdfWatcher?.Dispose();
            _dispatchErrorWatcher?.Dispose();
            _uploadService?.Dispose();
            _loggerFactory?.Dispose();
            _trayIcon?.Dispose();
            _normalIcon?.Dispose();
            _warningIcon?.Dispose();
        }
        base.Dispose(disposing);
    }
}
