using System.Diagnostics;
using System.Linq;

namespace AutoOC.Security;

/// <summary>
/// Internal-only sentinel: checks that UXTU is running.
/// Cheap check: UXTU's mutex name + a single process-name probe.
/// </summary>
internal static class UxtuGuard
{
    private static readonly object _mutexCheckLock = new object();
    private static DateTime _lastMutexCheckTime = DateTime.MinValue;
    private static bool _lastMutexCheckResult = false;
    private static readonly TimeSpan _mutexCheckCacheDuration = TimeSpan.FromSeconds(15);

    // Mutex name and process names used to detect the host application.
    private const string MutexName = "UniversalX86TuningUtility";
    private const string AppProcessNameWithSpaces = "Universal x86 Tuning Utility";
    private const string AppProcessNameNoSpaces = "UniversalX86TuningUtility";

    // One-time probe latch.
    private static int _processScanDone;
    private static volatile bool _processWasPresent;

    internal static void DemandHostPresent()
    {
        // The process scan runs only once per process lifetime, so after that only the mutex check
        // can notice the host exiting.
        EnsureProcessScanOnce();
        if (!_processWasPresent) throw new UnauthorizedAccessException("Host application not detected.");
        if (!IsMutexPresent()) throw new UnauthorizedAccessException("Host application not detected.");
    }

    private static void EnsureProcessScanOnce()
    {
        // Use Interlocked to make first-scan initialization thread safe
        if (Interlocked.CompareExchange(ref _processScanDone, 1, 0) != 0) return;
        _processWasPresent = IsExpectedProcessRunning();
    }

    private static bool IsExpectedProcessRunning()
    {
        var normalised = Normalise(AppProcessNameWithSpaces);
        var normalisedNs = Normalise(AppProcessNameNoSpaces);
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                var actual = Normalise(p.ProcessName);
                if (actual == normalised || actual == normalisedNs)
                {
                    return true;
                }
            }
            catch
            {
                // Process may have exited; ignore.
            }
        }
        return false;
    }

    private static bool IsMutexPresent()
    {
        // Results are cached for 15 seconds, so a host that starts or exits is noticed up to that
        // late. MinValue forces a real check on the first call.
        lock (_mutexCheckLock)
        {
            // Return cached result if still valid
            if (DateTime.UtcNow - _lastMutexCheckTime < _mutexCheckCacheDuration)
            {
                return _lastMutexCheckResult;
            }

            // Perform actual check
            bool result;
            try
            {
                // The handle is opened only to probe for presence and is disposed at once. Access
                // denied counts as absent.
                if (Mutex.TryOpenExisting(MutexName, out var h)) { h.Dispose(); result = true; }
                else result = false;
            }
            catch (UnauthorizedAccessException) { result = false; }

            // Cache the result
            _lastMutexCheckResult = result;
            _lastMutexCheckTime = DateTime.UtcNow;
            return result;
        }
    }

    private static string Normalise(string s)
    {
        // Both names reduce to UNIVERSALX86TUNINGUTILITY, so either spelling matches regardless of
        // case.
        return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    }
}
