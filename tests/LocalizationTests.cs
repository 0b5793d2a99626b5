/*
 * Checks that Localization picks an explicit language, falls back to English for an unknown code,
 * and uses the UI culture when given null.
 */
using System.Globalization;
using Xunit;

namespace VBrowserLauncher.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void InitChoosesLanguageAndGetFormats()
        {
            Localization.Init("de");
            Assert.Equal("Abbrechen", Localization.Get("cancel"));
            Assert.Equal("Version 3.1", Localization.Get("version", "3.1"));
            Assert.Equal("no_such_key", Localization.Get("no_such_key"));

            Localization.Init("xx");
            Assert.Equal("Cancel", Localization.Get("cancel"));

            // The culture is restored in finally so later tests keep their own.
            CultureInfo ui = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
                Localization.Init(null);
                Assert.Equal("キャンセル", Localization.Get("cancel"));
            }
            finally { CultureInfo.CurrentUICulture = ui; }
        }
    }
}
