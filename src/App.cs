/*
 * Runs the startup and shutdown of the WPF application, including the second half of the OTA
 * self-update. Startup configures log4net and reads command-line flags into Config. If the OTA
 * flag is present, UpdateApp copies files from Config.PackagePath into the folder named in
 * Config.NeedUpdateFile, relaunches the executable there with the OTA flag and shuts down.
 * Otherwise startup refuses a second instance, empties or creates the firmware and tool work
 * folders, and shows MainWindow. On exit, both work folders are deleted with a single attempt
 * each. FileOrDirectoryDeleteWithRetry is the shared delete helper, and WebService also uses it.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Threading;
using log4net.Config;
using ValleTo.helper;

namespace ValleTo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Removes both work folders completely on exit. Startup only empties them, so they exist
        /// for the whole session and are gone afterwards.
        /// </summary>
        public void Application_Exit(object sender, ExitEventArgs e)
        {
            if (Directory.Exists(Config.FWPath))
            {
                try
                {
                    // Makes one attempt because the app is closing. The helper logs and swallows
                    // its own exceptions, so a locked file leaves the folder in place and does not
                    // block shutdown.
                    FileOrDirectoryDeleteWithRetry(false, Config.FWPath, retryCnt: 1);
                }
                catch (Exception ex)
                {
                    Log.Error($"clean fw folder fail: {ex}");
                }
            }

            if (Directory.Exists(Config.ToolPath))
            {
                try
                {
                    FileOrDirectoryDeleteWithRetry(false, Config.ToolPath, retryCnt: 1);
                }
                catch (Exception ex)
                {
                    Log.Error($"clean Tool folder fail: {ex}");
                }
            }
        }

        /// <summary>
        /// Runs in a fixed order: logging, flags, the OTA copy step, the single-instance check,
        /// folder preparation, then the main window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var log4netConfig = new FileInfo("log4net.config");
            // Configures logging before anything else so the Log calls below go to the configured
            // appenders.
            XmlConfigurator.Configure(log4netConfig);

            bool hasDownload = false;
            // Each argument is compared for exact equality with the Config constants. Unknown
            // arguments are ignored, and a repeated flag just sets the same value again.
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i] == Config.OTA)
                {
                    Config.OTAOpen = true;
                    Log.Debug("Config.OTAOpen = true");
                }
                else if (e.Args[i] == Config.ArgForceScalar)
                {
                    Config.Ft_DbgForceScalarUpdate = true;
                    Log.Debug("Config.Ft_DbgForceScalarUpdate = true");
                }
                else if (e.Args[i] == Config.ArgForcePD)
                {
                    Config.Ft_DbgForcePDUpdate = true;
                    Log.Debug("Config.Ft_DbgForcePDUpdate = true");
                }
                else if (e.Args[i] == Config.ArgForceDMC)
                {
                    Config.Ft_DbgForceDMCUpdate = true;
                    Log.Debug("Config.Ft_DbgForceDMCUpdate = true");
                }
                else if (e.Args[i] == Config.ArgForceGR)
                {
                    Config.Ft_DbgForceGRUpdate = true;
                    Log.Debug("Config.Ft_DbgForceGRUpdate = true");
                }
            }

            if (Config.OTAOpen)
            {
                Log.Debug("OTA Open!");
                // Returns true only after it has started the relaunched process and requested
                // shutdown. Startup then skips the window, so the updater copy never shows UI.
                hasDownload = UpdateApp();
            }
            // Skipped when the OTA flag is set, because during an update the process that launched
            // this one may still be running under the same name.
            if (ReOpen() && !Config.OTAOpen)
            {
                MessageBox.Show("Already Running!");
                Application.Current.Shutdown();
                return;
            }
            // Reached on a normal start and on an OTA start where UpdateApp found nothing to copy.
            // The second case is the relaunched, already updated executable, which then starts
            // normally.
            if (!hasDownload)
            {
                Log.Debug($"App Start version:1.1.25.0 production:{Config.Production}");
                // Empties an existing folder instead of deleting it, so each session begins with
                // empty firmware and tool folders without recreating them.
                if (Directory.Exists(Config.FWPath))
                {
                    FileOrDirectoryDeleteWithRetry(false, Config.FWPath, innerDeleteOnly: true);
                }
                else
                {
                    Directory.CreateDirectory(Config.FWPath);
                }
                if (Directory.Exists(Config.ToolPath))
                {
                    FileOrDirectoryDeleteWithRetry(false, Config.ToolPath, innerDeleteOnly: true);
                }
                else
                {
                    Directory.CreateDirectory(Config.ToolPath);
                }

                // The debug local-firmware folder is only created and never emptied here, so its
                // contents persist across runs.
                if (Config.Ft_DbgLocalFW)
                {
                    if (!Directory.Exists(Config.DbgLocalFWPath))
                    {
                        Directory.CreateDirectory(Config.DbgLocalFWPath);
                    }
                }

                MainWindow window = new MainWindow();
                window.Show();
            }
        }

        /// <summary>
        /// The process list includes the current process, so a count above one means another
        /// process with the same executable name already exists.
        /// </summary>
        bool ReOpen()
        {
            Process[] existsoft = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            if (existsoft.Length > 1)
            {
                return true;
            }
            else
            {               
                return false;
            }
        }

        /// <summary>
        /// Runs inside the copy started from the package folder. NeedUpdateFile holds the folder of
        /// the installation to overwrite, which WebService.CheckVersion writes before launching
        /// this copy. Returns false without side effects when the file or the target folders are
        /// missing.
        /// </summary>
        bool UpdateApp()
        {
            // check need update file exist or not
            if (File.Exists(Config.NeedUpdateFile))
            {
                string path = "";
                // get path from file
                using (StreamReader streamReader = new StreamReader(Config.NeedUpdateFile))
                {
                    // The whole file content is used as the path, so it must contain just the
                    // directory text.
                    path = streamReader.ReadToEnd();
                    Log.Debug("User app path : " + path);
                }
                // check path and lib exist or not
                if (Directory.Exists(path) && Directory.Exists(path + @"\Lib"))
                {
                    // copy need update file include folder
                    Log.Debug("Copy start");
                    // Lib is copied first. The short-circuiting || skips the top-level files if
                    // the Lib copy fails, and the method returns false before NeedUpdateFile is
                    // removed.
                    if (!ReplaceFileWithRetry(Config.PackagePath + @"\Lib\", path + @"\Lib") || !ReplaceFileWithRetry(Config.PackagePath, path))
                    {
                        Log.Error("copy need update file fail");
                        return false;
                    }
                    // delete need update file
                    try
                    {
                        // Deleted before relaunching so the relaunched executable, which also gets
                        // the OTA flag, finds no file, returns false from UpdateApp, and starts
                        // normally instead of copying again.
                        File.Delete(Config.NeedUpdateFile);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("delete need update file fail " + ex.Message);
                        return false;
                    }

                    Log.Debug("copy and delete update file finished");
                    // Waits half a second before starting the updated executable.
                    Thread.Sleep(500);
                    // start program from the updated folder
                    Process.Start(path + @"\ValleTo.exe", Config.OTA);
                    Application.Current.Shutdown();
                    return true;
                }
                else
                {
                    Log.Error($"Target path doesn't exist!");
                    return false;
                }
            }
            else
            {
                Log.Error($"NeedUpdateFile doesn't exist!");
                return false;
            }
        }

        /// <summary>
        /// Copies only the top-level files of sourcePath into destPath, overwriting existing ones.
        /// Each retry copies the whole list again from the start. Only IOException triggers a
        /// retry. Other exceptions, and a missing source folder in GetFiles, go to the caller.
        /// </summary>
        private bool ReplaceFileWithRetry(string sourcePath, string destPath, int retryCnt = 3, int sleepTime = 500)
        {
            // Zero or negative arguments fall back to the defaults, for example retryCnt 0 becomes
            // 3 attempts.
            sleepTime = sleepTime <= 0 ? 500 : sleepTime;
            retryCnt = retryCnt <= 0 ? 3 : retryCnt;

            string[] files = Directory.GetFiles(sourcePath);
            int i = 0;
            for (; i < retryCnt; i++)
            {
                try
                {
                    foreach (string s in files)
                    {
                        string fileName = Path.GetFileName(s);
                        string destFile = Path.Combine(destPath, fileName);
                        File.Copy(s, destFile, true);
                    }
                    break;
                }
                catch (IOException e)
                {
                    Log.Error($"Copy need update file fail: {e}");
                    Thread.Sleep(sleepTime);
                }
            }
            // With retryCnt 3, success on the second attempt breaks with i equal to 1 and returns
            // true. Three failures leave i at 3 and return false.
            return (i != retryCnt);
        }

        /// <summary>
        /// file or directory delete
        /// </summary>
        /// <param name="fileDelete">deletefile == true / deletedirectory == false</param>
        /// <param name="sourcePath">deletefile :　full path / deletedirectory :　directory path</param>
        /// <param name="innerDeleteOnly">deletedirectory == true，delete all contents in the specified directory but do not delete the directory itself</param>
        /// <param name="retryCnt">The maximum number of retries for file deletion</param>
        /// <param name="sleepTime">The time interval between every two retry executions</param>
        /// <returns></returns>
        public static bool FileOrDirectoryDeleteWithRetry(bool fileDelete, string sourcePath, bool innerDeleteOnly = false, int retryCnt = 3, int sleepTime = 500)
        {
            // Same fallback as the copy helper: non-positive values become 500 ms and 3 attempts.
            // The sleep also follows the last failed attempt.
            sleepTime = sleepTime <= 0 ? 500 : sleepTime;
            retryCnt = retryCnt <= 0 ? 3 : retryCnt;

            int i;
            bool result = false;

            // In file mode and whole-directory mode, a missing target counts as success. Only an
            // exception during deletion leads to a retry.
            if (fileDelete)
            {
                for (i = 0; i < retryCnt; i++)
                {
                    try
                    {
                        if (File.Exists(sourcePath))
                        {
                            File.Delete(sourcePath);
                        }
                        result = true;
                    }
                    catch (Exception e)
                    {
                        Log.Error("File delete fail for: " + sourcePath + ", error =" + e.ToString());
                        Thread.Sleep(sleepTime);
                        continue;
                    }
                    break;
                }
            }
            else
            {
                // Deletes files, then subdirectories recursively, and keeps the folder itself. A
                // retry lists the folder again, so it only deals with what is left. A missing
                // folder throws here and ends with false after all attempts, which is why callers
                // check Directory.Exists first.
                if (innerDeleteOnly)
                {
                    for (int j = 0; j < retryCnt; j++)
                    {
                        try
                        {
                            DirectoryInfo di = new DirectoryInfo(sourcePath);

                            foreach (FileInfo file in di.GetFiles("*"))
                            {
                                File.Delete(file.FullName);
                            }

                            foreach (DirectoryInfo dir in di.GetDirectories())
                            {
                                Directory.Delete(dir.FullName, true);
                            }
                            result = true;
                        }
                        catch (Exception e)
                        {
                            Log.Error("FileOrDirectory innerDelete fail for: " + sourcePath + ", error =" + e.ToString());
                            Thread.Sleep(sleepTime);
                            continue;
                        }
                        break;
                    }
                }
                else
                {

                    for (i = 0; i < retryCnt; i++)
                    {
                        try
                        {
                            if (Directory.Exists(sourcePath))
                            {
                                Directory.Delete(sourcePath, true);
                            }
                            result = true;
                        }
                        catch (Exception e)
                        {
                            Log.Error("Directory delete fail for: " + sourcePath + ", error =" + e.ToString());
                            Thread.Sleep(sleepTime);
                            continue;
                        }
                        break;
                    }
                }
            }
            // Returns true if any attempt succeeded. Failures are logged rather than thrown, so
            // callers that ignore the result never see them.
            return result;
        }
    }
}
