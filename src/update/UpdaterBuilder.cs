using System;
using ValleTo.helper;
using ValleTo.model;

namespace ValleTo.update
{
    /// <summary>
    /// Base of the builders whose updaters report back through callbacks: init joins those
    /// callbacks to the window.
    /// </summary>
    internal abstract class UpdaterBuilder : IUpdaterBuilder
    {
        private Updater updater;

        protected void init(MainWindow w, Updater updater)
        {
            this.updater = updater;
            updater.WarningCallback = () => w.Dispatcher.Invoke(new Action(() =>
            {
                w.WarningPage(Config.Step2, CultureHelper.Translate("USB_Cable_Disconnect"), MainWindow.ErrorState.Close);
            }));
            updater.UpdateSuccessCallback = () => w.UpdateSucessUIHandle();
        }

        public IUpdaterBuilder SetFilePathScalar()
        {
            updater.SetFilePathScalar(JsonModel.Instance.filePath);
            return this;
        }

        public abstract Updater Build();
    }
}
