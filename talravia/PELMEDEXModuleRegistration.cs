/*
 * Registers this assembly with a native module registry from the static constructor of its
 * assembly attribute. That constructor runs on first use of the type, for example when reflection
 * instantiates the attribute. It picks a loader and a library name by OS and pointer size, then
 * loads the library and its add-module-info export, returning silently if either is missing. It
 * then passes the module name and the XML part of sg_moduleInfo as null-terminated UTF-8 copies in
 * unmanaged memory. If the call returns 0 it prints a duplicate-load warning to standard error,
 * and finally it frees both copies.
 */
using System;
using System.Runtime.InteropServices;

// Registration for information on loaded I3 modules
// This is used to troubleshoot If we believe that the library is being loaded multiple times in the same
// process (For example if a duplicate copy of this library gets shipped to the bin folder)
[assembly: talravia.PELMEDEXModuleRegistration]

namespace talravia
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    internal class PELMEDEXModuleRegistration : Attribute
    {
        /// <summary>
        /// Both arguments are pointers to null-terminated UTF-8 strings, and the call uses the
        /// cdecl convention. A return of 0 is reported as a duplicate load.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int i3moduleregistry_add_module_info(IntPtr module, IntPtr data);

        static bool IsLinux()
        {
            // PlatformID values 4 (Unix) and 6 (MacOSX), plus 128, which older Mono used for Unix,
            // all count as Linux here. So macOS also takes the dlopen loader and the .so library
            // name.
            int p = (int)Environment.OSVersion.Platform;
            return (p == 4) || (p == 6) || (p == 128);
        }

        const string sg_moduleInfo = "***PELMEDEX*MODULE*INFO*F70397B5E6FEBE4447157E5A1C9D5E64***\n<ModuleInfo name=\"talravia\" type=\"dll\" tool=\"csc\" build=\"release\" arch=\"anycpu\">\n  <FileInfo>\n    <Item name=\"CompanyName\">Selrebex</Item>\n    <Item name=\"FileVersion\">20.2.0.58</Item>\n    <Item name=\"InternalName\">talravia</Item>\n    <Item name=\"OriginalFilename\">talravia-a00r-20-2.dll</Item>\n    <Item name=\"LegalCopyright\">Copyright (c) 2004-2020 Selrebex</Item>\n    <Item name=\"PELMEDEXBuildMachine\">buildhost.example</Item>\n    <Item name=\"PELMEDEXBuildName\">core_2020r2_p00</Item>\n    <Item name=\"PELMEDEXBuildChangelist\">2316553</Item>\n    <Item name=\"PELMEDEXBuildNum\">1</Item>\n    <Item name=\"PELMEDEXBuildTimestamp\">2020-04-12 03:59</Item>\n  </FileInfo>\n</ModuleInfo>\n";

        static PELMEDEXModuleRegistration()
        {
            // Make platform-independent library access utilities
            DllLoadUtils loader;
            if (!IsLinux())
            {
                loader = new DllLoadUtilsWindows();
            }
            else
            {
                loader = new DllLoadUtilsLinux();
            }

            // Load the library
            string libraryName;
            if (IsLinux())
            {
                // IntPtr.Size is 8 in a 64-bit process, which selects the 64-bit library build.
                libraryName = (System.IntPtr.Size == 8) ? "i3moduleregistry-l64.so" : "i3moduleregistry-l32.so";
            }
            else
            {
                libraryName = (System.IntPtr.Size == 8) ? "i3moduleregistry-w64.dll" : "i3moduleregistry-w32.dll";
            }

            IntPtr libraryHandle = loader.LoadLibrary(libraryName);
            // A missing library or export is not treated as an error; registration is simply
            // skipped.
            if (libraryHandle.ToInt64() == 0)
                return;

            // Load the function
            IntPtr funcpAddRegInfo = loader.GetProcAddress(libraryHandle, "i3moduleregistry_add_module_info");
            if (funcpAddRegInfo.ToInt64() == 0)
                return;

            // Wraps the raw export address in a callable delegate of the declared signature.
            i3moduleregistry_add_module_info AddForRegistry = (i3moduleregistry_add_module_info)Marshal.GetDelegateForFunctionPointer(funcpAddRegInfo, typeof(i3moduleregistry_add_module_info));

            // Call it
            string moduleName = "talravia";

            // Trim off the "ModuleInfo" prefix, remainder will be null terminated later
            string moduleInfo = sg_moduleInfo.Substring(sg_moduleInfo.IndexOf('<'));

            IntPtr hModuleName = IntPtr.Zero;
            IntPtr hModuleInfo = IntPtr.Zero;

            // UTF-8 marshalling
            {
                byte[] moduleNameBytes = System.Text.Encoding.UTF8.GetBytes(moduleName);
                // One extra byte holds the terminating zero written next, because the native side
                // receives only a pointer and no length.
                hModuleName = Marshal.AllocHGlobal(moduleNameBytes.Length + 1);
                Marshal.Copy(moduleNameBytes, 0, hModuleName, moduleNameBytes.Length);
                Marshal.WriteByte(hModuleName, moduleNameBytes.Length, 0);

                byte[] moduleInfoBytes = System.Text.Encoding.UTF8.GetBytes(moduleInfo);
                hModuleInfo = Marshal.AllocHGlobal(moduleInfoBytes.Length + 1);
                Marshal.Copy(moduleInfoBytes, 0, hModuleInfo, moduleInfoBytes.Length);
                Marshal.WriteByte(hModuleInfo, moduleInfoBytes.Length, 0);
            }

            int result = AddForRegistry(hModuleName, hModuleInfo);
            if (result == 0)
            {
                // The warning goes to standard error only; loading continues normally.
                Console.Error.WriteLine("ModuleRegistry: Module talravia is already loaded into this process!");
                Console.Error.WriteLine("This is typically caused by a version or debug/release mismatch between libraries referenced by this process.");
            }

            // Free marshalled data
            Marshal.FreeHGlobal(hModuleName);
            Marshal.FreeHGlobal(hModuleInfo);
        }
    }

    /// <summary>
    /// Implemented by both loader classes. Each method returns a zero IntPtr on failure, and the
    /// static constructor checks for that value.
    /// </summary>
    interface DllLoadUtils
    {
        IntPtr LoadLibrary(String fileName);
        IntPtr GetProcAddress(IntPtr dllHandle, String name);
    }
}
