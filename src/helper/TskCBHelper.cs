using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace ValleTo.helper
{
    /// <summary>
    /// The progress channel the updaters share: every report sets MainWindow.ProgressValue at once
    /// on the calling thread, and the window's binding carries it to the screen.
    /// </summary>
    public static class TskCBHelper
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OnProgressUpdate(int progress);

        private class ProgressReporter : IProgress<int>
        {
            public void Report(int value)
            {
                window.ProgressValue = value;
            }
        }

        private static MainWindow window;

        /// <summary>
        /// Kept here so the native library's pointer stays valid until ReleaseCB.
        /// </summary>
        private static OnProgressUpdate onProgressUpdate;

        public static IProgress<int> IPrgs { get; private set; }

        public static IntPtr ptr_OnProgressUpdate { get; private set; }

        public static int PrgsBase { get; set; }

        public static float PrgsPropotion { get; set; }

        public static void InitializeCB()
        {
            window = Application.Current.MainWindow as MainWindow;
            IPrgs = new ProgressReporter();
            onProgressUpdate = OnProgress;
            ptr_OnProgressUpdate = Marshal.GetFunctionPointerForDelegate(onProgressUpdate);
        }

        public static void ReleaseCB()
        {
            IPrgs = null;
            ptr_OnProgressUpdate = IntPtr.Zero;
            onProgressUpdate = null;
            window = null;
        }

        /// <summary>
        /// Maps a stage's own percent into the bar, e.g. base 20 and proportion 0.8 show 50 as 60.
        /// </summary>
        public static void OnProgress(int p)
        {
            window.ProgressValue = PrgsBase + p * PrgsPropotion;
        }

        public static Task ExecuteDelay(int ms)
        {
            return Task.Delay(ms);
        }
    }
}
