/*
 * Watches a Windows machine for signs that the CPU, memory or GPU is unstable, and exposes the
 * result as two latched flags that callers read and clear. Nine event log watchers react to
 * hardware error, live kernel, display, GPU driver, bugcheck, kernel power and Hyper-V records,
 * either by raising a flag at once or by adding to a score. A background thread samples fourteen
 * performance counters each second and scores statistical spikes against a rolling history. A
 * second thread raises the CPU flag when a two-second sleep overruns badly, and process-wide
 * exception handlers raise it too. The flags and scores are shared across these threads without
 * locks, and Stop ends the threads and releases every watcher and counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace AutoOC.Monitors;

public sealed class InstabilityMonitor {

    /// <summary>
    /// Latched CPU flag: any detector thread or event callback may set it, and only IsCpuUnstable
    /// or IsAnyUnstable clear it. It is volatile so that a set on one thread is seen by the reader
    /// on another.
    /// </summary>
    private volatile bool cpuInstabilityFlag;
    private volatile bool gpuInstabilityFlag;
    /// <summary>
    /// Holds 0 until the first fully successful tick; ticks where a counter read fails leave the
    /// last good value in place.
    /// </summary>
    private volatile float lastCpuUsagePercent;

    /// <summary>
    /// Read once per second by MonitorPerformanceCounters. Rate counters need an earlier NextValue
    /// call before they return a real per-second value, which is why the constructor primes each
    /// one.
    /// </summary>
    private readonly PerformanceCounter interruptsCounter;
    private readonly PerformanceCounter contextSwitchCounter;
    private readonly PerformanceCounter transitionFaultCounter;
    private readonly PerformanceCounter processorQueueLenCounter;
    private readonly PerformanceCounter systemCallsCounter;
    private readonly PerformanceCounter pagesInputCounter;
    private readonly PerformanceCounter pagesPerSecCounter;
    private readonly PerformanceCounter pageFaultsPerSecCounter;
    private readonly PerformanceCounter availableMBytesCounter;
    private readonly PerformanceCounter cpuUsageCounter;
    private readonly PerformanceCounter interruptTimeCounter;
    private readonly PerformanceCounter dpcTimeCounter;
    private readonly PerformanceCounter dpcsQueuedCounter;
    private readonly PerformanceCounter exceptionDispatchesCounter;

    /// <summary>
    /// Each tuning value is clamped in the constructor, so later arithmetic never sees a multiplier
    /// below 1, a history shorter than 20 samples, or a critical GPU level below the warning level.
    /// </summary>
    private readonly int historyLength;
    private readonly int requiredCpuAnomalies;
    private readonly int spikeMultiplier;
    private readonly int absoluteThreshold;
    private readonly int gpuWarningThreshold;
    private readonly int gpuCriticalThreshold;

    /// <summary>
    /// Each sampling tick lowers cpuScore by 2 and gpuScore by 1, never below 0; signals and events
    /// push them back up. These ints are changed from watcher callbacks and the monitor thread
    /// without a lock.
    /// </summary>
    private int cpuScore;
    private int gpuScore;

    private readonly TimeSpan wheaRateWindow;
    private readonly int wheaRateThreshold;
    /// <summary>
    /// Counts back-to-back ticks in which at least one counter read failed; any fully successful
    /// tick resets it to 0.
    /// </summary>
    private int consecutiveCounterReadFailures;
    private readonly int counterReadFailureTrigger;

    private readonly Thread monitorThread;
    private readonly Thread watchdogThread;

    private readonly EventLogWatcher? wheaWatcher;
    private readonly EventLogWatcher? kernelWheaWatcher;
    private readonly EventLogWatcher? liveKernelWatcher;
    private readonly EventLogWatcher? displayWatcher;
    private readonly EventLogWatcher? nvidiaWatcher;
    private readonly EventLogWatcher? amdWatcher;
    private readonly EventLogWatcher? bugcheckWatcher;
    private readonly EventLogWatcher? kernelPowerWatcher;
    private readonly EventLogWatcher? hypervisorWatcher;

    /// <summary>
    /// Five-tick shift registers, one per counter, with the newest result in the low bit. A counter
    /// is treated as spiking when at least two of its last five ticks spiked; for example spike,
    /// no, spike, no, no (oldest first) leaves binary 10100, with two bits set.
    /// </summary>
    private ushort interruptSpikeBits;
    private ushort contextSpikeBits;
    private ushort transitionSpikeBits;
    private ushort queueSpikeBits;
    private ushort sysCallsSpikeBits;
    private ushort pagesInSpikeBits;
    private ushort pagesPerSecSpikeBits;
    private ushort pageFaultsPerSecSpikeBits;
    private ushort availDropBits;
    private ushort interruptTimeSpikeBits;
    private ushort dpcTimeSpikeBits;
    private ushort dpcsQueuedSpikeBits;
    private ushort exceptionDispatchesSpikeBits;
    private const int BitWindow = 5;
    /// <summary>
    /// Equals 31, so only the low five bits survive each shift.
    /// </summary>
    private const int BitMask = (1 << BitWindow) - 1;

    /// <summary>
    /// Returns the last clamped value written by the monitor thread without waiting for a new
    /// sample.
    /// </summary>
    public float GetCpuUsagePercent() => lastCpuUsagePercent;

    /// <summary>
    /// A false value means the watcher for that source could not be created, and events from that
    /// source are never seen.
    /// </summary>
    public bool WheaWatcherActive => wheaWatcher is not null;
    public bool KernelWheaWatcherActive => kernelWheaWatcher is not null;
    public bool LiveKernelWatcherActive => liveKernelWatcher is not null;
    public bool DisplayWatcherActive => displayWatcher is not null;
    public bool NvidiaWatcherActive => nvidiaWatcher is not null;
    public bool AmdWatcherActive => amdWatcher is not null;
    public bool BugcheckWatcherActive => bugcheckWatcher is not null;
    public bool KernelPowerWatcherActive => kernelPowerWatcher is not null;
    public bool HypervisorWatcherActive => hypervisorWatcher is not null;

    public InstabilityMonitor(
        int historyLength = 60,
        int requiredCpuAnomalies = 12,
        int spikeMultiplier = 5,
        int absoluteThreshold = 500_000,
        int gpuWarningThreshold = 8,
        int gpuCriticalThreshold = 16,
        int wheaRateThreshold = 3,
        int wheaRateWindowSeconds = 30,
        int counterReadFailureTrigger = 4) {

        // Runs before any watcher, counter or thread exists, so if it throws, nothing has been
        // started.
        Security.UxtuGuard.DemandHostPresent();

        // For example, a historyLength of 10 becomes 20, which leaves room for the 10 samples
        // IsSpikeAdaptive needs before it will judge anything.
        this.historyLength = Math.Max(20, historyLength);
        this.requiredCpuAnomalies = Math.Max(1, requiredCpuAnomalies);
        this.spikeMultiplier = Math.Max(1, spikeMultiplier);
        this.absoluteThreshold = Math.Max(0, absoluteThreshold);
        this.gpuWarningThreshold = Math.Max(1, gpuWarningThreshold);
        // For example, a warning level of 8 with a critical level of 4 gives a critical level of
        // 8.
        this.gpuCriticalThreshold = Math.Max(this.gpuWarningThreshold, gpuCriticalThreshold);
        this.wheaRateThreshold = Math.Max(1, wheaRateThreshold);
        // The rate window is never shorter than 5 seconds.
        this.wheaRateWindow = TimeSpan.FromSeconds(Math.Max(5, wheaRateWindowSeconds));
        this.counterReadFailureTrigger = Math.Max(1, counterReadFailureTrigger);

        // Events from both WHEA providers go to the same handler and feed the same rate queue.
        this.wheaWatcher = TryCreateWatcher("System", "*[System[Provider[@Name='WHEA-Logger']]]", OnWheaEvent);
        this.kernelWheaWatcher = TryCreateWatcher("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-WHEA']]]", OnWheaEvent);
        this.liveKernelWatcher = TryCreateWatcher("System", "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting']]]", OnLiveKernelEvent);
        this.displayWatcher = TryCreateWatcher("System", "*[System[Provider[@Name='Display']]]", OnDisplayEvent);
        this.nvidiaWatcher = TryCreateWatcher("System", "*[System[Provider[@Name='nvlddmkm']]]", OnVendorGpuEvent);
        this.amdWatcher = TryCreateWatcher("System", "*[System[Provider[@Name='amdkmdag'] or Provider[@Name='amdwddmg']]]", OnVendorGpuEvent);
        // This query also matches records that the live kernel watcher's broader query selects, so
        // an event 1001 from this provider reaches both OnLiveKernelEvent and OnBugcheckEvent.
        this.bugcheckWatcher = TryCreateWatcher("System", "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and (EventID=1001)]]", OnBugcheckEvent);
        this.kernelPowerWatcher = TryCreateWatcher("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41)]]", OnKernelPowerEvent);
        this.hypervisorWatcher = TryCreateWatcher(
            "System",
            "*[System[Provider[@Name='Microsoft-Windows-Hyper-V-Hypervisor'] or Provider[@Name='Microsoft-Windows-Hyper-V-Worker'] or Provider[@Name='Microsoft-Windows-Hyper-V-VMMS'] or Provider[@Name='Microsoft-Windows-Hyper-V-Compute'] or Provider[@Name='Microsoft-Windows-Hyper-V-VID'] or Provider[@Name='Microsoft-Windows-Hyper-V-VmSwitch']]]",
            OnHypervisorEvent);

        // Unlike the watchers, counter construction is not wrapped in a try, so an exception here
        // propagates out of the constructor.
        this.interruptsCounter = new PerformanceCounter("Processor", "Interrupts/sec", "_Total");
        this.contextSwitchCounter = new PerformanceCounter("System", "Context Switches/sec");
        this.transitionFaultCounter = new PerformanceCounter("Memory", "Transition Faults/sec");
        this.processorQueueLenCounter = new PerformanceCounter("System", "Processor Queue Length");
        this.systemCallsCounter = new PerformanceCounter("System", "System Calls/sec");
        this.pagesInputCounter = new PerformanceCounter("Memory", "Pages Input/sec");
        this.pagesPerSecCounter = new PerformanceCounter("Memory", "Pages/sec");
        this.pageFaultsPerSecCounter = new PerformanceCounter("Memory", "Page Faults/sec");
        this.availableMBytesCounter = new PerformanceCounter("Memory", "Available MBytes");
        this.cpuUsageCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        this.interruptTimeCounter = new PerformanceCounter("Processor", "% Interrupt Time", "_Total");
        this.dpcTimeCounter = new PerformanceCounter("Processor", "% DPC Time", "_Total");
        this.dpcsQueuedCounter = new PerformanceCounter("Processor", "DPCs Queued/sec", "_Total");
        this.exceptionDispatchesCounter = new PerformanceCounter("System", "Exception Dispatches/sec");

        // Priming reads: on its first call a rate counter's NextValue has no earlier sample to
        // compare with. The monitor loop's first real sample comes one second later.
        SafeNext(interruptsCounter);
        SafeNext(contextSwitchCounter);
        SafeNext(transitionFaultCounter);
        SafeNext(processorQueueLenCounter);
        SafeNext(systemCallsCounter);
        SafeNext(pagesInputCounter);
        SafeNext(pagesPerSecCounter);
        SafeNext(pageFaultsPerSecCounter);
        SafeNext(availableMBytesCounter);
        SafeNext(cpuUsageCounter);
        SafeNext(interruptTimeCounter);
        SafeNext(dpcTimeCounter);
        SafeNext(dpcsQueuedCounter);
        SafeNext(exceptionDispatchesCounter);

        // Both threads are background threads, so they do not keep the process alive when Stop is
        // never called.
        monitorThread = new Thread(MonitorPerformanceCounters) { IsBackground = true };
        monitorThread.Start();

        watchdogThread = new Thread(WatchdogLoop) { IsBackground = true };
        watchdogThread.Start();

        // Runs for every first-chance exception in the process, including exceptions that are
        // later caught; only access violations set the flag.
        AppDomain.CurrentDomain.FirstChanceException += (s, e) => {
            if (e.Exception is AccessViolationException) {
                cpuInstabilityFlag = true;
            }
        };

        // Any unhandled exception anywhere in the process sets the CPU flag, whatever its cause.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => {
            cpuInstabilityFlag = true;
        };
    }

    /// <summary>
    /// The handler is attached before Enabled is set, so no record arrives without a subscriber.
    /// Any exception during setup yields null instead of failing the constructor.
    /// </summary>
    private static EventLogWatcher? TryCreateWatcher(string logName, string query, EventHandler<EventRecordWrittenEventArgs> handler) {
        try {
            var watcher = new EventLogWatcher(new EventLogQuery(logName, PathType.LogName, query));
            watcher.EventRecordWritten += handler;
            watcher.Enabled = true;
            return watcher;
        }
        catch {
            return null;
        }
    }

    /// <summary>
    /// Only records classed as CPU or memory errors count. Each one is recorded in the rate queue,
    /// so the current event is included when the rate is checked below.
    /// </summary>
    private void OnWheaEvent(object? sender, EventRecordWrittenEventArgs e) {
        if (e.EventRecord is null) return;

        var rec = e.EventRecord;
        if (!IsCpuOrMemoryWhea(rec)) return;

        TrackWheaRate();

        // A hard error flags the CPU at once. A soft error adds 3, and flags only when the rate is
        // high; with the defaults, the third soft event inside 30 seconds sets the flag.
        if (IsHardCpuMemWhea(rec, rec.Id)) {
            cpuInstabilityFlag = true;
            cpuScore = requiredCpuAnomalies;
            return;
        }

        cpuScore += 3;
        if (IsWheaRateHigh()) {
            cpuInstabilityFlag = true;
            cpuScore = requiredCpuAnomalies;
        }
    }

    /// <summary>
    /// Treated as hard when any of these holds: the event id is in the fixed set; the level is 2 or
    /// lower, which covers a missing level because GetValueOrDefault returns 0; or the message or
    /// XML says uncorrectable or fatal.
    /// </summary>
    private static bool IsHardCpuMemWhea(EventRecord rec, int id) {
        if (id == 18 || id == 19 || id == 20 || id == 47) return true;
        if (rec.Level.GetValueOrDefault() <= 2) return true;

        var msg = SafeMessage(rec);
        if (msg.Contains("uncorrectable", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("fatal", StringComparison.OrdinalIgnoreCase)) return true;

        var xml = SafeXml(rec);
        if (xml.Contains("uncorrectable", StringComparison.OrdinalIgnoreCase)) return true;
        if (xml.Contains("fatal", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Entries are matched case-insensitively as substrings anywhere in the message or XML, so
    /// short entries also match inside longer words.
    /// </summary>
    private static readonly string[] WheaCpuMemInclude = {
        "processor", "cpu", "core", "apic", "machine check", "mca", "mci", "mce",
        "cache", "tlb", "bus/interconnect", "bus interconnect", "internal parity",
        "memory", "dram", "ram", "ecc", "page",
        "uncorrectable", "fatal hardware error", "l0", "l1", "l2", "l3", "icache", "dcache",
        "tag parity", "data parity", "watchdog timeout", "clock", "fabric", "interconnect"
    };

    /// <summary>
    /// Exclusions are checked first and take priority over any inclusion.
    /// </summary>
    private static readonly string[] WheaExclude = {
        "pci express", "pcie", "root port", "nvme", "storport", "disk", "sata", "ahci",
        "usb", "bluetooth", "wifi", "wireless", "ethernet", "network", "ndis",
        "display", "graphics", "gpu", "video", "nvlddmkm", "amdkmdag", "amdwddmg"
    };

    /// <summary>
    /// An exclusion hit in either the formatted message or the raw XML rejects the event, even when
    /// the text also names a CPU or memory component.
    /// </summary>
    private static bool IsCpuOrMemoryWhea(EventRecord rec) {
        var msg = SafeMessage(rec);
        var xml = SafeXml(rec);

        if (ContainsAny(msg, WheaExclude) || ContainsAny(xml, WheaExclude)) return false;
        if (ContainsAny(msg, WheaCpuMemInclude) || ContainsAny(xml, WheaCpuMemInclude)) return true;
        return false;
    }

    /// <summary>
    /// A null or empty string never matches.
    /// </summary>
    private static bool ContainsAny(string? s, string[] needles) {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var n in needles)
            if (s.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// An exception or a null from FormatDescription becomes an empty string, so callers' Contains
    /// checks never see null.
    /// </summary>
    private static string SafeMessage(EventRecord rec) {
        try { return rec.FormatDescription() ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static string SafeXml(EventRecord rec) {
        try { return rec.ToXml() ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Ids 141 and 117 push the GPU score straight to critical and set the GPU flag; id 124 flags
    /// the CPU. Any other id from this provider is ignored here.
    /// </summary>
    private void OnLiveKernelEvent(object? sender, EventRecordWrittenEventArgs e) {
        if (e.EventRecord is null) return;
        int id = e.EventRecord.Id;
        if (id == 141 || id == 117) {
            gpuScore = gpuCriticalThreshold;
            gpuInstabilityFlag = true;
        }
        if (id == 124) {
            cpuInstabilityFlag = true;
            cpuScore = requiredCpuAnomalies;
        }
    }

    /// <summary>
    /// Event 4101 goes straight to critical. Any other Display event adds 2, capped at critical;
    /// with a warning level of 8 and no decay in between, four such events starting from 0 set the
    /// flag.
    /// </summary>
    private void OnDisplayEvent(object? sender, EventRecordWrittenEventArgs e) {
        if (e.EventRecord is null) return;
        if (e.EventRecord.Id == 4101) {
            gpuScore = gpuCriticalThreshold;
            gpuInstabilityFlag = true;
            return;
        }
        gpuScore = Math.Min(gpuCriticalThreshold, gpuScore + 2);
        if (gpuScore >= gpuWarningThreshold) gpuInstabilityFlag = true;
    }

    /// <summary>
    /// Each vendor driver event adds 3, capped at critical; starting from 0 with the defaults,
    /// three events reach 9, which is at least 8, and set the flag.
    /// </summary>
    private void OnVendorGpuEvent(object? sender, EventRecordWrittenEventArgs e) {
        if (e.EventRecord is null) return;
        gpuScore = Math.Min(gpuCriticalThreshold, gpuScore + 3);
        if (gpuScore >= gpuWarningThreshold) gpuInstabilityFlag = true;
    }

    /// <summary>
    /// Any record that passes the query flags the CPU. The score set here does not re-raise the
    /// flag on its own, because the next tick subtracts 2 first, so that tick's signals must make
    /// up the difference.
    /// </summary>
    private void OnBugcheckEvent(object? sender, EventRecordWrittenEventArgs e) {
        if (e.EventRecord is null) return;
        cpuInstabilityFlag = true;
        cpuScore = requiredCpuAnomalies;
    }

    private void OnKernelPowerEvent(object? sender, EventRecordWrittenEventArgs e) {
        if (e.EventRecord is null) return;
        cpuInstabilityFlag = true;
        cpuScore = requiredCpuAnomalies;
    }

    private void OnHypervisorEvent(object? sender, EventRecordWrittenEventArgs e) {
        if (e.EventRecord is null) return;
        cpuInstabilityFlag = true;
        cpuScore = requiredCpuAnomalies;
    }

    /// <summary>
    /// Adds the current time, then drops entries older than the window. The lock is needed because
    /// watcher callbacks and the monitor thread both use this queue.
    /// </summary>
    private void TrackWheaRate() {
        lock (wheaEventTimes) {
            var now = DateTime.UtcNow;
            wheaEventTimes.Enqueue(now);
            while (wheaEventTimes.Count > 0 && (now - wheaEventTimes.Peek()) > wheaRateWindow)
                wheaEventTimes.Dequeue();
        }
    }

    /// <summary>
    /// Prunes again, because time has passed since the last event. Example with threshold 3 and a
    /// 30-second window: events at 0, 10 and 25 s give a count of 3 at 25 s; at 45 s only the event
    /// at 25 s remains, so the count is 1.
    /// </summary>
    private bool IsWheaRateHigh() {
        var now = DateTime.UtcNow;
        lock (wheaEventTimes) {
            while (wheaEventTimes.Count > 0 && (now - wheaEventTimes.Peek()) > wheaRateWindow)
                wheaEventTimes.Dequeue();
            return wheaEventTimes.Count >= wheaRateThreshold;
        }
    }

    /// <summary>
    /// Rolling histories, one per counter. Only IsSpikeAdaptive and IsDropAdaptive append to them,
    /// each capped at historyLength, and only the monitor thread touches them.
    /// </summary>
    private readonly Queue<float> interruptHistory = new();
    private readonly Queue<float> contextSwitchHistory = new();
    private readonly Queue<float> transitionFaultHistory = new();
    private readonly Queue<float> processorQueueHistory = new();
    private readonly Queue<float> systemCallsHistory = new();
    private readonly Queue<float> pagesInputHistory = new();
    private readonly Queue<float> pagesPerSecHistory = new();
    private readonly Queue<float> pageFaultsPerSecHistory = new();
    private readonly Queue<float> availableMBytesHistory = new();
    private readonly Queue<float> interruptTimeHistory = new();
    private readonly Queue<float> dpcTimeHistory = new();
    private readonly Queue<float> dpcsQueuedHistory = new();
    private readonly Queue<float> exceptionDispatchesHistory = new();

    private readonly Queue<DateTime> wheaEventTimes = new();

    /// <summary>
    /// Both loops use it as their tick timer, so Set ends each loop at its next wait. The
    /// watchdog's inner Sleep cannot be interrupted, so Stop may block for up to about 2 seconds.
    /// </summary>
    private readonly ManualResetEvent stopSignal = new(false);

    /// <summary>
    /// One tick per second. Every counter is read on each tick before any decision is made.
    /// </summary>
    private void MonitorPerformanceCounters() {
        while (!stopSignal.WaitOne(1000)) {
            float interrupts = SafeNext(interruptsCounter);
            float contextSwitch = SafeNext(contextSwitchCounter);
            float transitionFault = SafeNext(transitionFaultCounter);
            float queueLen = SafeNext(processorQueueLenCounter);
            float sysCalls = SafeNext(systemCallsCounter);
            float pagesIn = SafeNext(pagesInputCounter);
            float pagesPerSec = SafeNext(pagesPerSecCounter);
            float pageFaults = SafeNext(pageFaultsPerSecCounter);
            float availMB = SafeNext(availableMBytesCounter);
            float cpuUse = SafeNext(cpuUsageCounter);
            float intTime = SafeNext(interruptTimeCounter);
            float dpcTime = SafeNext(dpcTimeCounter);
            float dpcsQ = SafeNext(dpcsQueuedCounter);
            float exDisp = SafeNext(exceptionDispatchesCounter);

            // SafeNext returns NaN for a failed read, so one failed counter marks the whole tick
            // as missing.
            bool missing =
                float.IsNaN(interrupts) || float.IsNaN(contextSwitch) || float.IsNaN(transitionFault) ||
                float.IsNaN(queueLen) || float.IsNaN(sysCalls) ||
                float.IsNaN(pagesIn) || float.IsNaN(pagesPerSec) || float.IsNaN(pageFaults) ||
                float.IsNaN(availMB) || float.IsNaN(cpuUse) ||
                float.IsNaN(intTime) || float.IsNaN(dpcTime) || float.IsNaN(dpcsQ) ||
                float.IsNaN(exDisp);

            // On a failing tick, no score decay happens and neither the histories nor the bit
            // registers are updated. With the default trigger of 4, four failures in a row set the
            // flag and reset both the score and the failure count.
            if (missing) {
                consecutiveCounterReadFailures++;
                cpuScore += 2;
                if (consecutiveCounterReadFailures >= counterReadFailureTrigger) {
                    cpuInstabilityFlag = true;
                    cpuScore = 0;
                    consecutiveCounterReadFailures = 0;
                }
                continue;
            }

            consecutiveCounterReadFailures = 0;

            // Clamped to 0..100 before it is published and used for the load tiers.
            if (cpuUse < 0) cpuUse = 0;
            if (cpuUse > 100) cpuUse = 100;
            lastCpuUsagePercent = cpuUse;

            // At 85 % load or above, the multiplier and the required score each drop by 1, with
            // floors of 2 and 6; with the defaults 5 and 12 they become 4 and 11. Between 60 % and
            // 85 %, only a required score below 6 is raised to 6.
            bool isHighLoad = cpuUse >= 85f;
            int effSpikeMult = spikeMultiplier;
            int effRequiredAnomalies = requiredCpuAnomalies;
            if (isHighLoad) {
                effSpikeMult = Math.Max(2, spikeMultiplier - 1);
                effRequiredAnomalies = Math.Max(6, requiredCpuAnomalies - 1);
            }
            else if (cpuUse >= 60f) {
                effRequiredAnomalies = Math.Max(6, requiredCpuAnomalies);
            }

            // The three high-rate counters also need the current value to exceed absoluteThreshold
            // (500,000 by default), and the queue length must exceed 2. A gate of 0 means no
            // absolute floor.
            bool sIntSpike = IsSpikeAdaptive(interruptHistory, interrupts, absoluteThreshold, effSpikeMult);
            bool sCtxSpike = IsSpikeAdaptive(contextSwitchHistory, contextSwitch, absoluteThreshold, effSpikeMult);
            bool sTransitionSpike = IsSpikeAdaptive(transitionFaultHistory, transitionFault, absoluteThreshold, effSpikeMult);
            bool sQueueSpike = IsSpikeAdaptive(processorQueueHistory, queueLen, 2, effSpikeMult);
            bool sCallsSpike = IsSpikeAdaptive(systemCallsHistory, sysCalls, 0, effSpikeMult);
            bool sPagesInSpike = IsSpikeAdaptive(pagesInputHistory, pagesIn, 0, effSpikeMult);
            bool sPagesPerSpike = IsSpikeAdaptive(pagesPerSecHistory, pagesPerSec, 0, effSpikeMult);
            bool sPageFaultsSpike = IsSpikeAdaptive(pageFaultsPerSecHistory, pageFaults, 0, effSpikeMult);
            // Available memory is judged on falls below its history rather than rises.
            bool sAvailDrop = IsDropAdaptive(availableMBytesHistory, availMB, effSpikeMult);
            // Interrupt time and DPC time always use a multiplier of at least 2, even when the
            // effective multiplier is 1.
            bool sIntTimeSpike = IsSpikeAdaptive(interruptTimeHistory, intTime, 0, Math.Max(2, effSpikeMult));
            bool sDpcTimeSpike = IsSpikeAdaptive(dpcTimeHistory, dpcTime, 0, Math.Max(2, effSpikeMult));
            bool sDpcsQSpike = IsSpikeAdaptive(dpcsQueuedHistory, dpcsQ, 0, effSpikeMult);
            bool sExDispSpike = IsSpikeAdaptive(exceptionDispatchesHistory, exDisp, 0, effSpikeMult);

            interruptSpikeBits = PushBit(interruptSpikeBits, sIntSpike);
            contextSpikeBits = PushBit(contextSpikeBits, sCtxSpike);
            transitionSpikeBits = PushBit(transitionSpikeBits, sTransitionSpike);
            queueSpikeBits = PushBit(queueSpikeBits, sQueueSpike);
            sysCallsSpikeBits = PushBit(sysCallsSpikeBits, sCallsSpike);
            pagesInSpikeBits = PushBit(pagesInSpikeBits, sPagesInSpike);
            pagesPerSecSpikeBits = PushBit(pagesPerSecSpikeBits, sPagesPerSpike);
            pageFaultsPerSecSpikeBits = PushBit(pageFaultsPerSecSpikeBits, sPageFaultsSpike);
            availDropBits = PushBit(availDropBits, sAvailDrop);
            interruptTimeSpikeBits = PushBit(interruptTimeSpikeBits, sIntTimeSpike);
            dpcTimeSpikeBits = PushBit(dpcTimeSpikeBits, sDpcTimeSpike);
            dpcsQueuedSpikeBits = PushBit(dpcsQueuedSpikeBits, sDpcsQSpike);
            exceptionDispatchesSpikeBits = PushBit(exceptionDispatchesSpikeBits, sExDispSpike);

            bool cIntSpike = PopCount(interruptSpikeBits) >= 2;
            bool cCtxSpike = PopCount(contextSpikeBits) >= 2;
            bool cTransitionSpike = PopCount(transitionSpikeBits) >= 2;
            bool cQueueSpike = PopCount(queueSpikeBits) >= 2;
            bool cCallsSpike = PopCount(sysCallsSpikeBits) >= 2;
            bool cPagesInSpike = PopCount(pagesInSpikeBits) >= 2;
            bool cPagesPerSpike = PopCount(pagesPerSecSpikeBits) >= 2;
            bool cPageFaultsSpike = PopCount(pageFaultsPerSecSpikeBits) >= 2;
            bool cAvailDrop = PopCount(availDropBits) >= 2;
            bool cIntTimeSpike = PopCount(interruptTimeSpikeBits) >= 2;
            bool cDpcTimeSpike = PopCount(dpcTimeSpikeBits) >= 2;
            bool cDpcsQSpike = PopCount(dpcsQueuedSpikeBits) >= 2;
            bool cExDispSpike = PopCount(exceptionDispatchesSpikeBits) >= 2;

            // True when each of the last 8 samples exceeds the mean plus 2 standard deviations of
            // the whole history. It reads the histories after this tick's sample has been appended
            // above.
            bool cQueueSus = IsSustainedHigh(processorQueueHistory, 8, 2.0f);
            bool cTransitionSus = IsSustainedHigh(transitionFaultHistory, 8, 2.0f);

            // Counts how many of the 15 confirmed signals are active; it is used only for the
            // breadth bonuses below.
            int coreSignals =
                (cIntSpike ? 1 : 0) + (cCtxSpike ? 1 : 0) + (cTransitionSpike ? 1 : 0) + (cQueueSpike ? 1 : 0) +
                (cCallsSpike ? 1 : 0) + (cPagesInSpike ? 1 : 0) + (cPagesPerSpike ? 1 : 0) + (cPageFaultsSpike ? 1 : 0) +
                (cAvailDrop ? 1 : 0) + (cIntTimeSpike ? 1 : 0) + (cDpcTimeSpike ? 1 : 0) + (cDpcsQSpike ? 1 : 0) +
                (cExDispSpike ? 1 : 0) +
                (cQueueSus ? 1 : 0) + (cTransitionSus ? 1 : 0);

            // Decay comes before the additions, so a quiet tick lowers cpuScore by 2 and gpuScore
            // by 1.
            if (cpuScore > 0) cpuScore = Math.Max(0, cpuScore - 2);
            if (gpuScore > 0) gpuScore = Math.Max(0, gpuScore - 1);

            // Weights per confirmed signal. Page faults, interrupt time, DPC time and exception
            // dispatches weigh more under high load.
            if (cIntSpike) cpuScore += 2;
            if (cCtxSpike) cpuScore += 2;
            if (cTransitionSpike) cpuScore += 2;
            if (cQueueSpike) cpuScore += 1;
            if (cCallsSpike) cpuScore += 1;
            if (cPagesInSpike) cpuScore += 1;
            if (cPagesPerSpike) cpuScore += 1;
            if (cPageFaultsSpike) cpuScore += isHighLoad ? 2 : 1;
            if (cAvailDrop) cpuScore += 2;
            if (cIntTimeSpike) cpuScore += isHighLoad ? 3 : 2;
            if (cDpcTimeSpike) cpuScore += isHighLoad ? 3 : 2;
            if (cDpcsQSpike) cpuScore += 2;
            if (cExDispSpike) cpuScore += isHighLoad ? 3 : 2;
            if (cQueueSus) cpuScore += 2;
            if (cTransitionSus) cpuScore += 2;

            // Breadth bonuses. Example at low load starting from 0: four two-point signals give 8,
            // plus 2 for breadth, making 10, which is below 12. If the same signals hold on the
            // next tick, the score is 10 − 2 + 10 = 18, and the flag is set.
            if (coreSignals >= 4) cpuScore += isHighLoad ? 3 : 2;
            if (coreSignals >= 7) cpuScore += 3;

            // Adds 3 on every tick while the WHEA rate stays at or above its threshold.
            if (IsWheaRateHigh()) cpuScore += 3;

            // The score resets to 0 after flagging, so a lasting condition must rebuild the score
            // before it flags again.
            if (cpuScore >= effRequiredAnomalies) {
                cpuInstabilityFlag = true;
                cpuScore = 0;
            }

            // gpuScore is not reset here, so after a critical GPU event with the defaults, the
            // flag is raised again on each of the next 8 ticks, as the score decays from 15 down
            // to 8.
            if (gpuScore >= gpuWarningThreshold) gpuInstabilityFlag = true;
        }
    }

    /// <summary>
    /// Shifts the register left, drops bits beyond the fifth, and puts the new result in bit 0; for
    /// example, 10110 with a spike becomes 01101.
    /// </summary>
    private static ushort PushBit(ushort bits, bool value) {
        bits = (ushort)((bits << 1) & BitMask);
        if (value) bits |= 1;
        return bits;
    }

    /// <summary>
    /// Each pass clears the lowest set bit: 10100 becomes 10000, then 0, which gives a count of 2.
    /// </summary>
    private static int PopCount(ushort bits) {
        int c = 0;
        while (bits != 0) { bits &= (ushort)(bits - 1); c++; }
        return c;
    }

    /// <summary>
    /// NaN marks any failed read; the monitor loop treats it as a missing sample.
    /// </summary>
    private static float SafeNext(PerformanceCounter c) {
        try { return c.NextValue(); }
        catch { return float.NaN; }
    }

    /// <summary>
    /// The current value is added before the statistics are computed, so it is part of its own mean
    /// and deviation, and the first 9 samples never count as spikes. The deviation is floored at 1
    /// so that a flat history does not turn tiny changes into spikes. If the mean is 100 with a
    /// deviation of 10 and a multiplier of 5, the value must exceed 150.
    /// </summary>
    private bool IsSpikeAdaptive(Queue<float> history, float current, int absoluteGate, int effSpikeMult) {
        if (history.Count >= historyLength) history.Dequeue();
        history.Enqueue(current);
        if (history.Count < 10) return false;

        float sum = 0;
        foreach (var v in history) sum += v;
        float mean = sum / history.Count;

        float variance = 0f;
        foreach (var v in history) variance += (v - mean) * (v - mean);
        variance /= history.Count;
        float stddev = (float)Math.Sqrt(variance);
        if (stddev < 1f) stddev = 1f;

        bool statSpike = current > mean + effSpikeMult * stddev;
        bool absPass = absoluteGate <= 0 || current > absoluteGate;
        return statSpike && absPass;
    }

    /// <summary>
    /// Mirror of IsDropAdaptive's spike twin, with no absolute gate. With a mean of 8000 MB, a
    /// deviation of 200 and a multiplier of 5, a value below 7000 counts as a drop.
    /// </summary>
    private bool IsDropAdaptive(Queue<float> history, float current, int effSpikeMult) {
        if (history.Count >= historyLength) history.Dequeue();
        history.Enqueue(current);
        if (history.Count < 10) return false;

        float sum = 0;
        foreach (var v in history) sum += v;
        float mean = sum / history.Count;

        float variance = 0f;
        foreach (var v in history) variance += (v - mean) * (v - mean);
        variance /= history.Count;
        float stddev = (float)Math.Sqrt(variance);
        if (stddev < 1f) stddev = 1f;

        return current < mean - effSpikeMult * stddev;
    }

    /// <summary>
    /// Adds nothing to the history and needs at least 10 samples. With a mean of 3, a deviation of
    /// 1 and a multiplier of 2, the threshold is 5, and each of the newest 8 samples must exceed 5.
    /// </summary>
    private bool IsSustainedHigh(Queue<float> history, int seconds, float highMultiplier) {
        if (history.Count < Math.Max(10, seconds)) return false;

        float sum = 0;
        foreach (var v in history) sum += v;
        float mean = sum / history.Count;

        float variance = 0f;
        foreach (var v in history) variance += (v - mean) * (v - mean);
        variance /= history.Count;
        float stddev = (float)Math.Sqrt(variance);
        if (stddev < 1f) stddev = 1f;

        float threshold = mean + highMultiplier * stddev;

        var arr = history.ToArray();
        int n = Math.Min(seconds, arr.Length);
        for (int i = arr.Length - n; i < arr.Length; i++)
            if (arr[i] <= threshold) return false;
        return true;
    }

    /// <summary>
    /// Each cycle waits 2 s on stopSignal, then times a 2 s sleep. If the sleep takes more than
    /// 4000 ms, the thread was held off for over 2 extra seconds, and the CPU flag is set.
    /// </summary>
    private void WatchdogLoop() {
        while (!stopSignal.WaitOne(2000)) {
            long start = Stopwatch.GetTimestamp();
            Thread.Sleep(2000);
            double elapsed = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (elapsed > 4000) cpuInstabilityFlag = true;
        }
    }

    /// <summary>
    /// Reads the flag and clears it, so each raise is reported to one caller only.
    /// </summary>
    public bool IsCpuUnstable() => Security.Guarded.Run(() => {
        if (cpuInstabilityFlag) {
            cpuInstabilityFlag = false;
            return true;
        }
        return false;
    });

    public bool IsGpuUnstable() => Security.Guarded.Run(() => {
        if (gpuInstabilityFlag) {
            gpuInstabilityFlag = false;
            return true;
        }
        return false;
    });

    /// <summary>
    /// Clears both flags on every call, so a caller learns only that one of them was set, not which
    /// one.
    /// </summary>
    public bool IsAnyUnstable() => Security.Guarded.Run(() => {
        bool anyFlag = cpuInstabilityFlag || gpuInstabilityFlag;
        cpuInstabilityFlag = false;
        gpuInstabilityFlag = false;
        return anyFlag;
    });

    /// <summary>
    /// The order matters: stop and join the threads so no tick reads a disposed counter; disable
    /// each watcher before disposing it so no further callbacks arrive; dispose stopSignal last,
    /// because both loops wait on it.
    /// </summary>
    public void Stop() => Security.Guarded.Run(() => {
        stopSignal.Set();
        monitorThread.Join();
        watchdogThread.Join();

        if (wheaWatcher is not null) { wheaWatcher.Enabled = false; wheaWatcher.Dispose(); }
        if (kernelWheaWatcher is not null) { kernelWheaWatcher.Enabled = false; kernelWheaWatcher.Dispose(); }
        if (liveKernelWatcher is not null) { liveKernelWatcher.Enabled = false; liveKernelWatcher.Dispose(); }
        if (displayWatcher is not null) { displayWatcher.Enabled = false; displayWatcher.Dispose(); }
        if (nvidiaWatcher is not null) { nvidiaWatcher.Enabled = false; nvidiaWatcher.Dispose(); }
        if (amdWatcher is not null) { amdWatcher.Enabled = false; amdWatcher.Dispose(); }
        if (bugcheckWatcher is not null) { bugcheckWatcher.Enabled = false; bugcheckWatcher.Dispose(); }
        if (kernelPowerWatcher is not null) { kernelPowerWatcher.Enabled = false; kernelPowerWatcher.Dispose(); }
        if (hypervisorWatcher is not null) { hypervisorWatcher.Enabled = false; hypervisorWatcher.Dispose(); }

        interruptsCounter.Dispose();
        contextSwitchCounter.Dispose();
        transitionFaultCounter.Dispose();
        processorQueueLenCounter.Dispose();
        systemCallsCounter.Dispose();
        pagesInputCounter.Dispose();
        pagesPerSecCounter.Dispose();
        pageFaultsPerSecCounter.Dispose();
        availableMBytesCounter.Dispose();
        cpuUsageCounter.Dispose();
        interruptTimeCounter.Dispose();
        dpcTimeCounter.Dispose();
        dpcsQueuedCounter.Dispose();
        exceptionDispatchesCounter.Dispose();
        stopSignal.Dispose();
    });
}
