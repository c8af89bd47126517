/*
 * Builds a RealTekTBTGen2 updater. Build copies the PD, DMC and GR paths and the PD2 server
 * version from the shared JsonModel singleton, then calls Prepare and returns the same instance.
 */
using ValleTo.model;

namespace ValleTo.update
{
    class RealTekTBTGen2Builder : UpdaterBuilder
    {
        RealTekTBTGen2 _realTek;

        public RealTekTBTGen2Builder(MainWindow w)
        {
            _realTek = new RealTekTBTGen2(w);
            init(w, _realTek);
        }

        override public Updater Build()
        {
            _realTek.SetFilePathPD(JsonModel.Instance.filePathPD);
            _realTek.SetFilePathDMC(JsonModel.Instance.filePathDMC);
            _realTek.SetFilePathGR(JsonModel.Instance.filePathGR);
            _realTek.SetServerVersionPD2(JsonModel.Instance.serverVersionPD2);
            _realTek.Prepare();
            return _realTek;
        }
    }
}
