/*
 * Builds a RealTekZallaroTool. The constructor creates the tool and hands it to the base builder's
 * init. Build sets the PD and PD2 server versions from JsonModel, runs Prepare to unpack the tool,
 * and returns the same instance.
 */
using ValleTo.helper;
using ValleTo.model;
using ValleTo.update;

namespace ValleTo.update
{
    class RealTekZallaroToolBuilder : UpdaterBuilder
    {
        private RealTekZallaroTool _realTek;

        public RealTekZallaroToolBuilder(MainWindow w)
        {
            _realTek = new RealTekZallaroTool(w);
            init(w, _realTek);
        }

        public override Updater Build()
        {
            _realTek.SetServerVersionPD(JsonModel.Instance.serverVersionPD);
            _realTek.SetServerVersionPD2(JsonModel.Instance.serverVersionPD2);
            _realTek.Prepare();
            return _realTek;
        }
    }
}
