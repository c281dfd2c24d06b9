using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The app keeps singletons (settings store, database, core), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorroLio.Tests
{
    static class AssemblySetup
    {
        /// <summary>HOME for this test run, fresh each time; the app keeps its data in its Documents folder.</summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "lorrolio-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", Home);
        }
    }
}
