using System;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class EcAuthTests
    {
        [Fact]
        public void SecondStartExitsAtOnce()
        {
            // The first check creates the mutex, so Main then finds a running copy and returns
            // without writing to the console.
            ProgramMethods.SecondCheckFindsTheFirst(typeof(ecauth.Form1), "ecauth.Program", "IsAlreadyRunning");
            Assert.Equal("", ProgramMethods.ConsoleOf(() => ProgramMethods.Call(typeof(ecauth.Form1), "ecauth.Program", "Main")));
        }

        [Fact]
        public void WindowTriesTheHandOverReportsTheErrorAndCloses()
        {
            var form = new ecauth.Form1();
            // Application.Run returns only after the form has closed, and by then the error has
            // been written to the console.
            string output = ProgramMethods.ConsoleOf(() => Application.Run(form));
            Assert.Contains("IDuplexSessionChannel is not supported", output);
            Assert.True(form.IsDisposed);
        }
    }
}
