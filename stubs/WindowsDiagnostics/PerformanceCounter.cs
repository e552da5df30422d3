// Stand-in for System.Diagnostics.PerformanceCounter, the Windows performance counters that the
// System.Diagnostics.PerformanceCounter package serves on Windows. It reads this machine's figures from
// Linux's proc files under PROC_ROOT (default /proc), for the counters that InstabilityMonitor opens.
namespace System.Diagnostics;

public sealed class PerformanceCounter : IDisposable
{
    private enum Kind
    {
        PerSecond,
        Percent,
        Current,
    }

    // Each reading gives a value and, for the % counters, the whole `cpu` line's time it is a share of.
    private static readonly Dictionary<(string Category, string Counter), (Kind Kind, Func<string, (double Value, double Total)> Read)> Counters = new()
    {
        [("Processor", "% Processor Time")] = (Kind.Percent, root => CpuShare(root, t => t.Sum() - t[3] - t[4])),
        [("Processor", "% Interrupt Time")] = (Kind.Percent, root => CpuShare(root, t => t[5])),
        [("Processor", "% DPC Time")] = (Kind.Percent, root => CpuShare(root, t => t[6])),
        [("Processor", "Interrupts/sec")] = (Kind.PerSecond, root => (Row(root, "stat", "intr").First(), 0)),
        [("Processor", "DPCs Queued/sec")] = (Kind.PerSecond, root => (Row(root, "stat", "softirq").First(), 0)),
        [("System", "Context Switches/sec")] = (Kind.PerSecond, root => (Row(root, "stat", "ctxt").First(), 0)),
        [("System", "Processor Queue Length")] = (Kind.Current, root => (Row(root, "stat", "procs_running").First(), 0)),
        [("System", "System Calls/sec")] = (Kind.PerSecond, root => (SystemCalls(root), 0)),
        [("System", "Exception Dispatches/sec")] = (Kind.PerSecond, root => (Rows(root, "interrupts", "ERR:", "Err:", "MCE:").Sum(row => row.Sum()), 0)),
        [("Memory", "Page Faults/sec")] = (Kind.PerSecond, root => (Row(root, "vmstat", "pgfault").First(), 0)),
        [("Memory", "Transition Faults/sec")] = (Kind.PerSecond, root =>
        {
            var faults = Rows(root, "vmstat", "pgfault", "pgmajfault");
            return (faults[0].First() - faults[1].First(), 0);
        }),
        [("Memory", "Pages Input/sec")] = (Kind.PerSecond, root => (KibToPages(Row(root, "vmstat", "pgpgin").First()), 0)),
        [("Memory", "Pages/sec")] = (Kind.PerSecond, root => (KibToPages(Rows(root, "vmstat", "pgpgin", "pgpgout").Sum(row => row.First())), 0)),
        [("Memory", "Available MBytes")] = (Kind.Current, root => (Row(root, "meminfo", "MemAvailable:").First() / 1024, 0)),
    };

    private readonly string root;
    private readonly Kind kind;
    private readonly Func<string, (double Value, double Total)> read;
    private (double Value, double Total, long Timestamp)? previous;

    public PerformanceCounter(string categoryName, string counterName)
    {
        if (!Counters.TryGetValue((categoryName, counterName), out var counter))
        {
            throw new InvalidOperationException($"Counter '{counterName}' does not exist in category '{categoryName}'.");
        }

        root = Environment.GetEnvironmentVariable("PROC_ROOT") ?? "/proc";
        (kind, read) = counter;
    }

    public PerformanceCounter(string categoryName, string counterName, string instanceName)
        : this(categoryName, counterName)
    {
    }

    public float NextValue()
    {
        var (value, total) = read(root);
        var now = Stopwatch.GetTimestamp();
        var last = previous;
        previous = (value, total, now);

        if (kind == Kind.Current)
        {
            return (float)value;
        }

        if (last is null)
        {
            return 0f;
        }

        var change = kind == Kind.Percent
            ? (total > last.Value.Total ? 100 * (value - last.Value.Value) / (total - last.Value.Total) : 0)
            : (value - last.Value.Value) / Stopwatch.GetElapsedTime(last.Value.Timestamp, now).TotalSeconds;
        return (float)Math.Max(0, change);
    }

    public void Dispose()
    {
    }

    private static double[] Row(string root, string file, string key) => Rows(root, file, key)[0];

    // In one read of the proc file, for each key the numbers after it on the first line that starts with it;
    // none when no line does.
    private static double[][] Rows(string root, string file, params string[] keys)
    {
        var rows = new double[keys.Length][];
        Array.Fill(rows, []);
        var found = new bool[keys.Length];
        var left = keys.Length;
        foreach (var line in File.ReadLines(Path.Combine(root, file)))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var index = parts.Length > 0 ? Array.IndexOf(keys, parts[0]) : -1;
            if (index >= 0 && !found[index])
            {
                found[index] = true;
                rows[index] = parts.Skip(1).TakeWhile(p => double.TryParse(p, out _)).Select(double.Parse).ToArray();
                if (--left == 0)
                {
                    break;
                }
            }
        }

        return rows;
    }

    // The `cpu` line of /proc/stat: user nice system idle iowait irq softirq steal, missing ones read as 0.
    private static (double Value, double Total) CpuShare(string root, Func<double[], double> part)
    {
        var times = Row(root, "stat", "cpu").Concat(new double[8]).Take(8).ToArray();
        return (part(times), times.Sum());
    }

    private static double SystemCalls(string root)
    {
        double calls = 0;
        foreach (var process in Directory.EnumerateDirectories(root).Where(d => Path.GetFileName(d).All(char.IsAsciiDigit)))
        {
            try
            {
                calls += Rows(process, "io", "syscr:", "syscw:").Sum(row => row.Sum());
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The process ended or is not ours to read: skipped.
            }
        }

        return calls;
    }

    // vmstat counts pgpgin and pgpgout in KiB; Windows counts pages.
    private static double KibToPages(double kib) => kib * 1024 / Environment.SystemPageSize;
}
