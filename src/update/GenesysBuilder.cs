/*
 * Creates one Genesys updater up front. SetFilePathScalar copies the shared scalar file path into
 * it and returns the builder for chaining, and every Build call returns that same instance.
 */
using ValleTo.helper;
using ValleTo.model;

namespace ValleTo.update
{
    class GenesysBuilder : IUpdaterBuilder
    {
        private Genesys _genesys;
        public GenesysBuilder(MainWindow w)
        {
            _genesys = new Genesys(w);
        }

        public Updater Build()
        {
            return _genesys;
        }

        public IUpdaterBuilder SetFilePathScalar()
        {
            _genesys.SetFilePathScalar(JsonModel.Instance.filePath);
            return this;
        }
    }
}
