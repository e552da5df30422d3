/*
 * Builds each test's own environment for the AutoOC library and starts the UXTU host program. Rig
 * points XDG_DATA_HOME, EVENTLOG_DIR and PROC_ROOT at a new temp folder. It writes proc files
 * there and advances the stat cpu line from a timer, and the library's PerformanceCounter reads
 * those files. HostFixture keeps one host process running for the whole collection so that its
 * mutex is held. Because the environment variables are process-wide, a monitor reads whichever Rig
 * was built last.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using AutoOC.Controllers;
using AutoOC.Monitors;

namespace AutoOC.Tests;

// The library asks whether UXTU runs, so the host stand-in runs for as long as the tests do. The tests share it
// and the process-wide folders below, so they run one at a time in this one collection.
[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;

public sealed class HostFixture : IDisposable
{
    /// <summary>
    /// The fixture gives the host its own home, so the host's state and event folders are kept
    /// apart from every test's Rig folder.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("autooc-host").FullName;
    private readonly Process host;

    public HostFixture()
    {
        host = Rig.StartHost(home, new ConcurrentQueue<string>());
        // Tests start only after the child process has created the mutex, which takes a while to
        // appear.
        Assert.True(Rig.Until(() => Mutex.TryOpenExisting("UniversalX86TuningUtility", out _)), "the host's mutex never appeared");
    }

    public void Dispose()
    {
        // SIGTERM lets the host dispose its controllers and release the mutex before its folder is
        // deleted.
        Rig.Terminate(host);
        Directory.Delete(home, recursive: true);
    }
}

// One test's own state folder, event folder and proc folder, whose `cpu` line runs at Load percent busy.
public sealed class Rig : IDisposable
{
    public const string DisplayReset = "Display driver stopped responding and has successfully recovered.";

    private readonly List<InstabilityMonitor> monitors = new();
    private readonly Timer clock;
    private long busy;
    private long idle;
    private long pageFaults;
    private int events;

    public Rig()
    {
        // PerformanceCounter reads PROC_ROOT in its constructor, so these variables must be set
        // before the test builds a monitor.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        Environment.SetEnvironmentVariable("EVENTLOG_DIR", Path.Combine(Folder, "events"));
        Environment.SetEnvironmentVariable("PROC_ROOT", Proc);
        Directory.CreateDirectory(Proc);
        File.WriteAllText(Path.Combine(Proc, "meminfo"), "MemAvailable:    8192000 kB\n");
        // ERR and MCE rows held at 0 keep the Exception Dispatches counter steady.
        File.WriteAllText(Path.Combine(Proc, "interrupts"), "           CPU0\n ERR:          0\n MCE:          0   Machine check exceptions\n");
        WriteProc("vmstat", $"pgfault 0\npgmajfault 0\npgpgin 0\npgpgout 0\n");
        // One tick runs at once so that stat exists before the timer first fires at 100 ms.
        Tick();
        clock = new Timer(_ => Tick(), null, 100, 100);
    }

    /// <summary>
    /// Load is volatile because the timer thread reads it while the test writes it.
    /// </summary>
    public volatile int Load;

    public string Folder { get; } = Directory.CreateTempSubdirectory("autooc-test").FullName;

    public string StateFolder => Path.Combine(Folder, "data", "AutoOC", "AdaptiveUndervolt");

    private string Proc => Path.Combine(Folder, "proc");

    public static string HostProgram => Path.Combine(AppContext.BaseDirectory, "UniversalX86TuningUtility");

    public InstabilityMonitor Add(InstabilityMonitor monitor)
    {
        monitors.Add(monitor);
        return monitor;
    }

    // Waits until the load the monitor reads is the rig's.
    public InstabilityMonitor LoadedMonitor(int load, int gpuWarningThreshold = 8)
    {
        Load = load;
        var monitor = Add(new InstabilityMonitor(gpuWarningThreshold: gpuWarningThreshold));
        // Until is used because the first reading of a % counter is 0, as there is no earlier
        // sample to compare with. Only a later reading can come within one point of the load.
        Assert.True(Until(() => Math.Abs(monitor.GetCpuUsagePercent() - load) < 1), "the monitor never read the load");
        return monitor;
    }

    public void AddPageFaults(long count) =>
        WriteProc("vmstat", $"pgfault {Interlocked.Add(ref pageFaults, count)}\npgmajfault 0\npgpgin 0\npgpgout 0\n");

    /// <summary>
    /// Deleting under the lock keeps a tick from writing stat into a folder that is half deleted.
    /// </summary>
    public void BreakProc() => Delete(Proc);

    public void WriteEvent(string provider, int id, int level, string message) =>
        File.WriteAllText(
            Path.Combine(Folder, "events", "System", $"event-{Interlocked.Increment(ref events)}.xml"),
            $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='{provider}'/>" +
            $"<EventID>{id}</EventID><Level>{level}</Level></System><RenderingInfo><Message>{message}</Message></RenderingInfo></Event>");

    // One second of the host: the offset it is given, written to the hardware and recorded.
    public static int Tick(AdaptiveUndervoltController controller)
    {
        var offset = controller.UpdateOffset();
        controller.RecordAppliedOffset(offset);
        return offset;
    }

    public static bool Until(Func<bool> condition, double seconds = 10)
    {
        var deadline = Stopwatch.StartNew();
        // The condition is checked before the deadline, so a result that turns true at the limit
        // still counts. It is polled every 100 ms.
        while (!condition())
        {
            if (deadline.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }

            Thread.Sleep(100);
        }

        return true;
    }

    public static Process StartHost(string home, ConcurrentQueue<string> output, params string[] command)
    {
        // Without a command the host program runs itself. Otherwise command[0] runs with the rest
        // as its arguments, as the unshare test does.
        var start = new ProcessStartInfo(command.Length > 0 ? command[0] : HostProgram, command.Skip(1)) { RedirectStandardOutput = true };
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        start.Environment["EVENTLOG_DIR"] = Path.Combine(home, "events");
        // PROC_ROOT is removed so the host reads the real /proc instead of the calling rig's
        // folder.
        start.Environment.Remove("PROC_ROOT");
        var host = Process.Start(start)!;
        // The handler is attached before BeginOutputReadLine so no line is missed. A null at the
        // end of the stream is queued as an empty line.
        host.OutputDataReceived += (_, e) => output.Enqueue(e.Data ?? "");
        host.BeginOutputReadLine();
        return host;
    }

    public static void Terminate(Process host)
    {
        // kill delivers SIGTERM to the host's handler, which sets its stop event. The wait for the
        // host to exit is capped at 10 s.
        Process.Start("kill", ["-TERM", host.Id.ToString()])!.WaitForExit();
        host.WaitForExit(10_000);
    }

    public void Dispose()
    {
        // Disposing the clock stops new ticks. The lock in Delete covers a tick that is already
        // running.
        clock.Dispose();
        foreach (var monitor in monitors)
        {
            try
            {
                // Each monitor is stopped before the folders it reads are deleted.
                monitor.Stop();
            }
            catch (ObjectDisposedException)
            {
                // Stopped by the test.
            }
        }

        Delete(Folder);
    }

    // Not while the clock writes the `cpu` line.
    private void Delete(string path)
    {
        lock (monitors)
        {
            Directory.Delete(path, recursive: true);
        }
    }

    private void Tick()
    {
        lock (monitors)
        {
            // Load is read once, so busy and idle together gain exactly 100 per tick. At 50 that
            // is 50 each, a 50% share.
            var load = Load;
            busy += load;
            idle += 100 - load;
            // Once BreakProc has removed the folder the tick writes nothing, so counter reads keep
            // failing.
            if (Directory.Exists(Proc))
            {
                // Busy goes in the user field and idle in the fourth field, which the % counters
                // treat as idle. The intr, ctxt and softirq totals stay fixed, so their per-second
                // rates read 0.
                WriteProc("stat", $"cpu  {busy} 0 0 {idle} 0 0 0 0 0 0\nintr 1000 0\nctxt 1000\nsoftirq 1000 0\nprocs_running 1\n");
            }
        }
    }

    // Whole files only: the monitor never reads half of one.
    private void WriteProc(string name, string text)
    {
        var path = Path.Combine(Proc, name);
        File.WriteAllText(path + ".tmp", text);
        // Moving with overwrite puts the new file in place in one step.
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
