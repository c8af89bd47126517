/*
 * Builds an updater by setting the scalar file path first, then calling Build.
 */
namespace ValleTo.update
{
    class UpdateDirector
    {
        public Updater BuildUpdater(IUpdaterBuilder builder)
        {
            return builder.SetFilePathScalar().Build();
        }
    } 
}
