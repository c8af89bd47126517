/*
 * Drives firmware updates by running an external command-line tool as a hidden child process and
 * parsing its output line by line. Prepare unpacks the tool into a fresh folder and copies the
 * firmware files beside it. The version query fills the installed PD versions and sets HasNewPD
 * and HasNewPD2 by comparing them against server versions that must be set beforehand. FWUpdate
 * runs the PD update before the scalar update, stops at the first failure, and ends with a success
 * or warning callback.
 */
using ValleTo.helper;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace ValleTo.update
{
    class RealTekZallaroTool : Updater
    {
        private const string EXE_FILE = "RtkCmdTool.exe";

        /// <summary>
        /// Starts as a fixed subfolder of Config.ToolPath. Prepare replaces it with a new per-call
        /// folder, and cmdProcess looks for the executable here, so Prepare must run before any
        /// command can find the unpacked tool.
        /// </summary>
        private string TOOL_PATH = Config.ToolPath + @"BenQCMDTool\";
        /// <summary>
        /// Holds the most recently started tool process so WindowClose can kill it. Each cmdProcess
        /// call overwrites it and disposes it when its using block ends.
        /// </summary>
        private Process process;

        private readonly string CMD_TOOL_LOG = "info.txt";
        /// <summary>
        /// Each argument has a leading space. cmdProcess matches the argument with StartsWith to
        /// decide how to parse the output, so these prefixes must stay distinct.
        /// </summary>
        private readonly string CMD_GET_VERSION = " -v";
        private readonly string CMD_PD_UPDATE = " -p";
        private readonly string CMD_SCALAR_UPDATE = " -s";

        /// <summary>
        /// These default to "0". The server versions are read with int.Parse during the version
        /// query, so they must hold integer text.
        /// </summary>
        public string PD2Version { get; protected set; } = "0";
        protected string ServerVersionPD { get; private set; } = "0";
        protected string ServerVersionPD2 { get; private set; } = "0";
        public bool HasNewPD2;

        /// <summary>
        /// This is a relative path, resolved against the process's current working directory.
        /// </summary>
        protected string ToolZipPath { get; private set; } = @".\Lib\ZallaRoHubInfoZallaroRtk.sys";

        public void SetServerVersionPD(string version)
        {
            ServerVersionPD = version;
        }
        public void SetServerVersionPD2(string version)
        {
            ServerVersionPD2 = version;
        }

        public string GetPD2Version()
        {
            return PD2Version;
        }

        public RealTekZallaroTool(MainWindow w) : base(w) { }

        public override void WindowClose()
        {
            KillProcess(process);
        }

        public override async Task FWUpdate()
        {
            // The flag stays false when neither PD nor scalar needs an update, so the run then
            // ends in the warning callback rather than success.
            bool flag = false;
            try
            {
                TskCBHelper.PrgsBase = 0;
                TskCBHelper.PrgsPropotion = 1;

                // One PD run covers both PD1 and PD2 and starts when either one is newer.
                if (HasNewPD || HasNewPD2)
                {
                    if (TskCBHelper.IPrgs != null)
                    {
                        TskCBHelper.IPrgs.Report(0);
                    }
                    flag = await UpdatePD();
                    if (!flag)
                    {
                        Log.Error("Rtk_UpdatePD failed");
                        WarningCallback?.Invoke();
                        return;
                    }
                }
                // Progress 20 is reported after the PD step, even when that step was skipped.
                TskCBHelper.IPrgs.Report(20);

                if (HasNewScalar)
                {
                    flag = await UpdateScalar();
                    if (!flag)
                    {
                        Log.Error("Rtk_UpdateScalar failed");
                        WarningCallback?.Invoke();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged here; execution falls through to report 100 and pick
                // the callback from the current flag.
                Log.Error("Rtk FWUpdate exception: "+ex.Message);
            }

            TskCBHelper.OnProgress(100);

            if (!flag)
            {
                WarningCallback?.Invoke();
            }
            else
            {
                UpdateSuccessCallback?.Invoke();
            }
        }

        /// <summary>
        /// Task.Run keeps the blocking WaitForExit inside cmdProcess off the caller's thread.
        /// </summary>
        protected override async Task<bool> UpdatePD()
        {
            return await Task.Run(() =>
            {
                return cmdProcess(CMD_PD_UPDATE);
            });
        }

        /// <summary>
        /// Any arguments are accepted. Output is parsed only for the version, PD and scalar
        /// prefixes; other commands depend solely on the success marker.
        /// </summary>
        public async Task<bool> UpdateCmd(string cmd)
        {
            return await Task.Run(() =>
            {
                return cmdProcess(cmd);
            });
        }

        protected override async Task<bool> UpdateScalar()
        {
            return await Task.Run(() =>
            {
                return cmdProcess(CMD_SCALAR_UPDATE);
            });
        }


        public override async Task GetVendorPDVersion()
        {
            // The bool result is discarded. The useful effect is the version fields and HasNew
            // flags set by the output handler.
            await Task.Run(() => cmdProcess(CMD_GET_VERSION));
        }

        public override bool CanUpdate()
        {
            return HasNewPD || HasNewPD2 || HasNewScalar;
        }

        /// <summary>
        /// Flags already set by the version query are kept, and each one is also turned on when its
        /// debug-force setting is enabled.
        /// </summary>
        public override void SetHasNewPD(bool hasNew)
        {
            HasNewPD = HasNewPD || Config.Ft_DbgForcePDUpdate;
            HasNewPD2 = HasNewPD2 || Config.Ft_DbgForcePD2Update;
        }

        /// <summary>
        /// Returns true only if some stdout line contains the success marker. It returns false when
        /// the executable is missing or an exception is thrown.
        /// </summary>
        private bool cmdProcess(string arg)
        {
            bool ret = false;

            try
            {
                string sPath = Path.Combine(TOOL_PATH , EXE_FILE);
                if (!File.Exists(sPath))
                {
                    Log.Debug("Error: Cannot find " + sPath);
                    return false;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = sPath,
                    Arguments = arg,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (process = new Process { StartInfo = startInfo })
                {
                    // This handler runs once per output line on a background thread and writes the
                    // shared ret flag and version fields.
                    process.OutputDataReceived += new DataReceivedEventHandler((sender, args) =>
                    {
                        if (!String.IsNullOrEmpty(args.Data))
                        {
                            string sOut = args.Data.ToString();
                            Log.Debug("out put: " + sOut);

                            // A success line sets the result and skips the version and progress
                            // parsing below.
                            if (sOut.Contains("RtkCmdTool Success"))
                            {
                                ret = true;
                                return;
                            }

                            if (arg.StartsWith(CMD_GET_VERSION))
                            {
                                int installedVersion = 0;
                                int serverVersion = 0;
                                if (sOut.Contains("PD1 Version"))
                                {
                                    // For example, "PD1 Version:12" gives PDVersion "12"; with
                                    // server version "15", 15 > 12 sets HasNewPD true. An equal or
                                    // lower server version sets it false.
                                    PDVersion = sOut.Split(':')[1];
                                    installedVersion = int.Parse(PDVersion);
                                    serverVersion = int.Parse(ServerVersionPD);
                                    HasNewPD = serverVersion > installedVersion;
                                    Log.Debug($"PD1 Install: {installedVersion} New:{serverVersion} HasNewPD:{HasNewPD}");
                                }
                                else if (sOut.Contains("PD2 Version"))
                                {
                                    PD2Version = sOut.Split(':')[1];
                                    installedVersion = int.Parse(PD2Version);
                                    serverVersion = int.Parse(ServerVersionPD2);
                                    HasNewPD2 = serverVersion > installedVersion;
                                    Log.Debug($"PD2 Install: {installedVersion} New:{serverVersion} HasNewPD:{HasNewPD2}");
                                }
                            }
                            else if (arg.StartsWith(CMD_PD_UPDATE) || arg.StartsWith(CMD_SCALAR_UPDATE))
                            {
                                if (sOut.Contains("Progress:"))
                                {
                                    // Takes the first run of digits, so "Progress: 45%" reports
                                    // 45.
                                    Match matches = Regex.Match(sOut, @"\d+");
                                    if (matches.Success)
                                    {
                                        TskCBHelper.OnProgress(int.Parse(matches.Value));
                                        // UI controls must be touched on the window's thread, so
                                        // the text swap goes through the Dispatcher.
                                        if (Window.ProgressValue == 85)
                                        {
                                            Window.Dispatcher.Invoke(() =>
                                            {
                                                Window.Text_updating.Visibility = Visibility.Visible;
                                                Window.Text_updating_warn.Visibility = Visibility.Collapsed;
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    });

                    process.ErrorDataReceived += new DataReceivedEventHandler((sender, args) =>
                    {
                        if (!String.IsNullOrEmpty(args.Data))
                        {
                            string sOut = args.Data.ToString();
                            Log.Debug("error out put: " + sOut);
                        }
                    });
                    // The handlers are attached before Start, and the async reads begin after it.
                    // WaitForExit then blocks until the tool exits.
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                }
;
            }
            catch (Exception ex)
            {
                Log.Debug("Error fetching versions: " + ex.Message);
                // A failing run raises the warning here, and FWUpdate may raise it again when it
                // sees the false result.
                WarningCallback?.Invoke();
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns false if the unpack fails, if the executable is absent afterwards, or if copying
        /// any firmware file fails.
        /// </summary>
        public bool Prepare()
        {
            // The "N" format yields 32 hex digits with no hyphens, giving each call its own fresh
            // folder name.
            string guidPath = Guid.NewGuid().ToString("N");
            TOOL_PATH = $@"{Config.ToolPath}{guidPath}\";
            if(!WebService.Decompression(ToolZipPath, TOOL_PATH, "<zip-password>", ""))
            {
                Log.Debug("unzip ZallaRo RTK CMD tool fail");
                return false;
            }

            if (!File.Exists(TOOL_PATH + EXE_FILE))
            {
                Log.Debug("ZallaRo RTK CMD tool not existed");
                return false;
            }

            //QuickIT 要使用的scalar、PD1、PD2，與CMDtool放在一起
            try
            {
                // Every file in Config.FWPath is copied next to the tool. Any path containing
                // ".json" is renamed to config.json, the name the tool reads. File.Copy does not
                // overwrite, so two JSON files would collide, and the second copy throws and
                // returns false.
                string[] files = Directory.GetFiles(Config.FWPath);
                foreach (string s in files)
                {
                    string filename;
                    if (s.Contains(".json"))
                        filename = "config.json";//改檔名為BenQCmd需要的檔名
                    else
                        filename = Path.GetFileName(s);

                    string destFile = Path.Combine(TOOL_PATH, filename);

                    File.Copy(s, destFile);
                }
            }
            catch (Exception e)
            {
                Log.Debug("ZallaRo RTK CMD copy file fail: " + e.Message);
                return false;
            }

            return true;
        }

    }
}
