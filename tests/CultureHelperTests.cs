/*
 * Checks that Translate returns the English text of a key under the default culture and still
 * after switching to Japanese.
 */
using ValleTo.helper;
using Xunit;

namespace ValleTo.Tests
{
    public class CultureHelperTests
    {
        [Fact]
        public void TranslateFallsBackToTheNeutralText()
        {
            const string english = "Oops! Please reconnect the cables to continue.";
            Assert.Equal(english, CultureHelper.Translate("USB_Cable_Disconnect"));

            CultureHelper.SetCulture("ja");

            Assert.Equal(english, CultureHelper.Translate("USB_Cable_Disconnect"));
        }
    }
}
