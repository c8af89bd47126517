/*
 * Fluent builder contract: chain setters, then call Build to get an Updater.
 */
namespace ValleTo.update
{
	internal interface IUpdaterBuilder
	{
		IUpdaterBuilder SetFilePathScalar();

		Updater Build();
	}
}
