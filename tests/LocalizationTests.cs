/*
 * Checks the shared static language state of LocalizationManager: how a chosen code is normalized
 * or falls back, that each supported language's right-to-left flag matches, and that the main
 * window's language picker offers exactly the supported codes. The tests all change that static
 * state, so they depend on the assembly-wide setting that turns off parallel test runs.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void ChosenLanguageIsUsedAndUnknownFallsBackToRussian()
        {
            // The setter is expected to trim and lowercase, so " EN " reads back as "en".
            LocalizationManager.CurrentLanguage = " EN ";
            Assert.Equal("en", LocalizationManager.CurrentLanguage);
            string english = LocalizationManager.T("btn_connect");

            // "de" is expected to be unsupported, so the setter stores "ru" and the text for
            // btn_connect changes.
            LocalizationManager.CurrentLanguage = "de";
            Assert.Equal("ru", LocalizationManager.CurrentLanguage);
            Assert.NotEqual(english, LocalizationManager.T("btn_connect"));
            // An unknown key is expected to come back unchanged as the key itself.
            Assert.Equal("no_such_key", LocalizationManager.T("no_such_key"));
        }

        [Fact]
        public void RightToLeftLanguagesAgreeWithTheirFlags()
        {
            foreach (var option in LocalizationManager.SupportedLanguages)
            {
                LocalizationManager.CurrentLanguage = option.Code;
                Assert.Equal(option.Code, LocalizationManager.CurrentLanguage);
                Assert.Equal(option.IsRtl, LocalizationManager.IsCurrentLanguageRtl);
            }
            // IsRtlLanguage is expected to trim and ignore case, but a code with a region part
            // such as "ar-SA" is expected to give false.
            Assert.True(LocalizationManager.IsRtlLanguage(" UR "));
            Assert.False(LocalizationManager.IsRtlLanguage("ar-SA"));
        }

        [Fact]
        public void PickerOffersTheSupportedLanguages()
        {
            // SourceDir works from this source file's compile-time path, so the XAML is read from
            // the src folder beside tests, not from the build output.
            string xaml = Path.Combine(SourceDir(), "MainWindow.xaml");
            // Each element whose Click handler is LanguageOptionButton_Click counts as one offered
            // language, named by its Tag; both sides are sorted so their order does not matter.
            var offered = XDocument.Load(xaml).Descendants()
                .Where(e => (string)e.Attribute("Click") == "LanguageOptionButton_Click")
                .Select(e => (string)e.Attribute("Tag")).OrderBy(c => c);
            Assert.Equal(LocalizationManager.SupportedLanguages.Select(l => l.Code).OrderBy(c => c), offered);
        }

        private static string SourceDir([System.Runtime.CompilerServices.CallerFilePath] string path = "") =>
            Path.Combine(Path.GetDirectoryName(path), "..", "src");
    }
}
