/*
 * Learns a voltage offset in mV (zero or negative) for the CPU or the iGPU. It steps the offset
 * more negative after a run of stable readings and backs it off when the InstabilityMonitor
 * reports instability. The constructor restores the previous state from a per-channel JSON file
 * and checks whether that session ended in a reboot without a clean mark; if so, the offset that
 * was applied is treated as a crash cause and banned. After that, each UpdateOffset call reads CPU
 * usage (which picks a Light, Medium or Heavy load band) and the instability flag, updates
 * counters and returns the offset to apply. Learned per-band safe floors, minOffset, zero and a
 * Heavy guard band all bound the offset through ClampAndAlign. Every state-changing call writes a
 * full snapshot marked not-clean, so only Stop or MarkCleanExit can leave a clean record.
 */
using System.Text.Json;
using AutoOC.Monitors;
using AutoOC.Security;

namespace AutoOC.Controllers;

public sealed class AdaptiveUndervoltController : IDisposable
{
    /// <summary>
    /// Stored state is restored only when its SchemaVersion equals this value; any other value, or
    /// no readable file, starts at offset 0 with no learned floors.
    /// </summary>
    private const int SchemaVersion = 6;

    /// <summary>
    /// Supplies both the instability flag and CPU usage. Usage is read again on each GetCurrentBand
    /// call, so the band can differ between steps of a single update.
    /// </summary>
    private readonly InstabilityMonitor monitor;
    /// <summary>
    /// Most negative offset allowed, 0 or below. It is not readonly because UpdateMinOffset
    /// replaces it.
    /// </summary>
    private int minOffset;
    /// <summary>
    /// Always at least 1. Offset changes, backoff and floor candidates are all whole multiples of
    /// it.
    /// </summary>
    private readonly int stepSize;
    private int currentOffset;
    /// <summary>
    /// Counts consecutive stable, non-cooldown updates since the last deepening step.
    /// </summary>
    private int stableCount;
    /// <summary>
    /// Counts updates left to skip before stableCount may grow again.
    /// </summary>
    private int cooldownCount;
    private readonly int stableThreshold;
    private readonly int cooldownThreshold;

    /// <summary>
    /// Selects the GPU instability check and the iGPU state file, and switches off the idle-zero
    /// logic.
    /// </summary>
    private readonly bool isIgpu;

    // Per-band safe floors: most-negative known-safe offset in each load band.
    private readonly float idleLoadPercentThreshold;
    private readonly bool forceZeroOffsetUnderIdle;
    /// <summary>
    /// Floors are the most negative offset allowed in each band. Bans only move them toward 0,
    /// NormalizeFloorsToMin lifts them to minOffset, and ResetLearnedSafeFloors clears them.
    /// </summary>
    private int? learnedSafeFloorLight;
    private int? learnedSafeFloorMedium;
    private int? learnedSafeFloorHeavy;
    /// <summary>
    /// Last banned offset and its band, kept for the getter and the state file only.
    /// </summary>
    private int? lastUnstableOffset;
    private LoadBand? lastUnstableBand;
    /// <summary>
    /// Raised by one for each startup that detects a reboot after an unclean exit at a negative
    /// offset.
    /// </summary>
    private int crashCount;

    // Instability backoff / hold
    private readonly int instabilityHoldSeconds;
    /// <summary>
    /// In the Heavy band the offset is kept this many steps above the Heavy floor. For example, a
    /// floor of -30 with 2 steps of 2 gives -26.
    /// </summary>
    private readonly int heavyGuardBandSteps;
    /// <summary>
    /// Cap on the doubling backoff in ComputeBackoffSteps.
    /// </summary>
    private readonly int maxBackoffSteps;
    /// <summary>
    /// An instability within this many seconds of the previous one counts as part of the same
    /// burst.
    /// </summary>
    private readonly int instabilityWindowSeconds;
    private int instabilityBurstCount;
    /// <summary>
    /// Until this time no deepening happens, although cooldown still counts down. MinValue means no
    /// hold.
    /// </summary>
    private DateTime holdUntilUtc = DateTime.MinValue;
    private DateTime lastInstabilityUtc = DateTime.MinValue;

