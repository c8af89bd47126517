/*
 * Checks Config against the fresh data folder that LocalFolderTest sets up, so FWPath starts
 * absent and holds only what a test writes: the packed OTA version, which firmware file names
 * yield a device id, and which values IsJsonValid refuses.
 */
using System.IO;
using Xunit;

namespace ValleTo.Tests
{
    public class ConfigTests : LocalFolderTest
    {
        [Fact]
        public void OTAVersionGivesTwoDigitsForEachPartAfterTheFirst()
        {
            Assert.Equal(1012500, Config.OTAVersion);
        }

        [Fact]
        public void GetJsonDeviceIdReadsField3OfSixFieldBinNames()
        {
            Assert.Empty(Config.GetJsonDeviceId());

            Directory.CreateDirectory(Config.FWPath);
            File.WriteAllText(Path.Combine(Config.FWPath, "SW242Q_MV240QDM.N20_RTK1_8883_MTK1_12.bin"), "");
            File.WriteAllText(Path.Combine(Config.FWPath, "pd_8884_x.bin"), "");
            File.WriteAllText(Path.Combine(Config.FWPath, "SW242Q_MV240QDM.N20_RTK1_8885_MTK1_12.json"), "");

            // Only the first file counts: split on underscores its name has six fields, and field
            // 3, counted from 0, is 8883; the three-field bin and the json file add nothing.
            Assert.Equal(new[] { "8883" }, Config.GetJsonDeviceId());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("N/A")]
        public void IsJsonValidRejectsMissingAndIgnoredValues(string value)
        {
            Assert.False(Config.IsJsonValid(value));
        }
    }
}
