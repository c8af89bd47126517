/*
 * Builds a configured RealTekTBT updater. The constructor creates the updater and registers it
 * with the base builder through init. SetFilePathScalar and Build then copy settings from the
 * shared JsonModel singleton into that one instance. Build calls Prepare before returning it, so
 * the values used are those JsonModel holds when Build runs.
 */
using ValleTo.model;

namespace ValleTo.update
{
    class RealTekTBTBuilder : UpdaterBuilder
    {
        RealTekTBT _realTek;

        public RealTekTBTBuilder(MainWindow w)
        {
            _realTek = new RealTekTBT(w);
            init(w, _realTek);
        }
        override public Updater Build()
        {
            // These copies happen on every Build call, so calling Build again re-reads JsonModel
            // into the same updater object instead of creating a new one.
            _realTek.SetScalerStartBank(JsonModel.Instance.scalerStartBank);
            _realTek.SetScalerFlagAddress(JsonModel.Instance.scalerFlagAddress);
            _realTek.SetFlashByte(JsonModel.Instance.flashByte);
            _realTek.SetIspSpeed(JsonModel.Instance.ispSpeed);
            _realTek.SetPdGpio(JsonModel.Instance.pdGpio);
            _realTek.SetPinShare(JsonModel.Instance.pinShare);
            _realTek.SetGpoValue(JsonModel.Instance.gpoValue);
            _realTek.SetFilePathPD(JsonModel.Instance.filePathPD);
            _realTek.SetFilePathDMC(JsonModel.Instance.filePathDMC);
            _realTek.SetFilePathGR(JsonModel.Instance.filePathGR);
            _realTek.Prepare();
            return _realTek;
        }

        /// <summary>
        /// Returns the builder itself so that UpdateDirector can chain Build directly after setting
        /// the scalar path.
        /// </summary>
        public IUpdaterBuilder SetFilePathScalar()
        {
            _realTek.SetFilePathScalar(JsonModel.Instance.filePath);
            return this;
        }
    }
}
