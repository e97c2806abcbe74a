/*
 * Reads and writes Windows registry values: a per-user startup entry, the OS upgrade compatibility
 * results under the local machine AppCompatFlags keys, and a .NET Framework release check. Local
 * machine reads go through RetrieveBitSpecificKey, which tries the 32-bit registry view before the
 * 64-bit one. Most readers catch every exception, log it through TelemetryManager and return a
 * default value. When the compatibility status reads blocked, IsOSUpdateCompatible flattens the
 * status key's whole subtree into a string dictionary and logs it as JSON, together with the block
 * string. AddStartupRegKey and RemoveStartupRegKey write and delete one value, named
 * Constants.InstallerName, under the current user's Run key.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelraVik.Helpers
{
    public static class RegKeyManager
    {
        private const string _appraiserLastRunLocation =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Appraiser\RunResults\LastRun";
        private const string _appraiserRunEndTimestampValueName =
            "RunEndTimestamp";
        private const string _incompatibilityCheckRunDateValueName =
            "DataRelDate";
        private const string _osUpdateAppraiserLocation =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Appraiser";
        private const string _osUpdateCompatibilityBlockReasonLocation =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Appraiser\GWX";
        private const string _osUpdateCompatibilityBlockReasonValueName =
            "SdbEntries";
        private const string _osUpdateCompatibilityCheckKeyLocation =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators\19H1";
        private const string _osUpdateCompatibilityCheckValueName =
            "GStatus";
        /// <summary>
        /// Stripped from full key names in AddRegistryValues so that dictionary keys are relative
        /// to CurrentVersion.
        /// </summary>
        private const string _regPrefixToIgnore =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\";
        private const string _runOnStartRegistryKeyLocation =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Opens the path in either registry view and flattens it into regValues; a missing key
        /// gives a null handle, which the overload below ignores.
        /// </summary>
        private static void AddRegistryValues(string path, Dictionary<string, string> regValues)
        {
            try
            {
                using (RegistryKey regKey = RetrieveBitSpecificKey(path))
                {
                    AddRegistryValues(regKey, regValues);
                }
            }
            catch (Exception e)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
            }
        }

        /// <summary>
        /// Walks depth first, adding every subkey's values before this key's own values. Each key
        /// name becomes the prefix, with backslashes turned into underscores. For example, the
        /// value GStatus under
        /// ...\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators\19H1 is
        /// stored as "AppCompatFlags_TargetVersionUpgradeExperienceIndicators_19H1_GStatus".
        /// </summary>
        private static void AddRegistryValues(RegistryKey key, Dictionary<string, string> regValues)
        {
            if (key == null)
            {
                return;
            }

            try
            {
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using (var subKey = key.OpenSubKey(subKeyName))
                    {
                        AddRegistryValues(subKey, regValues);
                    }
                }

                // A duplicate flattened name makes Add throw. The catch below logs it and skips
                // this key's remaining values, while the calling level carries on with its next
                // subkey.
                foreach (var valueName in key.GetValueNames())
                {
                    var keyName = $"{key.Name.Replace(_regPrefixToIgnore, "").Replace(@"\", "_")}_{valueName}";
                    var value = key.GetValue(valueName);
                    // String values are stored as they are. Any other registry type, such as DWORD
                    // or binary, is serialized with JsonHelper.ToJson.
                    var strValue = (value as string) ?? JsonHelper.ToJson(value);

                    regValues.Add(keyName, strValue);
                }
            }
            catch (Exception e)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
            }
        }

        /// <summary>
        /// Returns the key from the 32-bit view if it exists there, otherwise from the 64-bit view,
        /// or null if neither has it. The caller owns the returned handle and must dispose it. The
        /// base keys can be disposed here because an opened subkey keeps its own handle.
        /// </summary>
        private static RegistryKey RetrieveBitSpecificKey(string keyLocation)
        {
            using (RegistryKey localKey32 =
                RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            {
                using (RegistryKey localKey64 =
                    RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    RegistryKey regKey32 = localKey32.OpenSubKey(keyLocation);
                    // The 64-bit view is opened only when the 32-bit one lacks the key, so no
                    // handle is left undisposed.
                    RegistryKey regKey64 = regKey32 == null ? localKey64.OpenSubKey(keyLocation) : null;

                    return regKey32 ?? regKey64;
                }
            }
        }

        /// <summary>
        /// Any existing value of the same name is overwritten. Exceptions are not caught and reach
        /// the caller.
        /// </summary>
        public static void AddStartupRegKey(PageType? startPage = null, bool osUpdate = false)
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(_runOnStartRegistryKeyLocation, true))
            {
                // Example result: "\"<exe path>\" -cv <cv> -startpage Foo -osupdate" when both
                // options are given. The path is quoted, since it may contain spaces.
                var exeLoc = "\"" + Assembly.GetExecutingAssembly().Location + "\" -cv " + TelemetryManager.Instance.CorrelationVector;

                if (startPage != null)
                {
                    // The nullable enum is formatted through ToString, so the start page name
                    // appears in the command line.
                    exeLoc += $" -startpage {startPage}";
                }

                if (osUpdate)
                {
                    exeLoc += " -osupdate";
                }

                registryKey.SetValue(Constants.InstallerName, exeLoc);
            }
        }

        /// <summary>
        /// Deletes only if the value exists, so calling this twice is harmless. Every exception
        /// goes to the caller's handler instead of being thrown.
        /// </summary>
        public static void RemoveStartupRegKey(Action<Exception> exceptionHandler)
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(_runOnStartRegistryKeyLocation, true))
                {
                    if (registryKey.GetValueNames().Contains(Constants.InstallerName))
                    {
                        registryKey.DeleteValue(Constants.InstallerName);
                    }
                }
            }
            catch (Exception e)
            {
                exceptionHandler(e);
            }
        }

        public static long GetAppraiserLastRunEndTimestamp()
        {
            // -1 is returned when the key or value is missing, or when reading fails.
            long timestamp = -1;

            try
            {
                using (var regKey = RetrieveBitSpecificKey(_appraiserLastRunLocation))
                {
                    if (regKey != null && regKey.GetValueNames().Contains(_appraiserRunEndTimestampValueName))
                    {
                        // The unboxing cast only succeeds for a QWORD value. Any other type throws
                        // InvalidCastException, which is logged, and the result stays -1.
                        timestamp = (long)regKey.GetValue(_appraiserRunEndTimestampValueName);
                    }
                }
            }
            catch (Exception e)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
            }

            return timestamp;
        }

        public static string GetOSCompatBlockString()
        {
            string blockString = string.Empty;

            try
            {
                using (var regKey = RetrieveBitSpecificKey(_osUpdateCompatibilityBlockReasonLocation))
                {
                    if (regKey != null && regKey.GetValueNames().Contains(_osUpdateCompatibilityBlockReasonValueName))
                    {
                        // The as cast yields null rather than empty when the value is not a
                        // string.
                        blockString = regKey.GetValue(_osUpdateCompatibilityBlockReasonValueName) as string;
                    }
                }
            }
            catch (Exception e)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
            }

            return blockString;
        }

        /// <summary>
        ///  Gets the OS compatibility check string from registry and reports the details when blocked.
        /// </summary>
        /// <returns>True if compatibility check passes or if registry key not found,
        /// False if compatibility is blocked.</returns>
        public static bool IsOSUpdateCompatible()
        {
            // Defaults to compatible, so a missing key, a missing value, or a parse or cast
            // failure all leave the result true.
            bool isCompatible = true;

            try
            {
                using (var regKey = RetrieveBitSpecificKey(_osUpdateCompatibilityCheckKeyLocation))
                {
                    if (regKey != null && regKey.GetValueNames().Contains(_osUpdateCompatibilityCheckValueName))
                    {
                        var value = (string)regKey.GetValue(_osUpdateCompatibilityCheckValueName);
                        // Only a status of exactly 0 counts as blocked. For example, "0" gives
                        // false, while "2" or "-1" gives true.
                        isCompatible = (int.Parse(value) != 0);
                    }
                }

                // Logging happens inside the try block. If it throws, the exception is logged and
                // false is still returned.
                if (!isCompatible)
                {
                    // If OS update is not compatible, store all keys and values under the compatibility check key.
                    Dictionary<string, string> regValues = new Dictionary<string, string>();
                    AddRegistryValues(_osUpdateCompatibilityCheckKeyLocation, regValues);

                    TelemetryManager.Instance.LogOsIncompatible(
                        RegKeyManager.GetOSCompatBlockString(),
                        JsonHelper.ToJson(regValues),
                        string.Empty);
                }
            }
            catch (Exception e)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
            }

            return isCompatible;
        }

        public static bool IsSupportedDotNetFrameworkVersion()
        {
            // Registry.LocalMachine uses the process's default registry view, not
            // RetrieveBitSpecificKey. A non-integer Release value throws InvalidCastException,
            // which is not caught here.
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                var releaseKey = (int?)ndpKey?.GetValue("Release");

                // If the key or value is missing, releaseKey is null and the lifted comparison
                // yields false.
                return releaseKey >= 393295;
            }
        }
    }
}
