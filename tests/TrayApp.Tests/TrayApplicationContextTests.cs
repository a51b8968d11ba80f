using System.Text.RegularExpressions;
using SignaturePrinter.TrayApp;
using static SignaturePrinter.Tests.TestSupport;

namespace SignaturePrinter.Tests;

public class TrayApplicationContextTests
{
    [Fact]
    public void A_queued_pdf_is_uploaded_opened_in_the_cockpit_and_deleted_or_discarded_when_the_upload_fails()
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "watcher-config.json"), $$"""
            { "serviceEndpoints": { "production": { "apiUrl": "{{ServerUrl}}", "webAppUrl": "{{ServerUrl}}" } },
              "keycloakEnvironments": { "production": { "authServerUrl": "{{ServerUrl}}", "realm": "bralero", "clientId": "sign-printer" } },
              "uploadSettings": { "retryAttempts": 1 } }
            """);
        var queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BraleroSignPrinter", "Users", Environment.UserName);
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BraleroSignPrinter", "trayapp.log");
        var browserLog = Environment.GetEnvironmentVariable("BROWSER_LOG") ?? "/tmp/bralero-browser.log";

        using (new TrayApplicationContext())
        {
            var printed = MakePdf(Path.Combine(queue, $"print-{Guid.NewGuid():N}.pdf"), "[[DocumentName=Tray test]]");
            var opened = Match.Empty;
            WaitFor(() => File.Exists(browserLog) &&
                (opened = Regex.Match(ReadShared(browserLog), $@"GET ({ServerUrl}/cockpit/edit/\S+) -> 200 Tray test")).Success, 60);
            Assert.Contains("Upload succeeded, cockpit URL: " + opened.Groups[1].Value, ReadShared(log));
            WaitFor(() => !File.Exists(printed));

            StopServer();
            var failing = MakePdf(Path.Combine(queue, $"print-{Guid.NewGuid():N}.pdf"), "text");
            WaitFor(() => !File.Exists(failing), 60);
            Assert.Contains("Upload failed for " + Path.GetFileName(failing), ReadShared(log));
            Assert.Contains("Deleted queued PDF (upload failure): " + Path.GetFileName(failing), ReadShared(log));
        }
    }
}
