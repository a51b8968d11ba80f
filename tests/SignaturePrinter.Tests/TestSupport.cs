/*
 * Starts the sign server once per test run and supplies the helpers the tests share. The first
 * read of ServerUrl launches the server's built DLL with dotnet on a free loopback port and polls
 * its /cockpit page until it answers. Later reads reuse that URL, and the server is killed by
 * StopServer or when the test process exits. The other helpers write one-page PDFs, poll a
 * condition until a deadline, and read files that another process may still hold open for writing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SignaturePrinter.Tests;

/// <summary>
/// Runs the stand-in sign-in and signing server (stubs/SignServer) once for the test run, and
/// makes the PDFs and waits the tests need. Shared by the .NET and the Mono test projects.
/// </summary>
internal static class TestSupport
{
    /// <summary>
    /// Walks up from the test binaries' folder until it finds SignaturePrinter.sln, so paths to the
    /// stubs do not depend on where the tests run from.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>The folder the Watcher and the tray program share (user queues, dispatch-error.txt).</summary>
    public static readonly string SharedDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraleroSignPrinter");
    /// <summary>
    /// Lazy's default thread-safe mode runs StartServer only once, even when several tests read
    /// ServerUrl at the same time.
    /// </summary>
    private static readonly Lazy<string> LazyServerUrl = new(StartServer);
    private static Process? _server;

    public static string ServerUrl => LazyServerUrl.Value;

    public static void StopServer()
    {
        // Does nothing if the server was never started.
        _server?.Kill();
        _server?.WaitForExit();
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose an unused port. The listener is stopped again so the server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string MakePdf(string path, params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Writes each line in 7-point Helvetica at x 30, moving 12 points down per line. For
        // example, the third line (i = 2) sits at y 776.
        for (var i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 7, new PdfPoint(30, 800 - 12 * i), font);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// Checks the condition before the clock, so a condition that is already true returns at once.
    /// The timeout is raised only after a failed check, and checks are 200 ms apart.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(200);
        }
    }

    /// <summary>Reads a file that another part of the program may be writing.</summary>
    public static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the file open while another handle is still writing to it.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    private static string StartServer()
    {
        var url = $"http://localhost:{FreePort()}";
        var dll = Path.Combine(RepoRoot, "stubs", "SignServer", "bin", "Debug", "net10.0", "SignServer.dll");
        // The --urls argument binds the server to the port chosen above.
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url}") { UseShellExecute = false });
        // Kills the server if the run ends without StopServer. An InvalidOperationException from
        // Kill is swallowed so the exit handler never throws.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _server?.Kill(); } catch (InvalidOperationException) { } };
        using var client = new HttpClient();
        WaitFor(() =>
        {
            // Until the server listens, the blocking .Result throws an AggregateException. That
            // counts as not ready, and polling goes on for up to 30 s.
            try { return client.GetAsync(url + "/cockpit").Result.IsSuccessStatusCode; }
            catch (AggregateException) { return false; }
        });
        return url;
    }

    private static string FindRepoRoot(string dir) =>
        File.Exists(Path.Combine(dir, "SignaturePrinter.sln")) ? dir : FindRepoRoot(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!);
}
