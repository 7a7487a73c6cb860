// Stands in for Enterprise Library 5 logging, which the NuGet registry here does not serve: the
// configuration members that src/ calls, written from those callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>
    /// Names a configuration file. The file is read by LogWriterFactory.Create, not here.
    /// </summary>
    public class FileConfigurationSource : IDisposable
    {
        public FileConfigurationSource(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The process's container, built from the application's own configuration file: the entry
    /// assembly's Location plus ".config".
    /// </summary>
    public class EnterpriseLibraryContainer
    {
        public static EnterpriseLibraryContainer Current { get; } = new EnterpriseLibraryContainer();

        /// <summary>
        /// Yields a new writer for T = LogWriter when the application's file has a
        /// loggingConfiguration section, and nothing otherwise.
        /// </summary>
        public IEnumerable<T> GetAllInstances<T>()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            string path = entry == null ? null : entry.Location + ".config";
            if (typeof(T) == typeof(LogWriter) && File.Exists(path))
            {
                try
                {
                    return new[] { (T)(object)new LogWriterFactory(new FileConfigurationSource(path)).Create() };
                }
                catch (Exception)
                {
                }
            }
            return new T[0];
        }
    }
}
