/*
 * Moves PDF files that appear in the configured watch folders into a per-user folder under the
 * shared data directory, once it has worked out which user printed each one. Watcher events, a
 * startup scan and a five-second poll all feed HandleNewFileAsync. That method skips repeat events
 * by path through _processedFiles, waits until the file size stops changing, then asks
 * GetPrintJobOwner for the owner and moves the file while holding _dispatchLock. The owner comes
 * from the first of four sources that answers: the spooler job queue, the file's ACL owner, recent
 * PrintService event 307 entries, or the only active interactive session. Job IDs taken from the
 * spooler or the event log go into _claimedEventJobIds so no later file gets the same job, and
 * files with no owner are parked in an _unknown folder with an error note.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SignaturePrinter.Core;

namespace SignaturePrinter.Watcher;

/// <summary>
/// Runs as a hosted background service. ExecuteAsync runs once for the service's lifetime, and all
/// per-file work runs on fire-and-forget tasks started from watcher callbacks and scans.
/// </summary>
public class FileDispatcherService : BackgroundService
{
    /// <summary>
    /// The event log search compares this case-insensitively with the printer name in each event
    /// 307 entry, and the spooler tracker is built with it.
    /// </summary>
    private const string PrinterName = "Bralero Sign Printer";

    private readonly ILogger<FileDispatcherService> _logger;
    private readonly WatcherConfig _config;
    /// <summary>
    /// Maps a path to the UTC time it was last claimed for dispatch. A newer stamp takes the file
    /// away from an older handler. Entries are removed only for a source file that was renamed, so
    /// each dispatched name keeps its entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _processedFiles = new();
    /// <summary>
    /// Kept so Dispose can stop and release every watcher. It holds only watchers whose directory
    /// existed at startup.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Null when the tracker could not start; GetPrintJobOwner then goes straight to the fallback
    /// sources.
    /// </summary>
    private SpoolerJobTracker? _spoolerTracker;

    // Event Log fallback (used when spooler tracker is unavailable)
    private const int EvtProp_JobId    = 0; // uint32 – print job ID
    private const int EvtProp_UserName = 2; // string – e.g. "DOMAIN\User"
    private const int EvtProp_PrinterName = 4; // string – e.g. "Bralero Sign Printer"
    /// <summary>
    /// Used as a set of job IDs already given to a file by either the spooler path or the event log
    /// path. The event log search skips these IDs, and no entry is ever removed.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> _claimedEventJobIds = new();

    /// <summary>
    /// Both values go to the WTS calls in TryGetSingleActiveUser: the first as the server handle
    /// for the local machine, the second as the information class asked for per session.
    /// </summary>
    private const int WTS_CURRENT_SERVER_HANDLE = 0;
    private const int WTSUserName = 5;

    // Serialises Event-307 claiming and Spooler-FIFO reads so concurrent file events
    // are matched to the correct print job deterministically.
    private readonly SemaphoreSlim _dispatchLock = new(1, 1);

    // Well-known directories
    private static readonly string SharedDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraleroSignPrinter");
    /// <summary>
    /// Per-user folders live here. At startup the root gets an ACL that lets BUILTIN\Users list it
    /// and create folders, and each user folder later gets an ACL for that user alone.
    /// </summary>
    private static readonly string UsersDir = Path.Combine(SharedDataDir, "Users");

    // Maximum distance between an event 307 timestamp and the file's LastWriteTime.
    // Tight enough to avoid matching a different recent user, loose enough to absorb clock skew.
    private static readonly TimeSpan EventTimeMatchTolerance = TimeSpan.FromSeconds(30);

    public FileDispatcherService(ILogger<FileDispatcherService> logger, WatcherConfig config)
    {
        _logger = logger;
        _config = config;
    }

    /// <summary>
    /// Startup runs in this order: write the base URL note, prepare the users root, start the
    /// tracker, create the watchers, then scan existing files and poll every 5 seconds until
    /// stoppingToken is cancelled. If no watch directory exists, the method returns before any scan
    /// or poll.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("File Dispatcher Service starting...");

        // Runs first. Its failures are logged inside and do not stop startup.
        WriteCockpitBaseUrl();

        Directory.CreateDirectory(UsersDir);
        // With no user name, this gives BUILTIN\Users only listing and folder creation on the
        // root, and nothing below inherits it.
        SetDirUserAcl(UsersDir);

        // Start spooler job tracker — gives us PrinterName, UserName, DocumentName
        // from the actual print job, not from volatile session state.
        _spoolerTracker = new SpoolerJobTracker(_logger, PrinterName);
        // A failed start leaves _spoolerTracker null, which is the check GetPrintJobOwner uses to
        // skip the spooler step.
        if (!_spoolerTracker.Start())
        {
            _spoolerTracker.Dispose();
            _spoolerTracker = null;
        }

        foreach (var watchDir in _config.WatchDirectories)
        {
            if (!Directory.Exists(watchDir))
            {
                _logger.LogWarning("Directory does not exist, skipping: {Dir}", watchDir);
                continue;
            }

            // Only top-level *.pdf files are watched. Size and LastWrite in the filter make every
            // write raise Changed, which is why the handler has its own 5-second and 0-byte
            // checks.
            var watcher = new FileSystemWatcher(watchDir)
            {
                Filter = "*.pdf",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true,
            };

            // The handler's task is discarded. HandleNewFileAsync catches all its own exceptions,
            // so none goes unobserved.
            watcher.Created  += (s, e) => HandleNewFileAsync(e.FullPath);
            watcher.Changed  += (s, e) => HandleNewFileAsync(e.FullPath);
            watcher.Renamed  += (s, e) => HandleNewFileAsync(e.FullPath);
            // Errors are only logged; the 5-second poll below picks up files whose events were
            // lost.
            watcher.Error    += (s, e) =>
            {
                var ex = e.GetException();
                _logger.LogError(ex, "FileSystemWatcher error on {Dir} — events may have been lost!", watchDir);
            };

            _watchers.Add(watcher);
            _logger.LogInformation("Monitoring: {Dir} (pdf)", watchDir);
        }

        if (_watchers.Count == 0)
        {
            _logger.LogError("No valid directories to watch. Service will stop.");
            return;
        }

        _logger.LogInformation("Ready. Waiting for new PDF files to dispatch...");

        // Scan for existing unprocessed files on startup
        foreach (var watchDir in _config.WatchDirectories)
        {
            if (!Directory.Exists(watchDir)) continue;
            // Names starting with print- are files this service has already renamed, so only
            // untouched names are handed on.
            foreach (var file in Directory.GetFiles(watchDir, "*.pdf"))
            {
                var fn = Path.GetFileName(file);
                if (fn.StartsWith("print-", StringComparison.OrdinalIgnoreCase)) continue;
                _logger.LogInformation("Startup scan: found existing file {File}", file);
                _ = HandleNewFileAsync(file);
            }
        }

        // Periodic poll: catch PDFs the FileSystemWatcher missed (stale cookie, pickup race)
        var pollInterval = TimeSpan.FromSeconds(5);
        // When stoppingToken fires, Task.Delay throws OperationCanceledException, which ends the
        // loop through the catch below.
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(pollInterval, stoppingToken);

                foreach (var watchDir in _config.WatchDirectories)
                {
                    if (!Directory.Exists(watchDir)) continue;
                    // Scan errors are caught per directory, so one failing folder does not stop
                    // the poll of the others.
                    try
                    {
                        foreach (var file in Directory.GetFiles(watchDir, "*.pdf"))
                        {
                            var fn = Path.GetFileName(file);
                            if (fn.StartsWith("print-", StringComparison.OrdinalIgnoreCase)) continue;

                            // Skip files that are currently being processed (recently added to _processedFiles)
                            if (_processedFiles.TryGetValue(file, out var tracked) &&
                                (DateTime.UtcNow - tracked).TotalSeconds < 60)
                                continue;

                            // Reaching here means the file has no stamp or one older than 60
                            // seconds. For example, a file claimed 20 s ago is still being waited
                            // on or dispatched and is left alone, while a file claimed 90 s ago
                            // that is still present is tried again.
                            _logger.LogInformation("Poll: found unprocessed file {File}", file);
                            _ = HandleNewFileAsync(file);
                        }
                    }
                    catch (Exception scanEx)
                    {
                        _logger.LogWarning(scanEx, "Poll: error scanning {Dir}", watchDir);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Service stopping...");
        }
    }

    /// <summary>
    /// Turns off event raising before disposing each watcher, then releases the tracker and the
    /// dispatch lock before the base class.
    /// </summary>
    public override void Dispose()
    {
        foreach (var watcher in _watchers)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        _spoolerTracker?.Dispose();
        _spoolerTracker = null;
        _dispatchLock.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Every file event runs through this path: a 5-second repeat check, a 0-byte check, an atomic
    /// claim that uses the current time as a token, a wait for the size to settle, then owner
    /// lookup and moves under _dispatchLock. Because the token is checked again inside the lock,
    /// when two events claim the same file only the handler holding the latest stamp dispatches it.
    /// </summary>
    private async Task HandleNewFileAsync(string filePath)
    {
        try
        {
            var now = DateTime.UtcNow;
            // When the path has no entry, lastProcessed is default(DateTime) and the 5-second
            // check is skipped.
            if (_processedFiles.TryGetValue(filePath, out var lastProcessed))
            {
                // For example, a Changed event 2 s after the last claim returns here, while one 7
                // s later goes on.
                if ((now - lastProcessed).TotalSeconds < 5)
                    return;
            }

            var fileName = Path.GetFileName(filePath);

            if (fileName.StartsWith("print-", StringComparison.OrdinalIgnoreCase))
                return;

            // Concurrent print jobs can briefly produce 0-byte placeholders before content is written.
            try
            {
                var fi = new FileInfo(filePath);
                // A missing file passes this check; WaitForFileReady or the existence check inside
                // the lock catches it later.
                if (fi.Exists && fi.Length == 0)
                {
                    _logger.LogInformation("{File} is 0 bytes, waiting for Changed event...", fileName);
                    return;
                }
            }
            catch { return; }

            // Mark as seen so repeated events for the same file are skipped. The claim is atomic:
            // of two events that both passed the check above, only one goes on.
            if (!_processedFiles.TryAdd(filePath, now) && !_processedFiles.TryUpdate(filePath, now, lastProcessed))
                return;

            _logger.LogInformation("New file detected: {File}", filePath);

            // Runs outside the lock, so several files can settle at the same time. Only a file
            // whose size holds steady within 30 seconds reaches dispatch.
            if (!await WaitForFileReady(filePath, TimeSpan.FromSeconds(30)))
            {
                _logger.LogError("File not ready after timeout: {File}", fileName);
                return;
            }

            // Serialise the ownership-determination + move step.
            await _dispatchLock.WaitAsync();
            try
            {
                // A later event for the same file has claimed it meanwhile, or it was dispatched
                // already: only one handler claims a print job for one file.
                if (!_processedFiles.TryGetValue(filePath, out var claimed) || claimed != now || !File.Exists(filePath))
                    return;

                // The event log lookup measures against this time. If the time cannot be read, the
                // current time stands in.
                DateTime fileTimeUtc;
                try { fileTimeUtc = File.GetLastWriteTimeUtc(filePath); } catch { fileTimeUtc = DateTime.UtcNow; }
                // Runs on the original path before any rename, since the ACL and event log lookups
                // are both given filePath.
                var (user, docName) = GetPrintJobOwner(filePath, fileTimeUtc);

                // Rename output.* -> print-yyyyMMdd-HHmmss-fff.* to guarantee uniqueness
                var effectivePath = filePath;
                // Only names starting with output. get a new name; other PDFs keep theirs all the
                // way to the user folder. The new name starts with print-, so every later scan and
                // handler skips it.
                if (fileName.StartsWith("output.", StringComparison.OrdinalIgnoreCase))
                {
                    var dir = Path.GetDirectoryName(filePath)!;
                    var ext = Path.GetExtension(filePath);
                    var uniqueName = $"print-{DateTime.Now:yyyyMMdd-HHmmss-fff}{ext}";
                    var uniquePath = Path.Combine(dir, uniqueName);
                    try
                    {
                        // Pre-register destination so its Created/Renamed FileSystemWatcher
                        // events are skipped instead of being misclassified as a new print job.
                        _processedFiles[uniquePath] = DateTime.UtcNow;
                        File.Move(filePath, uniquePath);
                        // The source entry is dropped only after the move has worked. If the move
                        // throws, the file is dispatched under its old name.
                        _processedFiles.TryRemove(filePath, out _);
                        effectivePath = uniquePath;
                        _logger.LogInformation("Renamed {Old} -> {New}", fileName, uniqueName);
                    }
                    catch (IOException ioEx)
                    {
                        _logger.LogWarning(ioEx, "Could not rename {File}, processing in place", filePath);
                    }
                }

                var pdfFileName = Path.GetFileName(effectivePath);

                if (user != null)
                {
                    // The user name is used as a single folder name under the users root, so each
                    // owner gets one folder for all their PDFs.
                    var userDir = Path.Combine(UsersDir, user);
                    // If the folder is a link, this throws outside the inner try. The outer catch
                    // then logs it and the file stays where it is.
                    CreateUnlinkedDirectory(userDir);
                    SetDirUserAcl(userDir, user);
                    var targetPath = Path.Combine(userDir, pdfFileName);
                    try
                    {
                        File.Move(effectivePath, targetPath);
                        // Gives that user full control of the moved file. The document name goes
                        // into a sidecar named after the PDF plus .docname, and it is written only
                        // when the spooler job supplied a name.
                        SetFileUserAcl(targetPath, user);
                        // Write the application document name so Cockpit can display it
                        if (!string.IsNullOrWhiteSpace(docName))
                            File.WriteAllText(targetPath + ".docname", docName);
                        _logger.LogInformation("Dispatched {File} -> {Target} (user: {User}, doc: {Doc})", pdfFileName, targetPath, user, docName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to move {File} to {Target}", effectivePath, targetPath);
                    }
                }
                else
                {
                    // Park the file so the print job is not lost
                    var unknownDir = Path.Combine(UsersDir, "_unknown");
                    // No per-user ACL is set here. The error note below tells the client where the
                    // file went, and it is written even if the move failed.
                    CreateUnlinkedDirectory(unknownDir);
                    var fallbackPath = Path.Combine(unknownDir, pdfFileName);
                    try
                    {
                        File.Move(effectivePath, fallbackPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to move {File} to {Target}", effectivePath, fallbackPath);
                    }
                    _logger.LogWarning("Could not determine owner. File parked in _unknown: {File}", pdfFileName);
                    WriteDispatchError(pdfFileName, fallbackPath);
                }
            }
            finally
            {
                // Released in finally, so an exception during lookup or a move cannot leave later
                // files waiting forever.
                _dispatchLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error dispatching file: {File}", filePath);
        }
    }

    // Returns (userName, documentName).
    private (string? userName, string? docName) GetPrintJobOwner(string filePath, DateTime fileTimeUtc)
    {
        // FIFO claim from the spooler — the primary method where several users print.
        // Use a 5s wait so the spooler can catch up with the file creation.
        if (_spoolerTracker != null)
        {
            // Waits up to 5 s for a queued job. The job ID is recorded so that the event log
            // search run for a later file skips this job.
            if (_spoolerTracker.TryClaimNextJob(TimeSpan.FromSeconds(5), out var job))
            {
                _claimedEventJobIds.TryAdd(job!.JobId, 0);
                _logger.LogInformation("Print job owner (spooler FIFO, JobId={JobId}): {User}", job.JobId, job.UserName);
                return (job.UserName, job.DocumentName);
            }
            _logger.LogInformation("Spooler FIFO empty after wait — falling back to ACL / event log.");
        }

        // The fallbacks run in the order ACL, event log, single session. None of them knows the
        // document name, so docName is null from here on.
        var owner = TryGetFileOwnerFromAcl(filePath);
        if (owner != null)
            return (owner, null);

        owner = TryGetOwnerFromPrintEventLog(filePath, fileTimeUtc);
        if (owner != null) return (owner, null);

        owner = TryGetSingleActiveUser();
        if (owner != null) return (owner, null);

        _logger.LogWarning("Could not determine print job owner for {File}.", Path.GetFileName(filePath));
        return (null, null);
    }

    // Owner from the file's ACL
    private string? TryGetFileOwnerFromAcl(string filePath)
    {
        try
        {
            // Reads only the owner section of the security descriptor and translates it to a
            // DOMAIN\name account.
            var security = new FileInfo(filePath).GetAccessControl(AccessControlSections.Owner);
            var ownerAccount = security.GetOwner(typeof(NTAccount))?.Value; // e.g. "DOMAIN\\User"

            if (string.IsNullOrEmpty(ownerAccount))
                return null;

            // Skip SYSTEM / builtin service accounts — they are not real users
            if (ownerAccount.EndsWith("\\SYSTEM", StringComparison.OrdinalIgnoreCase) ||
                ownerAccount.EndsWith("\\Administrators", StringComparison.OrdinalIgnoreCase) ||
                ownerAccount.StartsWith("S-1-", StringComparison.Ordinal))
            {
                _logger.LogDebug("File owner is {Owner} — trying event log next.", ownerAccount);
                return null;
            }

            var username = ownerAccount.Contains('\\')
                ? ownerAccount.Split('\\').Last()
                : ownerAccount;

            // The name becomes a folder name, so it must be at least two characters drawn from
            // letters, digits, dot, underscore or hyphen. For example, user1 passes, while a name
            // with a space is rejected and the event log is tried next.
            if (string.IsNullOrWhiteSpace(username) || username.Length < 2 ||
                !Regex.IsMatch(username, @"^[a-zA-Z0-9._\-]+$"))
            {
                _logger.LogDebug("File owner resolved to invalid username '{User}' (from {Owner}) — trying event log next.", username, ownerAccount);
                return null;
            }

            _logger.LogInformation("Print job owner (file ACL): {User}", username);
            return username;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read file owner for {File}.", filePath);
            return null;
        }
    }

    // Looks up the print job owner from PrintService event 307.
    private string? TryGetOwnerFromPrintEventLog(string filePath, DateTime fileTimeUtc)
    {
        try
        {
            // Query only EventID 307 (document printed). TimeCreated filter trims any unbounded read.
            // 5 min is generous overhead.
            var xpath = "*[System[(EventID=307) and TimeCreated[timediff(@SystemTime) <= 300000]]]";
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery(
                "Microsoft-Windows-PrintService/Operational",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                xpath)
            {
                ReverseDirection = true,
            };

            // Find the unclaimed event 307 whose timestamp is closest to the file's timestamp.
            // Do NOT break on the first match – now and then a different user's event can arrive.
            (uint JobId, string UserName, double DeltaSec)? bestMatch = null;

            int totalScanned = 0;
            int printerMatched = 0;
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
            // Each event is disposed before the next one is read, also on the continue paths,
            // because continue runs the loop's iterator part.
            for (var ev = reader.ReadEvent(); ev != null; ev.Dispose(), ev = reader.ReadEvent())
            {
                totalScanned++;
                uint jobId;
                string? userWithDomain, printerName;
                try
                {
                    var props = ev.Properties;
                    // Entries with too few properties to reach the printer name index are skipped
                    // rather than throwing.
                    if (props.Count <= EvtProp_PrinterName) continue;
                    jobId          = Convert.ToUInt32(props[EvtProp_JobId].Value, System.Globalization.CultureInfo.InvariantCulture);
                    userWithDomain = props[EvtProp_UserName].Value?.ToString();
                    printerName    = props[EvtProp_PrinterName].Value?.ToString();
                }
                catch (Exception exEntry)
                {
                    _logger.LogDebug(exEntry, "Event 307 #{Count}: could not parse EventData.", totalScanned);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(printerName) ||
                    string.IsNullOrWhiteSpace(userWithDomain) ||
                    !printerName.Equals(PrinterName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Counted before the claimed check, so the success log reports every entry for
                // this printer, claimed or not.
                printerMatched++;

                // A job already given to a file by either path is never matched again.
                if (_claimedEventJobIds.ContainsKey(jobId)) continue;

                var user = userWithDomain.Contains('\\')
                    ? userWithDomain.Split('\\').Last()
                    : userWithDomain;

                // Distance between event timestamp and file timestamp
                var eventTimeUtc = ev.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow;
                var deltaSec = Math.Abs((eventTimeUtc - fileTimeUtc).TotalSeconds);
                _logger.LogDebug("Event 307 candidate: jobId={JobId} user={User} eventTime={EvtTime:O} fileTime={FileTime:O} delta={Delta}s",
                    jobId, user, eventTimeUtc, fileTimeUtc, deltaSec);

                // Only a strictly smaller delta replaces the best match, so on a tie the entry
                // read first, which is the newer one, is kept. For example, file time 10:00:00
                // with unclaimed entries at 10:00:04 and 09:59:58 picks the latter, with a delta
                // of 2 s.
                if (bestMatch == null || deltaSec < bestMatch.Value.DeltaSec)
                    bestMatch = (jobId, user, deltaSec);
            }

            if (bestMatch == null)
            {
                if (totalScanned == 0)
                    _logger.LogInformation(
                        "No Event 307 entries found. Is 'Microsoft-Windows-PrintService/Operational' log enabled?");
                else
                    _logger.LogInformation(
                        "Found {Count} Event 307 entries but none unclaimed matched printer '{Printer}'.",
                        totalScanned, PrinterName);
                return null;
            }

            // Tightness guard: refuse the match if the closest event isn't actually close to our file.
            // Without it, the algorithm can mis-attribute a file to an unrelated event.
            // Leaving the file unclaimed lets a later Event 307 (e.g. the user's own delayed entry) pick it up.
            if (bestMatch.Value.DeltaSec > EventTimeMatchTolerance.TotalSeconds)
            {
                _logger.LogWarning(
                    "Best Event 307 match for {File} is {Delta:F1}s away from file time (closest user: {User}, JobId={JobId}). " +
                    "Exceeds tolerance ({Tolerance}s) — refusing to dispatch to avoid wrong-user routing.",
                    Path.GetFileName(filePath), bestMatch.Value.DeltaSec,
                    bestMatch.Value.UserName, bestMatch.Value.JobId,
                    EventTimeMatchTolerance.TotalSeconds);
                return null;
            }

            // Claim this job so concurrent file events do not pick the same job.
            _claimedEventJobIds.TryAdd(bestMatch.Value.JobId, 0);
            _logger.LogInformation(
                "Print job owner (event log fallback, JobId={JobId}, Δ={Delta:F1}s, {PrinterMatches} printer events scanned): {User}",
                bestMatch.Value.JobId, bestMatch.Value.DeltaSec, printerMatched, bestMatch.Value.UserName);
            return bestMatch.Value.UserName;
        }
        catch (System.Diagnostics.Eventing.Reader.EventLogNotFoundException)
        {
            // Raised when the log is absent. The message gives the command to turn it on, and the
            // method then returns null.
            _logger.LogWarning(
                "PrintService/Operational event log not found or not enabled. " +
                "Enable it via: wevtutil sl \"Microsoft-Windows-PrintService/Operational\" /e:true");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not query print service event log for job owner.");
        }

        return null;
    }

    // Fallback: if exactly one interactive user session is active, assume it's the print job owner.
    // SessionId 0 is the services session therefore it is always ignored
    private string? TryGetSingleActiveUser()
    {
        try
        {
            // Asks for version 1 with the reserved value 0. On failure nothing was allocated, so
            // the method returns without freeing anything.
            if (!WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out var pSessions, out var count))
                return null;

            var activeUsers = new List<string>();
            try
            {
                // The session records lie back to back in one buffer, so record i starts at i
                // times the struct size from the buffer start.
                var sessionSize = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    var session = Marshal.PtrToStructure<WTS_SESSION_INFO>(pSessions + i * sessionSize);
                    // Sessions in any other state add no user, and neither does session 0.
                    if (session.State != 0 || session.SessionId == 0) continue; // 0 = WTSActive, skip session 0

                    if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, session.SessionId,
                            WTSUserName, out var pUser, out _))
                    {
                        try
                        {
                            // Each name buffer is freed right after it is read, even when the name
                            // is blank, and the session buffer is freed once the loop ends.
                            var username = Marshal.PtrToStringAnsi(pUser);
                            if (!string.IsNullOrWhiteSpace(username))
                                activeUsers.Add(username);
                        }
                        finally { WTSFreeMemory(pUser); }
                    }
                }
            }
            finally { WTSFreeMemory(pSessions); }

            // Only a count of exactly one gives an owner, because with two users signed in either
            // one could have printed.
            if (activeUsers.Count == 1)
            {
                _logger.LogInformation("Print job owner (single active session): {User}", activeUsers[0]);
                return activeUsers[0];
            }
            else if (activeUsers.Count > 1)
            {
                _logger.LogWarning("Multiple active user sessions ({Users}) — cannot determine owner.",
                    string.Join(", ", activeUsers));
            }
            else
            {
                _logger.LogWarning("No active user sessions found.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not enumerate Windows sessions.");
        }

        return null;
    }

    /// <summary>
    /// Polls every 500 ms, or every 1 s while the file is empty. It returns true once the size has
    /// been the same nonzero value on three reads in a row and the file opens for reading, and
    /// false after the timeout. For example, sizes 800, 1600, 1600, 1600 give stableCount 0, 0, 1,
    /// 2, so it returns true on the fourth read, about 1.5 s in.
    /// </summary>
    private async Task<bool> WaitForFileReady(string filePath, TimeSpan timeout)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        long lastSize = -1;
        int stableCount = 0;

        while (stopwatch.Elapsed < timeout)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                // A file that is not there yet, or has been moved away, only makes the loop wait;
                // nothing but the timeout ends it.
                if (!fileInfo.Exists)
                {
                    await Task.Delay(500);
                    continue;
                }

                // Concurrent print may briefly produce 0-byte files; never exit on size 0.
                if (fileInfo.Length == 0)
                {
                    await Task.Delay(1000);
                    continue;
                }

                if (fileInfo.Length == lastSize && lastSize > 0)
                {
                    stableCount++;
                    if (stableCount >= 2)
                    {
                        // FileShare.ReadWrite lets the open succeed while the writer still holds
                        // the file. An IOException from a file locked some other way is caught
                        // below, and the loop waits and tries again.
                        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        if (stream.Length > 0)
                            return true;
                    }
                }
                else
                {
                    stableCount = 0;
                }

                lastSize = fileInfo.Length;
                await Task.Delay(500);
            }
            catch (IOException) { await Task.Delay(500); }
            catch (UnauthorizedAccessException) { await Task.Delay(500); }
        }

        return false;
    }

    // Writes the shared cockpit-url.txt from the configured web app URL.
    private void WriteCockpitBaseUrl()
    {
        try
        {
            // Cuts the configured template just after the /cockpit segment, so
            // /app/cockpit/sign/{id} gives /app/cockpit. Without a /cockpit/ segment the whole
            // string is written, and a null setting writes an empty file.
            var url = _config.WebAppUrlTemplate ?? "";
            var cockpitIdx = url.IndexOf("/cockpit/", StringComparison.OrdinalIgnoreCase);
            var baseUrl = cockpitIdx >= 0
                ? url[..(cockpitIdx + "/cockpit".Length)]
                : url;

            var path = Path.Combine(SharedDataDir, "cockpit-url.txt");
            Directory.CreateDirectory(SharedDataDir);
            File.WriteAllText(path, baseUrl);
            _logger.LogInformation("Cockpit base URL written: {Url}", baseUrl);
            // BUILTIN\Users get full control so that any signed-in user can read the note.
            SetFileUserAcl(path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write cockpit base URL.");
        }
    }

    // Writes an error notification to the shared dir so Cockpit can alert the client.
    // Format: {timestamp}|{pdfFileName}|{fallbackPath}
    private void WriteDispatchError(string pdfFileName, string fallbackPath)
    {
        try
        {
            var errorPath = Path.Combine(SharedDataDir, "dispatch-error.txt");
            // Overwrites the single note each time, so only the latest failure is kept; a line
            // looks like an ISO 8601 UTC time, the PDF name and the parked path, joined by bars.
            var content = $"{DateTime.UtcNow:O}|{pdfFileName}|{fallbackPath}";
            File.WriteAllText(errorPath, content);
            SetFileUserAcl(errorPath); // Cockpit reads this as the signing user
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write dispatch error notification.");
        }
    }

    // Creates a folder under the users root and refuses one that links elsewhere, so no PDF is
    // moved out of the users root through a link.
    private static void CreateUnlinkedDirectory(string dirPath)
    {
        // CreateDirectory also returns a folder that already exists, so a pre-existing link is
        // caught as well as a new folder.
        if (Directory.CreateDirectory(dirPath).LinkTarget != null)
            throw new IOException($"{dirPath} links elsewhere; nothing is put in it.");
    }

    // Grants full control on watcher-created files so the signer (running as the signing user) can
    // read and move them: BUILTIN\Users on the shared files, only that user on a file in their folder.
    private void SetFileUserAcl(string filePath, string? userName = null)
    {
        try
        {
            // The new FileSecurity holds only this one allow rule when it is applied. Errors are
            // swallowed, so a failed ACL never stops dispatch.
            var security = new FileSecurity();
            security.AddAccessRule(new FileSystemAccessRule(
                userName != null ? new NTAccount(userName) : new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            new FileInfo(filePath).SetAccessControl(security);
        }
        catch { /* best effort */ }
    }

    // A user's folder: full control for that user alone, passed on to what is put in it. The users
    // root: BUILTIN\Users may look in and make their own folder, and nothing is passed on.
    private void SetDirUserAcl(string dirPath, string? userName = null)
    {
        try
        {
            // The single userName switch picks the account, the rights and the inheritance
            // together. As in SetFileUserAcl, errors are swallowed.
            var security = new DirectorySecurity();
            security.AddAccessRule(new FileSystemAccessRule(
                userName != null ? new NTAccount(userName) : new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                userName != null ? FileSystemRights.FullControl : FileSystemRights.ReadAndExecute | FileSystemRights.CreateDirectories,
                userName != null ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow));
            new DirectoryInfo(dirPath).SetAccessControl(security);
        }
        catch { /* best effort */ }
    }

    // Windows session enumeration P/Invoke
    private struct WTS_SESSION_INFO
    {
        /// <summary>
        /// Field order and types follow the native session record, so Marshal.SizeOf and
        /// PtrToStructure match its layout.
        /// </summary>
        public int SessionId;
        [MarshalAs(UnmanagedType.LPStr)]
        public string? pWinStationName;
        public int State; // 0=Active, 1=Connected, 2=ConnectQuery ...
    }

    /// <summary>
    /// The buffers returned by the two query calls below must be released with WTSFreeMemory, which
    /// TryGetSingleActiveUser does in finally blocks.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        IntPtr hServer, int reserved, int version,
        out IntPtr ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr hServer, int sessionId, int wtsInfoClass,
        out IntPtr ppBuffer, out int pBytesReturned);
}
