using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class MimeTroTests
    {
        /// <summary>
        /// Opened through the 64-bit view under WOW6432Node, where SOFTWARE writes by 32-bit
        /// processes land. Writing under HKLM needs administrator rights.
        /// </summary>
        const string Path = @"SOFTWARE\WOW6432Node\Lorrenex\FeatureLicense";

        static void Run(params string[] args) =>
            ProgramMethods.Call(typeof(MimeTro.Program), "MimeTro.Program", "Main", new object[] { args });

        static RegistryKey Open() =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Path);

        [Fact]
        public void StoresKeyThenRemovesIt()
        {
            Run("ABC-123");
            using (var key = Open())
                Assert.Equal("ABC-123", key.GetValue("licensekey"));

            Run("removeLicenseKey");
            // Removal deletes the whole key, not just the value.
            Assert.Null(Open());
        }

        [Fact]
        public void NoArgumentOrNothingToRemoveDoesNothing()
        {
            string output = ProgramMethods.ConsoleOf(() =>
            {
                Run("removeLicenseKey");
                // No argument, and a removal when there is no key, both write nothing.
                Run();
                Run("removeLicenseKey");
            });
            Assert.Equal("", output);
            Assert.Null(Open());
        }
    }
}
