/*
 * Gives the whole process one shared Enterprise Library log writer through static methods, and
 * resolves that writer lazily on the first Write. Each Write captures its caller's assembly and
 * calls GetWriter. GetWriter looks for a writer in the library's container and then in several
 * assemblies' .config files, and remembers failure so the lookup is not repeated. Reset clears the
 * shared writer and the failure flag so that the next Write searches again. The query and context
 * methods never start the lookup, so before the first Write they report false or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Symenex.Logging
{
    /// <summary>
    /// Category names as string constants, meant to be passed as the category argument, as the
    /// exception overload of the instance writer does with Error.
    /// </summary>
    public struct LOGCATEGORY
    {
        public const string General = "General";
        public const string Info = "Info";
        public const string Warning = "Warning";
        public const string Error = "Error";
        public const string Trace = "Trace";
        public const string UITrace = "UITrace";
    }

    public static class Logger
    {
        /// <summary>
        /// Shared by all callers, set by GetWriter and cleared only by Reset. It holds either the
        /// library's static Logger.Writer or a writer made by a factory over a config file.
        /// </summary>
        private static Microsoft.Practices.EnterpriseLibrary.Logging.LogWriter _logWriter;
        /// <summary>
        /// Set when a lookup ends without a writer. While it is true, GetWriter returns at once, so
        /// a missing config costs one search rather than one per Write.
        /// </summary>
        private static bool _configurationNotFound;
        /// <summary>
        /// The source that a file-made writer was created from; Reset releases both.
        /// </summary>
        private static FileConfigurationSource _configSource;

        /// <summary>
        /// Reads _logWriter without resolving it, so this stays false until some Write has run a
        /// successful lookup.
        /// </summary>
        public static bool IsLoggingEnabled()
        {
            return (_logWriter != null) && _logWriter.IsLoggingEnabled();
        }

        /// <summary>
        /// Same as IsLoggingEnabled: no lookup is started here.
        /// </summary>
        public static bool IsTracingEnabled()
        {
            return (_logWriter != null) && _logWriter.IsTracingEnabled();
        }

        /// <summary>
        /// Like the other pass-through members, it does nothing until a Write has resolved a
        /// writer.
        /// </summary>
        public static void FlushContextItems()
        {
            if (_logWriter != null)
            {
                _logWriter.FlushContextItems();
            }
        }

        /// <summary>
        /// Items set before the first successful Write are dropped.
        /// </summary>
        public static void SetContextItem(object key, object value)
        {
            if (_logWriter != null)
            {
                _logWriter.SetContextItem(key, value);
            }
        }

        /// <summary>
        /// Clears both the library's static writer and the not-found flag, so the next Write
        /// repeats the whole lookup from the container and the files. A writer made from a file
        /// is disposed with its source; the library's Reset disposes the container's.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Reset()
        {
            // Resets the library's static writer first; this class's copy of it is cleared below.
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Reset();
            // _configSource is set only for a writer made from a file. A writer taken from the
            // container is left to the library's Reset.
            if (_configSource != null)
            {
                _logWriter.Dispose();
                _configSource.Dispose();
                _configSource = null;
            }
            // Both fields must be cleared: a leftover flag would make GetWriter return before any
            // new search.
            _configurationNotFound = false;
            _logWriter = null;
        }

        /// <summary>
        /// Resolves the shared writer at most once. It tries the container first, then the entry
        /// assembly's config, then the caller's config, then this assembly's config. Any exception
        /// ends the search and marks the configuration as not found. Synchronized, so that writes
        /// on several threads resolve one writer.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void GetWriter(string callingAssemblyLocation)
        {
            // A container query that throws lands in the outer catch, which skips the file search
            // entirely and sets the flag at the end.
            try
            {
                // The search runs only while no writer is set; otherwise the method falls straight
                // through to the final check, which then does nothing.
                if (_logWriter == null)
                {
                    // After a failed search this returns at once. The return bypasses the flag
                    // assignment at the end, which is already set.
                    if (_configurationNotFound)
                    {
                        return;
                    }

                    //
                    //  Look for configuration in Unity container
                    //
                    if (Microsoft.Practices.EnterpriseLibrary.Common.Configuration.EnterpriseLibraryContainer.Current.GetAllInstances<Microsoft.Practices.EnterpriseLibrary.Logging.LogWriter>().Count() > 0)
                    {
                        // If the container has any LogWriter registration, the library's own
                        // static writer is used and the file search below is skipped.
                        // _configSource stays null for that writer.
                        _logWriter = Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Writer;
                    }

                    //
                    //  Look for configuration file based on entry/calling/executing assembly.
                    //
                    if (_logWriter == null)
                    {
                        FileConfigurationSource fileCfgSrc = null;
                        LogWriterFactory logWriterFactory = null;
                        string configLocation = String.Empty;
                        try
                        {
                            // Tries the entry assembly's config before the caller's, the reverse
                            // of the instance LogWriter class.
                            Assembly assemblyEntry = Assembly.GetEntryAssembly();
                            if (assemblyEntry != null)
                            {
                                // The config file sits next to the assembly with .config appended:
                                // C:\App\Host.exe gives C:\App\Host.exe.config.
                                configLocation = assemblyEntry.Location + ".config";
                                if (File.Exists(configLocation))
                                {
                                    fileCfgSrc = new FileConfigurationSource(configLocation);
                                    if (fileCfgSrc != null)
                                    {
                                        logWriterFactory = new LogWriterFactory(fileCfgSrc);
                                        if (logWriterFactory != null)
                                        {
                                            try
                                            {
                                                _logWriter = logWriterFactory.Create();
                                            }
                                            catch (Exception)
                                            {
                                                // Create failed, so both objects are disposed and
                                                // fileCfgSrc is cleared so that the caller's config
                                                // is tried next.
                                                logWriterFactory.Dispose();
                                                fileCfgSrc.Dispose();
                                                fileCfgSrc = null;
                                            }
                                        }
                                    }
                                }

                                // Nested under the entry-assembly check, so the caller's config is
                                // never tried when GetEntryAssembly returns null. It is skipped as
                                // well when the caller's Location is empty or equals the entry
                                // assembly's path, whose file was already tried.
                                if ((fileCfgSrc == null) && (!String.IsNullOrEmpty(callingAssemblyLocation) && !callingAssemblyLocation.Equals(assemblyEntry.Location)))
                                {
                                    // The path comes from the public Write that the caller used,
                                    // not from GetWriter's own caller.
                                    configLocation = callingAssemblyLocation + ".config";
                                    if (File.Exists(configLocation))
                                    {
                                        fileCfgSrc = new FileConfigurationSource(configLocation);
                                        if (fileCfgSrc != null)
                                        {
                                            logWriterFactory = new LogWriterFactory(fileCfgSrc);
                                            if (logWriterFactory != null)
                                            {
                                                try
                                                {
                                                    _logWriter = logWriterFactory.Create();
                                                }
                                                catch (Exception)
                                                {
                                                    logWriterFactory.Dispose();
                                                    // Clearing fileCfgSrc lets this assembly's own
                                                    // config be tried last.
                                                    fileCfgSrc.Dispose();
                                                    fileCfgSrc = null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Reached when no earlier file produced a writer, including the case
                            // where there was no entry assembly.
                            if (fileCfgSrc == null)
                            {
                                Assembly assemblyExecuting = Assembly.GetExecutingAssembly();
                                if (assemblyExecuting != null)
                                {
                                    // CodeBase is a file URI of where the assembly was loaded
                                    // from, which can differ from Location under shadow copying.
                                    // LocalPath turns that URI into a plain path.
                                    configLocation = new Uri(assemblyExecuting.CodeBase).LocalPath + ".config";
                                    if (File.Exists(configLocation))
                                    {
                                        fileCfgSrc = new FileConfigurationSource(configLocation);
                                        if (fileCfgSrc != null)
                                        {
                                            logWriterFactory = new LogWriterFactory(fileCfgSrc);
                                            if (logWriterFactory != null)
                                            {
                                                try
                                                {
                                                    _logWriter = logWriterFactory.Create();
                                                }
                                                catch (Exception)
                                                {
                                                    logWriterFactory.Dispose();
                                                    // fileCfgSrc is left set here, but _logWriter stays
                                                    // null, so the disposed source is not stored and the
                                                    // flag below is set.
                                                    fileCfgSrc.Dispose();
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Stores the source only alongside a file-made writer; Reset checks
                            // this field to decide whether to dispose the writer itself.
                            if (_logWriter != null)
                            {
                                _configSource = fileCfgSrc;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached after a completed search, including one ended by a swallowed exception.
            // Without a writer, the flag stops later Writes from searching until Reset.
            if (_logWriter == null)
            {
                _configurationNotFound = true;
            }
        }

        public static void Write(object message)
        {
            // GetCallingAssembly is called here rather than inside GetWriter, where it would
            // report this logging assembly instead of the code that called Write.
            Assembly assembly = Assembly.GetCallingAssembly();
            // Takes the type's lock for the lookup; a null writer afterwards means no
            // configuration was found, and the message is dropped.
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message);
            }
        }

        /// <summary>
        /// Every overload below repeats the same three steps: capture the caller, resolve the
        /// writer, and forward the arguments unchanged to the library writer.
        /// </summary>
        public static void Write(object message, ICollection<string> categories)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, categories);
            }
        }

        public static void Write(object message, IDictionary<string, object> properties)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, properties);
            }
        }

        /// <summary>
        /// Passes a single category name instead of a collection.
        /// </summary>
        public static void Write(object message, string category)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, category);
            }
        }

        public static void Write(object message, ICollection<string> categories, IDictionary<string, object> properties)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, categories, properties);
            }
        }

        /// <summary>
        /// Priority comes from the caller; no other value is added here.
        /// </summary>
        public static void Write(object message, ICollection<string> categories, int priority)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, categories, priority);
            }
        }

        public static void Write(object message, string category, IDictionary<string, object> properties)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, category, properties);
            }
        }

        public static void Write(object message, string category, int priority)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, category, priority);
            }
        }

        public static void Write(object message, ICollection<string> categories, int priority, IDictionary<string, object> properties)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, categories, priority, properties);
            }
        }

        /// <summary>
        /// The caller also supplies the event id.
        /// </summary>
        public static void Write(object message, ICollection<string> categories, int priority, int eventId)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, categories, priority, eventId);
            }
        }

        public static void Write(object message, string category, int priority, IDictionary<string, object> properties)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, category, priority, properties);
            }
        }

        public static void Write(object message, string category, int priority, int eventId)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, category, priority, eventId);
            }
        }

        /// <summary>
        /// The caller also supplies the severity.
        /// </summary>
        public static void Write(object message, ICollection<string> categories, int priority, int eventId, TraceEventType severity)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, categories, priority, eventId, severity);
            }
        }

        public static void Write(object message, string category, int priority, int eventId, TraceEventType severity)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, category, priority, eventId, severity);
            }
        }

        /// <summary>
        /// The title comes from the caller; this class keeps no title of its own, unlike the
        /// instance writer.
        /// </summary>
        public static void Write(object message, ICollection<string> categories, int priority, int eventId, TraceEventType severity, string title)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, categories, priority, eventId, severity, title);
            }
        }

        public static void Write(object message, string category, int priority, int eventId, TraceEventType severity, string title)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, category, priority, eventId, severity, title);
            }
        }

        /// <summary>
        /// The fullest collection overload: every value, properties included, goes to the library
        /// writer as given.
        /// </summary>
        public static void Write(object message, ICollection<string> categories, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, categories, priority, eventId, severity, title, properties);
            }
        }

        /// <summary>
        /// The single-category twin of the overload above, with the same three steps.
        /// </summary>
        public static void Write(object message, string category, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            GetWriter(assembly.Location);

            if (_logWriter != null)
            {
                _logWriter.Write(message, category, priority, eventId, severity, title, properties);
            }
        }
    }
}
