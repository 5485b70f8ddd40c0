// .NET APIs the launcher calls that net48 lacks (they came with .NET 5-9). Each does the same work
// with what net48 has, so the launcher's own lines stay as they were written.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler needs a type of this name in this namespace to emit init-only setters, and
    /// net48's base library does not define it.
    /// </summary>
    internal static class IsExternalInit { }
}

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509CertificateLoader
    {
        public static X509Certificate2 LoadCertificate(byte[] data) => new X509Certificate2(data);
    }
}

namespace System.Runtime.InteropServices
{
    internal static class NativeLibrary
    {
        /// <summary>
        /// GetProcAddress takes ANSI names because Windows export names are 8-bit strings, while
        /// LoadLibraryW takes a UTF-16 path.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        private static extern IntPtr DlOpen(string path, int flags);
        [DllImport("libdl.so.2", EntryPoint = "dlsym")]
        private static extern IntPtr DlSym(IntPtr handle, string name);

        /// <summary>
        /// Any platform other than Windows NT takes the dlopen/dlsym path.
        /// </summary>
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// A failed load, or an exception from the native call such as a missing library, returns
        /// false with a zero handle.
        /// </summary>
        public static bool TryLoad(string libraryPath, out IntPtr handle)
        {
            try { handle = IsWindows ? LoadLibrary(libraryPath) : DlOpen(libraryPath, 2 /* RTLD_NOW */); }
            catch (Exception) { handle = IntPtr.Zero; }
            return handle != IntPtr.Zero;
        }

        /// <summary>
        /// The handle must come from TryLoad, and failures end as they do in TryLoad.
        /// </summary>
        public static bool TryGetExport(IntPtr handle, string name, out IntPtr address)
        {
            try { address = IsWindows ? GetProcAddress(handle, name) : DlSym(handle, name); }
            catch (Exception) { address = IntPtr.Zero; }
            return address != IntPtr.Zero;
        }
    }
}

namespace Launcher
{
    internal static class NetFrameworkCompat
    {
        extension(Math)
        {
            // Example: Clamp(12, 0, 10) gives 10, and Clamp(-3, 0, 10) gives 0.
            public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
        }

        extension(Convert)
        {
            // BitConverter gives "0A-FF", and dropping the dashes leaves upper-case "0AFF".
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(SHA256)
        {
            // Hashes from the stream's current position to its end, with a new SHA256 instance for
            // each call.
            public static byte[] HashData(Stream source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        /// <summary>
        /// Off Mono, the path is the current process's main module, and either branch may give
        /// null.
        /// </summary>
        extension(Environment)
        {
            // Under Mono the process is the mono runtime, so the launcher's own file is the entry
            // assembly.
            public static string? ProcessPath => Type.GetType("Mono.Runtime") != null
                ? Assembly.GetEntryAssembly()?.Location
                : Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(Parallel)
        {
            // Runs body for every item, at most MaxDegreeOfParallelism at a time.
            public static async Task ForEachAsync<T>(IEnumerable<T> source, ParallelOptions options, Func<T, CancellationToken, ValueTask> body)
            {
                using var items = source.GetEnumerator();
                // Zero or below, as with the default -1, gives one worker per processor.
                int workers = options.MaxDegreeOfParallelism > 0 ? options.MaxDegreeOfParallelism : Environment.ProcessorCount;
                async Task Work()
                {
                    while (true)
                    {
                        T item;
                        // All workers share one enumerator, so MoveNext and Current are taken
                        // together under the lock; no item goes to two workers, and body runs
                        // outside the lock.
                        lock (items)
                        {
                            if (!items.MoveNext()) return;
                            item = items.Current;
                        }
                        await body(item, options.CancellationToken);
                    }
                }
                var running = new List<Task>();
                // Example: with 4 workers and 10 items, each worker takes the next item when its
                // last body finishes, until none remain.
                for (int i = 0; i < workers; i++) running.Add(Task.Run(Work));
                // The shared enumerator is disposed only after every worker has finished, and an
                // exception from body ends its worker and is thrown here once all have finished.
                await Task.WhenAll(running);
            }
        }

        /// <summary>
        /// net48's ReadAsStreamAsync takes no token, so the token is checked once before the read
        /// starts.
        /// </summary>
        public static Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return content.ReadAsStreamAsync();
        }

        /// <summary>
        /// Needs a Memory that wraps an array: a Memory over bytes 4 to 11 of an array reads at
        /// offset 4 with count 8, and any other Memory throws.
        /// </summary>
        public static Task<int> ReadAsync(this Stream stream, Memory<byte> buffer, CancellationToken cancellationToken) =>
            MemoryMarshal.TryGetArray<byte>(buffer, out var a)
                ? stream.ReadAsync(a.Array!, a.Offset, a.Count, cancellationToken)
                : throw new NotSupportedException("buffer is not an array");

        public static Task WriteAsync(this Stream stream, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken) =>
            MemoryMarshal.TryGetArray(buffer, out var a)
                ? stream.WriteAsync(a.Array!, a.Offset, a.Count, cancellationToken)
                : throw new NotSupportedException("buffer is not an array");

        /// <summary>
        /// Calls the char-array overload, where count caps the number of parts, so "a|b|c" split on
        /// '|' with 2 gives "a" and "b|c".
        /// </summary>
        public static string[] Split(this string text, char separator, int count) => text.Split(new[] { separator }, count);
    }
}
