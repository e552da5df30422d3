namespace AutoOC.Security;

/// <summary>
/// Internal-only wrapper for calls into the adaptive undervolt logic.
/// Every public method on <c>AdaptiveUndervoltController</c> routes
/// through <see cref="Run"/> or <see cref="Run{T}"/>, which demand
/// confirmation that UXTU is running before delegating to the real
/// implementation.
/// </summary>
internal static class Guarded
{
    internal static void Run(Action action)
    {
        // The check runs first, so when the host is not detected the action never runs and the
        // caller gets UnauthorizedAccessException.
        UxtuGuard.DemandHostPresent();
        action();
    }

    internal static T Run<T>(Func<T> func)
    {
        UxtuGuard.DemandHostPresent();
        return func();
    }
}
