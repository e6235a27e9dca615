using System.Globalization;
using System.Threading;
using VelvoRa;
using Xunit;

namespace Tests
{
    public class VelvoRaTests
    {
        static string InCulture(string culture, System.Func<string> call)
        {
            // The previous UI culture is restored even if the call throws, so other tests keep
            // theirs.
            var before = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try { return call(); }
            finally { Thread.CurrentThread.CurrentUICulture = before; }
        }

        [Fact]
        public void LocalizedStringFollowsTheUiCulture()
        {
            Assert.Equal("Do Not Disturb", InCulture("en-US", () => Localization.GetLocalizedString("DoNotDisturb")));
            Assert.Equal("Ne pas déranger", InCulture("fr-FR", () => Localization.GetLocalizedString("DoNotDisturb")));
            // de-DE and fr-CA fall back to English, and an unknown key comes back unchanged.
            Assert.Equal("Do Not Disturb", InCulture("de-DE", () => Localization.GetLocalizedString("DoNotDisturb")));
            Assert.Equal("Do Not Disturb", InCulture("fr-CA", () => Localization.GetLocalizedString("DoNotDisturb")));
            Assert.Equal("NoSuchKey", InCulture("fr-FR", () => Localization.GetLocalizedString("NoSuchKey")));
        }

        [Fact]
        public void LocalizedTextGoesBackToItsKey()
        {
            // English or French text maps back to its key, and unmatched text is returned as it
            // is.
            Assert.Equal("Offline", Localization.GetEnUsStringFromLocalizedString("Offline"));
            Assert.Equal("DoNotDisturb", Localization.GetEnUsStringFromLocalizedString("Do Not Disturb"));
            Assert.Equal("DoNotDisturb", Localization.GetEnUsStringFromLocalizedString("Ne pas déranger"));
            Assert.Equal("Nicht stören", Localization.GetEnUsStringFromLocalizedString("Nicht stören"));
        }
    }
}
