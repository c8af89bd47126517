using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValleTo.Tests
{
    /// <summary>
    /// Gives each test its own empty LocalApplicationData, where Config's folders lie, and
    /// removes it afterwards.
    /// </summary>
    public abstract class LocalFolderTest : IDisposable
    {
        protected readonly string DataHome = Path.Combine(Path.GetTempPath(), "valleto-" + Guid.NewGuid().ToString("N"));

        protected LocalFolderTest()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public void Dispose()
        {
            Directory.Delete(DataHome, true);
        }
    }
}
