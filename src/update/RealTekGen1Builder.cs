/*
 * Builds a RealTekGen1 for one window, and in Build copies every setting it uses from
 * JsonModel.Instance onto it. The scalar file path is set separately through SetFilePathScalar,
 * which returns the builder for chaining. Build is an explicit IUpdaterBuilder member; each call
 * re-applies the current JSON values and returns the same instance.
 */
using ValleTo.model;

namespace ValleTo.update
{
    internal class RealTekGen1Builder : IUpdaterBuilder
    {
        private RealTekGen1 _realTek;

        public RealTekGen1Builder(MainWindow w)
        {
            _realTek = new(w);
        }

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
            _realTek.SetPdGpioConfig(JsonModel.Instance.pdGpioConfig);
            return _realTek;
        }

        public IUpdaterBuilder SetFilePathScalar()
        {
            _realTek.SetFilePathScalar(JsonModel.Instance.filePath);
            return this;
        }
    }
}
