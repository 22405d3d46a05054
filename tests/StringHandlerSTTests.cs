/*
 * Checks that GetString returns the English text for both en-US and de-DE. The thread's UI culture
 * is swapped in and restored in finally, so later tests on the thread keep their own culture.
 */
using System.Globalization;
using System.Resources;
using System.Threading;
using Xunit;

namespace SWFWUpdater.Tests
{
    public class StringHandlerSTTests
    {
        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void GetString_GivesTheEnglishTextForTheThreadsCulture(string culture)
        {
            var stringHandler = StringHandlerST.Instance;
            // This sets ResManager on the shared singleton, so it stays set for any later test.
            stringHandler.ResManager = new ResourceManager("SWFWUpdater.Strings.SWFWUpdater", typeof(StringHandlerST).Assembly);
            var savedCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                // For de-DE to pass, the lookup must fall back to the neutral English resources
                // for this key.
                Assert.Equal("Unable to download %FILE%", stringHandler.GetString("ErrUnableToDownload"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = savedCulture;
            }
        }
    }
}
