/*
 * Starts a built program with "dotnet" in its own data folder and collects both its standard
 * output and error lines into one list. The event handlers append under a lock and pulse the
 * monitor, while WaitFor waits on the same monitor, so a test can block until a line containing
 * some text appears. Server reserves a free loopback port, starts the server on it and returns
 * once it prints "Now listening". Exit and Dispose end the process, Dispose by killing the whole
 * process tree if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Torralia.Tests
{
    // Runs stubs/Player or stubs/Server as its users do, with its own data folder, and reads what it prints.
    public sealed class GameProcess : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();
        public string DataHome { get; }

        public GameProcess(string program, string dataHome, params string[] args)
        {
            // With no folder given, a fresh "torralia-" temp directory is used. It is both the
            // working directory and XDG_CONFIG_HOME, so relative output paths and saved data land
            // in DataHome.
            DataHome = dataHome ?? Directory.CreateTempSubdirectory("torralia-").FullName;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = DataHome };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["XDG_CONFIG_HOME"] = DataHome;
            process = new Process { StartInfo = start };
            // A null Data marks the end of a stream and is skipped. PulseAll wakes any WaitFor
            // blocked on the list.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
            process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
        }

        /// <summary>
        /// Returns the earliest collected line containing text, including lines printed before the
        /// call. When the deadline passes, the test fails with everything printed so far.
        /// </summary>
        public string WaitFor(string text, int seconds = 240)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    var found = lines.Find(line => line.Contains(text));
                    if (found != null) return found;
                    var left = deadline - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "No '" + text + "' in time. Printed:\n" + string.Join("\n", lines));
                    // Waiting releases the lock, so the output handlers can append while this
                    // thread sleeps for at most the remaining time.
                    Monitor.Wait(lines, left);
                }
            }
        }

        public int Exit(int seconds = 60)
        {
            // The timed wait fails the test if the program is still running; the parameterless
            // wait then lets redirected output finish, so lines and ExitCode are complete.
            Assert.True(process.WaitForExit(seconds * 1000), "Still running.");
            process.WaitForExit(); return process.ExitCode;
        }

        public static GameProcess Server(out string endpoint)
        {
            // Port 0 makes the system pick a free port; the listener is stopped at once so the
            // server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            endpoint = "http://127.0.0.1:" + port;
            var server = new GameProcess("Server", null, "--urls", endpoint);
            server.WaitFor("Now listening", 60); return server;
        }

        /// <summary>
        /// Kill(true) also ends child processes before the Process object is released.
        /// </summary>
        public void Dispose() { if (!process.HasExited) process.Kill(true); process.Dispose(); }
    }
}
