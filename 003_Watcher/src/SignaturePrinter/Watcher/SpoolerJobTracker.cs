using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SignaturePrinter.Watcher;

/// <summary>
/// Tracks spooler jobs for a specific printer using the Win32
/// FindFirstPrinterChangeNotification API.
/// Detects the moment a job "leaves the queue".
///
/// Lifecycle:
///   1. Open a printer handle (no PRINTER_DEFAULTS, so it doesn't hold the
///	    printer; we just observe)
///   2. FindFirstPrinterChangeNotification with PRINTER_CHANGE_JOB
///   3. Background thread polls EnumJobs to (a) take a current snapshot of
///	    job IDs and (b) detect job-id disappearances; drains the notification
///	    after each wakeup so we keep receiving events
///   4. Each disappearance is recorded as a completed-job record that can be
///	    claimed in FIFO order
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SpoolerJobTracker : IDisposable
{
    /// <summary>
    /// Mask covering all job change kinds: add, set, delete and write.
    /// </summary>
    private const uint PRINTER_CHANGE_JOB = 0xFF00;
    private const uint WAIT_OBJECT_0 = 0;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstPrinterChangeNotification(
        IntPtr hPrinter, uint fdwFilter, uint fdwOptions, IntPtr pPrinterNotifyOptions);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool FindNextPrinterChangeNotification(
        IntPtr hChange, out uint pdwChange, IntPtr pvReserved, out IntPtr ppPrinterNotifyInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool FindClosePrinterChangeNotification(IntPtr hChange);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool FreePrinterNotifyInfo(IntPtr pPrinterNotifyInfo);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumJobs(
        IntPtr hPrinter, uint FirstJob, uint NoJobs, uint Level,
        IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    /// <summary>
    /// Field order and types must match Win32 JOB_INFO_1 exactly. PtrToStructure reads fields in
    /// sequence, so any change shifts every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pMachineName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pUserName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocument;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDatatype;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEMTIME
    {
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }

    private readonly ILogger _logger;
    private readonly string _printerName;
    private CancellationTokenSource? _cts;
    private Thread? _thread;

    private IntPtr _printerHandle = IntPtr.Zero;
    private IntPtr _notifyHandle = IntPtr.Zero;

    // All known job IDs on the printer (snapshot at start + observed
    // additions). Anything in this set that disappears from EnumJobs is a
    // completed job.
    private readonly ConcurrentDictionary<uint, JobEntry> _knownJobs = new();

    // Queue of completed-job records that the dispatcher can claim.
    // Job ordering is FIFO.
    private readonly ConcurrentQueue<JobRecord> _completed = new();
    /// <summary>
    /// Auto-reset: each Set releases one waiter, and the claimer re-checks the queue after waking.
    /// </summary>
    private readonly AutoResetEvent _jobCompletedEvent = new(initialState: false);

    public SpoolerJobTracker(ILogger logger, string printerName)
    {
        _logger = logger;
        _printerName = printerName;
    }

    /// <summary>
    /// Open the printer and start the change-notification thread. Returns
    /// false if the spooler handle couldn't be opened (e.g. printer offline,
    /// access denied) or change notification couldn't be set up.
    /// </summary>
    public bool Start()
    {
        if (!OpenPrinter(_printerName, out _printerHandle, IntPtr.Zero))
        {
            _logger.LogWarning(
                "OpenPrinter failed for '{Printer}' (Win32={Err}). Spooler " +
                "job tracking disabled — falling back to event log only.",
                _printerName, Marshal.GetLastWin32Error());
            _printerHandle = IntPtr.Zero;
            return false;
        }

        _notifyHandle = FindFirstPrinterChangeNotification(
            _printerHandle, PRINTER_CHANGE_JOB, 0, IntPtr.Zero);
        // Both -1 and zero are treated as failure.
        if (_notifyHandle == InvalidHandle || _notifyHandle == IntPtr.Zero)
        {
            _logger.LogWarning(
                "FindFirstPrinterChangeNotification failed for '{Printer}' " +
                "(Win32={Err}). Spooler job tracking disabled.",
                _printerName, Marshal.GetLastWin32Error());
            // Closing here means a failed Start leaves no printer handle open for Dispose to find.
            ClosePrinter(_printerHandle);
            _printerHandle = IntPtr.Zero;
            _notifyHandle = IntPtr.Zero;
            return false;
        }

        // Initial snapshot so subsequent disappearances can be classified as
        // "completed".
        try { RefreshSnapshot(emitCompleted: false); }
        catch (Exception ex) { _logger.LogWarning(ex, "Initial spooler snapshot failed."); }

        _cts = new CancellationTokenSource();
        _thread = new Thread(NotifyLoop)
        {
            IsBackground = true,
            Name = "SpoolerJobTracker",
        };
        _thread.Start();

        _logger.LogInformation(
            "Spooler job tracking started for printer '{Printer}'.", _printerName);
        return true;
    }

    private static readonly IntPtr InvalidHandle = new(-1);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private void NotifyLoop()
    {
        var token = _cts!.Token;

        while (!token.IsCancellationRequested)
        {
            var waitMs = (uint)PollInterval.TotalMilliseconds;
            // The wait also ends on timeout, so the queue is re-enumerated at least every 250 ms
            // even when no change is signalled.
            var waitStatus = WaitForSingleObject(_notifyHandle, waitMs);
            // Checked after the wait so a cancel that arrives during the wait ends the loop
            // without another enumeration.
            if (token.IsCancellationRequested) break;

            // Drain whatever change info is queued. We don't need the data
            // payload — we always re-enumerate jobs ourselves to figure out
            // what's there now.
            if (waitStatus == WAIT_OBJECT_0)
            {
                // Fetching the next notification resets the change handle. Without it the handle
                // stays signalled and the wait returns at once on every pass.
                if (FindNextPrinterChangeNotification(
                        _notifyHandle, out _, IntPtr.Zero, out var infoPtr)
                    && infoPtr != IntPtr.Zero)
                {
                    FreePrinterNotifyInfo(infoPtr);
                }
            }

            try { RefreshSnapshot(emitCompleted: true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Spooler snapshot refresh failed."); }
        }
    }

    /// <summary>
    /// Walk the spooler's job enumeration, update the known-jobs cache, and
    /// emit a JobRecord for every job ID that has disappeared since the last
    /// snapshot.
    /// </summary>
    private void RefreshSnapshot(bool emitCompleted)
    {
        var current = EnumerateJobs();

        // Jobs that were known but are gone now → completed.
        foreach (var kv in _knownJobs.ToArray())
        {
            if (current.ContainsKey(kv.Key)) continue;
            // A known job is removed from the set even when emitCompleted is false, but a record
            // is queued only when it is true. The record is enqueued before Set so a woken claimer
            // finds it.
            if (_knownJobs.TryRemove(kv.Key, out var entry) && emitCompleted)
            {
                var rec = new JobRecord(kv.Key, entry.UserName, entry.DocumentName, DateTime.UtcNow);
                // Records from one pass follow the dictionary's enumeration order, not the
                // spooler's.
                _completed.Enqueue(rec);
                _jobCompletedEvent.Set();
                _logger.LogInformation(
                    "Spooler: job {JobId} (user {User}, doc '{Doc}') left the queue — recorded for dispatch.",
                    kv.Key, entry.UserName, entry.DocumentName);
            }
        }

        // Refresh / insert everything currently in the queue.
        foreach (var kv in current)
        {
            // Overwriting refreshes user and document names for jobs already known. A job ID seen
            // again is kept rather than recorded.
            _knownJobs[kv.Key] = kv.Value;
        }
    }

    private Dictionary<uint, JobEntry> EnumerateJobs()
    {
        var results = new Dictionary<uint, JobEntry>();

        // Called with no buffer to ask for the size only; its return value is ignored. Zero needed
        // bytes means no jobs.
        EnumJobs(_printerHandle, 0, 99, 1, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0) return results;

        // The string pointers in each JOB_INFO_1 point into this buffer. They are marshalled to
        // managed strings before the buffer is freed.
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            // A failed fetch (e.g. a job added since the size query made the buffer too small) is
            // no empty queue: it throws, so no known job is taken for completed.
            if (!EnumJobs(_printerHandle, 0, 99, 1, buffer, needed, out _, out var count))
            {
                var error = Marshal.GetLastWin32Error();
                _logger.LogDebug("EnumJobs failed (Win32={Err}).", error);
                throw new Win32Exception(error);
            }

            var structSize = Marshal.SizeOf<JOB_INFO_1>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<JOB_INFO_1>(buffer + i * structSize);
                var user = info.pUserName ?? string.Empty;
                if (user.Contains('\\')) user = user.Split('\\')[^1];
                results[info.JobId] = new JobEntry(user, info.pDocument ?? string.Empty);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return results;
    }

    private sealed record JobEntry(string UserName, string DocumentName);

    /// <summary>
    /// Pull the next completed-job record, waiting up to <paramref name="wait"/>
    /// for one to arrive. Returns false on timeout. Records are claimed in
    /// FIFO order.
    /// </summary>
    public bool TryClaimNextJob(TimeSpan wait, out JobRecord? job)
    {
        // Fast path: when the wait is zero and the queue is empty, this returns false without
        // blocking.
        if (_completed.TryDequeue(out job)) return true;

        // A wakeup can find the queue already emptied by another claimer. The loop then waits only
        // for the time left, e.g. a 5 s wait woken empty at 2 s waits 3 s more.
        var deadline = DateTime.UtcNow + wait;
        while (DateTime.UtcNow < deadline)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) break;

            _jobCompletedEvent.WaitOne(remaining);
            if (_completed.TryDequeue(out job)) return true;
        }

        job = null;
        return false;
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        // The loop wakes at least every 250 ms, so it normally sees the cancel well within this 2
        // s limit.
        try { _thread?.Join(2000); } catch { }

        if (_notifyHandle != IntPtr.Zero && _notifyHandle != InvalidHandle)
        {
            FindClosePrinterChangeNotification(_notifyHandle);
            _notifyHandle = IntPtr.Zero;
        }
        if (_printerHandle != IntPtr.Zero)
        {
            ClosePrinter(_printerHandle);
            _printerHandle = IntPtr.Zero;
        }
        _jobCompletedEvent.Dispose();
        _cts?.Dispose();
    }

    /// <summary>
    /// One job that left the spooler queue.
    /// </summary>
    public sealed record JobRecord(
        uint JobId,
        string UserName,
        string DocumentName,
        DateTime CompletedAtUtc);
}
