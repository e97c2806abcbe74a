namespace MelraVik.Helpers
{
    /// <summary>
    /// Lists HResult used by ApplicationPlatform.
    /// </summary>
    internal static class HResult
    {
        /// <summary>
        /// Severity bit plus facility 7 in the upper half; compared against the masked value, not
        /// used as a flag.
        /// </summary>
        private const int FACILITY_WIN32 = unchecked((int)0x80070000);
        private const int HRESULT_MASK = unchecked((int)0xFFFF0000);
        private const int HRESULT_CODE_MASK = 0xFFFF;

        public const int S_OK = 0;
        public const int E_BOUNDS = unchecked((int)0x8000000B);
        public const int E_FAIL = unchecked((int)0x80004005);

        // Error codes re-mapped to be HResults.
        public const int ERROR_ACCESS_DENIED = unchecked((int)0x80070005);
        public const int ERROR_DISK_FULL = unchecked((int)0x80070070);
        public const int ERROR_SERVICE_DISABLED = unchecked((int)0x80070422);
        public const int ERROR_INSTALL_OUT_OF_DISK_SPACE = unchecked((int)0x80073CF4);
        public const int ERROR_INSTALL_FIREWALL_SERVICE_NOT_RUNNING = unchecked((int)0x80073D0A);
        public const int ERROR_WINHTTP_TIMEOUT = unchecked((int)0x80072EE2);
        public const int ERROR_WINHTTP_NAME_NOT_RESOLVED = unchecked((int)0x80072EE7);
        public const int ERROR_WINHTTP_CANNOT_CONNECT = unchecked((int)0x80072EFD);
        public const int ERROR_WINHTTP_CONNECTION_ERROR = unchecked((int)0x80072EFE);
        public const int ERROR_WINHTTP_SECURE_FAILURE = unchecked((int)0x80072F8F);

        // Extended HResults from .NET exception.
        public const int COR_E_INVALIDOPERATION = unchecked((int)0x80131509);

        // Download Manager.
        public const int HTTP_E_STATUS_NOT_FOUND = unchecked((int)0x80190194);
        public const int WU_E_PT_ENDPOINT_UNREACHABLE = unchecked((int)0x80240438);
        public const int WU_E_PT_SOAPCLIENT_SOAPFAULT = unchecked((int)0x80244007); // SOAP fault coming from the server.
        public const int INSTALL_AGENT_E_PREFERRED_PACKAGE_NOT_FOUND = unchecked((int)0x803FB103);
        public const int INSTALL_AGENT_E_ACQUISITION_WU_SCAN_EMPTY = unchecked((int)0x803FB005);

        // Delivery Optimization (System.UpdateClient.DeliveryOptimization.DoJob.DownloadToFileAsync).
        public const int DO_E_BLOCKED_BY_NO_NETWORK = unchecked((int)0x80D03805);
        // EndPoint Mapper (System.UpdateClient.PrivateProtocols.MPCClient.SendMetadataInfo).
        public const int EPT_NT_NOT_REGISTERED = unchecked((int)0xC0020036);

        // XBST.
        public const int XI_E_REGION_NOT_SUPPORTED = unchecked((int)0xA0010001);

        /// <summary>
        /// Gets the Win32 equivalent Win32 error code for an HResult.
        /// </summary>
        /// <param name="hresult">HResult.</param>
        /// <returns>Win32 error code equivalent.</returns>
        public static int ToWin32ErrorCode(int hresult)
        {
            // A value is a Win32-wrapped HResult when its upper 16 bits equal 0x8007, e.g.
            // 0x80070005 masks to 0x80070000.
            if ((hresult & HRESULT_MASK) == FACILITY_WIN32)
            {
                // Keeps only the low 16 bits, so 0x80070005 becomes 5 and 0x80070422 becomes
                // 0x422.
                return hresult & HRESULT_CODE_MASK;
            }
            else if (hresult == 0)
            {
                // Zero maps to zero so success stays success in both directions.
                return 0;
            }
            else
            {
                // We don't know how to convert it, return ERROR_INVALID_PARAMETER.
                return 0x57;
            }
        }

        /// <summary>
        /// Gets the HResult equivalent for a Win32 error code.
        /// </summary>
        /// <param name="win32Error">Win32 error code.</param>
        /// <returns>HResult equivalent.</returns>
        public static int FromWin32ErrorCode(int win32Error)
        {
            // Any bit set in the upper 16 bits means the value is passed back as is, including
            // codes from other facilities such as 0x80190194.
            if ((win32Error & HRESULT_MASK) != 0)
            {
                // This is already an HRESULT.
                return win32Error;
            }
            else if (win32Error == 0)
            {
                return S_OK;
            }
            else
            {
                // Sets severity and facility bits, so 5 becomes 0x80070005; this round-trips with
                // ToWin32ErrorCode only for codes up to 0xFFFF.
                return win32Error | FACILITY_WIN32;
            }
        }
    }
}
