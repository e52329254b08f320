namespace Bottle.Windows.App.Services;

/// <summary>
/// Numbers are explicit, so reordering members does not change them; Unspecified is 0, the enum's
/// default value.
/// </summary>
internal enum WindowsSignInFailureStage
{
    Unspecified = 0,
    NativeBegin = 1,
    TransactionDecode = 2,
    CredentialStore = 3,
    LocalSettingsCommit = 4,
    BrowserLaunch = 5,
    CallbackBinding = 6,
    NativeCompletion = 7,
    SavedSessionRestore = 8,
    RuntimeCreation = 9,
    WorkspaceCreation = 10,
    WorkspacePresentation = 11,
    WorkspaceResources = 12,
    WorkspaceNavigation = 13,
    WorkspaceComposer = 14,
    WorkspaceDirectory = 15,
    WorkspaceMessages = 16,
    WorkspaceDiagnostics = 17,
    WorkspaceInline = 18,
    WorkspaceChrome = 19,
    WorkspaceDisplay = 20,
    WorkspaceHistory = 21,

    // Bounds of the workspace stages (those after a completed sign-in) that IsWorkspaceFailure
    // reads: they take the numbers of the first and the last of them.
    LocalStateOpen = RuntimeCreation,
    ActiveSchema = WorkspaceHistory,
}
