/*
 * Registers this assembly with a native module registry from the static constructor of an
 * assembly-level attribute. That constructor picks a shared library by platform and pointer size,
 * loads it through the DllLoadUtils interface, looks up an exported registration function and
 * calls it with the module name and an embedded XML description. The Windows implementation uses
 * kernel32 and the Unix one uses libdl, and both return a zero pointer on failure. If the library
 * or function is missing, registration quietly does nothing, and a refusal from the registry is
 * reported on standard error.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

[assembly: i3trace_dotnet_tracing.PELMEDEXModuleRegistration]

namespace i3trace_dotnet_tracing
{
    public class DllLoadUtilsWindows : DllLoadUtils
    {
        [DllImport("kernel32")]
        static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

        IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name)
        {
            return GetProcAddress(dllHandle, name);
        }

        IntPtr DllLoadUtils.LoadLibrary(string fileName)
        {
            return LoadLibrary(fileName);
        }
    }

    class DllLoadUtilsLinux : DllLoadUtils
    {
        const int RTLD_NOW = 2;

        [DllImport("libdl.so", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dlopen(String fileName, int flags);

        [DllImport("libdl.so", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dlsym(IntPtr handle, String symbol);

        [DllImport("libdl.so", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dlerror();

        public IntPtr LoadLibrary(string fileName)
        {
            return DllLoadUtilsLinux.dlopen(fileName, RTLD_NOW);
        }

        /// <summary>
        /// dlsym may legitimately return a null pointer, so the way to detect failure is to clear
        /// the error state first and then check dlerror afterwards.
        /// </summary>
        public IntPtr GetProcAddress(IntPtr dllHandle, string name)
        {
            // clear previous errors if any
            DllLoadUtilsLinux.dlerror();
            var res = DllLoadUtilsLinux.dlsym(dllHandle, name);
            var errPtr = DllLoadUtilsLinux.dlerror();
            // Any pending error is mapped to a zero pointer, which makes failures look the same as
            // on Windows to the caller.
            return errPtr != IntPtr.Zero ? new IntPtr(0) : res;
        }
    }


    interface DllLoadUtils
    {
        IntPtr LoadLibrary(string fileName);
        IntPtr GetProcAddress(IntPtr dllHandle, string name);
    }


    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    internal class PELMEDEXModuleRegistration : System.Attribute
    {
        /// <summary>
        /// The text before the first '&lt;' is a marker line, and only the XML after it is sent to
        /// the registry.
        /// </summary>
        const string sg_moduleInfo = @"***PELMEDEX*MODULE*INFO*F70397B5E6FEBE4447157E5A1C9D5E64***
<ModuleInfo name=""i3trace_dotnet_tracing"" type=""dll"" tool=""csc"" build=""release"" arch=""x86"">
  <FileInfo>
    <Item name=""CompanyName"">Selrebex</Item>
    <Item name=""FileVersion"">20.2.0.58</Item>
    <Item name=""InternalName"">i3trace_dotnet_tracing</Item>
    <Item name=""OriginalFilename"">i3trace_dotnet_tracing-w32r-20-2.dll</Item>
    <Item name=""LegalCopyright"">Copyright (c) 2004-2020 Selrebex</Item>
    <Item name=""PELMEDEXBuildMachine"">build-host.example</Item>
    <Item name=""PELMEDEXBuildName"">core_2020r2_p00</Item>
    <Item name=""PELMEDEXBuildChangelist"">2316553</Item>
    <Item name=""PELMEDEXBuildNum"">1</Item>
    <Item name=""PELMEDEXBuildTimestamp"">2020-04-12 03:59</Item>
  </FileInfo>
</ModuleInfo>
";
        /// <summary>
        /// The delegate matches the exported function's cdecl convention. Both arguments are raw
        /// pointers to NUL-terminated UTF-8 strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int i3moduleregistry_add_module_info(IntPtr module, IntPtr data);

        static bool IsLinux()
        {
            int p = (int)Environment.OSVersion.Platform;
            // The value is cast to int so it can be compared with 128, which has no named
            // PlatformID member.
            return (p == 4) || (p == 6) || (p == 128);
        }


    /// <summary>
    /// Runs once, before the attribute type is first used. Every failure path returns without
    /// throwing, so a missing registry library does not break type initialization.
    /// </summary>
    static PELMEDEXModuleRegistration()
        {
            DllLoadUtils dllLoadUtils = IsLinux() ? new DllLoadUtilsLinux() : (DllLoadUtils) new DllLoadUtilsWindows();

            string sharedLibrary;
            // An IntPtr.Size of 8 means a 64-bit process, so a 64-bit process gets the 64-bit
            // library name.
            if (IsLinux())
                sharedLibrary = IntPtr.Size == 8 ? "i3moduleregistry-l64.so" : "i3moduleregistry-l32.so";
            else
                sharedLibrary = IntPtr.Size == 8 ? "i3moduleregistry-w64.dll" : "i3moduleregistry-w32.dll";
            IntPtr library = dllLoadUtils.LoadLibrary(sharedLibrary);
            if (library.ToInt64() == 0)
            {
                return;
            }
            IntPtr functionAddress = dllLoadUtils.GetProcAddress(library, "i3moduleregistry_add_module_info");
            if (functionAddress.ToInt64() == 0)
            {
                return;
            }

            var add_module_info = (i3moduleregistry_add_module_info)Marshal.GetDelegateForFunctionPointer(functionAddress,typeof(i3moduleregistry_add_module_info));

            string moduleName = "i3trace_dotnet_tracing";
            // Strips the marker line. For example, a value of "AB<x/>" would become "<x/>".
            string moduleInfo = sg_moduleInfo.Substring(sg_moduleInfo.IndexOf('<'));
            // These start at zero so that the finally block can free them even if allocation
            // failed partway, because FreeHGlobal ignores IntPtr.Zero.
            var nameNativePtr = IntPtr.Zero;
            var dataNativePtr = IntPtr.Zero;
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(moduleName);
                // One extra byte is allocated for the terminating zero, which the next copy of the
                // bytes does not include.
                nameNativePtr = Marshal.AllocHGlobal(buffer.Length + 1);
                Marshal.Copy(buffer, 0, nameNativePtr, buffer.Length);
                Marshal.WriteByte(nameNativePtr, buffer.Length, 0);

                buffer = Encoding.UTF8.GetBytes(moduleInfo);
                dataNativePtr = Marshal.AllocHGlobal(buffer.Length + 1);
                Marshal.Copy(buffer, 0, dataNativePtr, buffer.Length);
                Marshal.WriteByte(dataNativePtr, buffer.Length, 0);

                // A zero return is treated as a refusal because this module name is already
                // registered in the process.
                if (add_module_info(nameNativePtr, dataNativePtr) == 0)
                {
                    Console.Error.WriteLine("ModuleRegistry: Module " + moduleName + " is already loaded into this process!");
                    Console.Error.WriteLine("This is typically caused by a version or debug/release mismatch between libraries referenced by this process.");
                }
            }
            finally
            {
                // The native side is not given ownership, so both buffers are freed here after the
                // call, whether it succeeded or threw.
                Marshal.FreeHGlobal(nameNativePtr);
                Marshal.FreeHGlobal(dataNativePtr);
            }
        }
    }
}
