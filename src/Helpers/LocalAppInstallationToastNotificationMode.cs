namespace MelraVik.Helpers
{
    /// <summary>
    /// The store's toast modes, in the store enum's order, so that a cast maps one onto the other.
    /// </summary>
    public enum LocalAppInstallationToastNotificationMode
    {
        Default,
        Toast,
        ToastWithoutPopup,
        NoToast
    }
}
