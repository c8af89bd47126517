/*
 * Creates one RealTekRtk for the window and registers it with the base builder through init. Build
 * copies the PD path and scalar settings from JsonModel.Instance, then calls Prepare to unpack the
 * tool and copy the images.
 */
using ValleTo.model;

namespace ValleTo.update
{
    internal class RealTekRtkBuilder : UpdaterBuilder
    {
        private RealTekRtk _realTek;

        public RealTekRtkBuilder(MainWindow w)
        {
            _realTek = new(w);
            init(w, _realTek);
        }

        public override Updater Build()
        {

            _realTek.SetFilePathPD(JsonModel.Instance.filePathPD);
            _realTek.SetScalerStartBank(JsonModel.Instance.scalerStartBank);
            _realTek.SetScalerFlagAddress(JsonModel.Instance.scalerFlagAddress);

            _realTek.Prepare();

            return _realTek;
        }
    }
}
