/*
 * Configures a RealTekGen1 updater from the shared JsonModel settings. SetFilePathScalar copies
 * the scalar file path and returns the builder for chaining. Build copies the flash, ISP, GPIO and
 * PD file settings, then returns the instance made in the constructor.
 */
using ValleTo.helper;
using ValleTo.model;

namespace ValleTo.update
{
    class RealTekBuilder : IUpdaterBuilder
    {
        private RealTekGen1 _realTek;

        public RealTekBuilder(MainWindow w)
        {
            _realTek = new RealTekGen1(w);
        }

        /// <summary>
        /// This is an explicit interface implementation, so it is callable only through an
        /// IUpdaterBuilder reference. Settings are read from JsonModel on each call, so a repeated
        /// Build picks up any changes.
        /// </summary>
        Updater IUpdaterBuilder.Build()
        {
            _realTek.SetScalerStartBank(JsonModel.Instance.scalerStartBank);
            _realTek.SetScalerFlagAddress(JsonModel.Instance.scalerFlagAddress);
            _realTek.SetFlashByte(JsonModel.Instance.flashByte);
            _realTek.SetIspSpeed(JsonModel.Instance.ispSpeed);
            _realTek.SetPdGpio(JsonModel.Instance.pdGpio);
            _realTek.SetPinShare(JsonModel.Instance.pinShare);
            _realTek.SetGpoValue(JsonModel.Instance.gpoValue);
            _realTek.SetFilePathPD(JsonModel.Instance.filePathPD);
            return _realTek;
        }

        public IUpdaterBuilder SetFilePathScalar()
        {
            _realTek.SetFilePathScalar(JsonModel.Instance.filePath);
            return this;
        }
    }
}