    private readonly StateStore stateStore;
    private bool disposed;
    /// <summary>
    /// Estimated once per instance and compared with the stored value to tell whether the machine
    /// rebooted.
    /// </summary>
    private readonly DateTime bootTimeUtc;
    private readonly Guid sessionId;
    /// <summary>
    /// Set only by Stop and never cleared, so afterwards UpdateOffset keeps returning 0.
    /// </summary>
    private volatile bool stopped;
    /// <summary>
    /// While true the CPU offset is pinned at 0, and idleResumeOffset/idleResumeBand hold what to
    /// restore when load rises again.
    /// </summary>
    private bool idleForcedZeroActive;
    private int idleResumeOffset;
    private LoadBand idleResumeBand = LoadBand.Heavy;

    public AdaptiveUndervoltController(
        InstabilityMonitor monitor,
        int minOffset,
        int stepSize = 2,
        int stableThreshold = 5,
        int cooldownThreshold = 3,
        bool isIgpu = false,
        int instabilityHoldSeconds = 90,
        int heavyGuardBandSteps = 2,
        int maxBackoffSteps = 8,
        int instabilityWindowSeconds = 60,
        float idleLoadPercentThreshold = 5f,
        bool forceZeroOffsetUnderIdle = true)
    {
        // The host check runs before any state file is touched and throws
        // UnauthorizedAccessException when the host is not detected.
        UxtuGuard.DemandHostPresent();
        ArgumentNullException.ThrowIfNull(monitor);
        if (minOffset > 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minOffset), "minOffset must be 0 or negative.");
        }

        this.monitor = monitor;
        this.minOffset = minOffset;
        // Abs turns -2 into 2, and Max turns 0 into 1. Math.Abs(int.MinValue) throws
        // OverflowException.
        this.stepSize = Math.Max(1, Math.Abs(stepSize));
        this.stableThreshold = Math.Max(1, stableThreshold);
        // Zero is allowed and turns off cooldown skipping.
        this.cooldownThreshold = Math.Max(0, cooldownThreshold);
        this.currentOffset = 0;

        this.isIgpu = isIgpu;

        // The hold and the burst window are both at least 10 seconds.
        this.instabilityHoldSeconds = Math.Max(10, instabilityHoldSeconds);
        this.heavyGuardBandSteps = Math.Max(0, heavyGuardBandSteps);
        this.maxBackoffSteps = Math.Max(1, maxBackoffSteps);
        this.instabilityWindowSeconds = Math.Max(10, instabilityWindowSeconds);
        this.idleLoadPercentThreshold = Math.Max(0f, idleLoadPercentThreshold);
        this.forceZeroOffsetUnderIdle = forceZeroOffsetUnderIdle;

        this.bootTimeUtc = GetBootTimeUtc();
        this.sessionId = Guid.NewGuid();
        // CPU and iGPU controllers use separate files, so they never overwrite each other's state.
        this.stateStore = new StateStore(isIgpu ? PersistenceChannel.Igpu : PersistenceChannel.Cpu);
        var loaded = stateStore.TryLoad();

        // Only runtime fields are restored. The stored tuning parameters are ignored, so the
        // constructor arguments take effect.
        if (loaded is not null && loaded.SchemaVersion == SchemaVersion)
        {
            this.currentOffset = loaded.CurrentOffset;
            this.stableCount = loaded.StableCount;
            this.cooldownCount = loaded.CooldownCount;
            this.learnedSafeFloorLight = loaded.LearnedSafeFloorLight;
            this.learnedSafeFloorMedium = loaded.LearnedSafeFloorMedium;
            this.learnedSafeFloorHeavy = loaded.LearnedSafeFloorHeavy;
            this.lastUnstableOffset = loaded.LastUnstableOffset;
            this.lastUnstableBand = loaded.LastUnstableBand;
            this.crashCount = loaded.CrashCount;
            this.holdUntilUtc = loaded.HoldUntilUtc;
            this.instabilityBurstCount = loaded.InstabilityBurstCount;
            this.lastInstabilityUtc = loaded.LastInstabilityUtc;
            this.idleForcedZeroActive = loaded.IdleForcedZeroActive;
            this.idleResumeOffset = loaded.IdleResumeOffset;
            this.idleResumeBand = loaded.IdleResumeBand ?? LoadBand.Heavy;

            // A reboot is counted only when a boot time was stored and it differs from the current
            // estimate by the IsSameBoot tolerance or more.
            var rebooted = loaded.BootTimeUtc is not null && !IsSameBoot(loaded.BootTimeUtc.Value, bootTimeUtc);
            // Stop writes both flags true and MarkCleanExit writes CleanExit true, so an unclean
            // exit means neither of them ran.
            var uncleanExit = !loaded.CleanExit && !loaded.UserStopped;

            // Example: the last applied offset was -40 in Heavy with step 2. The Heavy floor
            // becomes -38 (unless it is already higher), cooldown is forced and a fresh hold
            // starts.
            if (rebooted && uncleanExit && loaded.LastAppliedOffset < 0)
            {
                // Max discards a negative stored count before incrementing.
                crashCount = Math.Max(0, crashCount) + 1;
                // A missing band is treated as Heavy.
                var band = loaded.LastAppliedBand ?? LoadBand.Heavy;
                BanUnstableOffsetForever(loaded.LastAppliedOffset, band);
                stableCount = 0;
                cooldownCount = Math.Max(cooldownCount, cooldownThreshold);
                holdUntilUtc = DateTime.UtcNow.AddSeconds(this.instabilityHoldSeconds);

                // Drops the remembered idle resume target, which could be the offset that was just
                // banned.
                idleForcedZeroActive = false;
                idleResumeOffset = 0;
                idleResumeBand = LoadBand.Heavy;
            }

            // The restored offset may break the new floors, or a minOffset or stepSize that the
            // constructor arguments changed, so it is re-clamped.
            ClampAndAlign();
        }
        else
        {
            this.currentOffset = 0;
            this.stableCount = 0;
            this.cooldownCount = 0;
            this.holdUntilUtc = DateTime.MinValue;
            this.instabilityBurstCount = 0;
            this.lastInstabilityUtc = DateTime.MinValue;
            this.idleForcedZeroActive = false;
            this.idleResumeOffset = 0;
            this.idleResumeBand = LoadBand.Heavy;
        }

        // Writes a not-clean record at once, so a crash or reboot from here on shows up as an
        // unclean exit on the next start.
        PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: this.currentOffset, lastAppliedBand: GetCurrentBand());

        // Marks a clean exit on normal process termination and swallows any errors.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => MarkCleanExitBestEffort();
    }

    /// <summary>
    /// One control step that returns the offset to apply. Checks run in a fixed order: stopped,
    /// idle pinning, instability, hold, cooldown, then stable deepening. Every path persists before
    /// returning.
    /// </summary>
    public int UpdateOffset()
    {
        return Guarded.Run(() =>
        {
            // After Stop, 0 is returned and written as a user-stopped clean exit on every call.
            if (stopped)
            {
                currentOffset = 0;
                PersistState(cleanExit: true, userStopped: true, lastAppliedOffset: 0, lastAppliedBand: GetCurrentBand());
                return 0;
            }

            var nowUtc = DateTime.UtcNow;

            // Force 0 mV when idle
            if (forceZeroOffsetUnderIdle && !isIgpu)
            {
                var cpuUsageNow = monitor.GetCpuUsagePercent();
                // NaN or negative usage counts as unknown. It neither pins nor releases the idle
                // state, and control falls through to normal handling.
                var cpuUsageValid = !float.IsNaN(cpuUsageNow) && cpuUsageNow >= 0f;

                if (cpuUsageValid && cpuUsageNow < idleLoadPercentThreshold)
                {
                    // The resume target is recorded only on the transition into idle, not on each
                    // idle update.
                    if (!idleForcedZeroActive)
                    {
                        if (currentOffset != 0)
                        {
                            idleResumeOffset = currentOffset;
                            idleResumeBand = GetCurrentBand();
                        }
                        else
                        {
                            // With the offset already at 0, the resume target comes from the
                            // learned floors, starting with the remembered band (Heavy by
                            // default).
                            idleResumeOffset = GetPreferredResumeOffset(idleResumeBand);
                        }
                        idleForcedZeroActive = true;
                    }

                    // Forcing cooldown means leaving idle cannot deepen the offset immediately.
                    stableCount = 0;
                    cooldownCount = Math.Max(cooldownCount, cooldownThreshold);
                    currentOffset = 0;
                    PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: GetCurrentBand());
                    return currentOffset;
                }

                if (idleForcedZeroActive && cpuUsageValid && cpuUsageNow >= idleLoadPercentThreshold)
                {
                    var resume = idleResumeOffset;
                    // Example: the Heavy floor is -38 and the current load is Heavy with a guard
                    // of 2 steps of 2. The resume value is -38, and ClampAndAlign lifts it to -34.
                    if (resume == 0)
                    {
                        resume = GetPreferredResumeOffset(idleResumeBand);
                    }

                    currentOffset = resume;
                    idleForcedZeroActive = false;
                    stableCount = 0;
                    cooldownCount = Math.Max(cooldownCount, cooldownThreshold);

                    ClampAndAlign();
                    PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: GetCurrentBand());
                    return currentOffset;
                }
            }

            // The band is taken after the instability check and is used for the ban and for the
            // persisted band.
            var unstable = isIgpu ? monitor.IsGpuUnstable() : monitor.IsCpuUnstable();
            var band = GetCurrentBand();

            if (unstable)
            {
                // lastInstabilityUtc starts at MinValue, so the first instability always starts a
                // new burst of 1.
                if ((nowUtc - lastInstabilityUtc).TotalSeconds <= instabilityWindowSeconds)
                {
                    instabilityBurstCount++;
                }
                else
                {
                    instabilityBurstCount = 1;
                }
                lastInstabilityUtc = nowUtc;

                // A negative offset is banned so that this band never goes as deep again. At 0
                // there is nothing to learn.
                if (currentOffset < 0)
                {
                    BanUnstableOffsetForever(currentOffset, band);
                }

                holdUntilUtc = nowUtc.AddSeconds(instabilityHoldSeconds);

                // Example: offset -40, step 2, third burst in the window. That is 4 steps, +8,
                // giving -32.
                var backoffSteps = ComputeBackoffSteps(instabilityBurstCount);
                var stepDelta = backoffSteps * stepSize;
                currentOffset += stepDelta;
                if (currentOffset > 0)
                {
                    currentOffset = 0;
                }

                stableCount = 0;
                // Cooldown is set exactly to the threshold, not to the larger of the two values.
                cooldownCount = cooldownThreshold;

                ClampAndAlign();
                PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: band);
                return currentOffset;
            }

            // During a hold stableCount does not grow, so deepening waits for both the hold and
            // any remaining cooldown.
            if (nowUtc < holdUntilUtc)
            {
                if (cooldownCount > 0)
                {
                    cooldownCount--;
                }

                PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: band);
                return currentOffset;
            }

            if (cooldownCount > 0)
            {
                cooldownCount--;
                PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: band);
                return currentOffset;
            }

            stableCount++;

            // Example: offset -30, step 2, Heavy floor -34, guard of 2 steps. The proposal -32 is
            // lifted to the guarded floor -30, so the offset stays put.
            if (stableCount >= stableThreshold)
            {
                var proposed = currentOffset - stepSize;
                if (proposed < minOffset)
                {
                    proposed = minOffset;
                }

                var floor = GetLearnedFloor(band);
                if (floor is not null && proposed < floor.Value)
                {
                    proposed = floor.Value;
                }

                // Extra guard band for heavy sustained workloads (applies to both CPU and iGPU)
                if (band == LoadBand.Heavy)
                {
                    var heavyFloor = GetLearnedFloor(LoadBand.Heavy);
                    if (heavyFloor is not null)
                    {
                        var guardedFloor = heavyFloor.Value + (heavyGuardBandSteps * stepSize);
                        // Example: a floor of -2 plus 4 would be +2, so the guarded floor is
                        // capped at 0.
                        if (guardedFloor > 0)
                        {
                            guardedFloor = 0;
                        }

                        if (proposed < guardedFloor)
                        {
                            proposed = guardedFloor;
                        }
                    }
                }

                currentOffset = proposed;
                // The next step needs another stableThreshold stable updates.
                stableCount = 0;

                if (!isIgpu && forceZeroOffsetUnderIdle && !idleForcedZeroActive && currentOffset != 0)
                {
                    idleResumeOffset = currentOffset;
                    idleResumeBand = band;
                }
            }

            // Re-reads the band, which may move the offset even when no step was taken.
            ClampAndAlign();

            // Refreshes the idle resume target after clamping, on every stable update and not only
            // on steps.
            if (!isIgpu && forceZeroOffsetUnderIdle && !idleForcedZeroActive && currentOffset != 0)
            {
                idleResumeOffset = currentOffset;
                idleResumeBand = band;
            }

            PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: band);
            return currentOffset;
        });
    }

    /// <summary>
    /// Feeds back the offset the caller actually applied. The stored value is the clamped one,
    /// which can differ from the argument. The call is ignored after Stop.
    /// </summary>
    public void RecordAppliedOffset(int appliedOffset)
    {
        Guarded.Run(() =>
        {
            if (stopped)
            {
                return;
            }

            currentOffset = appliedOffset;
            ClampAndAlign();

            if (!isIgpu && forceZeroOffsetUnderIdle && !idleForcedZeroActive && currentOffset != 0)
            {
                idleResumeOffset = currentOffset;
                idleResumeBand = GetCurrentBand();
            }

            PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: GetCurrentBand());
        });
    }

    /// <summary>
    /// There is no way to restart. With setOffsetToZero false the stored offset is kept, but
    /// UpdateOffset still returns 0. The clean, user-stopped record prevents a crash count on the
    /// next start.
    /// </summary>
    public void Stop(bool setOffsetToZero = true)
    {
        Guarded.Run(() =>
        {
            stopped = true;
            if (setOffsetToZero)
            {
                currentOffset = 0;
            }

            stableCount = 0;
            cooldownCount = 0;
            holdUntilUtc = DateTime.MinValue;
            instabilityBurstCount = 0;
            lastInstabilityUtc = DateTime.MinValue;

            PersistState(cleanExit: true, userStopped: true, lastAppliedOffset: currentOffset, lastAppliedBand: GetCurrentBand());
        });
    }

    /// <summary>
    /// A positive value throws inside the guarded call. Floors below the new minimum are lifted,
    /// but floors are never lowered when the minimum becomes more negative.
    /// </summary>
    public void UpdateMinOffset(int newMinOffset)
    {
        Guarded.Run(() =>
        {
            if (newMinOffset > 0)
            {
                throw new ArgumentOutOfRangeException(nameof(newMinOffset), "newMinOffset must be 0 or negative.");
            }

            minOffset = newMinOffset;
            NormalizeFloorsToMin();
            ClampAndAlign();

            if (!isIgpu && forceZeroOffsetUnderIdle && !idleForcedZeroActive && currentOffset != 0)
            {
                idleResumeOffset = currentOffset;
                idleResumeBand = GetCurrentBand();
            }

            PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: GetCurrentBand());
        });
    }

    /// <summary>
    /// Read-only accessors. Each still runs the host check, so each can throw when the host is
    /// absent.
    /// </summary>
    public int GetCurrentOffset()
    {
        return Guarded.Run(() => currentOffset);
    }

    public int? GetLearnedSafeFloorLight()
    {
        return Guarded.Run(() => learnedSafeFloorLight);
    }

    public int? GetLearnedSafeFloorMedium()
    {
        return Guarded.Run(() => learnedSafeFloorMedium);
    }

    public int? GetLearnedSafeFloorHeavy()
    {
        return Guarded.Run(() => learnedSafeFloorHeavy);
    }

    public int? GetLastUnstableOffset()
    {
        return Guarded.Run(() => lastUnstableOffset);
    }

    public int GetCrashCount()
    {
        return Guarded.Run(() => crashCount);
    }

    /// <summary>
    /// Clears all learned floors and the last unstable data, but keeps crashCount. Afterwards only
    /// minOffset and 0 bound the offset.
    /// </summary>
    public void ResetLearnedSafeFloors()
    {
        Guarded.Run(() =>
        {
            learnedSafeFloorLight = null;
            learnedSafeFloorMedium = null;
            learnedSafeFloorHeavy = null;
            lastUnstableOffset = null;
            lastUnstableBand = null;

            ClampAndAlign();

            PersistState(cleanExit: false, userStopped: false, lastAppliedOffset: currentOffset, lastAppliedBand: GetCurrentBand());
        });
    }

    /// <summary>
    /// Marks a clean exit without stopping. userStopped reflects whether Stop was called.
    /// </summary>
    public void MarkCleanExit()
    {
        Guarded.Run(() => PersistState(cleanExit: true, userStopped: stopped, lastAppliedOffset: currentOffset, lastAppliedBand: GetCurrentBand()));
    }

    /// <summary>
    /// Runs once. Any exception, including a failed host check, is swallowed. Dispose does not set
    /// stopped.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { MarkCleanExit(); } catch { }
    }

    private void MarkCleanExitBestEffort()
    {
        try { MarkCleanExit(); } catch { }
    }

    /// <summary>
    /// Bands: 85% or more is Heavy, 60% or more is Medium, anything lower (including negative
    /// values) is Light. NaN maps to Heavy, the band that also gets the guard band. The iGPU
    /// channel uses CPU usage for its bands too.
    /// </summary>
    private LoadBand GetCurrentBand()
    {
        var load = monitor.GetCpuUsagePercent();
        if (float.IsNaN(load))
        {
            return LoadBand.Heavy;
        }

        if (load >= 85f)
        {
            return LoadBand.Heavy;
        }

        if (load >= 60f)
        {
            return LoadBand.Medium;
        }

        return LoadBand.Light;
    }

    /// <summary>
    /// Fallback order is the given band, then Heavy, Medium and Light, then 0. It returns the floor
    /// itself, the deepest point learned as safe in that band.
    /// </summary>
    private int GetPreferredResumeOffset(LoadBand band)
    {
        var floor = GetLearnedFloor(band);
        if (floor is not null)
        {
            return floor.Value;
        }

        var heavyFloor = GetLearnedFloor(LoadBand.Heavy);
        if (heavyFloor is not null)
        {
            return heavyFloor.Value;
        }

        var mediumFloor = GetLearnedFloor(LoadBand.Medium);
        if (mediumFloor is not null)
        {
            return mediumFloor.Value;
        }

        var lightFloor = GetLearnedFloor(LoadBand.Light);
        if (lightFloor is not null)
        {
            return lightFloor.Value;
        }

        return 0;
    }

    private int? GetLearnedFloor(LoadBand band)
    {
        return band switch
        {
            LoadBand.Light => learnedSafeFloorLight,
            LoadBand.Medium => learnedSafeFloorMedium,
            LoadBand.Heavy => learnedSafeFloorHeavy,
            _ => null,
        };
    }

    /// <summary>
    /// A band outside the three cases is ignored.
    /// </summary>
    private void SetLearnedFloor(LoadBand band, int? value)
    {
        switch (band)
        {
            case LoadBand.Light:
                learnedSafeFloorLight = value;
                break;
            case LoadBand.Medium:
                learnedSafeFloorMedium = value;
                break;
            case LoadBand.Heavy:
                learnedSafeFloorHeavy = value;
                break;
        }
    }

    /// <summary>
    /// The floor becomes one step above the unstable offset, capped at 0, and is kept only if it is
    /// less negative than the existing floor. Example with step 2 and unstable -40: the candidate
    /// is -38, so an existing -36 stays and an existing -42 becomes -38.
    /// </summary>
    private void BanUnstableOffsetForever(int unstableOffset, LoadBand band)
    {
        lastUnstableOffset = unstableOffset;
        lastUnstableBand = band;

        var safeCandidate = unstableOffset + stepSize;
        if (safeCandidate > 0)
        {
            safeCandidate = 0;
        }

        var current = GetLearnedFloor(band);
        if (current is null || safeCandidate > current.Value)
        {
            SetLearnedFloor(band, safeCandidate);
        }

        NormalizeFloorsToMin();
    }

    /// <summary>
    /// Lifts floors below minOffset up to it, so no floor asks for an offset the minimum forbids.
    /// </summary>
    private void NormalizeFloorsToMin()
    {
        if (learnedSafeFloorLight is not null && learnedSafeFloorLight.Value < minOffset)
        {
            learnedSafeFloorLight = minOffset;
        }

        if (learnedSafeFloorMedium is not null && learnedSafeFloorMedium.Value < minOffset)
        {
            learnedSafeFloorMedium = minOffset;
        }

        if (learnedSafeFloorHeavy is not null && learnedSafeFloorHeavy.Value < minOffset)
        {
            learnedSafeFloorHeavy = minOffset;
        }
    }

    /// <summary>
    /// The exponent is clamped to 0–30, since 1 &lt;&lt; 30 still fits in a positive int. Bursts 1,
    /// 2, 3, 4 give 1, 2, 4, 8 steps before the maxBackoffSteps cap.
    /// </summary>
    private int ComputeBackoffSteps(int burstCount)
    {
        var exp = Math.Min(30, Math.Max(0, burstCount - 1));
        var steps = 1 << exp;

        if (steps > maxBackoffSteps)
        {
            steps = maxBackoffSteps;
        }

        if (steps < 1)
        {
            steps = 1;
        }

        return steps;
    }

    /// <summary>
    /// Order: align, cap at 0, minOffset, band floor, Heavy guard. C# % keeps the sign of the
    /// dividend, so -7 with step 2 gives a remainder of -1 and becomes -6, moving toward 0. A
    /// minOffset that is not a multiple of the step, such as -7, leaves an unaligned result.
    /// </summary>
    private void ClampAndAlign()
    {
        var remainder = currentOffset % stepSize;
        if (remainder != 0)
        {
            currentOffset -= remainder;
        }

        if (currentOffset > 0)
        {
            currentOffset = 0;
        }

        if (currentOffset < minOffset)
        {
            currentOffset = minOffset;
        }

        var band = GetCurrentBand();
        var floor = GetLearnedFloor(band);
        if (floor is not null && currentOffset < floor.Value)
        {
            currentOffset = floor.Value;
        }

        // Extra guard band for heavy sustained workloads (applies to both CPU and iGPU)
        if (band == LoadBand.Heavy)
        {
            var heavyFloor = GetLearnedFloor(LoadBand.Heavy);
            if (heavyFloor is not null)
            {
                var guardedFloor = heavyFloor.Value + (heavyGuardBandSteps * stepSize);
                if (guardedFloor > 0)
                {
                    guardedFloor = 0;
                }

                if (currentOffset < guardedFloor)
                {
                    currentOffset = guardedFloor;
                }
            }
        }

        // Floors are also kept at or above minOffset here.
        NormalizeFloorsToMin();
    }

    /// <summary>
    /// TickCount64 is milliseconds since system start. The estimate shifts with wall-clock changes,
    /// which is why IsSameBoot compares with a tolerance.
    /// </summary>
    private static DateTime GetBootTimeUtc()
    {
        // Approximate boot time from TickCount64
        var uptime = Environment.TickCount64;
        return DateTime.UtcNow - TimeSpan.FromMilliseconds(uptime);
    }

    /// <summary>
    /// Duration makes the comparison symmetric, so either boot estimate may be the later one.
    /// </summary>
    private static bool IsSameBoot(DateTime prevBootUtc, DateTime currentBootUtc)
    {
        // Same boot if boot times are within 2 minutes
        return (prevBootUtc - currentBootUtc).Duration() < TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Writes a full snapshot on each call, including tuning parameters that loading ignores. An
    /// exception while writing the temporary file propagates to the caller.
    /// </summary>
    private void PersistState(bool cleanExit, bool userStopped, int lastAppliedOffset, LoadBand lastAppliedBand)
    {
        var state = new PersistedState
        {
            SchemaVersion = SchemaVersion,
            IsIgpu = isIgpu,
            CurrentOffset = currentOffset,
            StableCount = stableCount,
            CooldownCount = cooldownCount,
            LearnedSafeFloorLight = learnedSafeFloorLight,
            LearnedSafeFloorMedium = learnedSafeFloorMedium,
            LearnedSafeFloorHeavy = learnedSafeFloorHeavy,
            LastUnstableOffset = lastUnstableOffset,
            LastUnstableBand = lastUnstableBand,
            CrashCount = crashCount,
            CleanExit = cleanExit,
            UserStopped = userStopped,
            LastAppliedOffset = lastAppliedOffset,
            LastAppliedBand = lastAppliedBand,
            HoldUntilUtc = holdUntilUtc,
            InstabilityBurstCount = instabilityBurstCount,
            LastInstabilityUtc = lastInstabilityUtc,
            MinOffset = minOffset,
            StepSize = stepSize,
            StableThreshold = stableThreshold,
            CooldownThreshold = cooldownThreshold,
            HeavyGuardBandSteps = heavyGuardBandSteps,
            InstabilityHoldSeconds = instabilityHoldSeconds,
            MaxBackoffSteps = maxBackoffSteps,
            InstabilityWindowSeconds = instabilityWindowSeconds,
            IdleLoadPercentThreshold = idleLoadPercentThreshold,
            ForceZeroOffsetUnderIdle = forceZeroOffsetUnderIdle,
            BootTimeUtc = bootTimeUtc,
            SessionId = sessionId,
            IdleForcedZeroActive = idleForcedZeroActive,
            IdleResumeOffset = idleResumeOffset,
            IdleResumeBand = idleResumeBand,
            LastWriteUtc = DateTime.UtcNow,
        };

        stateStore.Save(state);
    }

    /// <summary>
    /// Owns the state file path for one channel and does whole-file JSON reads and writes.
    /// </summary>
    private sealed class StateStore
    {
        private readonly string path;

        public StateStore(PersistenceChannel channel)
        {
            // The folder is created under local application data if needed.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "AutoOC",
                "AdaptiveUndervolt");

            Directory.CreateDirectory(folder);

            var filename = channel switch
            {
                PersistenceChannel.Cpu => "uv_state_cpu.json",
                PersistenceChannel.Igpu => "uv_state_igpu.json",
                _ => "uv_state_unknown.json",
            };

            this.path = Path.Combine(folder, filename);
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or a literal JSON null, yields null, which the
        /// constructor treats as no saved state.
        /// </summary>
        public PersistedState? TryLoad()
        {
            try
            {
                if (!File.Exists(this.path))
                {
                    return null;
                }

                var json = File.ReadAllText(this.path);
                return JsonSerializer.Deserialize<PersistedState>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Complete JSON is written to a .tmp file first, so the real file is only ever replaced by
        /// a fully written one. Replace is used when the target exists, Move otherwise.
        /// </summary>
        public void Save(PersistedState state)
        {
            var tmp = this.path + ".tmp";
            var json = JsonSerializer.Serialize(
                state,
                new JsonSerializerOptions
                {
                    WriteIndented = false,
                });

            File.WriteAllText(tmp, json);

            try
            {
                if (File.Exists(this.path))
                {
                    File.Replace(tmp, this.path, null);
                }
                else
                {
                    File.Move(tmp, this.path);
                }
            }
            catch
            {
                // The fallback overwrites the target by copy. If that also fails, the error is
                // swallowed and the .tmp file stays.
                try
                {
                    File.Copy(tmp, this.path, true);
                    File.Delete(tmp);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Plain settable properties for System.Text.Json. The nullable members deserialize as null
    /// when absent from the JSON.
    /// </summary>
    private sealed class PersistedState
    {
        public int SchemaVersion { get; set; }
        public bool IsIgpu { get; set; }
        public int CurrentOffset { get; set; }
        public int StableCount { get; set; }
        public int CooldownCount { get; set; }
        public int? LearnedSafeFloorLight { get; set; }
        public int? LearnedSafeFloorMedium { get; set; }
        public int? LearnedSafeFloorHeavy { get; set; }
        public int? LastUnstableOffset { get; set; }
        public LoadBand? LastUnstableBand { get; set; }
        public int CrashCount { get; set; }
        public bool CleanExit { get; set; }
        public bool UserStopped { get; set; }
        public int LastAppliedOffset { get; set; }
        public LoadBand? LastAppliedBand { get; set; }
        public DateTime HoldUntilUtc { get; set; }
        public int InstabilityBurstCount { get; set; }
        public DateTime LastInstabilityUtc { get; set; }
        public int MinOffset { get; set; }
        public int StepSize { get; set; }
        public int StableThreshold { get; set; }
        public int CooldownThreshold { get; set; }
        public int HeavyGuardBandSteps { get; set; }
        public int InstabilityHoldSeconds { get; set; }
        public int MaxBackoffSteps { get; set; }
        public int InstabilityWindowSeconds { get; set; }
        public float IdleLoadPercentThreshold { get; set; }
        public bool ForceZeroOffsetUnderIdle { get; set; }
        /// <summary>
        /// Null skips reboot detection, so no crash is counted.
        /// </summary>
        public DateTime? BootTimeUtc { get; set; }
        public Guid? SessionId { get; set; }
        public bool IdleForcedZeroActive { get; set; }
        public int IdleResumeOffset { get; set; }
        public LoadBand? IdleResumeBand { get; set; }
        public DateTime LastWriteUtc { get; set; }
    }

    /// <summary>
    /// System.Text.Json stores enums as numbers by default, so reordering these members changes the
    /// meaning of saved bands.
    /// </summary>
    private enum LoadBand
    {
        Light,
        Medium,
        Heavy,
    }

    /// <summary>
    /// Selects which state file a StateStore uses.
    /// </summary>
    private enum PersistenceChannel
    {
        Cpu,
        Igpu,
    }
}
