/*
 * Hides the platform loaders behind the DllLoadUtils interface. The Windows class forwards to the
 * kernel32 LoadLibrary and GetProcAddress imports, and the Linux class uses dlopen and dlsym from
 * libdl. Both report failure as a zero pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace talravia
{
    public class DllLoadUtilsWindows : DllLoadUtils
    {
        [System.Runtime.InteropServices.DllImport("kernel32", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        static extern IntPtr LoadLibrary(string fileName);
        /// <summary>
        /// This is an explicit interface implementation, so it is reachable only through a
        /// DllLoadUtils reference. It forwards to the static import of the same name.
        /// </summary>
        IntPtr DllLoadUtils.LoadLibrary(string fileName) { return LoadLibrary(fileName); }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);
        IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name) { return GetProcAddress(dllHandle, name); }
    }
    class DllLoadUtilsLinux : DllLoadUtils
    {
        /// <summary>
        /// This dlopen flag resolves every undefined symbol at load time rather than on first use,
        /// so an unresolvable library fails here instead of during a later call.
        /// </summary>
        private const int RTLD_NOW = 2;

        [System.Runtime.InteropServices.DllImport("libdl.so", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr dlopen(string fileName, int flags);
        public IntPtr LoadLibrary(String fileName) { return dlopen(fileName, RTLD_NOW); }

        [System.Runtime.InteropServices.DllImport("libdl.so", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr dlsym(IntPtr handle, string symbol);
        [System.Runtime.InteropServices.DllImport("libdl.so", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr dlerror();
        public IntPtr GetProcAddress(IntPtr dllHandle, String name)
        {
            // First clear error state
            dlerror();

            // Get the procedure
            IntPtr ret = dlsym(dllHandle, name);

            // Map a NULL return to that of Windows to aid callers in distinguishing success from failure.
            IntPtr error = dlerror();
            // dlsym can return null for a symbol that does exist, so failure is judged by dlerror
            // and not by ret. The earlier dlerror call reset the error state, so no stale message
            // is picked up.
            if (error != IntPtr.Zero)
            {
                return new IntPtr(0);
            }

            return ret;
        }
    }
}
