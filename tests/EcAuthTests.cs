using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class EcAuthTests
    {
        static readonly Type ProgramType = typeof(ecauth.Form1).Assembly.GetType("ecauth.Program");

        static object Call(string name) =>
            ProgramType.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        static string ConsoleOf(Action action)
        {
            var before = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(before); }
            return output.ToString();
        }

        [Fact]
        public void SecondStartExitsAtOnce()
        {
            Call("IsAlreadyRunning");
            Assert.True((bool)Call("IsAlreadyRunning"));
            Assert.Equal("", ConsoleOf(() => Call("Main")));
        }

        [Fact]
        public void WindowTriesTheHandOverReportsTheErrorAndCloses()
        {
            var form = new ecauth.Form1();
            string output = ConsoleOf(() => Application.Run(form));
            Assert.Contains("IDuplexSessionChannel is not supported", output);
            Assert.True(form.IsDisposed);
        }
    }
}
