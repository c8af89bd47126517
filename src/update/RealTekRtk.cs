/*
 * Updates PD and scalar firmware by running an external command-line installer unpacked from a
 * bundled archive, rather than by talking to the device directly. Prepare recreates the tool
 * folder and copies the PD and scalar images into it. FWUpdate edits the tool's ini files, clears
 * its log, starts a progress callback and runs the installer with -s on a worker thread. Progress
 * and outcome come from ISP percentages parsed from the process output into ispProgress and from
 * the text of the tool's info.txt log. GetVendorPDVersion runs the tool with -v, and ParseVersions
 * fills PDVersion and HasNewPD from that log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValleTo.helper;
using ValleTo.model;

namespace ValleTo.update
{
    /// <summary>
    /// Gen 2 - RTK cmd
    /// Now works for RTK products.
    /// </summary>
    internal class RealTekRtk : Updater
    {
        /// <summary>
        /// Archive that Prepare unpacks into Config.ToolPath.
        /// </summary>
        protected string ToolZipPath { get; private set; } = @".\Lib\ZallaRoHubInfoRealTekRtk.sys";

        private readonly Dictionary<string, string> InstalledVersions = new();
        private readonly Dictionary<string, string> NewVersions = new();

        private const string EXE_FILE = "RTFirmwareInstaller.exe";
        /// <summary>
        /// Every tool path is built by plain string concatenation on this folder, so each folder
        /// constant below ends with a backslash.
        /// </summary>
        private readonly string TOOL_PATH = Config.ToolPath + @"RTKCMDTool\";
        private readonly string CMD_TOOL_LOG = "info.txt";
        private readonly string CMD_GET_VERSION = " -v";
        private readonly string CMD_UPDATE = " -s";

        private readonly string TOOL_PD_FOLDER = @"PD\";
        private readonly string TOOL_SCALAR_FOLDER = @"Scalar\";
        private readonly string TOOL_SCALAR_BIN_FOLDER = @"ISPTool\";
        private readonly string PD_BIN = "json_pd.bin";
        private readonly string SCALAR_BIN = "json_scalar.bin";
        private readonly string PD_INI = "config.ini";
        private readonly string SCALAR_INI = "SettingConfig.ini";

        /// <summary>
        /// Written by the output handler on the process's reader thread and read by the progress
        /// callback in FWUpdate.
        /// </summary>
        private int ispProgress = 0; // 2148 update progress
        /// <summary>
        /// Last started installer process, kept so ErrorMessage can kill it while it still runs.
        /// </summary>
        private Process exeProcess;

        // 默认值 + 可配置
        private int scalerStartBank = 32;
        /// <summary>
        /// Written into SettingConfig.ini by ConfigScalarIni; a leading 0x is optional.
        /// </summary>
        private string scalerFlagAddress = "20F8FE";

        public RealTekRtk(MainWindow w) : base(w)
        {
        }

        public void SetScalerStartBank(int bank)
        {
            scalerStartBank = bank;
        }

        public void SetScalerFlagAddress(string addr)
        {
            scalerFlagAddress = addr;
        }

        /// <summary>
        /// Progress is split into 0–20 for PD and 20–100 for the scalar, and the outcome is taken
        /// from the installer's log rather than from the process itself.
        /// </summary>
        public override async Task FWUpdate()
        {
            int progressTime = 0;
            fakeProgress = 0;
            // With a new PD, the tool's config.ini gets IsUpdateNoReset=1; progressTime is 3000
            // when a scalar follows and 1000 for PD alone.
            if (HasNewPD)
            {
                IsPDUpdateReset(false);
                progressTime = HasNewScalar ? 3000 : 1000;
                if (!HasNewScalar)
                {
                    // 只更新PD，清理Scalar文件夹避免上一个scalar影响
                    if (Directory.Exists(TOOL_PATH + TOOL_SCALAR_FOLDER))
                    {
                        Directory.Delete(TOOL_PATH + TOOL_SCALAR_FOLDER, true);
                    }
                }
            }
            else
            {
                // 只更新scalar，清理PD文件夹，避免上一个PD影响
                if (Directory.Exists(TOOL_PATH + TOOL_PD_FOLDER))
                {
                    Directory.Delete(TOOL_PATH + TOOL_PD_FOLDER, true);
                }
                // fakeProgress starts at 20 here, the value the callback below treats as the end
                // of the PD phase.
                fakeProgress = 20;
                progressTime = 3000;
            }

            // ConfigScalarIni runs only when a scalar will be written, so the ini carries the
            // current start bank and flag address.
            if (HasNewScalar)
            {
                // 更新ini文件 重新配置Scalar，
                ConfigScalarIni();
            }

            // 重置log文件
            string logFile = Path.Combine(TOOL_PATH, CMD_TOOL_LOG);
            // Removing info.txt keeps the callback and cmdProcess from reading success or failure
            // lines left by an earlier run.
            if (File.Exists(logFile))
            {
                File.Delete(logFile);
            }

            TskCBHelper.PrgsBase = 0;
            TskCBHelper.PrgsPropotion = 1;

            // The callback takes the current progress and returns the next value; any "Failed to
            // install" in the log kills the tool and jumps to 100.
            DoProgress(progressTime, (progress) =>
            {
                string log = GetLog();

                if (log.Contains("Failed to install"))
                {
                    ErrorMessage();
                    progress = 100; // 最大到100
                }

                // Below 20 only the PD phase is tracked, one step per call until the log shows
                // "Install PD Success", which jumps to 20; passing 10 without that line is treated
                // as a failure.
                if (progress < 20)//only display pd 
                {
                    if (progress > 10)
                    {
                        ErrorMessage();
                        progress = 100; // 最大到100
                    }
                    //根据log判断是否完成了PD更新
                    else progress = log.Contains("Install PD Success") ? 20 : progress + 1;
                }
                else //display scalar update
                {
                    // The tool's ISP percentage is mapped onto 20–100; for example, 50 becomes 20
                    // + 50 * 80 / 100 = 60. Exactly 85 arises only from 82, and reaching it swaps
                    // the on-screen texts.
                    if (progress < 100)
                    {
                        progress = 20 + ispProgress * 80 / 100;
                    }

                    if (progress == 85)
                    {
                        Window.Dispatcher.Invoke(new Action(() =>
                        {
                            Window.Text_updating.Visibility = System.Windows.Visibility.Visible;
                            Window.Text_updating_warn.Visibility = System.Windows.Visibility.Collapsed;
                        }));
                    }
                }
                return progress;
            });

            // Blocks a worker thread on the installer until it exits; result comes from the
            // installer's log.
            bool result = await Task.Run(() =>
            {
                return cmdProcess(CMD_UPDATE);
            });
            fakeProgress = 100;

            // On failure, ErrorMessage kills any running tool and raises WarningCallback; on
            // success, UpdateSuccessCallback is raised.
            if(!result)
            {
                ErrorMessage();
                return;
            }
            UpdateSuccessCallback?.Invoke();
        }

        /// <summary>
        /// FWUpdate in this class does not call these overrides; both return false.
        /// </summary>
        protected override async Task<bool> UpdatePD()
        {
            return false;
        }

        protected override async Task<bool> UpdateScalar()
        {
            return false;
        }

        /// <summary>
        /// The return value is discarded; the useful effect is PDVersion and HasNewPD, which
        /// ParseVersions sets.
        /// </summary>
        public override async Task GetVendorPDVersion()
        {
            await Task.Run(() =>
            {
                return cmdProcess(CMD_GET_VERSION);
            });
        }

        /*
         * Run RTK CMD tool, then get or update PD/Scalar firmware
         */
        private bool cmdProcess(string arg)
        {
            // For -s, success needs a "Success! Newest Installed" line in the log with no later
            // "Failed to install" line, because the last matching line decides; for -v, result
            // stays false. Any exception is logged, raises WarningCallback and returns false.
            bool result = false;

            try
            {
                string exePath = Path.Combine(TOOL_PATH, EXE_FILE);
                if (!File.Exists(exePath))
                {
                    Log.Debug("Error: Cannot find " + exePath);
                    ErrorMessage();
                    return false;
                }

                ProcessStartInfo psi = new()
                {
                    FileName = exePath,
                    Arguments = arg,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = false
                };

                exeProcess = null; // 防止残留引用
                // The using disposes the process at the end of this block, while exeProcess still
                // refers to it for ErrorMessage.
                using var process = exeProcess = new() { StartInfo = psi };
                {
                    // Output lines arrive on a separate thread; in lines containing "ISP Progress"
                    // the first run of digits becomes ispProgress, for example 42 from "ISP
                    // Progress: 42%".
                    exeProcess.OutputDataReceived += (sender, args) =>
                    {
                        if (string.IsNullOrEmpty(args.Data)) return;
                        Log.Debug($"out put: {args.Data.ToString()}");

                        string line = args.Data.ToString();
                        // 检查是否包含 ISP进度 信息
                        if (line.Contains("ISP Progress"))
                        {
                            // 使用正则表达式提取数字
                            var match = Regex.Match(line, @"\d+");
                            if (match.Success)
                            {
                                ispProgress = int.Parse(match.Value);
                                Log.Debug($"ispProgress = {ispProgress}");
                            }
                        }
                    };

                    exeProcess.Start();
                    // BeginOutputReadLine must follow Start and comes before WaitForExit, so
                    // output events keep arriving while this thread waits.
                    exeProcess.BeginOutputReadLine();
                    exeProcess.WaitForExit();

                    // Contains is checked on the whole argument string, so " -v" or " -s" picks
                    // the branch.
                    if (arg.Contains(CMD_GET_VERSION))
                    {
                        ParseVersions();
                    }
                    else if (arg.Contains(CMD_UPDATE))
                    {
                        foreach (string line in GetLog().Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (line.Contains("Success! Newest Installed"))
                            {
                                Log.Debug(line);
                                result = true;
                            }
                            else if (line.Contains("Failed to install"))
                            {
                                Log.Debug(line);
                                result = false;
                            }
                        }
                        // 设置虚拟进度 100
                        if (result)
                        {
                            fakeProgress = 100;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Error fetching versions: " + ex.Message);
                WarningCallback?.Invoke();
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns the whole log text, or an empty string when the file is missing or cannot be
        /// read; the progress callback calls it repeatedly while the tool runs.
        /// </summary>
        private string GetLog()
        {
            string log_path = Path.Combine(TOOL_PATH, CMD_TOOL_LOG);
            string log_context = "";

            if (!File.Exists(log_path))
            {
                Log.Debug("Log file not exist");
                return "";
            }
            try
            {
                // 使用 FileShare.ReadWrite 以允许其他进程访问
                using var fileStream = new FileStream(log_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fileStream);
                {
                    log_context = reader.ReadToEnd();
                }
            }
            catch (IOException ex)
            {
                Log.Debug("Read File error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.Debug("Other error: " + ex.Message);
            }
            return log_context;
        }

        /// <summary>
        /// Only lines for the chip named PD are used, and only the second dot-separated part of
        /// each version is compared. For "IC Name: PD, Installed ver:1.2.3, New ver:1.3.0",
        /// PDVersion becomes "2" and HasNewPD becomes true, because 3 &gt; 2. A version without a
        /// dot makes index 1 throw, and cmdProcess catches it.
        /// </summary>
        private void ParseVersions()
        {
            string[] lines = GetLog().Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            string pattern = @"IC Name:\s*(?<Name>\w+),\s*Installed ver:(?<Installed>[\d\.]+),\s*New ver:(?<New>[\d\.]+)";

            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                Log.Debug("info.txt: " + line);

                foreach (Match match in Regex.Matches(line, pattern))
                {
                    string name = match.Groups["Name"].Value;
                    string installed = match.Groups["Installed"].Value;
                    string newVer = match.Groups["New"].Value;

                    string[] installedArray = installed.Split('.');
                    string[] newArray = newVer.Split('.');

                    if (name == "PD")
                    {
                        int installedValue = Int32.Parse(installedArray[1]);
                        bool hasNew = Int32.Parse(newArray[1]) > installedValue;
                        string pdVersion = installedArray[1];
                        PDVersion = pdVersion;
                        HasNewPD = hasNew;
                    }
                }
            }
        }

        // reset y/n, 0/1
        private bool IsPDUpdateReset(bool reset)
        {
            // A reset value of true writes IsUpdateNoReset=0 and false writes 1, on the first such
            // line only; without such a line the file is rewritten unchanged, and a missing file
            // is only logged.
            bool result = false;
            string iniPath = TOOL_PATH + TOOL_PD_FOLDER + PD_INI;

            try
            {
                // 读取所有行
                string[] lines = File.ReadAllLines(iniPath);

                // 遍历所有行并修改 IsUpdateNoReset
                for (int i = 0; i < lines.Length; i++)
                {
                    // 检查是否包含 IsUpdateNoReset
                    if (lines[i].Contains("IsUpdateNoReset="))
                    {
                        lines[i] = reset ? "IsUpdateNoReset=0" : "IsUpdateNoReset=1";
                        break; // 修改完成后退出循环
                    }
                }

                // 将修改后的内容写回文件
                File.WriteAllLines(iniPath, lines);
            }
            catch (Exception ex)
            {
                result = false;
                Log.Error("Error：" + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Kills the tool if it is still running; WarningCallback is raised in finally, so even a
        /// failed kill still reports the warning.
        /// </summary>
        private void ErrorMessage()
        {
            try
            {
                if (exeProcess != null && !exeProcess.HasExited)
                {
                    exeProcess.Kill(); // 强制终止进程
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected error when killing process: " + ex.Message);
            }
            finally
            {
                WarningCallback?.Invoke();
            }
        }

        private bool ConfigScalarIni()
        {
            // Every ulScalerStartBank= and ulScalerFlagAddress= line is replaced, not just the
            // first. Any 0x is stripped before one is added back, so "A1B2C3" and "0xA1B2C3" both
            // give ulScalerFlagAddress=0xA1B2C3. Errors are only logged.
            bool result = false;
            string iniPath = TOOL_PATH + TOOL_SCALAR_FOLDER + SCALAR_INI;

            try
            {
                // 读取所有行
                string[] lines = File.ReadAllLines(iniPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Contains("ulScalerStartBank="))
                    {
                        lines[i] = $"ulScalerStartBank={scalerStartBank}";
                    }

                    if (lines[i].Contains("ulScalerFlagAddress="))
                    {
                        // remove any prefix "0x" for the address
                        string removeHeader = scalerFlagAddress.Replace("0x", "");
                        lines[i] = "ulScalerFlagAddress=0x" + removeHeader;
                    }
                }
                // 将修改后的内容写回文件
                File.WriteAllLines(iniPath, lines);
            }
            catch (Exception ex)
            {
                result = false;
                Log.Error("Error：" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Each Prepare starts from a fresh extraction, because the whole tool folder is deleted
        /// first. That also restores any PD or Scalar folder that FWUpdate removed. The images are
        /// copied only after extraction so the deletion cannot wipe them.
        /// </summary>
        public bool Prepare()
        {
            // delete folder
            if (Directory.Exists(Config.ToolPath))
            {
                Directory.Delete(Config.ToolPath, true);   //true表示删除子目录中的文件
            }

            if (!WebService.Decompression(ToolZipPath, Config.ToolPath, "<ZIP_PASSWORD>", ""))
            {
                Log.Debug("unzip RTK CMD tool fail");
                return false;
            }

            // Checks the same path that cmdProcess later runs.
            if (!File.Exists(TOOL_PATH + EXE_FILE))
            {
                Log.Debug("RTK CMD tool not existed");
                return false;
            }

            // copy .bin
            try
            {
                // An image whose source file does not exist is skipped without error.
                if (File.Exists(FilePathPD))
                    File.Copy(FilePathPD, TOOL_PATH + TOOL_PD_FOLDER + PD_BIN, true);
                if (File.Exists(FilePathScalar))
                    File.Copy(FilePathScalar, TOOL_PATH + TOOL_SCALAR_FOLDER + TOOL_SCALAR_BIN_FOLDER + SCALAR_BIN, true);
            }
            catch (Exception ex)
            {
                Log.Debug("RTK CMD copy file fail: " + ex.Message);
                return false;
            }

            return true;
        }
    }
}
