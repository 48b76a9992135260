/*
 * Declares the P/Invoke entry points of the Wintun library. Through UseDirectory it installs an
 * assembly-wide import resolver that loads wintun.dll from one chosen directory, only after the
 * file's SHA-256 digest matches the stored constant. UseDirectory must run before the first Wintun
 * call; otherwise Resolve has no directory and throws DllNotFoundException. EmbeddedDll and
 * EmbeddedLicense return copies of files carried as manifest resources.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace RDPConnManager.Network
{
    /// <summary>
    /// Wintun: sterownik adaptera warstwy 3. DLL ładowana jest wyłącznie z podanego
    /// katalogu i przed załadowaniem weryfikowana skrótem SHA-256, żeby podmieniony
    /// plik nie dostał uprawnień usługi.
    /// </summary>
    internal static class Wintun
    {
        public const string Library = "wintun.dll";
        /// <summary>SHA-256 oczekiwanej wintun.dll (wersja 0.14.1).</summary>
        public const string Sha256 = "e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce";
        public const string Version = "0.14.1";

        [DllImport(Library, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WintunCreateAdapter(string name, string tunnelType, ref Guid requestedGuid);
        [DllImport(Library, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WintunOpenAdapter(string name);
        [DllImport(Library, SetLastError = true)] public static extern void WintunCloseAdapter(IntPtr adapter);
        [DllImport(Library, SetLastError = true)] public static extern void WintunGetAdapterLUID(IntPtr adapter, out ulong luid);
        [DllImport(Library, SetLastError = true)] public static extern uint WintunGetRunningDriverVersion();
        [DllImport(Library, SetLastError = true)] public static extern IntPtr WintunStartSession(IntPtr adapter, uint capacity);
        [DllImport(Library, SetLastError = true)] public static extern void WintunEndSession(IntPtr session);
        [DllImport(Library, SetLastError = true)] public static extern IntPtr WintunGetReadWaitEvent(IntPtr session);
        [DllImport(Library, SetLastError = true)] public static extern IntPtr WintunReceivePacket(IntPtr session, out uint packetSize);
        [DllImport(Library, SetLastError = true)] public static extern void WintunReleaseReceivePacket(IntPtr session, IntPtr packet);
        [DllImport(Library, SetLastError = true)] public static extern IntPtr WintunAllocateSendPacket(IntPtr session, uint packetSize);
        [DllImport(Library, SetLastError = true)] public static extern void WintunSendPacket(IntPtr session, IntPtr packet);
        /// <summary>
        /// The resolver redirects only wintun.dll; for kernel32.dll Resolve returns IntPtr.Zero and
        /// the runtime's default search finds it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        public static void UseDirectory(string directory)
        {
            _directory = directory;
            // A resolver can be set only once per assembly, so Interlocked.Exchange lets just the
            // first caller register it; later calls only replace the directory.
            if (Interlocked.Exchange(ref _resolver, 1) == 0)
                NativeLibrary.SetDllImportResolver(typeof(Wintun).Assembly, Resolve);
        }

        private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
        {
            // Returning IntPtr.Zero tells the runtime to fall back to its normal probing for any
            // other library name.
            if (!string.Equals(name, Library, StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;
            // The file is read in full and hashed, then compared as lowercase hex with ordinal
            // rules, so the constant must stay lowercase. A missing file and a mismatch both raise
            // DllNotFoundException naming the path.
            var file = Path.Combine(_directory ?? throw new DllNotFoundException(Library), Library);
            // Weryfikowany jest dokładnie ten plik, który zaraz zostanie załadowany.
            if (!File.Exists(file) ||
                !string.Equals(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))), Sha256, StringComparison.Ordinal))
                throw new DllNotFoundException(file);
            return NativeLibrary.Load(file);
        }

        /// <summary>
        /// Set by UseDirectory and read by Resolve; it stays null until UseDirectory is called.
        /// </summary>
        private static string? _directory;
        /// <summary>
        /// Holds 0 until the resolver is registered and 1 afterwards, acting as a once-only flag.
        /// </summary>
        private static int _resolver;

        /// <summary>Kopie wbudowane w zasoby zestawu.</summary>
        public static byte[] EmbeddedDll() => Embedded("wintun/wintun.dll");
        public static byte[] EmbeddedLicense() => Embedded("wintun/LICENSE.txt");

        private static byte[] Embedded(string name)
        {
            // A missing resource throws FileNotFoundException with the resource name; otherwise
            // the whole stream is copied into memory.
            using var source = typeof(Wintun).Assembly.GetManifestResourceStream(name)
                ?? throw new FileNotFoundException(name);
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
