using System;
using System.Globalization;
using System.Threading;
using VelvoRa;

namespace Examples
{
    // Prints a key's text in the given UI culture, then looks that text back up to its key.
    static class VelvoRaExample
    {
        public static void Run(string[] args)
        {
            string key = args.Length > 0 ? args[0] : "DoNotDisturb";
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(args.Length > 1 ? args[1] : "fr-FR");
            string text = Localization.GetLocalizedString(key);
            Console.WriteLine("{0} in {1}: {2}", key, Thread.CurrentThread.CurrentUICulture.Name, text);
            Console.WriteLine("back to its key: " + Localization.GetEnUsStringFromLocalizedString(text));
        }
    }
}
