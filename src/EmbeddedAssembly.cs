/*
 * Loads assemblies stored as manifest resources of the running assembly and hands them to the
 * runtime when it cannot resolve a dependency. The static constructor registers an AssemblyResolve
 * handler over a name-keyed index, and Load fills that index. Load first tries loading from memory
 * and, if that throws, loads from a copy written to the temp folder. Load must run before the
 * assembly is needed, since the handler only returns what is already indexed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace TALTEVAN
{
    public static class EmbeddedAssembly
    {

        /// <summary>
        /// Keyed by assembly full name. The handler looks up the requested name with exact string
        /// matching and returns null when it finds nothing.
        /// </summary>
        static Dictionary<string, Assembly> Index = null;
        static EmbeddedAssembly()
        {
            Index = new Dictionary<string, Assembly>();
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (Index == null || Index.Count == 0)
                    return null;

                if (Index.ContainsKey(e.Name))
                    return Index[e.Name];

                return null;
            };
        }

        static void Add(Assembly assembly)
        {
            // Dictionary.Add throws on a duplicate key, so indexing the same assembly twice raises
            // an exception.
            Index.Add(assembly.FullName, assembly);
        }


        /// <summary>Loads an assembly from embedded resources.</summary>
        public static void Load(string EmbeddedResource, string FileName)
        {
            byte[] ba = null;
            using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedResource))
            {
                if (stm == null)
                    throw new Exception(EmbeddedResource + " was not found in Embedded Resources.");

                // Get byte[] from the file
                ba = new byte[(int)stm.Length];
                stm.Read(ba, 0, (int)stm.Length);

                // Try to the load the assembly via another overload 
                // Note: Another exception is thrown if the assembly contains 
                // unmanaged code or another assembly cannot be loaded
                //
                try
                {
                    Add(Assembly.Load(ba));
                    return;
                }
                catch (Exception)
                {
                    bool fileOk = true;
                    // The temp path is joined with the caller's file name, so repeated runs reuse
                    // the same file.
                    string tempFile = Path.GetTempPath() + FileName;

                    using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
                    {
                        // The hex SHA1 digest without dashes is compared with the digest of any
                        // existing temp file. When they match, the write is skipped and the file
                        // already on disk is loaded.
                        string fileHash = BitConverter.ToString(sha1.ComputeHash(ba)).Replace("-", string.Empty);

                        if (File.Exists(tempFile))
                        {
                            string fileHash2 = BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(tempFile))).Replace("-", string.Empty);

                            if (fileHash == fileHash2)
                            {
                                fileOk = false;
                            }
                        }
                    }

                    if (fileOk)
                    {
                        File.WriteAllBytes(tempFile, ba);
                    }

                    // LoadFrom loads from a path on disk, which is the fallback when loading from
                    // the byte array threw.
                    Add(Assembly.LoadFrom(tempFile));
                }
            }
        }
    }
}
