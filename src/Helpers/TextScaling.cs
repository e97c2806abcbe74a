using Microsoft.Win32;

namespace MelraVik.Helpers
{
    /// <summary>
    /// Applies the user's "make text bigger" setting, a percentage, to font sizes.
    /// </summary>
    public static class TextScaling
    {
        private const string _accessibilityKeyLocation = @"Software\Microsoft\Accessibility";
        private const string _textScaleFactorValueName = "TextScaleFactor";

        public static double GetScaledFontSize(double fontSize)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_accessibilityKeyLocation))
            {
                var textScaleFactor = (int)(key?.GetValue(_textScaleFactorValueName) ?? 100);

                return fontSize * textScaleFactor / 100;
            }
        }
    }
}
