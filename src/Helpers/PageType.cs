/*
 * Names each screen the installer can show; TelemetryManager sends these names as strings in
 * page-action and installer-closed events.
 */
namespace MelraVik.Helpers
{
    public enum PageType
    {
        SplashScreen,
        OSUpdateRequest,
        OSIncompatible,
        OSUpdate,
        OSUpdateFailed,
        OSUpdateRejection,
        AgreementAcceptance,
        OSUpdateSuccess,
        UserAgreement,
        AppInstall,
        Closing,
        Error,
        AppraiserRun,
        Win32Service
    }
}
