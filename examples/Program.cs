using System;
using System.Collections.Generic;
using System.Linq;

namespace Examples
{
    // One short example per library; the first argument picks it, the rest go to the example.
    static class Program
    {
        static readonly Dictionary<string, Action<string[]>> examples = new Dictionary<string, Action<string[]>>
        {
            { "ion", IonExample.Run },
            { "velvora", VelvoRaExample.Run },
            { "communicator", CommunicatorExample.Run },
            { "selrebex", SelrebexExample.Run },
            { "tracing", TracingExample.Run },
            { "teams", TeamsClientExample.Run },
        };

        static int Main(string[] args)
        {
            if (args.Length == 0 || !examples.ContainsKey(args[0]))
            {
                Console.WriteLine("usage: Examples.exe " + string.Join("|", examples.Keys) + " [arguments]");
                return 1;
            }
            examples[args[0]](args.Skip(1).ToArray());
            return 0;
        }
    }
}
