/*
 * Exercises AdaptiveUndervoltController against a real InstabilityMonitor inside a Rig, which
 * gives each test its own proc, event and state folders. Each test drives the controller the way
 * the host does, through Rig.Tick, which asks for an offset and records it as applied, and then
 * asserts the offsets, learned floors and crash data that result. Instability is injected by
 * writing event files with Rig.WriteEvent. Rig.Until polls for the effect because the monitor
 * notices those files on its own schedule.
 */
using System.Text.Json.Nodes;
using AutoOC.Controllers;
using AutoOC.Monitors;

namespace AutoOC.Tests;

[Collection("Host")]
public sealed class ControllerTests
{
    [Fact]
    public void Steps_down_every_stable_threshold_updates_to_the_minimum()
    {
        using var rig = new Rig();
        var igpu = new AdaptiveUndervoltController(rig.Add(new InstabilityMonitor()), minOffset: -6, stableThreshold: 2, isIgpu: true);

        var offsets = Enumerable.Range(0, 8).Select(_ => Rig.Tick(igpu));

        // With stableThreshold 2 the expected run starts at 0 and moves 2 mV lower after every
        // second update, giving 0, -2, -2, -4, -4, -6. It then stays at -6 because that is
        // minOffset.
        Assert.Equal(new[] { 0, -2, -2, -4, -4, -6, -6, -6 }, offsets);
    }

