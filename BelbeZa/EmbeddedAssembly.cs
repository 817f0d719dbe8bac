using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;

namespace BelbeZa
{
    /// <summary>
    /// Load a .dll file that is embedded as a resource
    /// </summary>
    public class EmbeddedAssembly
    {
        /// <summary>
        /// Cache of loaded assemblies keyed by full name. It is created on the first Load and read
        /// by Get.
        /// </summary>
        private static Dictionary<string, Assembly> dic =   null;

        /// <summary>
        /// Load a .dll file that is embedded as a resource.
        /// </summary>
        /// <param name="embeddedResource">The resource name of the embedded assembly for example: SubFolder.EmbeddedAssembly.dll</param>
        /// <param name="fileName">The file name for the assembly after being dumped in the temp folder. example: EmbeddedAssembly.dll</param>
        public static void Load(string embeddedResource, string fileName)
        {
            if (dic == null)
                dic = new Dictionary<string, Assembly>();

            
            byte[] ba = null;
            Assembly asm = null;
            
            using (var stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedResource))
            {
                // The name must match the manifest resource name exactly, including the namespace
                // prefix.
                if (stm == null)
                    throw new Exception(embeddedResource + " is not found in Embedded Resources.");

                ba = new byte[(int)stm.Length];
                stm.Read(ba, 0, (int)stm.Length);
                try
                {
                    // Loading from the bytes is tried first. Any exception here is swallowed, and
                    // the temp-file route below is used instead.
                    asm = Assembly.Load(ba);
                    dic.Add(asm.FullName, asm);
                    return;
                }
                catch
                {
                }
            }
            
            bool fileOk = false;
            string tempFile = "";

            // The hash only decides whether an existing temp file already holds the same bytes, so
            // an unchanged file is reused rather than rewritten.
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                var sha = BitConverter.ToString(sha1.ComputeHash(ba)).Replace("-", string.Empty);

                tempFile = Path.GetTempPath() + fileName;
                if (File.Exists(tempFile))
                {
                    var bb = File.ReadAllBytes(tempFile);
                    var sha2 = BitConverter.ToString(sha1.ComputeHash(bb)).Replace("-", string.Empty);

                    if (sha == sha2)
                    {
                        fileOk = true;
                    }
                    else
                    {
                        fileOk = false;
                    }
                }
                else
                {
                    fileOk = false;
                }
            }
          
            if (!fileOk)
            {
                File.WriteAllBytes(tempFile, ba);
            }


            asm = Assembly.LoadFile(tempFile);
                 
            // Adding a second assembly with the same full name throws.
            dic.Add(asm.FullName, asm);

        }

       
        /// <summary>
        /// Gets the loaded asssembly.
        /// </summary>
        /// <param name="assemblyFullName">Full name of the assembly.</param>
        /// <returns>Assembly.</returns>
        public static Assembly Get(string assemblyFullName)
        {
            // Returning null tells the runtime that this handler cannot supply the assembly.
            if (dic == null || dic.Count == 0)
                return null;

            if (dic.ContainsKey(assemblyFullName) == true)
                return dic[assemblyFullName];

            return null;
        }
    }
}
