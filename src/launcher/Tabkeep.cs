/*
 * Starts a background watchdog if none is running, then runs a PowerShell script, with each child
 * started from the program folder and given the data folder in an environment variable. In the
 * background role it holds a named mutex, restarts the node billing service whenever it exits, and
 * appends the service's output to a size-capped log. At Windows session end it kills the service,
 * stops the PostgreSQL cluster with pg_ctl, and only then lets the watchdog return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

internal static class Tabkeep
{
    private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Default data folder; a non-blank data-folder.txt beside the executable replaces it before
    /// anything else reads it.
    /// </summary>
    private static string Data = @"C:\TabKeepData";
    private static string Logs;
    private static readonly object Gate = new object();
    private static volatile bool stopping = false;
    private static Process service = null;
    private static readonly ManualResetEvent stopped = new ManualResetEvent(false);

    private static int Main(string[] args)
    {
        try
        {
            string dataFolderFile = Path.Combine(Dir, "data-folder.txt");
            if (File.Exists(dataFolderFile))
            {
                string chosen = File.ReadAllText(dataFolderFile).Trim();
                if (chosen.Length > 0) Data = chosen;
            }
        }
        catch { }
        // Computed only after the override so logs follow the chosen data folder.
        Logs = Path.Combine(Data, "logs");
        if (args.Length > 0 && args[0] == "--background")
        {
            RunBackground();
            return 0;
        }

        if (!BackgroundRunning())
        {
            try { Start(Path.Combine(Dir, "Tabkeep.exe"), "--background", false); } catch { }
        }
        string ps = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        Start(ps, "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Dir, "open-billing.ps1") + "\"", false);
        return 0;
    }

    private static string MutexName()
    {
        // separate watchdogs per portable folder; names are not paths
        string folder = Dir.TrimEnd('\\').ToLowerInvariant();
        // Xor-then-multiply hash over the lowercased folder, wrapping in uint; "x8" always gives
        // eight zero-padded hex digits, so the name length stays fixed.
        uint hash = 2166136261;
        foreach (char character in folder)
        {
            hash ^= character;
            hash *= 16777619;
        }
        return @"Local\TabkeepBackground-" + hash.ToString("x8");
    }

    private static bool BackgroundRunning()
    {
        try
        {
            // Opening succeeds only while some watchdog still holds the named mutex; any failure,
            // including a missing name, counts as not running.
            using (Mutex.OpenExisting(MutexName())) return true;
        }
        catch { return false; }
    }

    private static Process Start(string exe, string arguments, bool capture)
    {
        ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WorkingDirectory = Dir;
        // Children find the data folder through TABKEEP_DATA rather than by reading
        // data-folder.txt themselves.
        info.EnvironmentVariables["TABKEEP_DATA"] = Data;
        if (capture)
        {
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
        }
        return Process.Start(info);
    }

    private static void Log(string line)
    {
        // Stdout and stderr handlers run on separate threads, so the lock keeps rotation and
        // appends from interleaving.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Logs);
                string file = Path.Combine(Logs, "service.log");
                FileInfo info = new FileInfo(file);
                // Past 5 MiB the log becomes service.log.old, replacing any earlier one, so at
                // most two files remain.
                if (info.Exists && info.Length > 5L * 1024 * 1024)
                {
                    string old = file + ".old";
                    File.Delete(old);
                    File.Move(file, old);
                }
                File.AppendAllText(file, line + Environment.NewLine);
            }
            catch { }
        }
    }

    private static void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        stopping = true;
        try { if (service != null && !service.HasExited) service.Kill(); } catch { }
        try
        {
            string cluster = Path.Combine(Data, "pgdata");
            // The early return still runs the finally block, so the watchdog is released even when
            // no server is running.
            if (!File.Exists(Path.Combine(cluster, "postmaster.pid"))) return;
            using (Process stop = Start(Path.Combine(Dir, @"pgsql\bin\pg_ctl.exe"),
                "stop -D \"" + cluster + "\" -m fast -w -t 8", false))
            {
                // pg_ctl waits up to 8 seconds itself; the extra second lets it report before this
                // wait gives up.
                stop.WaitForExit(9000);
            }
        }
        catch { }
        finally { stopped.Set(); }
    }

    // Watchdog for the billing service. Single-instance; keeps node running, restarts
    // it after a short delay if it ever exits, and shuts PostgreSQL down cleanly at
    // Windows logoff/shutdown. `stopping` is set only by that logoff hook.
    private static void RunBackground()
    {
        bool created;
        using (Mutex mutex = new Mutex(true, MutexName(), out created))
        {
            // Another process already owns the name, so this one exits without starting a second
            // service.
            if (!created) return;
            try { SystemEvents.SessionEnding += OnSessionEnding; } catch { }

            while (!stopping)
            {
                try
                {
                    using (Process node = Start(Path.Combine(Dir, @"node\node.exe"),
                        "\"" + Path.Combine(Dir, "billing-service.mjs") + "\" run", true))
                    {
                        // Published so the session-end handler can kill the current node process.
                        service = node;
                        DataReceivedEventHandler sink = delegate(object sender, DataReceivedEventArgs line)
                        {
                            if (line.Data != null) Log(line.Data);
                        };
                        node.OutputDataReceived += sink;
                        node.ErrorDataReceived += sink;
                        node.BeginOutputReadLine();
                        node.BeginErrorReadLine();
                        // The parameterless wait also lets the asynchronous readers finish
                        // delivering output before disposal.
                        node.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    Log(DateTime.Now.ToString("s") + " Tabkeep did not start: " + ex.Message);
                }
                service = null;
                // The pause limits restarts to one per five seconds and is skipped once shutdown
                // has begun.
                if (!stopping) Thread.Sleep(5000);
            }
            // Blocks until the session-end handler has finished stopping the database, so the
            // process does not exit midway.
            stopped.WaitOne();
            GC.KeepAlive(mutex);
        }
    }
}