    [Fact]
    public void Applied_offsets_and_limits_are_aligned_and_clamped_and_a_stop_gives_zero()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor());
        var igpu = new AdaptiveUndervoltController(monitor, minOffset: -30, isIgpu: true);

        // Recorded offsets are rounded toward zero to the 2 mV grid, so -7 becomes -6. They are
        // clamped to minOffset, so -50 becomes -30, and capped at 0, so 4 becomes 0.
        igpu.RecordAppliedOffset(-7);
        Assert.Equal(-6, igpu.GetCurrentOffset());
        igpu.RecordAppliedOffset(-50);
        Assert.Equal(-30, igpu.GetCurrentOffset());
        igpu.RecordAppliedOffset(4);
        Assert.Equal(0, igpu.GetCurrentOffset());

        igpu.RecordAppliedOffset(-20);
        // Raising the limit to -10 pulls the already applied -20 up to it. A positive limit is
        // rejected both by UpdateMinOffset and by the constructor.
        igpu.UpdateMinOffset(-10);
        Assert.Equal(-10, igpu.GetCurrentOffset());
        Assert.Throws<ArgumentOutOfRangeException>(() => igpu.UpdateMinOffset(2));
        Assert.Throws<ArgumentOutOfRangeException>(() => new AdaptiveUndervoltController(monitor, minOffset: 2));

        // After a stop with setOffsetToZero, the recorded -10 is ignored and every tick gives 0.
        igpu.Stop(setOffsetToZero: true);
        igpu.RecordAppliedOffset(-10);
        Assert.Equal(new[] { 0, 0, 0 }, Enumerable.Range(0, 3).Select(_ => Rig.Tick(igpu)));
    }

    [Fact]
    public void Instability_backs_off_doubling_bans_the_offset_and_holds()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor(gpuWarningThreshold: 16));
        // The monitor's gpuWarningThreshold of 16 is the one under which MonitorTests sees a
        // single display reset flag the GPU. Here stableThreshold 1 would step the offset down on
        // every stable tick.
        var igpu = new AdaptiveUndervoltController(monitor, minOffset: -10, stableThreshold: 1, isIgpu: true);
        igpu.RecordAppliedOffset(-10);

        rig.WriteEvent("Display", 4101, 3, Rig.DisplayReset);
        // The first tick that differs from -10 is the back-off, and it comes once the monitor has
        // picked up the event file.
        Assert.True(Rig.Until(() => Rig.Tick(igpu) != -10));
        // The first back-off moves up one 2 mV step from -10 to -8. It remembers -10 as unstable
        // and learns -8 as the light-load floor.
        Assert.Equal(-8, igpu.GetCurrentOffset());
        Assert.Equal(-10, igpu.GetLastUnstableOffset());
        Assert.Equal(-8, igpu.GetLearnedSafeFloorLight());

        rig.WriteEvent("Display", 4101, 3, Rig.DisplayReset);
        Assert.True(Rig.Until(() => Rig.Tick(igpu) != -8));
        // A second reset at -8 doubles the back-off to 4 mV, giving -4. The light floor becomes
        // -6, one step above the new unstable -8. No heavy floor is learned because the rig's load
        // stays at 0.
        Assert.Equal(-4, igpu.GetCurrentOffset());
        Assert.Equal(-8, igpu.GetLastUnstableOffset());
        Assert.Equal(-6, igpu.GetLearnedSafeFloorLight());
        Assert.Null(igpu.GetLearnedSafeFloorHeavy());

        // Even with stableThreshold 1, three equal ticks show the offset holding after instability
        // instead of stepping down.
        Assert.Equal(new[] { -4, -4, -4 }, Enumerable.Range(0, 3).Select(_ => Rig.Tick(igpu)));
    }

    [Fact]
    public void The_cpu_channel_gives_zero_while_idle_and_resumes_its_offset()
    {
        using var rig = new Rig();
        // LoadedMonitor returns only once the monitor reads 50%, so the first ticks already see
        // load. stableThreshold 1000 keeps both channels from stepping during the test.
        var monitor = rig.LoadedMonitor(50);
        var cpu = new AdaptiveUndervoltController(monitor, minOffset: -30, stableThreshold: 1000);
        var igpu = new AdaptiveUndervoltController(monitor, minOffset: -30, stableThreshold: 1000, isIgpu: true);
        cpu.RecordAppliedOffset(-10);
        igpu.RecordAppliedOffset(-10);

        rig.Load = 0;
        // At 0% load only the CPU channel drops to 0; the iGPU channel keeps -10.
        Assert.True(Rig.Until(() => Rig.Tick(cpu) == 0));
        Assert.Equal(-10, Rig.Tick(igpu));

        rig.Load = 50;
        Assert.True(Rig.Until(() => Rig.Tick(cpu) == -10));
    }

    [Fact]
    public void Under_heavy_load_the_guard_band_keeps_the_offset_above_the_heavy_floor()
    {
        using var rig = new Rig();
        var monitor = rig.LoadedMonitor(90, gpuWarningThreshold: 16);
        var igpu = new AdaptiveUndervoltController(monitor, minOffset: -10, isIgpu: true);
        igpu.RecordAppliedOffset(-10);

        rig.WriteEvent("Display", 4101, 3, Rig.DisplayReset);
        Assert.True(Rig.Until(() => Rig.Tick(igpu) != -10));

        Assert.Equal(-8, igpu.GetLearnedSafeFloorHeavy());
        // At 90% load the back-off from -10 is learned as the heavy floor -8. The offset is held
        // two 2 mV steps above it, at -8 + 4 = -4.
        Assert.Equal(-8 + 2 * 2, igpu.GetCurrentOffset());
    }

    [Fact]
    public void State_is_resumed_per_channel_and_a_crash_at_an_offset_bans_it()
    {
        using var rig = new Rig();
        var monitor = rig.Add(new InstabilityMonitor());
        // Both controllers are disposed on leaving the block. The next controllers built on the
        // same state folder then resume -4 and -6, each from its own channel's file.
        using (var cpu = new AdaptiveUndervoltController(monitor, minOffset: -30))
        using (var igpu = new AdaptiveUndervoltController(monitor, minOffset: -30, isIgpu: true))
        {
            cpu.RecordAppliedOffset(-4);
            igpu.RecordAppliedOffset(-6);
        }

        Assert.Equal(-4, new AdaptiveUndervoltController(monitor, minOffset: -30).GetCurrentOffset());
        var resumed = new AdaptiveUndervoltController(monitor, minOffset: -30, isIgpu: true);
        Assert.Equal(-6, resumed.GetCurrentOffset());

        // Left without a clean exit at -10 mV, by what the state file says was another boot.
        resumed.RecordAppliedOffset(-10);
        // The resumed controller is never disposed, so its file still records -10 as applied.
        // Setting BootTimeUtc a day earlier in the JSON makes the next constructor see that run as
        // lost.
        var path = Path.Combine(rig.StateFolder, "uv_state_igpu.json");
        var state = JsonNode.Parse(File.ReadAllText(path))!;
        state["BootTimeUtc"] = DateTime.UtcNow.AddDays(-1);
        File.WriteAllText(path, state.ToJsonString());

        var recovered = new AdaptiveUndervoltController(monitor, minOffset: -30, stableThreshold: 1, isIgpu: true);
        // Loading counts one crash, bans -10, learns -8 as the light floor and starts from -8, the
        // same result a live instability at -10 gives.
        Assert.Equal(1, recovered.GetCrashCount());
        Assert.Equal(-10, recovered.GetLastUnstableOffset());
        Assert.Equal(-8, recovered.GetLearnedSafeFloorLight());
        Assert.Equal(-8, recovered.GetCurrentOffset());

        // The reset clears the floor and the ban but leaves the current offset, which the ticks
        // then show holding at -8.
        recovered.ResetLearnedSafeFloors();
        Assert.Null(recovered.GetLearnedSafeFloorLight());
        Assert.Null(recovered.GetLastUnstableOffset());
        Assert.Equal(new[] { -8, -8, -8 }, Enumerable.Range(0, 3).Select(_ => Rig.Tick(recovered)));
    }
}
