/*
 * Tests InstabilityMonitor against the Rig's proc files and event folder. Each test writes event
 * XML or changes proc counters, then polls IsCpuUnstable or IsGpuUnstable with Rig.Until. A true
 * result clears the flag it reports, so the tests can assert that a second call right after it is
 * false.
 */
using AutoOC.Monitors;

namespace AutoOC.Tests;

[Collection("Host")]
public sealed class MonitorTests
{
    private const string ProcessorError = "A fatal hardware error has occurred. Component: Processor Core";
    private const string CorrectedProcessorError = "A corrected hardware error has occurred. Component: Processor Core";

    [Fact]
    public void Reads_the_cpu_load_and_runs_every_watcher()
    {
        using var rig = new Rig();
        var monitor = rig.LoadedMonitor(90);

        // Every 100 ms the rig's cpu line gains 90 busy and 10 idle units, so the % Processor Time
        // counter reads 90 within half a point.
        Assert.Equal(90, monitor.GetCpuUsagePercent(), 0.5);
        // All nine watcher flags must be true once the monitor has been built.
        Assert.All(
            new[]
            {
                monitor.WheaWatcherActive, monitor.KernelWheaWatcherActive, monitor.LiveKernelWatcherActive,
                monitor.DisplayWatcherActive, monitor.NvidiaWatcherActive, monitor.AmdWatcherActive,
                monitor.BugcheckWatcherActive, monitor.KernelPowerWatcherActive, monitor.HypervisorWatcherActive,
            },
            Assert.True);
    }

    [Fact]
    public void A_hard_processor_whea_event_flags_the_cpu_once()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor());

        // A fatal WHEA event 18 at level 2 whose component is Processor Core is expected to flag
        // the CPU.
        rig.WriteEvent("WHEA-Logger", 18, 2, ProcessorError);

        Assert.True(Rig.Until(monitor.IsCpuUnstable));
        Assert.False(monitor.IsCpuUnstable());
    }

    [Fact]
    public void A_display_driver_reset_flags_the_gpu_once()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor(gpuWarningThreshold: 16));

        rig.WriteEvent("Display", 4101, 3, Rig.DisplayReset);

        Assert.True(Rig.Until(monitor.IsGpuUnstable));
        Assert.False(monitor.IsGpuUnstable());
    }

    [Fact]
    public void IsAnyUnstable_reports_and_clears_both_flags()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor(gpuWarningThreshold: 16));

        rig.WriteEvent("WHEA-Logger", 18, 2, ProcessorError);
        rig.WriteEvent("Display", 4101, 3, Rig.DisplayReset);
        // The test sleeps for a fixed time instead of using Until, because polling IsCpuUnstable
        // or IsGpuUnstable would clear a flag before IsAnyUnstable is asked.
        Thread.Sleep(1000);

        // IsAnyUnstable reports true, and the two asserts after it show that it cleared both
        // flags.
        Assert.True(monitor.IsAnyUnstable());
        Assert.False(monitor.IsCpuUnstable());
        Assert.False(monitor.IsGpuUnstable());
    }

    [Fact]
    public void After_stop_an_event_raises_nothing()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor(gpuWarningThreshold: 16));

        monitor.Stop();
        rig.WriteEvent("Display", 4101, 3, Rig.DisplayReset);

        // Until gives up after its one-second limit and returns false when the flag never rises.
        Assert.False(Rig.Until(monitor.IsGpuUnstable, seconds: 1));
    }

    [Fact]
    public void Whea_events_count_only_for_processor_or_memory_and_corrected_ones_by_rate()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor());

        // A fatal error from a PCI Express component and a single corrected processor error both
        // leave the CPU flag down.
        rig.WriteEvent("WHEA-Logger", 18, 2, "A fatal hardware error has occurred. Component: PCI Express Root Port");
        rig.WriteEvent("WHEA-Logger", 17, 3, CorrectedProcessorError);
        Assert.False(Rig.Until(monitor.IsCpuUnstable, seconds: 1));

        // Two more corrected processor errors make three in all, which is enough to flag the CPU.
        rig.WriteEvent("WHEA-Logger", 17, 3, CorrectedProcessorError);
        rig.WriteEvent("WHEA-Logger", 17, 3, CorrectedProcessorError);
        Assert.True(Rig.Until(monitor.IsCpuUnstable));

        // The earlier flag was already cleared by the Until that saw it, so this true comes from
        // the Kernel-Power 41 unclean-reboot event alone.
        rig.WriteEvent("Microsoft-Windows-Kernel-Power", 41, 1, "The system has rebooted without cleanly shutting down first.");
        Assert.True(Rig.Until(monitor.IsCpuUnstable));
    }

    [Fact]
    public void Vendor_gpu_events_add_up_to_the_warning_threshold()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor());

        // A single nvlddmkm event stays below the default warning threshold, while three reach it.
        rig.WriteEvent("nvlddmkm", 13, 2, "Graphics Exception");
        Assert.False(Rig.Until(monitor.IsGpuUnstable, seconds: 0.5));

        rig.WriteEvent("nvlddmkm", 13, 2, "Graphics Exception");
        rig.WriteEvent("nvlddmkm", 13, 2, "Graphics Exception");
        Assert.True(Rig.Until(monitor.IsGpuUnstable));
    }

    [Fact]
    public void Counters_that_cannot_be_read_flag_the_cpu()
    {
        using var rig = new Rig();
        // With the proc folder deleted every counter read fails, and the rig's clock stops writing
        // stat. counterReadFailureTrigger 2 lets those failures flag the CPU.
        rig.BreakProc();
        var monitor = rig.Add(new InstabilityMonitor(counterReadFailureTrigger: 2));

        Assert.True(Rig.Until(monitor.IsCpuUnstable));
    }

    [Fact]
    public void Counter_spikes_after_a_steady_baseline_flag_the_cpu()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor(historyLength: 20, requiredCpuAnomalies: 1, spikeMultiplier: 1));

        // The monitor scores spikes once it holds ten seconds of history.
        Assert.False(Rig.Until(monitor.IsCpuUnstable, seconds: 11));

        // Each pass adds a million page faults to vmstat, a jump against a baseline of zero. With
        // spikeMultiplier 1 and one required anomaly that is expected to flag the CPU. The loop
        // keeps adding until the monitor samples a spike.
        Assert.True(Rig.Until(() =>
        {
            rig.AddPageFaults(1_000_000);
            return monitor.IsCpuUnstable();
        }));
    }
}
