/*
 * Chooses and prepares the firmware updater. The constructor first copies info.json's device
 * settings into the shared JsonModel, filling in defaults and locating the DMC and GR images.
 * GetUpdater then matches the hub tag to a builder and has UpdateDirector assemble the updater. It
 * awaits the updater's version query before returning it, so the caller gets an updater whose
 * update flags are already set.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RsHub.net;
using ValleTo.helper;
using ValleTo.model;

namespace ValleTo.update
{
    /// <summary>
    /// Picks the firmware updater for the monitor's hub.
    /// </summary>
    public class UpdateCreator
    {
        /// <summary>
        /// Copies the flash, TBT and PD2 settings of info.json into JsonModel; what info.json
        /// leaves out, or a null info, gives the updaters' own defaults.
        /// </summary>
        public UpdateCreator(Info info)
        {
            Devices devices = info?.devices;
            JsonModel json = JsonModel.Instance;
            // The nullable Devices fields let ?? tell a missing entry apart from a written zero;
            // e.g. no scaler_start_bank gives bank 32, but an explicit 0 stays 0.
            json.TBTSupport = devices?.tbt_support ?? false;
            json.scalerStartBank = devices?.scaler_start_bank ?? 32;
            json.scalerFlagAddress = devices?.scaler_flag_address ?? "20F8FE";
            json.flashByte = devices?.flash_byte ?? 3;
            json.ispSpeed = devices?.isp_speed ?? Config.SPEED_TYPE_0;
            json.pdGpio = devices?.pd_gpio ?? -1;
            json.pdGpioConfig = devices?.pd_gpio_config ?? false;
            json.pinShare = devices?.pin_share ?? 0;
            json.gpoValue = devices?.gpo_value ?? 0;
            json.serverVersionPD2 = devices?.pd2_version ?? "0";
            json.filePathDMC = FindFWFile(devices?.dmc_file_name);
            json.filePathGR = FindFWFile(devices?.gr_file_name);
        }

        private static string FindFWFile(string name)
        {
            if (!Config.IsJsonValid(name))
            {
                return string.Empty;
            }
            // GetFiles treats the name as a search pattern over the top folder only; the first
            // match wins, and no match gives an empty path.
            DirectoryInfo root = new DirectoryInfo(Config.Ft_DbgLocalFW ? Config.DbgLocalFWPath : Config.FWPath);
            return root.GetFiles(name).FirstOrDefault()?.FullName ?? string.Empty;
        }

        /// <summary>
        /// The exact RTK tags are tested before the "RTK" prefix, which all of them share.
        /// </summary>
        public async Task<Updater> GetUpdater(string hub, string scalar, MainWindow window)
        {
            // Tests run top to bottom and the first hit wins; a VIA hub qualifies only together
            // with a Novatek scalar.
            IUpdaterBuilder builder;
            if (hub == Config.HubVendrRealTekTBT)
                builder = new RealTekTBTBuilder(window);
            else if (hub == Config.HubVendrRealTekZallaroTool)
                builder = new RealTekZallaroToolBuilder(window);
            else if (hub == Config.HubVendrRealTekRTK)
                builder = new RealTekRtkBuilder(window);
            else if (hub == Config.HubVendrRealTekTBTGen2)
                builder = new RealTekTBTGen2Builder(window);
            else if (hub.StartsWith(Config.HubVendrRealTek))
                builder = new RealTekGen1Builder(window);
            else if (hub.StartsWith(Config.HubVendrGenesys))
                builder = new GenesysBuilder(window);
            else if (hub.StartsWith(Config.HubVendrVIA) && scalar.StartsWith(Config.ScalarVendrNovatekTek))
                builder = new NovatekBuilder(window);
            else
            {
                // Null is returned here and no version query runs, so callers must handle a null
                // updater.
                Log.Error($"No updater for hub {hub} and scalar {scalar}");
                return null;
            }

            Updater updater = new UpdateDirector().BuildUpdater(builder);
            await updater.GetVendorPDVersion();
            return updater;
        }
    }
}
