/*
 * Tags exceptions with the sign-in stage where they arose, using a private object key in
 * Exception.Data, and turns that tag plus an HResult into a support code. At and AtAsync run an
 * action and tag whatever it throws before rethrowing it unchanged.
 */
namespace Bottle.Windows.App.Services;

internal static class WindowsSignInFailure
{
    private static readonly object StageKey = new();

    internal static void Mark(Exception error, WindowsSignInFailureStage stage)
    {
        // The first mark wins, so outer stages never overwrite the innermost stage; failures
        // writing Data are ignored.
        try { if (!error.Data.Contains(StageKey)) error.Data[StageKey] = stage; }
        catch { }
    }

    internal static string SupportCode(Exception error)
    {
        WindowsSignInFailureStage stage = WindowsSignInFailureStage.Unspecified;
        try
        {
            if (error.Data[StageKey] is WindowsSignInFailureStage recorded
                && Enum.IsDefined(recorded)) stage = recorded;
        }
        catch { }
        // For the storage wrapper exceptions, the inner error's HResult is reported instead of the
        // wrapper's own.
        int hresult = error is WindowsLockedSessionReadUnavailableException
            or WindowsLockedSessionWriteUnavailableException
            or WindowsLockedAttemptReadUnavailableException
            ? error.InnerException?.HResult ?? error.HResult : error.HResult;
        // For example, stage 3 with HResult -1 formats as "S03-FFFFFFFF".
        return $"S{(int)stage:00}-{unchecked((uint)hresult):X8}";
    }

    internal static bool IsWorkspaceFailure(Exception error)
    {
        try
        {
            // Matches stages whose underlying values lie between LocalStateOpen and ActiveSchema,
            // inclusive.
            return error.Data[StageKey] is WindowsSignInFailureStage stage
                and >= WindowsSignInFailureStage.LocalStateOpen
                and <= WindowsSignInFailureStage.ActiveSchema;
        }
        catch { return false; }
    }

    internal static T At<T>(WindowsSignInFailureStage stage, Func<T> action)
    {
        try { return action(); }
        catch (Exception error) { Mark(error, stage); throw; }
    }

    internal static async Task AtAsync(
        WindowsSignInFailureStage stage, Func<Task> action)
    {
        try { await action(); }
        catch (Exception error) { Mark(error, stage); throw; }
    }
}
