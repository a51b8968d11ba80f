/*
 * Tests the dispatch service end to end, and the spooler job tracker on its own. Each test
 * instance gets a fresh watch folder and an 8-character suffix for user names, so runs do not
 * share user folders. Prints go through the external bralero-print script. Spool queues are
 * folders of "<id>.job" files whose lines are id, user and document, and a job leaving the queue
 * is what the tracker hands out. Tests then poll the shared Users folders for the dispatched PDFs
 * and their .docname files. xUnit builds a new instance per test and disposes it, removing the
 * sessions file and every path added to _cleanup.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SignaturePrinter.Core;
using SignaturePrinter.Watcher;
using static SignaturePrinter.Tests.TestSupport;

namespace SignaturePrinter.Tests;

public class WatcherTests : IDisposable
{
    /// <summary>
    /// Falls back to this folder when BRALERO_SPOOL_DIR is unset.
    /// </summary>
    private static readonly string Spool =
        Environment.GetEnvironmentVariable("BRALERO_SPOOL_DIR") ?? "/tmp/BraleroSignPrinter/Spool";
    private readonly string _watchDir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The first eight hex digits of a hyphen-free GUID.
    /// </summary>
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..8];
    private readonly List<string> _cleanup = new();

    public WatcherTests() => Directory.CreateDirectory(Spool);

    public void Dispose()
    {
        // Only one test writes the sessions file. Deleting it here keeps an empty session list
        // from leaking into later tests, and File.Delete does not throw when the file is absent.
        File.Delete(Path.Combine(Spool, "sessions"));
        // Entries can be directories, links to directories or single files, so each is removed
        // with the matching call.
        foreach (var path in _cleanup)
            if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
    }

    private FileDispatcherService StartService()
    {
        // Each service logs to its own temp file, which StartService then polls for the "Ready."
        // line.
        var log = Path.GetTempFileName();
        _cleanup.Add(log);
        var service = new FileDispatcherService(
            LoggerFactory.Create(b => b.AddProvider(new FileLoggerProvider(log, 1 << 20))).CreateLogger<FileDispatcherService>(),
            new WatcherConfig { WatchDirectories = { _watchDir } });
        service.StartAsync(CancellationToken.None).Wait();
        // The service starts in the background: a print queued before its spooler tracker is
        // running would leave the queue unseen.
        WaitFor(() => File.ReadAllText(log).Contains("Ready."));
        return service;
    }

    /// <summary>
    /// Passes the PDF, user, document name and watch folder to the script. Callers wait for the
    /// returned process themselves.
    /// </summary>
    private Process Print(string pdf, string user, string document) =>
        Process.Start(Path.Combine(RepoRoot, "stubs", "bin", "bralero-print"), new[] { pdf, user, document, _watchDir })!;

    [Fact]
    public void Printed_pdfs_reach_the_users_of_their_print_jobs_in_order_with_the_document_names()
    {
        // The ".pdf.tmp" name keeps the source from counting as a *.pdf in the watched folder.
        // Only the copies the prints create should be dispatched.
        var pdf = MakePdf(Path.Combine(_watchDir, "source.pdf.tmp"), "Offer");
        string alice = "alice-" + _suffix, bob = "bob-" + _suffix;
        _cleanup.Add(Path.Combine(SharedDir, "Users", alice));
        _cleanup.Add(Path.Combine(SharedDir, "Users", bob));
        using var service = StartService();

        // Both prints start before either is waited on, so the two jobs queue close together.
        foreach (var print in new[] { Print(pdf, alice, "Offer for Alice"), Print(pdf, bob, "Offer for Bob") })
        {
            print.WaitForExit();
            Assert.Equal(0, print.ExitCode);
        }

        foreach (var (user, document) in new[] { (alice, "Offer for Alice"), (bob, "Offer for Bob") })
        {
            var userDir = Path.Combine(SharedDir, "Users", user);
            // Exactly one .docname per user shows each user got one job and no PDF went to the
            // wrong user.
            WaitFor(() => Directory.Exists(userDir) && Directory.GetFiles(userDir, "*.docname").Length == 1);
            var dispatched = Assert.Single(Directory.GetFiles(userDir, "*.pdf"));
            // Dispatched files are renamed "print-" plus groups of 8, 6 and 3 digits.
            Assert.Matches(@"print-\d{8}-\d{6}-\d{3}\.pdf$", dispatched);
            Assert.Equal(document, File.ReadAllText(dispatched + ".docname"));
        }
        // Every dispatched PDF has been moved out of the watch folder.
        Assert.Empty(Directory.GetFiles(_watchDir, "*.pdf"));
    }

    [Fact]
    public void A_pdf_written_slowly_is_dispatched_once_so_the_next_print_reaches_its_own_user()
    {
        string ann = "ann-" + _suffix, ben = "ben-" + _suffix;
        var job = Path.Combine(Spool, "Bralero Sign Printer", "9000.job");
        var slow = Path.Combine(_watchDir, $"slow-{_suffix}.pdf");
        var content = File.ReadAllBytes(MakePdf(slow + ".tmp", "Slow"));
        _cleanup.Add(Path.Combine(SharedDir, "Users", ann));
        _cleanup.Add(Path.Combine(SharedDir, "Users", ben));
        using var service = StartService();

        Directory.CreateDirectory(Path.GetDirectoryName(job)!);
        // The printer writes for seven seconds, so the PDF's Changed events come more than five seconds apart.
        File.WriteAllText(job, $"9000\n{ann}\nSlow\n");
        Thread.Sleep(600);
        // CreateNew fails if the file already exists. FileShare.ReadWrite lets the watcher read
        // the file while it grows.
        using (var output = new FileStream(slow, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite))
            foreach (var part in content.Chunk(content.Length / 18 + 1))
            {
                output.Write(part);
                output.Flush();
                Thread.Sleep(400);
            }
        Thread.Sleep(3000);
        // Removing the job file makes it leave the queue, after the whole PDF has been written.
        File.Delete(job);
        Print(slow + ".tmp", ben, "For Ben").WaitForExit();

        var benDir = Path.Combine(SharedDir, "Users", ben);
        WaitFor(() => Directory.Exists(benDir) && Directory.GetFiles(benDir, "*.docname").Length == 1);
        // The slow PDF keeps its own file name in Ann's folder. Ben receiving his own file proves
        // the slow PDF was not dispatched a second time, which would have used up Ben's job.
        Assert.Equal("Slow", File.ReadAllText(Path.Combine(SharedDir, "Users", ann, Path.GetFileName(slow) + ".docname")));
    }

    [Fact]
    public void Nothing_is_dispatched_into_a_user_folder_that_links_elsewhere()
    {
        var pdf = MakePdf(Path.Combine(_watchDir, "source.pdf.tmp"), "Letter");
        var elsewhere = Directory.CreateTempSubdirectory().FullName;
        string carol = "carol-" + _suffix, dave = "dave-" + _suffix;
        var link = Path.Combine(SharedDir, "Users", carol);
        // The Users folder must exist before the link can be created inside it.
        Directory.CreateDirectory(Path.Combine(SharedDir, "Users"));
        Directory.CreateSymbolicLink(link, elsewhere);
        _cleanup.AddRange(new[] { link, elsewhere, Path.Combine(SharedDir, "Users", dave) });
        using var service = StartService();

        Print(pdf, carol, "For Carol").WaitForExit();
        Print(pdf, dave, "For Dave").WaitForExit();

        var daveDir = Path.Combine(SharedDir, "Users", dave);
        WaitFor(() => Directory.Exists(daveDir) && Directory.GetFiles(daveDir, "*.docname").Length == 1);
        Assert.Empty(Directory.GetFiles(elsewhere));
        // The print for the linked user stays in the watch folder, while the other print is
        // dispatched.
        Assert.Single(Directory.GetFiles(_watchDir, "print-*.pdf"));
    }

    [Fact]
    public void Pdfs_without_a_print_job_go_to_the_single_session_user_or_are_parked_when_there_is_none()
    {
        // Created before the service starts, so the service must pick up PDFs already in the
        // folder when it starts.
        var mine = MakePdf(Path.Combine(_watchDir, $"scan-{_suffix}.pdf"), "Scan");
        var mineTarget = Path.Combine(SharedDir, "Users", Environment.UserName, Path.GetFileName(mine));
        _cleanup.Add(mineTarget);
        // With no sessions file present, the PDF goes to the folder of the user running the tests.
        using (StartService())
            WaitFor(() => File.Exists(mineTarget));

        // An empty sessions file means no user session, so the next PDF without a job is parked
        // under _unknown.
        File.WriteAllText(Path.Combine(Spool, "sessions"), "");
        var orphan = MakePdf(Path.Combine(_watchDir, $"orphan-{_suffix}.pdf"), "Nobody's");
        var parked = Path.Combine(SharedDir, "Users", "_unknown", Path.GetFileName(orphan));
        _cleanup.Add(parked);
        using (StartService())
            WaitFor(() => File.Exists(parked));
        // The error record ends with the file name and the parked path, separated by '|'.
        Assert.EndsWith($"|{Path.GetFileName(orphan)}|{parked}", File.ReadAllText(Path.Combine(SharedDir, "dispatch-error.txt")));
    }

    [Fact]
    public void Jobs_leaving_the_spooler_queue_are_claimed_first_in_first_out()
    {
        const string printer = "Tracker Test Printer";
        using var tracker = new SpoolerJobTracker(NullLogger.Instance, printer);
        Assert.True(tracker.Start());
        var queue = Path.Combine(Spool, printer);
        // The "OFFICE\ann" user is expected back as "ann", so the domain prefix is dropped.
        File.WriteAllText(Path.Combine(queue, "7.job"), "7\nOFFICE\\ann\nFirst\n");
        File.WriteAllText(Path.Combine(queue, "8.job"), "8\nbob\nSecond\n");
        // The pauses give the tracker time to see each queue state, so the two removals arrive as
        // separate events.
        Thread.Sleep(600);
        File.Delete(Path.Combine(queue, "7.job"));
        Thread.Sleep(600);
        File.Delete(Path.Combine(queue, "8.job"));

        Assert.True(tracker.TryClaimNextJob(TimeSpan.FromSeconds(5), out var first));
        Assert.True(tracker.TryClaimNextJob(TimeSpan.FromSeconds(5), out var second));
        Assert.Equal((7u, "ann", "First"), (first!.JobId, first.UserName, first.DocumentName));
        Assert.Equal((8u, "bob", "Second"), (second!.JobId, second.UserName, second.DocumentName));
        // Each job is claimed once only, so a third claim times out.
        Assert.False(tracker.TryClaimNextJob(TimeSpan.FromMilliseconds(300), out _));
    }

    [Fact]
    public void Jobs_queued_while_the_tracker_reads_the_queue_are_not_taken_for_completed()
    {
        const string printer = "Busy Test Printer";
        using var tracker = new SpoolerJobTracker(NullLogger.Instance, printer);
        Assert.True(tracker.Start());
        var queue = Path.Combine(Spool, printer);
        // Each round empties the queue, then queues 90 jobs at once: none of them has left it.
        for (var round = 0; round <= 5; round++)
        {
            // Drains the queue and all pending claims so each round starts with nothing left over.
            foreach (var job in Directory.GetFiles(queue, "*.job")) File.Delete(job);
            while (tracker.TryClaimNextJob(TimeSpan.FromMilliseconds(500), out _)) { }
            if (round == 5) break;
            for (var id = 1; id <= 90; id++)
                File.WriteAllText(Path.Combine(queue, $"{id}.job"), $"{id}\nann\nDocument {id}\n");
            // No job was removed, so any claim here would mean a job written during a queue read
            // was taken for completed.
            Assert.False(tracker.TryClaimNextJob(TimeSpan.FromMilliseconds(300), out _));
        }
    }
}
