// Stand-ins for the hosts and servers that the parts talk to (not rebuilt here). The first
// argument names the stand-in; each prints what reaches it and acts on each line typed on its
// console. Tests start the same classes in-process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace StandIns
{
    public interface IStandIn : IDisposable
    {
        // Acts on one line, as if typed on the console.
        void Handle(string line);
    }

    public static class Program
    {
        static readonly Dictionary<string, Func<string[], IStandIn>> standIns = new Dictionary<string, Func<string[], IStandIn>>
        {
            { "companion", args => new Companion(Console.WriteLine) },
            { "pureconnect", args => new PureConnect(args, Console.WriteLine) },
            { "cloud", args => new Cloud(args, Console.WriteLine) },
            { "ucclient", args => new UcClient(args, Console.WriteLine) },
        };

        public static int Main(string[] args)
        {
            if (args.Length == 0 || !standIns.ContainsKey(args[0]))
            {
                Console.WriteLine("usage: StandIns.exe " + string.Join("|", standIns.Keys) + " [arguments]");
                return 1;
            }
            using (IStandIn standIn = standIns[args[0]](args.Skip(1).ToArray()))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    standIn.Handle(line);
                }
            }
            return 0;
        }
    }
}
