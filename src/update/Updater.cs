/*
 * Base class for firmware updaters. It holds file paths, per-target "has new" flags, the PD
 * version, the owning window and result callbacks, plus virtual update steps that subclasses
 * override. Subclasses run FWUpdate and report the outcome through WarningCallback,
 * UpdateSuccessCallback or UpdateFinishCallback. Progress helpers drive TskCBHelper.OnProgress
 * from the shared fakeProgress counter. KillProcess stops and disposes a child process, for
 * example from WindowClose.
 */
using ValleTo.helper;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ValleTo.update
{
    public class Updater
    {
        protected string FilePathScalar { get; private set; } = string.Empty;
        protected string FilePathPD { get; private set; } = string.Empty;
        /// <summary>
        /// Both flags start true, so CanUpdate returns true until a caller clears them.
        /// </summary>
        protected bool HasNewPD { get; set; } = true;
        protected bool HasNewScalar { get; private set; } = true;

        public string PDVersion { get; protected set; } = string.Empty;
        protected MainWindow Window { get; }
        /// <summary>
        /// Shared by all three progress helpers. None of them resets it, so a later run continues
        /// from the value an earlier one reached.
        /// </summary>
        protected int fakeProgress {get; set;}

        /// <summary>
        /// Callbacks may be left unset; callers invoke them with ?. so a null callback is skipped.
        /// </summary>
        public Action WarningCallback { get; set; }
        public Action UpdateSuccessCallback { get; set; }
        public Action UpdateFinishCallback { get; set; }


        /// <summary>
        /// This constructor leaves Window null.
        /// </summary>
        public Updater() { }
        public Updater(MainWindow w)
        {
            this.Window = w;
        }

        public void SetFilePathPD(string path)
        {
            this.FilePathPD = path;
        }
        public void SetPDVersion(string version)
        {
            PDVersion = version;
        }
        public void SetFilePathScalar(string path)
        {
            this.FilePathScalar = path;
        }

        public virtual void SetHasNewPD(bool hasNew)
        {
            this.HasNewPD = hasNew;
        }
        public void SetHasNewScalar(bool hasNew)
        {
            this.HasNewScalar = hasNew;
        }

        virtual public async Task FWUpdate()
        {
        }

        /// <summary>
        /// By default these steps report success without doing anything.
        /// </summary>
        virtual protected Task<bool> UpdatePD()
        {
            return Task.FromResult(true);
        }

        virtual protected Task<bool> UpdateScalar()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Re-schedules itself through ContinueWith after each delay and advances one percent per
        /// step. The value is reported before it is incremented, so the last value shown is 99.
        /// With the default 1000 ms, a run from 0 takes about 100 seconds. Being async void, the
        /// caller cannot await it.
        /// </summary>
        protected async void DoFakeProgress(int duration = 1000) //  For the progress
        {
            if (fakeProgress < 100)
            {
                TskCBHelper.OnProgress(fakeProgress * 100 / 100);
                fakeProgress++;
                await Task.Delay(duration).ContinueWith(t => DoFakeProgress(duration));
            }
        }
        protected async Task DoFakeProgressWithEasingAsync(TimeSpan totalDuration)
        {
            // Despite its name, this holds milliseconds.
            double totalSeconds = totalDuration.TotalMilliseconds;
            DateTime startTime = DateTime.Now;

            while (fakeProgress < 100)
            {
                fakeProgress++;
                // p^3 函數的總和運算結果
                double totalTicks = Math.Pow((double)fakeProgress / 100, 3) * totalSeconds;
                var elapsedTicks = (DateTime.Now - startTime).TotalMilliseconds;
                int ticksToWait = (int)(totalTicks - elapsedTicks);
                TskCBHelper.OnProgress(fakeProgress);
                if (ticksToWait > 0)
                    await Task.Delay(ticksToWait);
            }
        }
        /// <summary>
        /// For the progress, according the progressUpdater, do the DoProgress each time interval (ref: duration).
        /// </summary>
        /// <param name="duration">Ms of Task.Delay</param>
        /// <param name="progressUpdater">Return the next progress. int(Current progress) -> int(Next Current progress)</param>
        protected async void DoProgress(int duration = 1000, Func<int, int> progressUpdater = null) //  For the progress
        {
            if (fakeProgress < 100)
            {
                TskCBHelper.OnProgress(fakeProgress * 100 / 100);
                fakeProgress = progressUpdater(fakeProgress);
                await Task.Delay(duration).ContinueWith(t => DoProgress(duration, progressUpdater));
            }
        }

        protected bool KillProcess(Process p)
        {
            // A null process counts as already stopped.
            if (p == null)
            {
                return true;
            }
            else
            {
                try
                {
                    int id = p.Id;
                    if (!p.HasExited)
                    {
                        Log.Debug($"Process {p.ProcessName} (ID: {id}) running and kill it...");
                        // The process gets 1 s to exit on its own, then it is killed and given up
                        // to 2 s more.
                        if (!p.WaitForExit(1000))
                        {
                            p.Kill();
                            p.WaitForExit(2000);
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // Reading Id or HasExited throws InvalidOperationException when no process is
                    // associated, which is treated as success.
                    Log.Debug("process not running");
                }
                catch (Exception err)
                {
                    Log.Debug("KillProcess: " + err.Message);
                    return false;
                } 
                finally
                {
                    try
                    {
                        // The process is disposed on every path, so the caller's reference cannot
                        // be used afterward.
                        p.Dispose();
                    }
                    catch(Exception err)
                    { 
                        Log.Debug("KillProcess: " + err.Message);
                    }
                }
            }

            return true;

        }

        /// <summary>
        /// Default is a no-op; subclasses override it to stop their own processes.
        /// </summary>
        virtual public void WindowClose() { }

        /// <summary>
        /// Get USB4/TBT Thunderbolt PD bolt version. Not FW/Scaler version.
        /// 取得 USB4/TBT 的 PD 版號。不是 整機版號/Scaler 版號 。
        /// </summary>
        /// <returns>Thunderbolt PD version</returns>
        public string GetPDVersion()
        {
            return PDVersion;
        }

        public virtual bool CanUpdate()
        {
            return HasNewPD || HasNewScalar;
        }

        /// <summary>
        /// The default completes at once and leaves PDVersion unchanged.
        /// </summary>
        public virtual Task GetVendorPDVersion()
        {
            return Task.FromResult(true);
        }
    }
}
