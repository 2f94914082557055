using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace dlss_updater.Tests
{
    /// <summary>
    /// A folder of the test's own under the temporary folder, deleted afterwards.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dlss-updater-tests-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string Combine(params string[] parts)
        {
            string path = System.IO.Path.Combine(Path, System.IO.Path.Combine(parts));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }

    internal static class TestFiles
    {
        /// <summary>
        /// Writes a tiny managed assembly with the file version, since on Linux FileVersionInfo
        /// reads a version only from a managed assembly.
        /// </summary>
        public static string WriteVersionedDll(string path, string version)
        {
            PersistedAssemblyBuilder builder = new PersistedAssemblyBuilder(new AssemblyName("VersionedDll"), typeof(object).Assembly);
            builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
            builder.DefineDynamicModule("VersionedDll.dll");
            builder.Save(path);
            return path;
        }
    }
}
