namespace MelraVik.Helpers
{
    /// <summary>
    /// Enumerates user choices and app events that LogUserAction reports by name. Values start at 0
    /// and rise by one in declaration order, so inserting a member renumbers those after it.
    /// </summary>
    public enum UserAction
    {
        AppLaunched = 0,
        InstalledAppLaunched,
        OsUpdateStarted,
        OsUpdateRefused,

        LearnMoreClicked,
        CompatibilityCheckCanceled,
        StartOnRebootDenied,

        InstallDenied,

        EnableWin32ServicesRequested,
        EnableWin32ServicesCanceled,
        EnableWin32ServicesAccepted,

        RestartNow,
        RestartLater,

        PauseInstall,
        ResumeInstall
    }
}
