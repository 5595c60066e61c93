/*
 * Runs the Example program as a host and clients, each as its own dotnet process with its own
 * temporary folder holding an optional config and admin list. A background reader pushes every
 * stdout line into a blocking queue. Expect takes lines from that queue in order until one
 * matches. Lines it passes over are consumed, so a later Expect only sees output printed after the
 * last match. Host starts on port 0 and reads the chosen port from the log. Join waits until both
 * the client and the host report the connection. Dispose kills every started process and deletes
 * its folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The example as host and clients, each its own process on 127.0.0.1, talked to through stdin and stdout.</summary>
public sealed class MultiplayerTests : IDisposable
{
    /// <summary>
    /// Every process started by this test, kept so Dispose can stop them even when an assertion
    /// fails.
    /// </summary>
    private readonly List<Game> games = new List<Game>();

    private sealed class Game
    {
        public readonly Process Process;
        /// <summary>
        /// A fresh GUID folder per process keeps configs and save data apart between games and test
        /// runs.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ls-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by the output callback on another thread; the blocking queue lets Expect wait for
        /// lines with a timeout.
        /// </summary>
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>
        /// Every line Expect has taken, shown when a pattern is never found.
        /// </summary>
        private readonly List<string> seen = new List<string>();

        public Game(string name, string args, string config, string admins)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            if (config != null) File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "com.dordetor.legendaryskills.cfg"), config);
            if (admins != null) File.WriteAllText(Path.Combine(Dir, "adminlist.txt"), admins);
            // Uses the host from DOTNET_HOST_PATH when it is set, otherwise dotnet on the path,
            // and runs Example.dll from the test's output folder.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" --dir \"" + Dir + "\" --name " + name + " " + args)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            Process = Process.Start(start);
            // A null line marks the end of the stream and is not queued.
            Process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            // The handler is attached before reading begins, so the first lines are not lost.
            Process.BeginOutputReadLine();
        }

        /// <summary>
        /// Flushing makes the child process receive the command at once instead of when the buffer
        /// fills.
        /// </summary>
        public void Send(string line) { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }

        /// <summary>The next printed line matching the pattern, within 30 seconds.</summary>
        public Match Expect(string pattern)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            // The wait left is recomputed on every pass and floored at 0. The whole call is
            // therefore bounded by 30 seconds, however many non-matching lines arrive.
            while (lines.TryTake(out string line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                seen.Add(line);
                var match = Regex.Match(line, pattern);
                if (match.Success) return match;
            }
            throw new Xunit.Sdk.XunitException("No line like '" + pattern + "' in:\n" + string.Join("\n", seen));
        }
    }

    private Game Start(string name, string args, string config = null, string admins = null)
    {
        var game = new Game(name, args, config, admins);
        games.Add(game);
        return game;
    }

    /// <summary>A host on a free port that the system picks.</summary>
    private Game Host(out int port, string config = null, string admins = null)
    {
        var host = Start("Hosty", "--host --port 0", config, admins);
        // Port 0 lets the system choose a free port; the real one is taken from the host's
        // Listening line.
        port = int.Parse(host.Expect(@"^Listening on 127\.0\.0\.1:(\d+)").Groups[1].Value);
        return host;
    }

    private Game Join(Game host, int port, string name, string id)
    {
        var client = Start(name, "--connect 127.0.0.1:" + port + " --id " + id);
        // Waiting on both sides ensures the host has registered the peer before the test sends
        // commands that depend on it.
        client.Expect("^Connected to 127.0.0.1:" + port);
        host.Expect("^Peer connected: " + name + " \\[");
        return client;
    }

    [Fact]
    public void ClientTakesTheHostsLockedRange()
    {
        var host = Host(out int port);
        var client = Join(host, port, "Guest", "guest-id");
        host.Send("config [1 - Limits] Maximum Level = 300");
        host.Expect("^Maximum Level = 300");
        // The client asks again every few seconds; the new range arrives within that.
        string range = null;
        // The range is polled every half second for up to 20 seconds. Each pass consumes one
        // status line, so a stale reading cannot be matched again.
        for (var until = DateTime.UtcNow.AddSeconds(20); range != "-100..300" && DateTime.UtcNow < until; System.Threading.Thread.Sleep(500))
        {
            client.Send("kskills status");
            range = client.Expect(@"active=True range (\S+)").Groups[1].Value;
        }
        Assert.Equal("-100..300", range);
    }

    [Fact]
    public void AdminClientManagesAnotherClientThroughTheHostAndOthersAreRefused()
    {
        // The admin list contains a comment line followed by the admin client's id; the config
        // setting enables the host's test set command.
        var host = Host(out int port, "[5 - Diagnostics]\nAllow Host Test Set Command = true\n", "// admins\nadmin-id\n");
        var admin = Join(host, port, "Ada", "admin-id");
        var target = Join(host, port, "Tom", "tom-id");
        // Giving Tom a level of 10 first makes the later set report 10 -> 120.
        target.Send("raiseskill Swords 10");
        target.Expect("Swords");
        admin.Send("kskills players");
        // The numeric id is read from the players listing and used for the inspect call.
        string uid = admin.Expect(@"Tom \[(\d+)\]").Groups[1].Value;

        admin.Send("kskills set Tom Swords 120");
        admin.Expect(@"^Remote set completed \[#\d+\]: Set Swords \(1\) 10 -> 120 for Tom");
        admin.Send("kskills inspect " + uid);
        admin.Expect(@"^Remote inspect completed .*Swords\[1\]=120");
        // The reply to inspect me names the host, Hosty.
        admin.Send("kskills inspect me");
        admin.Expect("^kskills inspect on Hosty: ");

        // A client that is not an admin is refused.
        target.Send("kskills set Ada Swords 1");
        target.Expect("^Denied: only the host");
    }

    public void Dispose()
    {
        foreach (var game in games)
        {
            // Kill(true) also ends child processes; an InvalidOperationException means the process
            // has already exited.
            try { game.Process.Kill(true); game.Process.WaitForExit(5000); } catch (InvalidOperationException) { }
            // A folder that is still locked is left behind rather than failing the cleanup.
            try { Directory.Delete(game.Dir, true); } catch (IOException) { }
        }
    }
}
