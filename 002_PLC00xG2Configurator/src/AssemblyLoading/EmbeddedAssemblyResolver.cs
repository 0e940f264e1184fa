/*
 * Supplies assemblies the runtime cannot find by itself, through a handler on the current
 * AppDomain's AssemblyResolve event. Register attaches OnAssemblyResolve once. On each request the
 * handler looks in order at its cache, then at any already loaded assembly with the same simple
 * name, then at an embedded manifest resource whose name is derived from the requested name. A
 * resource is loaded from bytes or, if that load throws, from a copy written under the temp
 * folder. Resource results are cached by full requested name under one lock. The one-line wrappers
 * below each cast their object arguments and forward to a single framework call.
 */
namespace AssemblyLoading {
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;

    internal partial class EmbeddedAssemblyResolver {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register() {
            // The flag makes the handler attach only once, so the second call (the static
            // constructor of EntryPoint and then Main both call Register) adds no duplicate
            // handler.
            if (!registered) {
                registered = true;
                AppDomain domain = (AppDomain)GetCurrentDomain();
                AddResolveHandler(domain, new ResolveEventHandler(OnAssemblyResolve));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs e) {
            // The cache table is also the lock object, so lookup, loading and cache writes all run
            // under one lock and concurrent resolve requests are handled one at a time.
            object cacheLock = resolvedAssemblies;
            bool lockTaken = false;
            try {
                // This overload sets lockTaken only once the lock is held, so the finally block
                // releases only a lock that was actually acquired.
                Monitor.Enter(cacheLock, ref lockTaken);
                string requestedName = (string)Trim(GetRequestedName(e));
                object cached = LookupCache(resolvedAssemblies, requestedName);
                if (cached == null) {
                    try {
                        string shortName = (string)ToShortName(requestedName);
                        Assembly[] loadedAssemblies = (Assembly[])GetLoadedAssemblies(GetCurrentDomain());
                        foreach (var loadedAssembly in loadedAssemblies) {
                            // Upper-casing both sides makes the match case-insensitive, and a
                            // match found here is returned without being added to the cache.
                            if (StringEquals(ToUpper(GetNameText(GetAssemblyName(loadedAssembly))), ToUpper(shortName))) {
                                return loadedAssembly;
                            }
                        }
                    } catch {
                    }
                }
                // Reached when the cache had no entry and no loaded assembly matched, or when the
                // scan threw.
                if (cached == null) {
                    try {
                        // Sets the process-wide RSACryptoServiceProvider.UseMachineKeyStore flag
                        // on every attempt, whether or not a resource is found afterwards.
                        SetUseMachineKeyStore(true);
                        string baseName = (string)ToShortName(requestedName);
                        byte[] nameBytes = (byte[])GetBytes(GetUnicodeEncoding(), baseName);
                        // The resource name is a fixed prefix from GetString followed by the
                        // Base64 of TransformBytes applied to the UTF-16 bytes of the simple name.
                        // The same string is used again below as the temp folder name.
                        string resourceName = (string)Concat(GetString(9206), ToBase64(TransformBytes(nameBytes)));
                        // Resources are read from the assembly that holds the type resolved from a
                        // fixed metadata token through ModuleTokenResolver. A null stream means
                        // there is no embedded copy, and the handler falls through to return null.
                        Stream resourceStream = (Stream)GetResourceStream(TypeFromHandle(ResolveTypeHandle(33554527)).Assembly, resourceName);
                        if (resourceStream != null) {
                            try {
                                BinaryReader reader = new BinaryReader(resourceStream);
                                // Rewinds to the start so the buffer is filled from byte zero of
                                // the resource.
                                SetPosition(GetBaseStream(reader), 0L);
                                byte[] data = new byte[GetLength(resourceStream)];
                                ReadBytes(reader, data, 0, data.Length);
                                CloseReader(reader);
                                // Only FileLoadException and BadImageFormatException lead to the
                                // file fallback. Any other exception from the load reaches the
                                // catch further down, and the handler returns null.
                                bool loadFailed = false;
                                Assembly assembly = null;
                                try {
                                    assembly = (Assembly)LoadFromBytes(data);
                                } catch (System.IO.FileLoadException) {
                                    loadFailed = true;
                                } catch (System.BadImageFormatException) {
                                    loadFailed = true;
                                }
                                if (loadFailed) {
                                    // The fallback path is the temp path, then a folder named
                                    // after the resource, then the simple name plus a suffix from
                                    // GetString.
                                    string tempDirectory = (string)CombinePath(GetTempPath(), resourceName);
                                    string filePath = (string)CombinePath(tempDirectory, Concat(baseName, GetString(9238)));
                                    // The file is written when it is missing or when this process
                                    // has not yet written it. The first fallback in each process
                                    // therefore replaces any copy left from an earlier run, and
                                    // later requests reuse that file.
                                    if (!FileExists(filePath) || !ContainsKey(writtenFiles, filePath)) {
                                        try {
                                            // The path is recorded before writing, so a write that
                                            // throws is not retried in this process.
                                            SetEntry(writtenFiles, filePath, null);
                                            if (!DirectoryExists(GetDirectoryName(filePath))) {
                                                CreateDirectory(GetDirectoryName(filePath));
                                            }
                                            // FileMode.Create truncates an existing file. Failures
                                            // while creating the folder or writing are swallowed,
                                            // and LoadFile below then uses whatever file exists at
                                            // the path.
                                            FileStream output = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                                            WriteBytes(output, data, 0, data.Length);
                                            CloseStream(output);
                                        } catch {
                                        }
                                    }
                                    // If LoadFile throws, the catch just below swallows the
                                    // exception and the handler returns null without caching
                                    // anything.
                                    assembly = (Assembly)LoadFromFile(filePath);
                                    // Add cannot meet a duplicate key here, because the lookup
                                    // under the same lock found no entry for this name.
                                    AddEntry(resolvedAssemblies, requestedName, assembly);
                                } else {
                                    AddEntry(resolvedAssemblies, requestedName, assembly);
                                }
                                return assembly;
                            } catch (Exception) {
                            }
                        }
                    } catch (Exception) {
                    }
                } else {
                    // A cache hit skips both the loaded-assembly scan and the resource lookup.
                    return (Assembly)cached;
                }
            } finally {
                if (lockTaken) {
                    ExitLock(cacheLock);
                }
            }
            // Reached when there was no resource or any step threw. Null tells the runtime that
            // this handler could not supply the assembly.
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetShortName(object fullName) {
            string name = (string)Trim(fullName);
            int commaIndex = IndexOf(name, ',');
            if (commaIndex >= 0) {
                name = (string)Substring(name, 0, commaIndex);
            }
            return name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EmbeddedAssemblyResolver() {
            po((object)this);
        }

        /// <summary>
        /// Maps each full requested name to the Assembly loaded from a resource, and also serves as
        /// the lock for OnAssemblyResolve.
        /// </summary>
        private static object resolvedAssemblies = new Hashtable();
        /// <summary>
        /// Paths of the temp files this process has tried to write. Only the keys matter, because
        /// every value stored is null.
        /// </summary>
        private static object writtenFiles = new Hashtable();
        private static bool registered = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCurrentDomain() {
            return global::System.AppDomain.CurrentDomain;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddResolveHandler(object d, object e) {
            ((global::System.AppDomain)d).AssemblyResolve += (global::System.ResolveEventHandler)e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetRequestedName(object d) {
            return ((global::System.ResolveEventArgs)d).Name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object Trim(object d) {
            return ((global::System.String)d).Trim();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object LookupCache(object d, object e) {
            // The Hashtable indexer returns null for a missing key, which OnAssemblyResolve treats
            // as a cache miss.
            return ((global::System.Collections.Hashtable)d)[e];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToShortName(object d) {
            return GetShortName(d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetLoadedAssemblies(object d) {
            return ((global::System.AppDomain)d).GetAssemblies();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAssemblyName(object d) {
            return ((global::System.Reflection.Assembly)d).GetName();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetNameText(object d) {
            return ((global::System.Reflection.AssemblyName)d).Name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToUpper(object d) {
            // ToUpper follows the current culture's casing rules.
            return ((global::System.String)d).ToUpper();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool StringEquals(object d, object e) {
            // The string == operator compares by value, not by reference.
            return (global::System.String)d == (global::System.String)e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetUseMachineKeyStore(bool d) {
            global::System.Security.Cryptography.RSACryptoServiceProvider.UseMachineKeyStore = d;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUnicodeEncoding() {
            return global::System.Text.Encoding.Unicode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetBytes(object d, object e) {
            return ((global::System.Text.Encoding)d).GetBytes((global::System.String)e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetString(int d) {
            return MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object TransformBytes(object d) {
            return MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.JNPHCEIBPALMIGEDAGJFMBFPPBDFFNCDGCLJ(d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToBase64(object d) {
            return global::System.Convert.ToBase64String((global::System.Byte[])d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object Concat(object d, object e) {
            return string.Concat((global::System.String)d, (global::System.String)e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static global::System.RuntimeTypeHandle ResolveTypeHandle(int token) {
            // Resolves the token in the first module of the assembly that contains
            // ModuleTokenResolver.
            return MetadataSupport.ModuleTokenResolver.ResolveTypeHandle(token);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static global::System.Type TypeFromHandle(System.RuntimeTypeHandle d) {
            return global::System.Type.GetTypeFromHandle(d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetResourceStream(object d, object e) {
            return ((global::System.Reflection.Assembly)d).GetManifestResourceStream((global::System.String)e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetBaseStream(object d) {
            return ((global::System.IO.BinaryReader)d).BaseStream;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPosition(object d, long e) {
            ((global::System.IO.Stream)d).Position = e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetLength(object d) {
            return ((global::System.IO.Stream)d).Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ReadBytes(object d, object e, int o, int p) {
            return ((global::System.IO.BinaryReader)d).Read((global::System.Byte[])e, o, p);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseReader(object d) {
            ((global::System.IO.BinaryReader)d).Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object LoadFromBytes(object d) {
            // Loads the image from memory, so the resulting assembly has no file location.
            return global::System.Reflection.Assembly.Load((global::System.Byte[])d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetTempPath() {
            return global::System.IO.Path.GetTempPath();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CombinePath(object d, object e) {
            return global::System.IO.Path.Combine((global::System.String)d, (global::System.String)e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool FileExists(object d) {
            return global::System.IO.File.Exists((global::System.String)d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ContainsKey(object d, object e) {
            return ((global::System.Collections.Hashtable)d).ContainsKey(e);
        }

        /// <summary>
        /// The indexer adds the key or overwrites its value, so it never throws on a duplicate key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetEntry(object d, object e, object o) {
            ((global::System.Collections.Hashtable)d)[e] = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDirectoryName(object d) {
            return global::System.IO.Path.GetDirectoryName((global::System.String)d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool DirectoryExists(object d) {
            return global::System.IO.Directory.Exists((global::System.String)d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CreateDirectory(object d) {
            return global::System.IO.Directory.CreateDirectory((global::System.String)d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteBytes(object d, object e, int o, int p) {
            ((global::System.IO.Stream)d).Write((global::System.Byte[])e, o, p);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseStream(object d) {
            ((global::System.IO.Stream)d).Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object LoadFromFile(object d) {
            // Loads the assembly from the given absolute path.
            return global::System.Reflection.Assembly.LoadFile((global::System.String)d);
        }

        /// <summary>
        /// Hashtable.Add throws ArgumentException if the key is already present, unlike SetEntry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddEntry(object d, object e, object o) {
            ((global::System.Collections.Hashtable)d).Add(e, o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ExitLock(object d) {
            global::System.Threading.Monitor.Exit(d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int IndexOf(object d, char e) {
            return ((global::System.String)d).IndexOf(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object Substring(object d, int e, int o) {
            return ((global::System.String)d).Substring(e, o);
        }
    }
}
