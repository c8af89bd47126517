/*
 * Runs a monitor firmware update in a WPF window. At startup it sets the UI culture and checks for
 * internet access, can check the tool's own version, and then scans for exactly one supported
 * monitor. Next it queries the firmware server, or builds a local debug reply, then downloads and
 * unzips the package and checks it against the monitor and the package's JSON info. Finally it
 * builds an updater that decides, by integer version comparison, whether the scalar and PD parts
 * need updating. Most bindable properties read and write the JsonModel.Instance and
 * MonitorModel.Instance singletons, so these values are shared with any code using those
 * singletons. Order matters: CheckfwInfo, called through Unzip, must run before GetUpdater,
 * because it creates updateCreator and fills HUB, Scalar, the file paths and the server versions;
 * Start_Click does nothing useful until updater is set.
 */
using ValleTo.update;
using ValleTo.model;
using ValleTo.helper;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ValleTo
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by each bindable setter; the constructor makes this window its own DataContext,
        /// so XAML bindings listen to it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Only writes through this setter notify the bindings; a write made directly on
        /// JsonModel.Instance.filePath elsewhere raises no event from this window.
        /// </summary>
        public string FilePath
        {
            get { return JsonModel.Instance.filePath; }
            set
            {
                JsonModel.Instance.filePath = value;
                OnPropertyChanged("FilePath");
            }
        }

        /// <summary>
        /// Set to an empty string by CheckfwInfo when the PD update is skipped, which also keeps
        /// Unzip from size-checking a PD file.
        /// </summary>
        public string FilePathPD
        {
            get { return JsonModel.Instance.filePathPD; }
            set
            {
                JsonModel.Instance.filePathPD = value;
                OnPropertyChanged("FilePathPD");
            }
        }

        /// <summary>
        /// Filled from the single scanned monitor; QOTA_FWDownload appends it to the version sent
        /// to the server, and CompareVersion parses it as an integer.
        /// </summary>
        public string FWVersion
        {
            get { return MonitorModel.Instance.fwVersion; }
            set
            {
                MonitorModel.Instance.fwVersion = value;
                OnPropertyChanged("FWVersion");
            }
        }

        /// <summary>
        /// Can come back empty from the scan; QOTA_FWDownload then fills it from
        /// updater.GetPDVersion().
        /// </summary>
        public string FWVersionPD
        {
            get { return MonitorModel.Instance.fwVersionPD; }
            set
            {
                MonitorModel.Instance.fwVersionPD = value;
                OnPropertyChanged("FWVersionPD");
            }
        }

        /// <summary>
        /// Taken from info.devices.pd_version when the package info matches; compared against
        /// FWVersionPD.
        /// </summary>
        public string ServerVersionPD
        {
            get { return JsonModel.Instance.serverVersionPD; }
            set
            {
                JsonModel.Instance.serverVersionPD = value;
                OnPropertyChanged("ServerVersionPD");
            }
        }

        /// <summary>
        /// Taken from scalar_version for the new JSON format and from version for the old one.
        /// </summary>
        public string ServerVersionScalar
        {
            get { return JsonModel.Instance.serverVersionScalar; }
            set
            {
                JsonModel.Instance.serverVersionScalar = value;
                OnPropertyChanged("ServerVersionScalar");
            }
        }

        /// <summary>
        /// Display text built in GetMonitorInfo, such as "&lt;translated FW_Version&gt; : V12" for
        /// FWVersion "12".
        /// </summary>
        public string FWVersionStr
        {
            get { return MonitorModel.Instance.fwVersionStr; }
            set
            {
                MonitorModel.Instance.fwVersionStr = value;
                OnPropertyChanged("FWVersionStr");
            }
        }
        public string NEWFWVersion
        {
            get { return JsonModel.Instance.newFwVersion; }
            set
            {
                JsonModel.Instance.newFwVersion = value;
                OnPropertyChanged("NEWFWVersion");
            }
        }

        /// <summary>
        /// Sent to the server, with "_CN" appended in CN mode, and matched with Contains against
        /// the package's panel_name.
        /// </summary>
        public string PanelName
        {
            get { return MonitorModel.Instance.panelName; }
            set {
                MonitorModel.Instance.panelName = value;
                OnPropertyChanged("PanelName");
            }
        }

        /// <summary>
        /// Sent to the server as the model and required to equal the package's model_name exactly.
        /// </summary>
        public string MonitorName
        {
            get { return MonitorModel.Instance.monitorName; }
            set
            {
                MonitorModel.Instance.monitorName = value;
                OnPropertyChanged("MonitorName");
            }
        }

        /// <summary>
        /// Set from the package info when validation passes, and passed with Scalar to
        /// updateCreator.GetUpdater.
        /// </summary>
        public string HUB
        {
            get { return JsonModel.Instance.hub; }
            set
            {
                JsonModel.Instance.hub = value;
                OnPropertyChanged("HUB");
            }
        }

        /// <summary>
        /// Set from info.devices.scalar when validation passes; the second argument to GetUpdater.
        /// </summary>
        public string Scalar
        {
            get { return JsonModel.Instance.scalar; }
            set
            {
                JsonModel.Instance.scalar = value;
                OnPropertyChanged("Scalar");
            }
        }

        /// <summary>
        /// Set from info.devices.device_ID when the package info matches the bin file name.
        /// </summary>
        public string DeviceID
        {
            get { return JsonModel.Instance.deviceID; }
            set
            {
                JsonModel.Instance.deviceID = value;
                OnPropertyChanged("DeviceID");
            }
        }

        //StepX
        private double progressValue;

        /// <summary>
        /// Reset to 0 when Start_Click begins an update.
        /// </summary>
        public double ProgressValue
        {
            set
            {
                progressValue = value;
                OnPropertyChanged("ProgressValue");
            }
            get { return progressValue; }
        }

        private string warningMsg;

        /// <summary>
        /// Text shown on the error panel; set by WarningPage and RetryPageTBT.
        /// </summary>
        public string WarningMsg
        {
            set
            {
                warningMsg = value;
                OnPropertyChanged("WarningMsg");
            }
            get { return warningMsg; }
        }

        private string checkUpdateMsg;
        /// <summary>
        /// Shown while WebService.CheckVersion runs in CheckSWStatus.
        /// </summary>
        public string CheckUpdateMsg
        {
            set
            {
                checkUpdateMsg = value;
                OnPropertyChanged("CheckUpdateMsg");
            }
            get { return checkUpdateMsg; }
        }

        private int blurEffect;

        public int BlurEffect
        {
            set
            {
                blurEffect = value;
                OnPropertyChanged("BlurEffect");
            }
            get { return blurEffect; }
        }

        /// <summary>
        /// Picks the one button shown on the step 1 error panel: Close shows Btn_step1_close, Retry
        /// shows Btn_step1_retry and Update shows Btn_updateQuickit.
        /// </summary>
        public enum ErrorState
        {
            Close,
            Retry,
            Update
        };

        /// <summary>
        /// Outcome of GetMonitorInfo. ErrorScan means one monitor was found but its name, panel or
        /// firmware version came back empty.
        /// </summary>
        private enum MonitorScanResult
        {
            Normal,
            ErrorScan,
            ErrorMoreThanOne,
            ErrorNoDevice
        }

        private bool skipPDUpdate;
        /// <summary>
        /// Reset to false at the start of CheckfwInfo and set to true when the package has no
        /// pd_file_name or names Config.IgnoredString. When true, it skips the PD size check and
        /// forces SetHasNewPD(false).
        /// </summary>
        public bool SkipPDUpdate
        {
            set
            {
                skipPDUpdate = value;
                OnPropertyChanged("skipPDUpdate");
            }
            get { return skipPDUpdate; }
        }

        private bool newJSONFormat;

        /// <summary>
        /// True when the package JSON carries pd_file_name; it selects which file and version
        /// fields CheckfwInfo uses for the scalar.
        /// </summary>
        public bool NewJSONFormat
        {
            set
            {
                newJSONFormat = value;
                OnPropertyChanged("newJSONFormat");
            }
            get { return newJSONFormat; }
        }

        /// <summary>
        /// Starts from the system region, and the user can change it in the download-site dialog.
        /// It selects the "CN"/"WW" log label and the "_CN" panel suffix sent to the server.
        /// </summary>
        private bool isCN;
        /// <summary>
        /// Set by SkipOTA_Click and cleared by UpdateQuickit_Click; read by CheckSWStatus to bypass
        /// the version check.
        /// </summary>
        private bool skipOTA;

        /// <summary>
        /// Created by CheckfwInfo from the parsed package info; it is null until CheckfwInfo has
        /// run, and QOTA_FWDownload needs it to build updater.
        /// </summary>
        private UpdateCreator updateCreator;
        /// <summary>
        /// Stays null until QOTA_FWDownload gets one; Start_Click and Window_Closed check for null
        /// before using it.
        /// </summary>
        private Updater updater;

        public MainWindow()
        {
            InitializeComponent();

            //MainWindow_Init
            this.DataContext = this;

            // The culture must be set before any CultureHelper.Translate call below, or the first
            // messages would use the wrong language.
            DetectLocationLanguage();
            //helper
            TskCBHelper.InitializeCB();
            // Without internet, both the version check and the monitor scan are skipped; the
            // control page opens with a step 1 warning offering Retry.
            if (WebService.HasInternetConnected())
            {
                CheckSWStatus();
            }
            else
            {
                SwitchPage(CheckUpdate, ControlPage);
                WarningPage(Config.Step1, CultureHelper.Translate("Check_Internet"), ErrorState.Retry);

            }
        }

        /// <summary>
        /// In skip mode this only switches pages. Otherwise WebService.CheckVersion is given both
        /// grids and this window and does its own page handling.
        /// </summary>
        private async void CheckSWStatus()
        {
            if (skipOTA || Config.Ft_DbgSkipKitOTA)
            {
                SwitchPage(CheckUpdate, ControlPage);
            }
            else
            {
                CheckUpdateMsg = CultureHelper.Translate("Check_Update");
                await WebService.CheckVersion(CheckUpdate, ControlPage, this, isCN);
            }

            // The monitor scan starts only when Config.NeedUpdateFile does not exist; otherwise
            // the flow stops after the version check.
            if (!File.Exists(Config.NeedUpdateFile))
            {
                await Task.Delay(500);
                await CheckCanUpdate();
            }
        }

        /// <summary>
        /// Example: UI culture "fr-FR" or "zh-HK" falls back to "en", while "ja" is kept.
        /// RefreshAllProp runs last so already-bound texts pick up the new culture.
        /// </summary>
        private void DetectLocationLanguage()
        {
            isCN = RegionInfo.CurrentRegion.Name == "CN";

            string curLang = CultureInfo.CurrentUICulture.Name;

            if (curLang == "zh-CN" || curLang == "zh-TW" || curLang == "ja")
                CultureHelper.SetCulture(curLang);
            else
                CultureHelper.SetCulture("en");

            CultureHelper.RefreshAllProp();
        }

        /// <summary>
        /// Hides the current grid and moves the next grid to the canvas origin before showing it.
        /// </summary>
        private void SwitchPage(Grid preGide, Grid nextGrid)
        {
            preGide.Visibility = Visibility.Collapsed;

            Canvas.SetLeft(nextGrid, 0);
            Canvas.SetTop(nextGrid, 0);
            nextGrid.Visibility = Visibility.Visible;
            nextGrid.BringIntoView();
        }

        /// <summary>
        /// Each step has an active (act), normal (nor) and, for steps 1 and 2, an error panel. The
        /// chosen step shows act or error and every other step shows nor. Example:
        /// SwitchStep(Step2, false) shows Step1_nor, Step2_act and Step3_nor. The step 1 buttons
        /// follow state whatever stepNum is.
        /// </summary>
        private void SwitchStep(int stepNum, bool error, ErrorState state = ErrorState.Close)
        {

            //Step 1
            Step1_tbt_msg.Visibility = Visibility.Collapsed;
            Step1_act.Visibility = stepNum == Config.Step1 && error == false ? Visibility.Visible : Visibility.Collapsed;
            Step1_nor.Visibility = stepNum == Config.Step1 ? Visibility.Collapsed : Visibility.Visible;

            Step1_error.Visibility = stepNum == Config.Step1 && error == true ? Visibility.Visible : Visibility.Collapsed;
            Btn_step1_close.Visibility = state == ErrorState.Close ? Visibility.Visible : Visibility.Collapsed;
            Btn_updateQuickit.Visibility = state == ErrorState.Update ? Visibility.Visible : Visibility.Collapsed;
            Btn_updateQuickit.Content = CultureHelper.Translate("Btn_Update") + " Quickit";
            Btn_step1_retry.Visibility = state == ErrorState.Retry ? Visibility.Visible : Visibility.Collapsed;

            //Step 2
            Step2_act.Visibility = stepNum == Config.Step2 && error == false ? Visibility.Visible : Visibility.Collapsed;
            Step2_nor.Visibility = stepNum == Config.Step2 ? Visibility.Collapsed : Visibility.Visible;
            Step2_error.Visibility = stepNum == Config.Step2 && error == true ? Visibility.Visible : Visibility.Collapsed;
            Step2_updating.Visibility = Visibility.Collapsed;

            //Step 3
            Step3_act.Visibility = stepNum == Config.Step3 ? Visibility.Visible : Visibility.Collapsed;
            Step3_nor.Visibility = stepNum == Config.Step3 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Changes only the step 1 panels, so steps 2 and 3 keep whatever state they had.
        /// </summary>
        private void SwitchNoNew()
        {
            //Step 1
            Step1_act.Visibility = Visibility.Collapsed;
            Step1_nor.Visibility = Visibility.Collapsed;
            Step1_error.Visibility = Visibility.Collapsed;
            Step1_no_new.Visibility = Visibility.Visible;


        }

        /// <summary>
        /// Shows the step 1 error panel with the TBT message in place of the normal image and text,
        /// offers only Retry, and puts steps 2 and 3 back to normal.
        /// </summary>
        private void RetryPageTBT()
        {
            WarningMsg = CultureHelper.Translate("TBT_Retry");

            Step1_act.Visibility = Visibility.Collapsed;
            Step1_nor.Visibility = Visibility.Collapsed;


            Step1_error.Visibility = Visibility.Visible;
            Btn_step1_close.Visibility = Visibility.Collapsed;
            Btn_updateQuickit.Visibility = Visibility.Collapsed;
            Btn_updateQuickit.Content = CultureHelper.Translate("Btn_Update") + " Quickit";
            Btn_step1_retry.Visibility = Visibility.Visible;

            Step1_image.Visibility = Visibility.Collapsed;
            Step1_msg.Visibility = Visibility.Collapsed;
            Step1_tbt_msg.Visibility = Visibility.Visible;

            //Step 2
            Step2_act.Visibility = Visibility.Collapsed;
            Step2_nor.Visibility = Visibility.Visible;
            Step2_error.Visibility = Visibility.Collapsed;
            Step2_updating.Visibility = Visibility.Collapsed;

            //Step 3
            Step3_act.Visibility = Visibility.Collapsed;
            Step3_nor.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Switches step 2 to its updating view and then blocks on a modal confirmation dialog. The
        /// update starts one second after the dialog closes, and only if QOTA_FWDownload produced
        /// an updater.
        /// </summary>
        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            Step2_act.Visibility = Visibility.Collapsed;
            Step2_error.Visibility = Visibility.Collapsed;
            Step2_updating.Visibility = Visibility.Visible;

            Text_updating_warn.Visibility = Visibility.Visible;
            Text_updating.Visibility = Visibility.Collapsed;

            ProgressValue = 0;

            ConfirmWindowBefore confirm = new ConfirmWindowBefore();
            confirm.ShowDialog();

            await TskCBHelper.ExecuteDelay(1000);
            if (updater != null)
                await updater.FWUpdate();

        }

        /// <summary>
        /// Restores the single-monitor image first, because a previous ErrorMoreThanOne result
        /// swaps it for the multi-monitor image.
        /// </summary>
        private async Task CheckCanUpdate()
        {
            Step1_image_Muti.Visibility = Visibility.Collapsed;
            Step1_image.Visibility = Visibility.Visible;

            // The scan runs only for a monitor accepted by IsZallaRoMonitor or when the
            // fake-device debug flag is set; anything else gets a Close-only unsupported warning.
            if (Monitor.IsZallaRoMonitor() || Config.Ft_DbgFakeDevice == true)
            {
                // Task.Run unwraps the async GetMonitorInfo, so the await yields the scan result,
                // and its two-second wait does not hold the UI thread.
                MonitorScanResult result = await Task.Run(() =>
                {
                    return GetMonitorInfo();
                });

                if (result == MonitorScanResult.Normal)
                {
                    // A false result means the check or download failed. If internet is still
                    // present, the user can choose a download site, which resets isCN, and one
                    // more attempt is made; that attempt's result is not examined.
                    if (!(await QOTA_FWDownload()))  //download fail, retry
                    {
                        if (WebService.HasInternetConnected())
                        {
                            SelectDownSiteWindow downSite = new SelectDownSiteWindow();
                            downSite.ShowDialog();

                            if (downSite.DialogResult == true)
                            {
                                isCN = downSite.GetSelect() == "China";
                                await QOTA_FWDownload();
                            }
                        }
                        else
                        {
                            WarningPage(Config.Step1, CultureHelper.Translate("Check_Internet"), ErrorState.Retry);
                        }
                    }
                }
                else if (result == MonitorScanResult.ErrorScan)
                {
                    WarningPage(Config.Step1, CultureHelper.Translate("Unsupport_model"), ErrorState.Update);
                }
                else if (result == MonitorScanResult.ErrorMoreThanOne)
                {
                    // Swaps to the multi-monitor image so the warning shows why the scan was
                    // refused.
                    Step1_image_Muti.Visibility = Visibility.Visible;
                    Step1_image.Visibility = Visibility.Collapsed;

                    WarningPage(Config.Step1, CultureHelper.Translate("More_than_one"), ErrorState.Retry);
                }
                else if (result == MonitorScanResult.ErrorNoDevice)
                {
                    WarningPage(Config.Step1, CultureHelper.Translate("Unsupport_model"), ErrorState.Update);
                }
            }
            else
            {
                Log.Debug("[VCP FAIL!!] Not ZallaRo Monitor");
                WarningPage(Config.Step1, CultureHelper.Translate("Unsupport_model"), ErrorState.Close);
            }

        }

        /// <summary>
        /// Enumerates monitors, waits two seconds, then reads their features. Exactly one monitor
        /// is required; zero and several are errors.
        /// </summary>
        private async Task<MonitorScanResult> GetMonitorInfo()
        {
            Log.Info(string.Format("GetMonitorInfo, Config.Ft_DbgFakeDevice : {0}", Config.Ft_DbgFakeDevice));
            Monitor.EnumMonitors();

            await TskCBHelper.ExecuteDelay(2000);

            List<Monitor> monitors = Monitor.GetMonitorsAndFeatures();

            if (monitors.Count > 1)
            {
                Log.Debug("Connect Monitor more than one");
                return MonitorScanResult.ErrorMoreThanOne;
            }
            else if (monitors.Count == 0)
            {
                Log.Debug("not connect to any monitor");
                return MonitorScanResult.ErrorNoDevice;

            }
            else
            {
                // Every value comes from the single monitor, and FWVersionStr is built from the
                // FWVersion just set.
                MonitorName = monitors.First().Name;
                PanelName = monitors.First().PanelName;
                FWVersion = monitors.First().FirmwareVer;
                FWVersionPD = monitors.First().PDVersion;
                MonitorModel.Instance.inputSource = monitors.First().InputSource;

                FWVersionStr = CultureHelper.Translate("FW_Version") + " : V" + FWVersion;
                Log.Debug("Monitor Name=" + MonitorName + " Panel Name=" + PanelName + " FW Version=" + FWVersion + " PD Version=" + FWVersionPD);

                // An empty PD version is allowed here; QOTA_FWDownload later asks the updater for
                // it.
                if (String.IsNullOrEmpty(MonitorName) || String.IsNullOrEmpty(PanelName) || String.IsNullOrEmpty(FWVersion))
                {
                    return MonitorScanResult.ErrorScan;
                }

            }
            return MonitorScanResult.Normal;
        }

        /// <summary>
        /// Stores the message first, so the error panel SwitchStep reveals already shows the new
        /// text.
        /// </summary>
        public void WarningPage(int step, String warningMsg, ErrorState state = ErrorState.Close)
        {
            WarningMsg = warningMsg;

            SwitchStep(step, true, state);

        }

        public void UpdateSucessUIHandle()
        {
            // Dispatcher.Invoke runs the UI work on the window's thread, so this can be called
            // from a background update task.
            this.Dispatcher.Invoke((Action)(() =>
            {
                ConfirmWindow window = new ConfirmWindow();

                // With several screens, the dialog is centred over the main window; with one
                // screen, it is centred on the screen.
                if (System.Windows.Forms.Screen.AllScreens.Length > 1)
                {
                    MainWindow mw = Application.Current.MainWindow as MainWindow;
                    window.Top = mw.Top + (mw.Height - window.Height) / 2;
                    window.Left = mw.Left + (mw.Width - window.Width) / 2;
                    window.ShowDialog();
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    window.ShowDialog();
                }
                // Runs after the modal dialog closes, moving to step 3 and switching the step 2
                // loading image for the version text.
                SwitchStep(Config.Step3, false, ErrorState.Close);
                Img_step2_loding.Visibility = Visibility.Collapsed;
                Step2_version.Visibility = Visibility.Visible;
                Step2_description.Foreground = (Brush)new BrushConverter().ConvertFrom("#6683B2");




            }
         ));



        }

        /// <summary>
        /// Returns false for failures, which makes CheckCanUpdate offer a download-site retry. It
        /// returns true when a final page was reached: update ready, no new firmware, unsupported
        /// model or the TBT retry page.
        /// </summary>
        private async Task<bool> QOTA_FWDownload()
        {
            WebService webService = new WebService();

            
            // The region only labels the log here; isCN also decides the panel suffix below, so
            // "ABC" is sent as "ABC_CN" in CN mode.
            string region = isCN ? "CN" : "WW";
            Log.Debug("QOTA connect to " + region);          

            // An empty device info string stops the check before any request is made.
            string mac = Config.GetDeviceInfo();
            if (mac == String.Empty)
            {
                Log.Debug("Download firmware fail, get mac address and serial number fail.");
                WarningPage(Config.Step1, CultureHelper.Translate("Download_fail"), ErrorState.Close);
                return false;
            }
			string appendVersionTail = string.Empty;
            if (Config.Ft_DbgForceScalarUpdate || Config.Ft_DbgForcePDUpdate || Config.Ft_DbgForceDMCUpdate || Config.Ft_DbgForceGRUpdate || Config.Ft_DbgForcePD2Update) 
                appendVersionTail = "V0.0.0.1"; //force NPE upgrage & PE update & fake PE to update GR & fake PD 2.0 to DMC / GR / DP & for Test
            else
                appendVersionTail = "V1.0.0." + (Config.Ft_DbgLocalFW ? "1" : FWVersion);  //for Test

            JObject jFirmwareInfo = null;
            // The local debug mode builds a reply shaped like the server's, with result_code 2001,
            // so the same download path below runs against Config.DbgLocalFWPath.
            if (Config.Ft_DbgLocalFW)
            {
                jFirmwareInfo = new JObject();
                jFirmwareInfo.Add("result_code", 2001);
                jFirmwareInfo.Add("ota_file_path", Config.DbgLocalFWPath);
                jFirmwareInfo.Add("mac_address", mac);
                jFirmwareInfo.Add("model", MonitorName);
                jFirmwareInfo.Add("panel", isCN ? PanelName + "_CN" : PanelName);
                jFirmwareInfo.Add("version", appendVersionTail + "-DbgLocal");
            }
            else
            {
                JObject jSendParam = new JObject()
                {
                        { "mac_address" , mac},
                        { "model" , MonitorName},
                        { "panel" , isCN ? PanelName + "_CN" : PanelName},
                        { "version" , appendVersionTail}
                };

                jFirmwareInfo = await webService.CheckFirmware(jSendParam);
            }

            String resultCode;
            // A null reply or a missing result_code throws on this line and is treated as a
            // download failure.
            try
            {
                resultCode = jFirmwareInfo["result_code"].ToString();
            }
            catch (Exception e)
            {
                Log.Error("checkFirmware Exception:" + e.Message); //Could not connect remote to the end point
                WarningPage(Config.Step1, CultureHelper.Translate("Download_fail"), ErrorState.Close);
                return false;
            }

            if (resultCode == "2001")
            {
                String downloadPath = jFirmwareInfo["ota_file_path"].ToString();
                // The zip is written to, or in local debug mode expected in, the firmware folder
                // plus Config.FWZipPackage.
                String Zipfile = (Config.Ft_DbgLocalFW ? Config.DbgLocalFWPath : Config.FWPath) + Config.FWZipPackage;
                Log.Debug("downloadPath:" + downloadPath + ", Zipfile:" + Zipfile);

                try
                {
                    String[] cutServerVersion = jFirmwareInfo["version"].ToString().Split('.');
                    NEWFWVersion = CultureHelper.Translate("FW_Version") + " : V" + cutServerVersion[3];

                    bool ret = false;
                    if (Config.Ft_DbgLocalFW)
                    {
                        // In local debug mode an existing zip counts as downloaded.
                        ret = File.Exists(Zipfile);
                    }
                    else
                    {
                        ret = await WebService.StartDownload(downloadPath, Zipfile, false);
                    }

                    if (ret)
                    {
                        Log.Info("Download firmware success");
                        // Unzip also runs CheckfwInfo, so a package that does not match the
                        // monitor fails here as well.
                        ret = Unzip(Zipfile);
                        if (!ret)
                        {
                            Log.Error("Unzip fail");
                            WarningPage(Config.Step1, CultureHelper.Translate("Download_fail"), ErrorState.Close);
                            return false;
                        }
                    }
                    else
                    {
                        Log.Error("Download firmware fail");
                        WarningPage(Config.Step1, CultureHelper.Translate("Download_fail"), ErrorState.Close);
                        return false;
                    }

                }
                catch (Exception e)
                {
                    Log.Error("Download firmware fail Exception:" + e.Message);
                    WarningPage(Config.Step1, CultureHelper.Translate("Download_fail"), ErrorState.Close);
                    return false;

                }

                // When the package supports TBT and the monitor's input source parses to any value
                // but 21 (0x15 in the log), the TBT retry page is shown and true is returned, so
                // no download-site retry happens. An unparsable input source skips this check.
                Int32 val = 0;
                if (JsonModel.Instance.TBTSupport &&
                    Int32.TryParse(MonitorModel.Instance.inputSource, out val) &&
                    val != 21)
                {
                    Log.Debug("TBT_support, vcp 0x60 != 0x15");
                    RetryPageTBT();
                    return true;
                }

                // Relies on HUB, Scalar and updateCreator set by CheckfwInfo during Unzip.
                updater = await updateCreator.GetUpdater(HUB, Scalar, this);

                if (updater == null)
                {
                    Log.Debug("Get Updater_fail");
                    return false;
                }

                // Fills the PD version the monitor scan could not read.
                if (String.IsNullOrEmpty(FWVersionPD))
                {
                    FWVersionPD = updater.GetPDVersion();
                    Log.Debug("API Get PD Version: " + FWVersionPD);
                }

                // Example: server scalar "27" and device "25" give true; a non-integer on either
                // side gives false. The debug flag forces true.
                updater.SetHasNewScalar(Config.Ft_DbgForceScalarUpdate ? true : CompareVersion(ServerVersionScalar, FWVersion));
                if (SkipPDUpdate)
                    updater.SetHasNewPD(false);
                else
                    updater.SetHasNewPD(Config.Ft_DbgForcePDUpdate ? true : CompareVersion(ServerVersionPD, FWVersionPD));

                // The updater decides from the two flags just set whether step 2 opens or the
                // no-new-firmware panel shows.
                if (updater.CanUpdate() == true)
                {
                    SwitchStep(Config.Step2, false, ErrorState.Close);
                }
                else
                {
                    Log.Debug("checkFirmware No need to update");
                    SwitchNoNew();
                }
                return true;
            }
            else if (resultCode == "200")  //No need to update
            {
                Log.Debug("checkFirmware No need to update");
                SwitchNoNew();
                return true;
            }
            else if (resultCode == "422")  //model not exist
            {
                Log.Info("checkFirmware Model or panel not exists");
                WarningPage(Config.Step1, CultureHelper.Translate("Unsupport_model"), ErrorState.Update);
                return true;
            }
            else
            {
                Log.Info("checkFirmware result_code: " + jFirmwareInfo["result_code"].ToString());
                WarningPage(Config.Step1, CultureHelper.Translate("Download_fail"), ErrorState.Close);
                return false;
            }
        }

        /// <summary>
        /// Extracts the package, validates its info against the monitor, then rejects bin files at
        /// or below the configured minimum sizes. GetFileSize returns 0 for a missing file and -1
        /// for an empty path or an error, so such files fail these checks for any minimum of zero
        /// or more.
        /// </summary>
        private bool Unzip(string filePath)
        {
            if (WebService.Decompression(filePath, String.Empty, String.Empty, String.Empty))
            {
                Log.Info("Unzip FW success");

                bool ret = CheckfwInfo();
                if (!ret)
                {
                    Log.Error("Check fw Info fail");
                    return ret;
                }

                // The PD size is checked only when a PD update is planned, because FilePathPD is
                // empty when it is skipped.
                if (GetFileSize(FilePathPD) <= Config.PDBinSizeMin && !SkipPDUpdate)  //PD struct at 0x27C000  size min 0x430000
                {
                    Log.Error(String.Format("PD size fail: PD bin size smaller than {0}!!", Config.PDBinSizeMin));
                    return false;
                }

                if (GetFileSize(FilePath) <= Config.BinSizeMin)  //Scalar Code struct at 0xA00
                {
                    Log.Error(String.Format("Scalar size fail: Scalar bin size smaller than {0}!!", Config.BinSizeMin));
                    return false;
                }

                return true;
            }
            else
            {
                Log.Error("Unzip FW fail");
                return false;
            }
        }

        /// <summary>
        /// Cancels a running download and makes later CheckSWStatus calls skip the version check
        /// until UpdateQuickit_Click clears the flag.
        /// </summary>
        private void SkipOTA_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Skip OTA");
            skipOTA = true;
            WebService.CancelDownload();

        }

        #region Button 關顯示按鈕
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Close Click");
            Application.Current.Shutdown();
        }
        #endregion

        /// <summary>
        /// Returns step 1 to its active state and, after a one-second pause, repeats only the
        /// internet check and the monitor and firmware check, not the version check.
        /// </summary>
        private async void Retry_Click(object sender, RoutedEventArgs e)
        {

            SwitchStep(Config.Step1, false, ErrorState.Close);

            await Task.Delay(1000);

            if (WebService.HasInternetConnected())
            {
                await CheckCanUpdate();
            }
            else
            {
                WarningPage(Config.Step1, CultureHelper.Translate("Check_Internet"), ErrorState.Retry);
            }
        }

        /// <summary>
        /// Returns the length of an existing file, 0 for a missing file and -1 for an empty path or
        /// any exception; a null path throws inside FileInfo and also gives -1.
        /// </summary>
        private long GetFileSize(string filePath)
        {
            long fileSize = -1;
            try
            {
                if (filePath == String.Empty)
                {
                    Log.Debug("GetFileSize path not exist!");
                    return fileSize;
                }
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    fileSize = fileInfo.Length;
                    return fileSize;
                }
                else
                {
                    Log.Debug("GetFileSize file not exist!");
                    fileSize = 0;
                    return fileSize;
                }

            }
            catch (Exception e)
            {
                Log.Debug("GetFileSize exception:" + e.ToString());
                return fileSize;
            }
        }
        //CheckInfo
        public bool CheckfwInfo(string targetDID = "")
        {
            // Finds the package's .json and .bin files and reads the JSON. It returns true only
            // when the bin name fields and the scanned monitor match that info, and only then
            // fills the shared fields. updateCreator is then built from the parsed info, which is
            // null when the JSON could not be read.
            bool ret = false;
            bool infoRead = false;
            DirectoryInfo root = Config.Ft_DbgLocalFW ? new DirectoryInfo(Config.DbgLocalFWPath) : new DirectoryInfo(Config.FWPath);
            FileInfo[] files = root.GetFiles("*.bin");
            String infoFile = "";
            String binFileName = "";
            String[] binFileInfo = { };

            // Resets both flags so values from an earlier package do not carry into this read.
            NewJSONFormat = false;
            SkipPDUpdate = false;

            Info info = null;
            String originJSONFilePath = Config.FWPath + "info.json";

            // A plain info.json is renamed to match the first .bin file; for example
            // "A_B_C_D_E_F.bin" makes it "A_B_C_D_E_F.json", so the lookups below pair the two
            // files by name.
            if (File.Exists(originJSONFilePath))
            {
                Log.Debug("find infoFile:" + infoFile);
                File.Move(originJSONFilePath, root.GetFiles("*.bin")?.First()?.FullName.Replace(".bin", ".json"));
            }

            // File names split on '_' into model, panel, hub, device ID, scalar and version; names
            // with fewer than six fields are skipped, and field 3 must equal targetDID.
            if (targetDID != "")
            {
                Log.Debug("To find the specify device id:" + targetDID + "'s fw");

                foreach (FileInfo file in files)
                {
                    binFileInfo = file.Name.Replace(".bin", "").Split('_');

                    if (binFileInfo.Length < 6)
                        continue;

                    if (binFileInfo[3] == targetDID)
                    {
                        Log.Debug("find the specify fw");
                        binFileName = file.FullName;
                        infoFile = file.FullName.Replace(".bin", ".json");
                        break;
                    }
                }
            }
            else
            {
                // Without a target ID, the first .json file decides the package, and the .bin name
                // is derived from it.
                infoFile = root.GetFiles("*.json")?.First()?.FullName;
                binFileInfo = root.GetFiles("*.json")?.First()?.Name.Replace(".json", "").Split('_');
                binFileName = root.GetFiles("*.json")?.First()?.FullName.Replace(".json", ".bin");
            }
            try
            {
                using (StreamReader r = new StreamReader(infoFile))
                {
                    String json = r.ReadToEnd();

                    info = JsonConvert.DeserializeObject<Info>(json);

                    // The old format has no pd_file_name, so there is no PD file to flash and the
                    // PD update is skipped.
                    if (info.devices.pd_file_name == null)
                    {
                        NewJSONFormat = false;
                        SkipPDUpdate = true;
                    }
                    else
                    {
                        NewJSONFormat = true;
                        // In the new format, a pd_file_name equal to Config.IgnoredString,
                        // ignoring case, also skips the PD update.
                        SkipPDUpdate = string.Equals(info.devices.pd_file_name, Config.IgnoredString, StringComparison.OrdinalIgnoreCase);
                    }


                    //check monitor mode bit data whether match or not
                    //download bin data bit whether match or not
                    //this info come from server json file
                    ret = binFileInfo[0] == info.devices.model_name
                        && MonitorName == info.devices.model_name
                        && binFileInfo[1].Contains(info.devices.panel_name)
                        && PanelName.Contains(info.devices.panel_name)
                        && binFileInfo[2] == info.devices.hub
                        && binFileInfo[3] == info.devices.device_ID
                        && binFileInfo[4] == info.devices.scalar
                        ;

                }
                // Reached only when the JSON was read and parsed. The match above needs model,
                // hub, device ID and scalar to be equal and the panel name contained in both the
                // file field and PanelName; the version field is not compared.
                infoRead = true;

            }
            catch (Exception e)
            {
                Log.Debug("read infoFile Exception:" + e.Message);
                ret = false;
            }

            // Logs each file field beside its JSON value only after a successful read, because on
            // a read failure info may be null.
            if (infoRead && !ret)
            {
                Log.Debug("1st compare fw Info fail, JSON info not match?");
                Log.Debug(
                    "MonitorName file:" + binFileInfo[0] +
                    " json:" + info.devices.model_name +
                    " ,panel_name file:" + binFileInfo[1] +
                    " json:" + info.devices.panel_name +
                    " ,Hub file:" + binFileInfo[2] +
                    " json:" + info.devices.hub +
                    " ,device_ID file:" + binFileInfo[3] +
                    " json:" + info.devices.device_ID +
                    " ,scalar file:" + binFileInfo[4] +
                    " json:" + info.devices.scalar +
                    " ," + String.Format("version file:{0} json:{1} ", binFileInfo[5], info.devices.server_version)
                    );
                ret = false;
            }

            if (ret)
            {
                HUB = info.devices.hub;
                DeviceID = info.devices.device_ID;
                Scalar = info.devices.scalar;

                // The new format names the scalar file, looked up in the same folder; the old
                // format uses the .bin paired with the JSON.
                FilePath = NewJSONFormat ? root.GetFiles(info.devices.scalar_file_name)?.First()?.FullName : binFileName;
                FilePathPD = SkipPDUpdate ? "" : root.GetFiles(info.devices.pd_file_name)?.First()?.FullName;

                ServerVersionPD = info.devices.pd_version.ToString();
                ServerVersionScalar = NewJSONFormat ? info.devices.scalar_version.ToString() : info.devices.version.ToString();
            }

            updateCreator = new UpdateCreator(info);

            return ret;
        }
        /// <summary>
        /// Compares the two versions as integers. Example: server "27" against device "25" needs an
        /// update; equal values, or any value that does not parse such as "1.2", give false.
        /// </summary>
        private bool CompareVersion(string serverVersion, string deviceVersion)
        {
            bool NeedUpdate = false;

            int iServerVersion = 0;
            int iDevVersion = 0;

            if (!int.TryParse(serverVersion, out iServerVersion) ||
                !int.TryParse(deviceVersion, out iDevVersion))
            {
                Log.Debug("iServerVersion: " + serverVersion + " or iDevVersion:" + deviceVersion + " Parsing fail!!");

                NeedUpdate = false;
            }
            else
            {
                Log.Debug(" iDevVersion: " + deviceVersion + " , iServerVersion: " + serverVersion);
                NeedUpdate = (iDevVersion < iServerVersion);
            }

            return NeedUpdate;
        }
        #region Button 
        /// <summary>
        /// Clears skip mode and returns to the check-update page, then reruns the whole version
        /// check and monitor check after one second.
        /// </summary>
        private async void UpdateQuickit_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("UpdateQuickit Click");
            skipOTA = false;
            SwitchPage(ControlPage, CheckUpdate);
            await Task.Delay(1000);
            CheckSWStatus();

        }

        #endregion

        /// <summary>
        /// Notifies a live updater that the window closed, then releases the TskCBHelper state set
        /// up in the constructor.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Log.Debug("Window Closed");

            //update abort
            if (updater != null)
                updater.WindowClose();

            TskCBHelper.ReleaseCB();
        }
    }
}
