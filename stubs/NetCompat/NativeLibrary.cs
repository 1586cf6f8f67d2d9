// Stand-in: System.Runtime.InteropServices.NativeLibrary of newer .NET: loads a native library and finds its exports
// (LoadLibrary/GetProcAddress on Windows, dlopen/dlsym elsewhere).
namespace System.Runtime.InteropServices
{
    public static class NativeLibrary
    {
        static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static IntPtr Load(string path)
        {
            var handle = Windows ? LoadLibrary(path) : dlopen(path, 2);
            if (handle == IntPtr.Zero) throw new DllNotFoundException(path);
            return handle;
        }

        public static bool TryGetExport(IntPtr handle, string name, out IntPtr address)
        {
            address = Windows ? GetProcAddress(handle, name) : dlsym(handle, name);
            return address != IntPtr.Zero;
        }

        public static IntPtr GetExport(IntPtr handle, string name) =>
            TryGetExport(handle, name, out var address) ? address : throw new EntryPointNotFoundException(name);

        public static void Free(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            if (Windows) FreeLibrary(handle); else dlclose(handle);
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr handle, string name);
        [DllImport("kernel32")] static extern bool FreeLibrary(IntPtr handle);
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);
        [DllImport("libdl.so.2")] static extern int dlclose(IntPtr handle);
    }
}
