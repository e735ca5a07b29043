/*
 * Starts AuthServer.exe under mono as a child process on a port found free just before, and
 * gathers its standard output lines into a list under a lock. The constructor blocks until a line
 * containing "listening" appears. Mail then searches those lines for the last code mailed to an
 * address, and Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

// Runs the account server stand-in on a free port for one test and reads the mail it prints.
public sealed class AccountServer : IDisposable
{
    private readonly Process process;
    private readonly List<string> output = new List<string>();
    public readonly string url;

    public AccountServer(params string[] args)
    {
        // Binding port 0 lets the system pick a free port, and the probe stops at once so the
        // server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = $"http://127.0.0.1:{port}/";
        var start = new ProcessStartInfo("mono", $"AuthServer.exe {port} {string.Join(" ", args)}")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        process = Process.Start(start);
        // Output arrives on another thread, so each add and each copy taken by Printed share the
        // lock on the list. e.Data is null when the stream ends, which is why the searches check
        // for null.
        process.OutputDataReceived += (sender, e) =>
        {
            lock (output)
            {
                output.Add(e.Data);
            }
        };
        process.BeginOutputReadLine();
        Frames.RunUntil(() => Printed().Any(line => line != null && line.Contains("listening")));
    }

    // The last code of that kind that the server mailed to the address.
    public string Mail(string email, string kind)
    {
        var match = Printed().Select(line => Regex.Match(line ?? "", $"^mail to {Regex.Escape(email)}: {kind} code (\\d+)$")).LastOrDefault(m => m.Success);
        Assert.NotNull(match);
        return match.Groups[1].Value;
    }

    private List<string> Printed()
    {
        lock (output)
        {
            return output.ToList();
        }
    }

    public void Dispose()
    {
        process.Kill();
    }
}
