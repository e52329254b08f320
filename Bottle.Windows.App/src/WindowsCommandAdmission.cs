namespace Bottle.Windows.App;

/// <summary>
/// Admission of work captured under one epoch: it stays admitted only while the epoch is unchanged
/// and the caller's own currency check, when one is given, still holds.
/// </summary>
internal static class WindowsCommandAdmission
{
    public static bool Matches(long current, long captured, Func<bool>? admittedCurrent) =>
        current == captured && (admittedCurrent?.Invoke() ?? true);
}
