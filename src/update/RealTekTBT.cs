/*
 * Drives the vendor's Thunderbolt installer as an external process. Prepare unpacks the tool and
 * copies the PD, DMC and GR images into its folders. GetVendorPDVersion runs the tool with -v and
 * parses its output into the HasNew flags. FWUpdate then runs it with -s for whichever of the
 * three is newer, waits for the hub to come back, and updates the scalar through the inherited
 * path. cmdProcess is the single launcher, and its output list is shared between these steps; the
 * tool must have been unpacked by Prepare before either run can find it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValleTo.helper;

namespace ValleTo.update
{
    /// <summary>
    /// Thunderbolt monitors: the vendor's TBT tool flashes PD, DMC and GR in one run, then the hub
    /// library flashes the scalar as RealTekGen1 does.
    /// </summary>
    internal class RealTekTBT : RealTekGen1
    {
        protected string ToolZipPath { get; private set; } = @".\Lib\ZallaRoHubInfoRealTekTBT.sys";
        /// <summary>
        /// The trailing backslash lets file names be appended directly; the archive must unpack
        /// into this RTKTBTTool folder under Config.ToolPath for the exe check to pass.
        /// </summary>
        protected readonly string ToolPath = Config.ToolPath + @"RTKTBTTool\";
        private const string EXE_FILE = "RTFirmwareInstaller.exe";
        private const string TBT_CMD_GET_VERSION = " -v";
        protected const string TBT_CMD_TBT_UPDATE = " -s";
        /// <summary>
        /// cmdProcess counts a run as successful only when an output line contains this text.
        /// </summary>
        private const string TBT_SUCCESS = "Success! Newest Installed";

        protected const string TOOL_PD_FOLDER = "PD";
        protected const string TOOL_PD_BIN = "json_pd.bin";
        protected const string TOOL_DMC_FOLDER = "DMC";
        protected const string TOOL_DMC_BIN = "json_dmc.bin";
        protected const string TOOL_GR_FOLDER = "GR";
        protected const string TOOL_GR_BIN = "json_gr.bin";

        /// <summary>
        /// Milliseconds the hub needs to come back after the TBT tool has flashed it.
        /// </summary>
        protected const int REWAKE_TIME = 10000;

        protected Process process;
        /// <summary>
        /// Filled by each cmdProcess run and cleared at its start, so it holds only the latest
        /// run's lines.
        /// </summary>
        private readonly List<string> toolOutput = new();

        protected bool HasNewDMC { get; set; }
        protected bool HasNewGR { get; set; }
        protected string FilePathDMC { get; private set; } = string.Empty;
        protected string FilePathGR { get; private set; } = string.Empty;

        public RealTekTBT(MainWindow w) : base(w)
        {
        }

        /// <summary>
        /// Set before Prepare; an empty or nonexistent path makes Prepare skip that image.
        /// </summary>
        public void SetFilePathDMC(string path)
        {
            FilePathDMC = path;
        }

        public void SetFilePathGR(string path)
        {
            FilePathGR = path;
        }

        /// <summary>
        /// Unpacks the TBT tool and copies the PD, DMC and GR images where the tool takes them;
        /// a missing image is skipped.
        /// </summary>
        public virtual bool Prepare()
        {
            if (!WebService.Decompression(ToolZipPath, Config.ToolPath, Config.ZipPassword, ""))
            {
                Log.Debug("unzip RTK TBT tool fail");
                return false;
            }

            if (!File.Exists(ToolPath + EXE_FILE))
            {
                Log.Debug("RTK TBT tool not existed");
                return false;
            }

            try
            {
                // Copies overwrite what an earlier run left; a missing folder under ToolPath
                // throws and ends in the false below.
                if (File.Exists(FilePathPD))
                    File.Copy(FilePathPD, ToolPath + TOOL_PD_FOLDER + @"\" + TOOL_PD_BIN, true);
                if (File.Exists(FilePathDMC))
                    File.Copy(FilePathDMC, ToolPath + TOOL_DMC_FOLDER + @"\" + TOOL_DMC_BIN, true);
                if (File.Exists(FilePathGR))
                    File.Copy(FilePathGR, ToolPath + TOOL_GR_FOLDER + @"\" + TOOL_GR_BIN, true);
            }
            catch (Exception ex)
            {
                Log.Debug("RTK TBT copy file fail: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the TBT tool; true when it prints its success line. The output lines are kept for
        /// GetVendorPDVersion.
        /// </summary>
        protected bool cmdProcess(string arg)
        {
            bool ret = false;
            toolOutput.Clear();

            try
            {
                string sPath = ToolPath + EXE_FILE;
                if (!File.Exists(sPath))
                {
                    Log.Debug("Error: Cannot find " + sPath);
                    return false;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = sPath,
                    Arguments = arg,
                    WorkingDirectory = ToolPath,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // The parameterless WaitForExit also waits until the redirected output is drained,
                // so ret and toolOutput are complete once it returns; ret is set from the output
                // event thread.
                using (process = new Process { StartInfo = startInfo })
                {
                    process.OutputDataReceived += (sender, args) =>
                    {
                        if (String.IsNullOrEmpty(args.Data))
                            return;
                        Log.Debug("out put: " + args.Data);
                        toolOutput.Add(args.Data);
                        if (args.Data.Contains(TBT_SUCCESS))
                            ret = true;
                    };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Log.Debug("RTK TBT tool error: " + ex.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads "IC Name: PD, Installed ver:x.y.z, New ver:x.y.z" lines, comparing the middle
        /// numbers; -fd and -fg force DMC and GR.
        /// </summary>
        public override async Task GetVendorPDVersion()
        {
            await Task.Run(() => cmdProcess(TBT_CMD_GET_VERSION));
            string pattern = @"IC Name:\s*(?<Name>\w+),\s*Installed ver:(?<Installed>[\d\.]+),\s*New ver:(?<New>[\d\.]+)";
            try
            {
                foreach (Match match in toolOutput.Select(line => Regex.Match(line, pattern)).Where(m => m.Success))
                {
                    // Only the middle number counts: installed 1.12.3 against new 1.13.0 compares
                    // 12 with 13, sets hasNew, and stores PDVersion as "12".
                    string installed = match.Groups["Installed"].Value.Split('.')[1];
                    bool hasNew = Int32.Parse(match.Groups["New"].Value.Split('.')[1]) > Int32.Parse(installed);
                    switch (match.Groups["Name"].Value)
                    {
                        case "PD":
                            PDVersion = installed;
                            HasNewPD = hasNew;
                            break;
                        case "DMC":
                            HasNewDMC = hasNew;
                            break;
                        case "GR":
                            HasNewGR = hasNew;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A line without a middle number, or with one too big for int, throws above, and
                // the lines after it are not examined.
                Log.Debug("RTK TBT version parse fail: " + ex.Message);
            }
            // The debug switches can only add updates, never clear one that the tool reported.
            HasNewDMC = HasNewDMC || Config.Ft_DbgForceDMCUpdate;
            HasNewGR = HasNewGR || Config.Ft_DbgForceGRUpdate;
        }

        /// <summary>
        /// The TBT stage, in Config.PrgsPR_TBT of the bar, when PD, DMC or GR is new; then the
        /// scalar.
        /// </summary>
        public override async Task FWUpdate()
        {
            TskCBHelper.PrgsBase = 0;
            if (HasNewPD || HasNewDMC || HasNewGR)
            {
                // Reports routed through TskCBHelper.OnProgress then show a stage percent p as p
                // times PrgsPR_TBT, e.g. a proportion of 0.5 turns 100 into 50.
                TskCBHelper.PrgsPropotion = Config.PrgsPR_TBT;
                // A failed TBT stage stops here, so the scalar is not touched.
                if (!await UpdateTBT())
                {
                    WarningCallback?.Invoke();
                    return;
                }
            }

            // Each failure calls WarningCallback and returns, so UpdateSuccessCallback fires only
            // when every stage that ran succeeded.
            if (HasNewScalar && !await Rtk_TBT_Scalar_Update())
            {
                WarningCallback?.Invoke();
                return;
            }

            UpdateSuccessCallback?.Invoke();
        }

        //TBT 
        protected async Task<bool> UpdateTBT()//PD DMC GR
        {
            bool ret = false;
            int duration = 8;
            fakeProgress = 0;
            // Images that are not newer are deleted from the tool folders before the -s run, so
            // that run finds only the newer ones.
            if (HasNewPD == false)
            {
                System.IO.File.Delete(ToolPath + TOOL_PD_FOLDER + @"\" + TOOL_PD_BIN);
            }
            if (HasNewDMC == false)
            {
                System.IO.File.Delete(ToolPath + TOOL_DMC_FOLDER + @"\" + TOOL_DMC_BIN);
            }
            if (HasNewGR == false)
            {
                duration = 2; //without GR update 2 minutes
                System.IO.File.Delete(ToolPath + TOOL_GR_FOLDER + @"\" + TOOL_GR_BIN);
            }
            // The easing runs over 8 minutes, or 2 without GR, while the tool works; it is not
            // awaited, and setting fakeProgress to 100 below marks the end.
            DoFakeProgressWithEasingAsync(System.TimeSpan.FromMinutes(duration));

            ret = await Task.Run(() => cmdProcess(TBT_CMD_TBT_UPDATE));

            // Waits REWAKE_TIME, 10 seconds, even after a failed run, before reporting.
            await Task.Delay(REWAKE_TIME);

            fakeProgress = 100;
            return ret;
        }

        /// <summary>
        /// True if any of the four parts is newer; the flags are set by GetVendorPDVersion.
        /// </summary>
        public override bool CanUpdate()
        {
            return HasNewPD || HasNewDMC || HasNewGR || HasNewScalar;
        }

        public override void WindowClose()
        {
            KillProcess(process);
            base.WindowClose();
        }
    }
}
