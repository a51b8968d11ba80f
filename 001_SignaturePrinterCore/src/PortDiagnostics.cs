using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace SignaturePrinter.Core;

/// <summary>
/// Finds out which process holds a TCP port and clears leftover copies of this program that
/// still hold it. Windows asks netstat; elsewhere /proc is read.
/// </summary>
public static class PortDiagnostics
{
    /// <summary>A process found listening on a port.</summary>
    public sealed class PortBlocker
    {
        public PortBlocker(int processId, string processName)
        {
            ProcessId = processId;
            ProcessName = processName;
        }

        public int ProcessId { get; }
        public string ProcessName { get; }

        public override string ToString() => $"{ProcessName} (PID {ProcessId})";
    }

    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public static PortBlocker? FindBlocker(int port, ILogger logger)
    {
        try
        {
            var pid = IsWindows ? FindListenerWithNetstat(port) : FindListenerInProc(port);
            if (pid == null) return null;
            string name;
            try { name = Process.GetProcessById(pid.Value).ProcessName; }
            catch (ArgumentException) { name = "exited process"; }
            return new PortBlocker(pid.Value, name);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not find the process listening on port {Port}.", port);
            return null;
        }
    }

    /// <summary>Ends the blocker if it is a leftover copy of this program. True if it was ended.</summary>
    public static bool TryKillBlocker(PortBlocker? blocker, ILogger logger)
    {
        if (blocker == null) return false;
        try
        {
            using var process = Process.GetProcessById(blocker.ProcessId);
            using var current = Process.GetCurrentProcess();
            if (!IsOwnLeftover(process, current))
            {
                logger.LogInformation("Port blocker {Blocker} is not a leftover of this program; left running.", blocker);
                return false;
            }
            process.Kill();
            process.WaitForExit(5000);
            logger.LogWarning("Ended leftover process {Blocker} that held the port.", blocker);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not end port blocker {Blocker}.", blocker);
            return false;
        }
    }

    /// <summary>Ends other copies of this program in the current session. Returns how many were ended.</summary>
    public static int KillOwnSessionZombies(ILogger logger)
    {
        var killed = 0;
        using var current = Process.GetCurrentProcess();
        // Under Mono or "dotnet x.dll" other copies carry only the runtime's name, so off Windows
        // every process is looked at.
        foreach (var process in IsWindows ? Process.GetProcessesByName(current.ProcessName) : Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!IsOwnLeftover(process, current)) continue;
                    process.Kill();
                    process.WaitForExit(5000);
                    killed++;
                    logger.LogWarning("Ended leftover copy of this program (PID {Pid}).", process.Id);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Could not end leftover copy (PID {Pid}).", process.Id);
                }
            }
        }
        return killed;
    }

    /// <summary>Another process, in this session, started from the same program the same way.</summary>
    private static bool IsOwnLeftover(Process process, Process current) =>
        process.Id != current.Id
        && process.SessionId == current.SessionId
        && StartedAs(process) == StartedAs(current);

    /// <summary>The program file on Windows; elsewhere the whole command line.</summary>
    private static string? StartedAs(Process process) => IsWindows
        ? process.MainModule?.FileName
        : File.ReadAllText($"/proc/{process.Id}/cmdline");

    private static int? FindListenerWithNetstat(int port)
    {
        var psi = new ProcessStartInfo("netstat", "-ano -p TCP")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        using var netstat = Process.Start(psi)!;
        var output = netstat.StandardOutput.ReadToEnd();
        netstat.WaitForExit();
        // e.g. "  TCP    127.0.0.1:5000    0.0.0.0:0    LISTENING    4242"
        var match = Regex.Match(output, $@"^\s*TCP\s+\S+:{port}\s+\S+\s+LISTENING\s+(\d+)", RegexOptions.Multiline);
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    private static int? FindListenerInProc(int port)
    {
        // /proc/net/tcp{,6} lines: "sl local_address rem_address st ... uid timeout inode ...",
        // with the port in hex after the colon and state 0A meaning LISTEN.
        var inodes = new HashSet<string>();
        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(table)) continue;
            foreach (var line in File.ReadAllLines(table).Skip(1))
            {
                var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 9 && fields[3] == "0A" &&
                    Convert.ToInt32(fields[1].Split(':')[1], 16) == port)
                    inodes.Add($"socket:[{fields[9]}]");
            }
        }
        if (inodes.Count == 0) return null;

        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                foreach (var fd in Directory.GetFiles(Path.Combine(dir, "fd")))
                    if (inodes.Contains(ReadLink(fd))) return pid;
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        return null;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int readlink(string path, byte[] buffer, int size);

    private static string ReadLink(string path)
    {
        var buffer = new byte[256];
        var length = readlink(path, buffer, buffer.Length);
        return length > 0 ? Encoding.ASCII.GetString(buffer, 0, length) : "";
    }
}
