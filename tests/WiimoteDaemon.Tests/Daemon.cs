/*
 * Runs the built daemon as a child process for end-to-end tests and gives the tests ways to steer
 * and watch it. The constructor prepares the folder, radio file and config.ini before it starts
 * the process. Output lines arrive on another thread and are added to a list under a lock. The
 * test thread polls that list or the radio file every 50 ms until a condition holds or a timeout
 * fails the test. Dispose stops the process and then removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WiimoteDaemon.Tests
{
    // The built daemon in its own process, in a temporary folder holding config.ini,
    // with BLUETOOTH_RADIO naming a radio file in that folder.
    class Daemon : IDisposable
    {
        /// <summary>
        /// Each Daemon gets its own temporary folder, so tests running at the same time never share
        /// a radio file or config.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        readonly List<string> printed = new List<string>();
        public readonly string RadioPath;
        public readonly Process Process;

        public Daemon(string radio, bool withConfig = true)
        {
            RadioPath = Path.Combine(folder, "radio.txt");
            // The radio is written before the process starts, so the daemon's first look already
            // finds it; withConfig false leaves config.ini out so the start-up error can be
            // tested.
            WriteRadio(radio);
            if (withConfig)
                File.WriteAllText(Path.Combine(folder, "config.ini"), "[Programs]\nDolphin\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "WiimoteDaemon.dll"));
            start.WorkingDirectory = folder;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.Environment["BLUETOOTH_RADIO"] = RadioPath;
            Process = Process.Start(start);
            Process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    lock (printed)
                        printed.Add(e.Data);
            };
            // The handler is attached before reading begins so no early line is lost; standard
            // error is not read here, so a test can read all of it after the process exits.
            Process.BeginOutputReadLine();
        }

        public void WriteRadio(string radio)
        {
            File.WriteAllText(RadioPath + ".test", radio);
            // The text goes to a side file that then replaces the radio file, rather than being
            // written in place where the daemon could read it half-written.
            File.Move(RadioPath + ".test", RadioPath, true);
        }

        // Waits until the radio file holds these lines, as the daemon writes it after what it prints.
        public void WaitForRadio(params string[] lines)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < 20 && !File.ReadAllLines(RadioPath).SequenceEqual(lines))
                Thread.Sleep(50);
            // After 20 seconds the loop gives up, and this assertion reports how the file differs
            // from the expected lines.
            Assert.Equal(lines, File.ReadAllLines(RadioPath));
        }

        // Waits until the daemon has printed the line count times; returns all it printed.
        public List<string> WaitFor(string line, int count = 1, int seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                lock (printed)
                {
                    if (printed.Count(l => l == line) >= count)
                        return new List<string>(printed);
                }
                Thread.Sleep(50);
            }
            // Assert.Fail throws, so the return below is never reached and only satisfies the
            // compiler.
            lock (printed)
                Assert.Fail("'" + line + "' not printed " + count + " times; printed:\n" + string.Join("\n", printed));
            return null;
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            // Waiting after Kill makes sure the process is gone before its working folder is
            // deleted.
            Process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
