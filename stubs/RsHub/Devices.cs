// Stand-in for RsHub.net.Devices of the RealTek hub library, which cannot be had: the firmware
// description that Newtonsoft reads from the downloaded info.json. Only the fields that the
// program reads are here; a field that info.json leaves out stays null.
namespace RsHub.net
{
    public class Devices
    {
        public string model_name;
        public string panel_name;
        public string hub;
        public string device_ID;
        public string scalar;
        public string server_version;
        public int version;
        public string scalar_file_name;
        public int scalar_version;
        public string pd_file_name;
        public int pd_version;
        public bool? tbt_support;
        public int? scaler_start_bank;
        public string scaler_flag_address;
        public int? flash_byte;
        public string isp_speed;
        public int? pd_gpio;
        public bool? pd_gpio_config;
        public int? pin_share;
        public int? gpo_value;
        public string pd2_version;
        public string dmc_file_name;
        public string gr_file_name;
    }
}
