/*
 * Resolves assemblies the runtime cannot find by loading copies embedded as manifest resources in
 * the executing assembly. Attach subscribes ResolveAssembly to the current AppDomain's
 * AssemblyResolve event once. Each request is checked in this order: a cache of names already
 * known to fail, then assemblies already loaded, then the resource maps filled by the static
 * constructor. Resources whose names end in ".compressed" are inflated into memory. The assembly
 * is loaded from bytes, together with its symbols when a symbol resource exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can fire on several threads at once; the two
        /// name maps are written only in the static constructor and are read-only afterwards.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Full requested names that matched neither a loaded nor an embedded assembly; only key
        /// presence matters, as every stored value is true.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        /// <summary>
        /// Zero until Attach first runs, then 1; it is an int so that Interlocked.Exchange can set
        /// it atomically.
        /// </summary>
        static int isAttached;

        static string CultureToString(CultureInfo culture)
        {
            // Treats a null culture like an empty culture name, so neutral assemblies compare
            // equal however their culture is represented.
            if (culture == null) return "";
            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain; var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                // Matches on simple name and culture only, ignoring case; version and public key
                // token are not compared, so any loaded version satisfies the request.
                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            // Copies in chunks until Read returns 0, which marks the end of the source.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                destination.Write(buffer, 0, read);
        }

        static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            // A compressed resource is fully inflated into a MemoryStream rewound to 0, so
            // ReadStream gets a seekable stream with a known Length. The resource and deflate
            // streams are disposed here, and the caller owns the returned stream.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = currentAssembly.GetManifestResourceStream(fullName))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // A name missing from the map yields null, which callers treat as not embedded.
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from stream.Length, so the stream must support Length.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the map key, for example a request for "Foo" with culture "de-DE" becomes
            // "de-DE.foo"; only the simple name is lower-cased.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyData;

            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                    return null;

                assemblyData = ReadStream(stream);
            }
            // The same key selects the symbol resource; when one exists, the assembly is loaded
            // together with its debug data.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }

                return Assembly.Load(assemblyData);
            }
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // Repeat failures return at once, before the name is parsed again.
                if (nullCache.ContainsKey(e.Name))
                    return null;
            }
            var requestedAssemblyName = new AssemblyName(e.Name);
            var assembly = ReadExistingAssembly(requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }
                // After the failure is cached, a retargetable reference is passed to Assembly.Load
                // with the parsed name. A later identical request hits the cache and returns null
                // without this retry.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        static AssemblyLoader()
        {
            // Keys are lower-case simple names and values are resource names; just one entry has a
            // symbol resource as well.
            assemblyNames.Add("aegisimplicitmail", "costura.aegisimplicitmail.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("erpitemail", "costura.erpitemail.dll.compressed");
            symbolNames.Add("erpitemail", "costura.erpitemail.pdb.compressed");
            assemblyNames.Add("erpitpdf", "costura.erpitpdf.dll.compressed");
            assemblyNames.Add("s22.imap", "costura.s22.imap.dll.compressed");
        }

        public static void Attach()
        {
            // Exchange returns the previous value, so only the first call subscribes; otherwise
            // each call would add the handler again.
            if (Interlocked.Exchange(ref isAttached, 1) == 1) return;

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
