/*
 * Looks up localized strings and the EULA stream from resources embedded in the executing
 * assembly. The single instance builds an ordered list of resource managers once, for the UI
 * culture current at first use: the exact culture, then a fallback culture from a fixed table,
 * then the culture-less default. GetString returns the first non-empty match in that order. EULA
 * lookup instead walks the culture's parent chain for a matching .rtf resource and ends at an
 * English default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;

namespace MelraVik.Helpers
{
    public class LocalizationHelper
    {
        /// <summary>
        /// Names are prefix + culture with '-' replaced by '_' + RESOURCE_NAME, e.g.
        /// "MelraVik.Localization.en_GB.InstallerStrings". DEFAULT_RESOURCE_NAME names the
        /// culture-less default.
        /// </summary>
        private const string RESOURCE_PREFIX = "MelraVik.Localization.";
        private const string RESOURCE_NAME = ".InstallerStrings";
        private const string DEFAULT_RESOURCE_NAME = RESOURCE_PREFIX + "InstallerStrings";

        private List<ResourceManager> _resourceManagers = new List<ResourceManager>();

        // See http://www.unicode.org/repos/cldr-tmp/trunk/diff/supplemental/likely_subtags.html
        private static readonly IReadOnlyDictionary<string, string> _fallbackCultures =
            new Dictionary<string, string>
            {
                { "en-AU", "en-GB" }, { "en-CA", "en-GB" }, { "en-IE", "en-GB" }, { "en-NZ", "en-GB" }, { "en-SA", "en-GB" },
                { "en-SG", "en-GB" }, { "zh-HK", "zh-TW" }, { "af",    "af-ZA" }, { "ar",    "ar-SA" }, { "az",    "az-Latn-AZ" },
                { "bg",    "bg-BG" }, { "bs",    "bs-Latn-BA" }, { "ca",    "ca-ES" }, { "cs",    "cs-CZ" }, { "cy",    "cy-GB" },
                { "da",    "da-DK" }, { "de",    "de-DE" }, { "el",    "el-GR" }, { "es",    "es-MX" }, { "et",    "et-EE" },
                { "fa",    "fa-IR" }, { "fi",    "fi-FI" }, { "fil",   "fil-PH" }, { "fr",    "fr-FR" }, { "gl",    "gl-ES" },
                { "he",    "he-IL" }, { "hi",    "hi-IN" }, { "hr",    "hr-HR" }, { "hu",    "hu-HU" }, { "id",    "id-ID" },
                { "is",    "is-IS" }, { "it",    "it-IT" }, { "ja",    "ja-JP" }, { "ka",    "ka-GE" }, { "kk",    "kk-KZ" },
                { "ko",    "ko-KR" }, { "lt",    "lt-LT" }, { "lv",    "lv-LV" }, { "ms",    "ms-MY" }, { "nb",    "nb-NO" },
                { "nl",    "nl-NL" }, { "nn",    "nn-NO" }, { "pl",    "pl-PL" }, { "pt",    "pt-PT" }, { "qps",   "qps-ploc" },
                { "ro",    "ro-RO" }, { "ru",    "ru-RU" }, { "sk",    "sk-SK" }, { "sl",    "sl-SI" }, { "sq",    "sq-AL" },
                { "sr",    "sr-Latn-RS" }, { "sv",    "sv-SE" }, { "th",    "th-TH" }, { "tr",    "tr-TR" }, { "uk",    "uk-UA" },
                { "vi",    "vi-VN" }, { "zh",    "zh-CN" }
            };

        /// <summary>
        /// Tries the full culture name first, then the two-letter language. de-AT is not in the
        /// table, so de gives de-DE, while en-AU maps directly to en-GB. Returns null when neither
        /// is listed.
        /// </summary>
        internal static string GetFallbackCulture(CultureInfo cultureInfo)
        {
            string alternate;
            if (!_fallbackCultures.TryGetValue(cultureInfo.Name, out alternate))
            {
                _fallbackCultures.TryGetValue(cultureInfo.TwoLetterISOLanguageName, out alternate);
            }

            return alternate;
        }

        /// <summary>
        /// Adds a manager only when the assembly has a matching .resources entry (compared ignoring
        /// case), so the list holds only resource sets that exist.
        /// </summary>
        private static void AddResourceManager(List<ResourceManager> managers, string[] resourceNames, string resourceName)
        {
            if (resourceNames.Any(s => s.Equals(resourceName + ".resources", StringComparison.OrdinalIgnoreCase)))
            {
                managers.Add(new ResourceManager(resourceName, Assembly.GetExecutingAssembly()));
            }
        }

        /// <summary>
        /// Null means the current UI culture. For en-AU the list is en_AU, then en_GB, then the
        /// default, each only if it is embedded. A fallback equal to the culture's own name, such
        /// as de-DE for de-DE, is skipped so that no set is added twice.
        /// </summary>
        internal static List<ResourceManager> GetResourceManagers(CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
            {
                cultureInfo = CultureInfo.CurrentUICulture;
            }

            var managers = new List<ResourceManager>();
            var resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            AddResourceManager(managers, resourceNames, RESOURCE_PREFIX + cultureInfo.Name.Replace('-', '_') + RESOURCE_NAME);

            string alternateCulture = GetFallbackCulture(cultureInfo);
            if (!string.IsNullOrEmpty(alternateCulture) && alternateCulture != cultureInfo.Name)
            {
                AddResourceManager(managers, resourceNames, RESOURCE_PREFIX + alternateCulture.Replace('-', '_') + RESOURCE_NAME);
            }

            AddResourceManager(managers, resourceNames, DEFAULT_RESOURCE_NAME);

            return managers;
        }

        private static LocalizationHelper _instance;
        public static LocalizationHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LocalizationHelper();
                }

                return _instance;
            }
        }

        /// <summary>
        /// The resource managers are fixed here, so changing the UI culture after the first use of
        /// Instance does not affect lookups.
        /// </summary>
        protected LocalizationHelper()
        {
            _resourceManagers = GetResourceManagers(CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Returns the first non-empty string in culture, fallback, default order, skipping any
        /// manager that throws. An unknown id yields an empty string, which LocalizationConverter
        /// treats as having no translation.
        /// </summary>
        public string GetString(string stringId)
        {
            foreach (ResourceManager rm in _resourceManagers)
            {
                try
                {
                    string str = rm.GetString(stringId);
                    if (!string.IsNullOrEmpty(str))
                    {
                        return str;
                    }
                }
                catch
                {
                    // Try the next one
                }
            }

            return string.Empty;
        }

        public Stream GetEulaStream(CultureInfo cultureInfo)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(GetEulaResourceName(cultureInfo));
        }

        /// <summary>
        /// Looks among MelraVik.Eula.* resources for names ending in .&lt;culture name&gt;.rtf,
        /// keeping hyphens, unlike the string resources. For fr-CA it tries .fr-CA.rtf, then
        /// .fr.rtf, and stops before the invariant culture. With no match, or with a null culture,
        /// the English EULA name is returned.
        /// </summary>
        internal string GetEulaResourceName(CultureInfo cultureInfo)
        {
            var resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(s => s.StartsWith("MelraVik.Eula.", StringComparison.OrdinalIgnoreCase));

            string eulaResourceName = null;

            for (; cultureInfo != null && cultureInfo != CultureInfo.InvariantCulture; cultureInfo = cultureInfo.Parent)
            {
                eulaResourceName = resourceNames.FirstOrDefault(r => r.EndsWith("." + cultureInfo.Name + ".rtf", StringComparison.OrdinalIgnoreCase));
                if (eulaResourceName != null)
                {
                    return eulaResourceName;
                }
            }

            return "MelraVik.Eula.en.rtf";
        }
    }
}
