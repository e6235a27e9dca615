using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using StandIns;
using Xunit;

namespace Tests
{
    // The companion stand-in, started once for the whole run (its pipe names are fixed).
    static class CompanionHost
    {
        public static readonly BlockingCollection<string> Events = new BlockingCollection<string>();
        public static readonly Companion Instance = new Companion(line => Events.Add(line));

        // The strings that arrive on one pipe, for as long as the returned queue is listened to.
        public static BlockingCollection<string> Listen(string pipeName, out Action stop)
        {
            var queue = new BlockingCollection<string>();
            Action<string, string> handler = (pipe, text) => { if (pipe == pipeName) queue.Add(text); };
            Instance.Received += handler;
            stop = () => Instance.Received -= handler;
            return queue;
        }

        public static void WaitFor(string line)
        {
            string seen;
            do Assert.True(Events.TryTake(out seen, 15000), "no '" + line + "' from the companion");
            while (seen != line);
        }
    }

    static class ProgramMethods
    {
        // Calls a private static method of a program's Program class.
        public static object Call(Type inProgramAssembly, string programType, string method, params object[] args) =>
            inProgramAssembly.Assembly.GetType(programType)
                .GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);

        // The single-instance check: once a copy has made its mutex, the next check finds it.
        public static void SecondCheckFindsTheFirst(Type inProgramAssembly, string programType, string method)
        {
            Call(inProgramAssembly, programType, method);
            Assert.True((bool)Call(inProgramAssembly, programType, method));
        }

        public static string ConsoleOf(Action action)
        {
            var before = Console.Out;
            var output = new System.IO.StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(before); }
            return output.ToString();
        }
    }

    static class Queue
    {
        public static T Next<T>(this BlockingCollection<T> queue, int milliseconds = 10000)
        {
            T item;
            Assert.True(queue.TryTake(out item, milliseconds), "nothing arrived");
            return item;
        }

        public static void NothingMore<T>(this BlockingCollection<T> queue, int milliseconds = 500)
        {
            T item;
            Assert.False(queue.TryTake(out item, milliseconds), "unexpected: " + item);
        }
    }

    // Runs a program's form on a message loop of its own thread, as Program.Main does.
    sealed class FormRun<TForm> : IDisposable where TForm : Form
    {
        public TForm Form;
        public readonly Thread Thread;

        public FormRun(Func<TForm> create)
        {
            // Ready once the program's own Load handlers have run.
            var loaded = new ManualResetEventSlim();
            Thread = new Thread(() =>
            {
                Form = create();
                Form.Load += (sender, e) => loaded.Set();
                Application.Run(Form);
            });
            Thread.SetApartmentState(ApartmentState.STA);
            Thread.Start();
            Assert.True(loaded.Wait(20000), "the form was not loaded");
        }

        public bool Ended(int milliseconds = 10000) => Thread.Join(milliseconds);

        // Whether the window, shown and loaded, is hidden within five seconds.
        public bool Hidden()
        {
            for (int i = 0; i < 50; i++)
            {
                if (!(bool)Form.Invoke(new Func<bool>(() => Form.Visible)))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            if (Thread.IsAlive)
            {
                try { Form.Invoke(new MethodInvoker(Form.Close)); } catch (InvalidOperationException) { }
                Thread.Join(10000);
            }
        }
    }
}
