/*
 * Feeds UpdateCreator device settings parsed into Info and reads the outcome from the shared
 * JsonModel.Instance. Because that singleton outlives each construction, the test checks both that
 * a full set of settings is copied and that later constructions put back every default instead of
 * keeping earlier values.
 */
using System.IO;
using Newtonsoft.Json;
using ValleTo.model;
using ValleTo.update;
using Xunit;

namespace ValleTo.Tests
{
    public class UpdateCreatorTests : LocalFolderTest
    {
        /// <summary>
        /// devices must be empty or start with a comma, since it is appended after the hub field
        /// inside the devices object.
        /// </summary>
        private static Info Read(string devices)
        {
            return JsonConvert.DeserializeObject<Info>("{\"devices\":{\"model_name\":\"SW242Q\",\"hub\":\"RTK4\"" + devices + "}}");
        }

        private static void AssertDefaults()
        {
            JsonModel json = JsonModel.Instance;
            Assert.False(json.TBTSupport);
            Assert.Equal(32, json.scalerStartBank);
            Assert.Equal("20F8FE", json.scalerFlagAddress);
            Assert.Equal(3, json.flashByte);
            Assert.Equal("100K", json.ispSpeed);
            Assert.Equal(-1, json.pdGpio);
            Assert.False(json.pdGpioConfig);
            Assert.Equal(0, json.pinShare);
            Assert.Equal(0, json.gpoValue);
            Assert.Equal("0", json.serverVersionPD2);
            Assert.Equal("", json.filePathDMC);
            Assert.Equal("", json.filePathGR);
        }

        [Fact]
        public void ConstructorCopiesTheSettingsOrPutsBackTheDefaults()
        {
            // The DMC and GR file names come back as full paths under FWPath, so both files are
            // created there first.
            Directory.CreateDirectory(Config.FWPath);
            File.WriteAllText(Path.Combine(Config.FWPath, "dmc.bin"), "");
            File.WriteAllText(Path.Combine(Config.FWPath, "gr.bin"), "");

            new UpdateCreator(Read(",\"tbt_support\":true,\"scaler_start_bank\":48,\"scaler_flag_address\":\"30F8FE\"," +
                "\"flash_byte\":4,\"isp_speed\":\"400K\",\"pd_gpio\":5,\"pd_gpio_config\":true,\"pin_share\":2," +
                "\"gpo_value\":1,\"pd2_version\":\"7\",\"dmc_file_name\":\"dmc.bin\",\"gr_file_name\":\"gr.bin\""));

            JsonModel json = JsonModel.Instance;
            Assert.True(json.TBTSupport);
            Assert.Equal(48, json.scalerStartBank);
            Assert.Equal("30F8FE", json.scalerFlagAddress);
            Assert.Equal(4, json.flashByte);
            Assert.Equal("400K", json.ispSpeed);
            Assert.Equal(5, json.pdGpio);
            Assert.True(json.pdGpioConfig);
            Assert.Equal(2, json.pinShare);
            Assert.Equal(1, json.gpoValue);
            Assert.Equal("7", json.serverVersionPD2);
            Assert.Equal(Path.Combine(Config.FWPath, "dmc.bin"), json.filePathDMC);
            Assert.Equal(Path.Combine(Config.FWPath, "gr.bin"), json.filePathGR);

            // An n/a DMC file name, with nothing else set, leaves every value at its default,
            // undoing all of the first construction.
            new UpdateCreator(Read(",\"dmc_file_name\":\"n/a\""));
            AssertDefaults();

            // Settings copied from one Info are reset again when the next construction gets null.
            new UpdateCreator(Read(",\"tbt_support\":true"));
            new UpdateCreator(null);
            AssertDefaults();
        }
    }
}
