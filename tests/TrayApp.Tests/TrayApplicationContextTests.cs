/*
 * Runs the tray program against the shared sign server, using a config that the constructor writes
 * next to the test binaries. Reading ServerUrl there starts the server, and every endpoint and the
 * sign-in URL point at it, with a single upload attempt. One test queues PDFs in the current
 * user's folder and follows each one through the browser log and trayapp.log to upload, cockpit
 * opening and deletion. It then stops the server and checks that a failed upload also deletes the
 * PDF. The other test writes dispatch-error.txt and expects its content in the log.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SignaturePrinter.TrayApp;
using static SignaturePrinter.Tests.TestSupport;

namespace SignaturePrinter.Tests;

public class TrayApplicationContextTests
{
    private static readonly string Log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BraleroSignPrinter", "trayapp.log");

    public TrayApplicationContextTests() =>
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "watcher-config.json"), $$"""
            { "serviceEndpoints": { "production": { "apiUrl": "{{ServerUrl}}", "webAppUrl": "{{ServerUrl}}" } },
              "keycloakEnvironments": { "production": { "authServerUrl": "{{ServerUrl}}", "realm": "bralero", "clientId": "sign-printer" } },
              "uploadSettings": { "retryAttempts": 1 } }
            """);

    /// <summary>
    /// Application.DoEvents runs pending Windows Forms messages on each poll, and polling lasts up
    /// to 60 s.
    /// </summary>
    private static void PumpUntil(Func<bool> condition) => WaitFor(() => { Application.DoEvents(); return condition(); }, 60);

    [Fact]
    public void Queued_pdfs_are_uploaded_opened_in_the_cockpit_and_deleted_or_discarded_when_the_upload_fails()
    {
        var queue = Path.Combine(SharedDir, "Users", Environment.UserName);
        var browserLog = Environment.GetEnvironmentVariable("BROWSER_LOG") ?? "/tmp/bralero-browser.log";
        Directory.CreateDirectory(queue);
        // The browser log is expected to end each cockpit line with the name given in this text,
        // here "Tray test".
        var waiting = MakePdf(Path.Combine(queue, $"print-{Guid.NewGuid():N}.pdf"), "[[DocumentName=Tray test]]");
        // A .docname file without a matching PDF, which the context removes.
        var orphan = Path.Combine(queue, $"print-{Guid.NewGuid():N}.pdf.docname");
        File.WriteAllText(orphan, "Gone");

        using (new TrayApplicationContext())
        {
            // Checked right after construction, so the orphan is removed during start-up.
            Assert.False(File.Exists(orphan));
            var opened = Match.Empty;
            // The scan's upload continues on this thread, as on the program's own, so its messages are pumped.
            PumpUntil(() => File.Exists(browserLog) &&
                (opened = Regex.Match(ReadShared(browserLog), $@"GET ({ServerUrl}/cockpit/edit/\S+) -> 200 Tray test")).Success);
            Assert.Contains("Upload succeeded, cockpit URL: " + opened.Groups[1].Value, ReadShared(Log));
            PumpUntil(() => !File.Exists(waiting));

            // With the server gone and only one upload attempt configured, the next upload fails.
            StopServer();
            var failing = MakePdf(Path.Combine(queue, $"print-{Guid.NewGuid():N}.pdf"), "text");
            WaitFor(() => !File.Exists(failing), 60);
            Assert.Contains("Upload failed for " + Path.GetFileName(failing), ReadShared(Log));
            Assert.Contains("Deleted queued PDF (upload failure): " + Path.GetFileName(failing), ReadShared(Log));
        }
    }

    [Fact]
    public void A_dispatch_error_from_the_watcher_is_reported_with_its_file_name()
    {
        using (new TrayApplicationContext())
        {
            // Written in the watcher's timestamp|file name|parked path form, with a round-trip "O"
            // UTC timestamp.
            var content = $"{DateTime.UtcNow:O}|scan-{Guid.NewGuid():N}.pdf|{SharedDir}/Users/_unknown/scan.pdf";
            File.WriteAllText(Path.Combine(SharedDir, "dispatch-error.txt"), content);
            WaitFor(() => ReadShared(Log).Contains("Dispatch error received: " + content));
        }
    }
}
