using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace Bottle.Windows.App;

/// <summary>
/// The program's start (the XAML-generated Main is off). Bottle runs as one instance: a later
/// launch, app link or notification activation is handed to the running instance, which brings
/// its window forward.
/// </summary>
public static class Program
{
    private const string InstanceKey = "Bottle.Windows.App.Main";

    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(start =>
        {
            var queue = DispatcherQueue.GetForCurrentThread();
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(queue));
            var app = new App();
            // Redirected activations arrive on a background thread; they are handled on the UI
            // thread, where the app's windows live.
            AppInstance.GetCurrent().Activated += (_, activation) =>
                queue.TryEnqueue(() => _ = app.HandleRedirectedActivationAsync(activation));
        });
        // App sets Environment.ExitCode before it exits (a redirected secondary instance).
    }

    /// <summary>
    /// Registers this process as the Bottle instance, or, when another process already holds the
    /// registration, hands it this activation and returns the exit code for this process.
    /// </summary>
    internal static int? RedirectIfSecondary(AppActivationArguments activation)
    {
        var primary = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (primary.IsCurrent) return null;
        // The running instance may take the foreground when it handles the activation.
        AllowSetForegroundWindow(primary.ProcessId);
        try
        {
            // The redirection is awaited on a worker thread while this STA thread keeps pumping
            // COM calls, so the call cannot deadlock on the UI thread.
            var redirected = CreateEvent(IntPtr.Zero, true, false, null);
            try
            {
                Exception? failure = null;
                _ = Task.Run(() =>
                {
                    try { primary.RedirectActivationToAsync(activation).AsTask().Wait(); }
                    catch (Exception error) { failure = error; }
                    finally { SetEvent(redirected); }
                });
                _ = CoWaitForMultipleObjects(0, Infinite, [redirected], 1, out _);
                return failure is null ? 0 : 1;
            }
            finally { CloseHandle(redirected); }
        }
        catch (Exception)
        {
            return 1;
        }
    }

    /// <summary>
    /// Shows the window and brings it in front of the other windows.
    /// </summary>
    internal static void ActivateForeground(Window window)
    {
        window.Activate();
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
    }

    private const uint Infinite = 0xFFFFFFFF;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string? name);

    [DllImport("kernel32.dll")]
    private static extern bool SetEvent(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("ole32.dll")]
    private static extern uint CoWaitForMultipleObjects(uint flags, uint timeout, IntPtr[] handles, uint count, out uint index);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
}
