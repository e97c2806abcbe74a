/*
 * Checks how localized text is found: cultures fall back to a chosen sibling culture, missing
 * cultures end at an embedded default, missing keys give an empty string, error page texts fall
 * back to generic ones, and the agreement file is looked up through culture parents with English
 * as the default.
 */
using System.Globalization;
using System.IO;
using MelraVik.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    public class LocalizationHelperTests
    {
        [Fact]
        public void StringsComeFromTheEmbeddedDefaultWhenTheCultureHasNone()
        {
            // en-AU and de-AT each map to one fixed culture of their language.
            Assert.Equal("en-GB", LocalizationHelper.GetFallbackCulture(new CultureInfo("en-AU")));
            Assert.Equal("de-DE", LocalizationHelper.GetFallbackCulture(new CultureInfo("de-AT")));

            // Neither de-AT nor de-DE ships strings, so only the culture-less default is searched.
            Assert.Single(LocalizationHelper.GetResourceManagers(new CultureInfo("de-AT")));
            // The English text comes from the culture-less default resources.
            Assert.Equal("Close", LocalizationHelper.Instance.GetString("CloseButtonText"));
            // A missing key gives an empty string, not null or an exception.
            Assert.Equal(string.Empty, LocalizationHelper.Instance.GetString("NoSuchString"));
        }

        [Fact]
        public void ErrorPageTextsFallBackToTheGenericOnes()
        {
            Assert.Equal("Not enough space", new ExceptionFormatter(ExceptionType.AppInstallDiskSpace).ErrorPageTitle);
            // UnknownPage has no title of its own, so the generic title is returned.
            Assert.Equal(LocalizationHelper.Instance.GetString("ErrorPageTitleText"), new ExceptionFormatter(ExceptionType.UnknownPage).ErrorPageTitle);
        }

        [Theory]
        [InlineData("en-GB")]
        [InlineData("fr-CA")]
        public void AgreementIsFoundThroughTheCultureParentsOrTheEnglishDefault(string culture)
        {
            // en-GB reaches the English file through its parent culture; fr-CA has none, so the
            // English default is used.
            Assert.Equal("MelraVik.Eula.en.rtf", LocalizationHelper.Instance.GetEulaResourceName(new CultureInfo(culture)));

            using (var reader = new StreamReader(LocalizationHelper.Instance.GetEulaStream(new CultureInfo(culture))))
            {
                // The stream holds RTF text, checked by its opening control word.
                Assert.StartsWith(@"{\rtf1", reader.ReadToEnd());
            }
        }
    }
}
