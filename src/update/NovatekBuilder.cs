/*
 * Creates one Novatek updater up front. SetFilePathScalar copies the shared scalar file path into
 * it and returns the builder for chaining, and every Build call returns that same instance.
 */
using ValleTo.helper;
using ValleTo.model;

namespace ValleTo.update
{
    class NovatekBuilder : IUpdaterBuilder
    {
        private Novatek _novatek;

        public NovatekBuilder(MainWindow w)
        {
            _novatek = new Novatek(w);
        }

        public Updater Build()
        {
            return _novatek;
        }

        public IUpdaterBuilder SetFilePathScalar()
        {
            _novatek.SetFilePathScalar(JsonModel.Instance.filePath);
            return this;
        }
    }
}
