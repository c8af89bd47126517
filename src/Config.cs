/*
 * Holds the program's shared settings: staging and production service endpoints with their keys,
 * firmware and flash layout numbers, folder paths under the user's local application data, vendor
 * codes, progress weights and debug switches. A few helpers read the machine: MacAddress and
 * GetSerialNumber each return an identifier or an empty string on any failure, and GetDeviceInfo
 * tries the MAC first and the serial second. EnableDbg sets a subset of the mutable debug fields,
 * and GetJsonDeviceId pulls device ids out of firmware file names in the folder that Ft_DbgLocalFW
 * selects.
 */
using ValleTo.helper;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace ValleTo
{
    public class Config
    {
        // project version
        public const string Version = "1.1.25.0";

        public const string WebUrlStaging = "https://staging2.displaykit.example/tvservice_api/api/response.php";

        public const string WebUrlProduction = "https://vod.displaykit.example/tvservice_api/api/response.php";

        public const string QOTAUrlStaging = "https://qotaapi-stage.displaykit.example/api/v2/model/latestVersion";

        public const string QOTAUrlProduction = "https://qotaapi.displaykit.example/api/v2/model/latestVersion";

        public const string QOTA_SIGNATURE_KEY = "<QOTA_SIGNATURE_KEY>";

        public const string DeviceUnitedApiUrlStaging = "https://device-united-api-stage.displaykit.example/api/v1/log/upload/url";
        public const string DeviceUnitedApiUrlProduction = "https://device-united-api.displaykit.example/api/v1/log/upload/url";
        public const string LOG_UPLOAD_SIGNATURE_KEY = "<LOG_UPLOAD_SIGNATURE_KEY>";
        public const string LOG_UPLOAD_SITE = "ww";
        public const string LOG_UPLOAD_PROJECT = "display-quickit";

        // zip file password
        public const string ZipPassword = "<ZIP_PASSWORD>";

        public const string SPEED_TYPE_0 = "100K";
        public const string SPEED_TYPE_1 = "200K";
        public const string SPEED_TYPE_2 = "400K";
        public const string SPEED_TYPE_3 = "600K";
        public const string SPEED_TYPE_4 = "800K";

        public static bool Production = true;

        public static bool OTAOpen { set; get; } = false;

        // OTA title
        public static string OTA = "OTA";

        // OTA name on Web Server
        public static string PackageName = "ValleTo";

        /// <summary>
        /// Recomputed on every read, so every path property built on it follows the current user's
        /// local application data folder and always ends in a backslash.
        /// </summary>
        public static string LocalFolderPath =>
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                + "\\ZallaRo\\ValleTo\\";

        public static int OTAVersion
        {
            get
            {
                var verStrArr = Version.Split('.');
                var verInt = int.Parse(verStrArr[0]);
                for (var i = 1; i < verStrArr.Length; i++)
                {
                    verInt = verInt * 100 + int.Parse(verStrArr[i]);
                }

                return verInt;
            }
        }

        // FW zipfile name on Web Server
        public static string FWZipPackage = "FirmwareFile.zip";

        // VCP code for showing firmware version
        public static int VcpModelName = 193;

        public static int VcpPanelName = 194;

        public static int VcpFWVersion = 201;

        public static int VcpInputSource = 96;

        public static int PanelNameLength = 19;

        public static int ModelNameLength = 10;

        public static int WriteToFlashLength = 256;

        public static int BankLength = 65536;


        public static int BootBeginBank = 0;

        public static int BulkSizeNova = 4 * 1024;

        /// <summary>
        /// BulkSizeNova is eight of these pages (4096 / 512).
        /// </summary>
        public static uint PageSizeNova = 512;

        //NOVA fixed offset
        public static uint NT68500TopTagValidOffset = 28671;

        public static uint NT68500BottomTagValidOffset = 32767;

        public static uint NT68500TopTagValidPage = 24576;

        public static uint NT68500BottomTagValidPage = 28672;

        /// <summary>
        /// Same address as NT68500TopTagValidPage.
        /// </summary>
        public static uint BootAreaAddrNova = 24576;

        public static int TagValid = 170;

        public static int VAIMAXPackage = 32;

        /// <summary>
        /// Built from PackageName at each read, so changing PackageName at run time changes this
        /// path too.
        /// </summary>
        public static string PackagePath => LocalFolderPath + $"package\\{PackageName}";

        public static string NeedUpdateFile => LocalFolderPath + "package\\needUpdate.txt";

        public static string FWPath => LocalFolderPath + "FW\\";

        public static string DbgLocalFWPath => LocalFolderPath + "DbgFW\\";

        public static string ToolPath => LocalFolderPath + "Tool\\";

        public static string LogPath => LocalFolderPath + "log\\";

        public static int Step1 = 1;

        public static int Step2 = 2;

        public static int Step3 = 3;

        public const string HubVendrRealTek = "RTK";

        public const string HubVendrRealTekTBT = "RTK4";

        public const string HubVendrRealTekZallaroTool = "RTK5";

        public const string HubVendrRealTekRTK = "RTK6";

        public const string HubVendrRealTekTBTGen2 = "RTK7";

        public const string HubVendrGenesys = "GL";

        public const string HubVendrVIA = "VIA";

        public const string ScalarVendrMediaTek = "MTK";

        /// <summary>
        /// Same string as HubVendrRealTek, so a bare "RTK" cannot tell a hub from a scaler on its
        /// own.
        /// </summary>
        public const string ScalarVendrRealTek = "RTK";

        public const string ScalarVendrNovatekTek = "NOVA";

        public static long PDBinSizeMin = 0;

        /// <summary>
        /// 512,000 bytes, not 512 KiB.
        /// </summary>
        public static long BinSizeMin = 512 * 1000;

        public static string IgnoredString = "n/a";


        /********************** Debug *****************************/
        public const bool Ft_ThreadID = true;

        public const bool Ft_ExtUILog = false;

        public const bool Ft_DbgRTKLog = false;

        public static bool Ft_DbgFakeDevice = false;

        public static bool Ft_DbgLocalFW = false;

        public static bool Ft_DbgForceScalarUpdate = false;

        public static bool Ft_DbgForcePDUpdate = false;

        public static bool Ft_DbgForcePD2Update = false;

        public static bool Ft_DbgForceDMCUpdate = false;

        public static bool Ft_DbgForceGRUpdate = false;

        public static bool Ft_DbgSkipKitOTA = false;

        public static bool Ft_DbgIgnrNtwk = false;

        public static bool Ft_DbgIgnrPDFail = false;

        public static string ArgForceScalar = "-fs";

        public static string ArgForcePD = "-fp";

        public static string ArgForceDMC = "-fd";

        public static string ArgForceGR = "-fg";


        public const string DbgModel = "SW242Q";

        public const string DbgPanel = "MV240QDM.N20";

        public const string DbgHub = "VIA2";

        public const string DbgTargetDID = "8883";

        public const string DbgScalar = "MTK1";

        public const string DbgFWVersion = "1";

        public const string DbgPDVersion = "1";

        /// <summary>
        /// The PD and Scalar shares, 0.2 and 0.8, add up to PrgsPR_All.
        /// </summary>
        public const int PrgsBais_PD = 0;

        public const int PrgsBais_Scalar = 20;

        public const float PrgsPR_PD = 0.2f;

        public const float PrgsPR_TBT = 0.1f;

        public const float PrgsPR_Scalar = 0.8f;

        public const float PrgsPR_All = 1f;

        public static string MacAddress
        {
            get
            {
                try
                {
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        NetworkInterface[] networks = NetworkInterface.GetAllNetworkInterfaces();
                        // Takes the first interface that is Up and has a unicast address whose
                        // preferred lifetime is not uint.MaxValue; if none matches, First throws
                        // and the catch below returns an empty string.
                        string macNumber = networks
                            .Where(adapter => adapter.GetIPProperties().UnicastAddresses.Any(
                                address => adapter.OperationalStatus == OperationalStatus.Up &&
                                           address.AddressPreferredLifetime != uint.MaxValue))
                            .Select(networkInterface => networkInterface.GetPhysicalAddress().ToString()).First();
                        // Splits the hex string into pairs joined by colons, so "AABBCCDDEEFF"
                        // becomes "AA:BB:CC:DD:EE:FF".
                        return Enumerable.Range(0, macNumber.Length / 2).Select(position => macNumber.Substring(position * 2, 2))
                            .Aggregate((l, r) => l + ":" + r);
                    }
                    else
                    {
                        Log.Error("MacAddress is not available");
                        return string.Empty;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("MacAddress is not available, exception:" + e.Message);
                    return string.Empty;
                }
            }
        }

        //get device serial number
        public static string GetSerialNumber()
        {
            try
            {
                // SingleOrDefault throws if more than one UUID comes back, which lands in the
                // catch and yields an empty string.
                string serialNumber = new WmiInfo("Win32_ComputerSystemProduct").GetWmiProperties("UUID").SingleOrDefault();
                if (serialNumber == null || serialNumber == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                {
                    // Used when the UUID is missing or all F digits; falls back to the trimmed
                    // serial of the physical media tagged as drive 0.
                    serialNumber = new WmiInfo("Win32_PhysicalMedia")
                        .GetWmiProperties("Serialnumber", o => o.GetPropertyValue("tag").ToString() == "\\\\.\\PHYSICALDRIVE0").FirstOrDefault()
                        .Trim();
                }

                // Drops every character except letters, digits and commas, then keeps the first
                // 12, so "12345678-ABCD-..." gives "AZ12345678ABCD". Fewer than 12 remaining
                // characters make Substring throw, and the method returns an empty string.
                return "AZ" + Regex.Replace(serialNumber, @"[^A-Z,a-z,0-9]", "").Substring(0, 12);
            }
            catch (Exception e)
            {
                Log.Error("GetSerialNumber fail, exception:" + e.Message);
                return string.Empty;
            }
        }

        public static string GetDeviceInfo()
        {
            try
            {
                // MacAddress is a property that queries the interfaces again on each read, so the
                // return below runs the lookup a second time.
                if (MacAddress != string.Empty)
                {
                    return MacAddress;
                }
                else
                {
                    var serialNumber = GetSerialNumber();
                    if (serialNumber != string.Empty)
                    {
                        return serialNumber;
                    }

                    // Both sources failed; callers get an empty string rather than null.
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                Log.Error("GetDeviceInfo fail, exception:" + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// The two branches differ only in the forced scalar and PD update flags; the other flags
        /// set here are false either way, and the PD2, DMC, GR and PD-failure flags are left
        /// untouched.
        /// </summary>
        public static void EnableDbg(bool bEnable)
        {
            if (bEnable)
            {
                Ft_DbgFakeDevice = false;
                Ft_DbgLocalFW = false;

                //NT68500
                Ft_DbgForceScalarUpdate = true;

                //DDL
                Ft_DbgForcePDUpdate = true;

                //UI
                Ft_DbgSkipKitOTA = false;
                Ft_DbgIgnrNtwk = false;
            }
            else
            {
                Ft_DbgFakeDevice = false;
                Ft_DbgLocalFW = false;

                //NT68500
                Ft_DbgForceScalarUpdate = false;

                //DDL
                Ft_DbgForcePDUpdate = false;

                //UI
                Ft_DbgSkipKitOTA = false;
                Ft_DbgIgnrNtwk = false;
            }
        }

        public static bool IsJsonValid(string jsonValue)
        {
            if (string.IsNullOrEmpty(jsonValue))
            {
                Log.Info("json value is null or empty");
                return false;
            }

            Log.Info("json value is " + jsonValue);
            // Besides null or empty, the placeholder IgnoredString ("n/a" in any letter case) also
            // counts as invalid.
            return !string.Equals(jsonValue, IgnoredString, StringComparison.OrdinalIgnoreCase);
        }

        public static string[] GetJsonDeviceId()
        {
            try
            {
                var dic = (Ft_DbgLocalFW) ?
                    new DirectoryInfo(DbgLocalFWPath) :
                    new DirectoryInfo(FWPath);
                if (!dic.Exists)
                {
                    return Array.Empty<string>();
                }

                // A name such as "A_B_C_8883_E_F.bin" splits into six parts and yields "8883";
                // names with fewer than six underscore-separated parts are skipped. Replace
                // removes ".bin" wherever it appears in the name, not only at the end.
                return dic
                    .GetFiles("*.bin")
                    .Select(file => file.Name.Replace(".bin", "").Split('_'))
                    .Where(fwInfo => fwInfo.Length >= 6)
                    .Select(fwInfo => fwInfo[3])
                    .ToArray();
            }
            catch (Exception e)
            {
                Log.Debug("get json device id error:" + e.Message);
                return Array.Empty<string>();
            }
        }
    }
}
