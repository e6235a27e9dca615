/*
 * Takes one command-line argument and either deletes the Lorrenex FeatureLicense registry tree
 * under HKLM or stores the argument there as its licensekey value. The key path depends on whether
 * the operating system is 64-bit, and the empty catch swallows every exception, so the program
 * exits silently either way.
 */
using System;
using Microsoft.Win32;

namespace MimeTro
{
    public class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // With no arguments, args[0] throws IndexOutOfRangeException and the catch absorbs
                // it, while an empty argument does nothing.
                if (!string.IsNullOrEmpty(args[0]))
                {
                    RegistryKey key;
                    if (args[0] == "removeLicenseKey")
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                            // The 64-bit view plus the explicit WOW6432Node path reaches the same
                            // key a 32-bit process sees under SOFTWARE\Lorrenex.
                            key = key.CreateSubKey(@"SOFTWARE\WOW6432Node\Lorrenex");
                        }
                        else
                        {
                            key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                            key = key.CreateSubKey(@"SOFTWARE\Lorrenex");
                        }
                        // If FeatureLicense is absent this throws, and the catch ends the run
                        // before Close.
                        key.DeleteSubKeyTree("FeatureLicense");
                        key.Close();
                        return;
                    }

                    if (Environment.Is64BitOperatingSystem)
                    {
                        key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        key = key.CreateSubKey(@"SOFTWARE\WOW6432Node\Lorrenex\FeatureLicense");                       
                    }
                    else
                    {
                       key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                       key = key.CreateSubKey(@"SOFTWARE\Lorrenex\FeatureLicense");
                    }
                    // Any other argument is stored verbatim, so "ABC-123" becomes licensekey =
                    // "ABC-123".
                    key.SetValue("licensekey", args[0]);
                    key.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
