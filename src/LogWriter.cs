/*
 * Wraps an Enterprise Library log writer in an object that each caller creates for itself, and
 * loads that writer from an assembly's .config file during construction. The constructors fix a
 * title, either the caller's declaring type name or a given string. InitConfigSettings then tries
 * up to three config files until one yields a writer, and keeps that file's configuration source
 * alongside it. Every Write overload fills in default priority, event id, severity and the stored
 * title, then forwards to the library writer. When no file produced a writer, every member does
 * nothing, returns false or returns null. Callers must call Dispose themselves to release the
 * writer and its source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Symenex.Logging
{
    /// <summary>
    /// Holds one writer per instance, and all the lookup happens in the constructor. A missing or
    /// broken config file is settled once and never retried for this instance.
    /// </summary>
    public class LogWriter
    {
        /// <summary>
        /// Priority passed by every overload that has no priority parameter. Those overloads pass
        /// event id 0 in the same way.
        /// </summary>
        private const int DefaultPriority = -1;
        /// <summary>
        /// Severity used by every overload without a severity parameter. This includes the
        /// exception overload, which therefore logs at this level under the Error category.
        /// </summary>
        private const TraceEventType DefaultSeverity = TraceEventType.Information;

        /// <summary>
        /// Null when no config file yielded a writer. Each public member checks it before use, so a
        /// failed setup turns logging into a no-op rather than an exception.
        /// </summary>
        private Microsoft.Practices.EnterpriseLibrary.Logging.LogWriter _writer;
        /// <summary>
        /// The source that _writer was created from; Dispose releases both.
        /// </summary>
        private FileConfigurationSource _configSource;
        /// <summary>
        /// Title sent with each overload that takes no title of its own. It stays null when the
        /// caller's frame has no declaring type.
        /// </summary>
        private readonly string _title;
        /// <summary>
        /// A shared empty category list, passed by the overloads that take neither a category nor
        /// categories.
        /// </summary>
        private readonly ICollection<string> _emptyCategoriesList = new string[0];

        public LogWriter()
        {
            // Skipping one frame drops this constructor, so frame 0 is the method that called it.
            // For a call from a method of class Shop.Cart, the title becomes Shop.Cart.
            StackTrace stackTrace = new StackTrace(1);
            StackFrame stackFrame = stackTrace.GetFrame(0);
            Type declaringFrameClass = stackFrame.GetMethod().DeclaringType;
            // DeclaringType can be null for a method that belongs to no type, such as a dynamic
            // method; the title is then left unset.
            if (declaringFrameClass != null)
            {
                _title = declaringFrameClass.FullName;
            }

            //
            //  Look for configuration file based on current calling assembly.
            //
            InitConfigSettings(Assembly.GetCallingAssembly().Location);
        }

        /// <summary>
        /// Uses the given title as is, null included, and looks up the config the same way as the
        /// parameterless constructor.
        /// </summary>
        public LogWriter(string title)
        {
            _title = title;

            //
            //  Look for configuration file based on current calling assembly.
            //
            InitConfigSettings(Assembly.GetCallingAssembly().Location);
        }

        /// <summary>
        /// Tries the caller's config, then the entry assembly's, then this assembly's, and stops at
        /// the first one whose factory creates a writer. The later steps run only while fileCfgSrc
        /// is null, so each failed step must dispose and clear what it made. Other exceptions are
        /// swallowed, so a broken config never makes the constructor throw from here.
        /// </summary>
        private void InitConfigSettings(string callingAssemblyLocation)
        {
            FileConfigurationSource fileCfgSrc = null;
            LogWriterFactory logWriterFactory = null;
            string configLocation = String.Empty;
            try
            {
                // The config file sits next to the assembly with .config appended:
                // C:\App\Tools.dll gives C:\App\Tools.dll.config.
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
                                _writer = logWriterFactory.Create();
                            }
                            catch (Exception)
                            {
                                // Create failed, so the factory and source are released. Clearing
                                // fileCfgSrc lets the entry-assembly step below still run.
                                logWriterFactory.Dispose();
                                fileCfgSrc.Dispose();
                                logWriterFactory = null;
                                fileCfgSrc = null;
                            }
                        }
                    }
                }

                // Falls back to the process's entry assembly. GetEntryAssembly can return null,
                // and then this step is skipped.
                Assembly assemblyEntry = Assembly.GetEntryAssembly();
                // Skipped when the caller is the entry assembly, since that config was already
                // tried above; the paths are compared as exact strings.
                if ((fileCfgSrc == null) && (assemblyEntry != null) && !callingAssemblyLocation.Equals(assemblyEntry.Location))
                {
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
                                    _writer = logWriterFactory.Create();
                                }
                                catch (Exception)
                                {
                                    // Clearing fileCfgSrc lets the last step try this assembly's
                                    // own config.
                                    logWriterFactory.Dispose();
                                    fileCfgSrc.Dispose();
                                    fileCfgSrc = null;
                                }
                            }
                        }
                    }
                }

                // Last resort: the config file of the assembly that contains this logging class.
                if (fileCfgSrc == null)
                {
                    Assembly assemblyExecuting = Assembly.GetExecutingAssembly();
                    if (assemblyExecuting != null)
                    {
                        // CodeBase is a file URI of where the assembly was loaded from, which can
                        // differ from Location under shadow copying. LocalPath turns that URI into
                        // a plain path before .config is appended.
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
                                        _writer = logWriterFactory.Create();
                                    }
                                    catch (Exception)
                                    {
                                        // fileCfgSrc is not cleared here, but _writer stays null,
                                        // so the disposed source is never stored below.
                                        logWriterFactory.Dispose();
                                        fileCfgSrc.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }

                // The source is kept only together with a writer, so that Dispose can release the
                // pair.
                if (_writer != null)
                {
                    _configSource = fileCfgSrc;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Exposes the library writer's trace sources, or null when no writer was made. Unlike the
        /// other members, it hands the missing-writer case back to the caller.
        /// </summary>
        public IDictionary<string, LogSource> TraceSources
        {
            get { return _writer != null ? _writer.TraceSources : null; }
        }

        /// <summary>
        /// The class does not implement IDisposable, so callers must invoke this explicitly.
        /// Calling it twice passes the second call on to the library writer and its source.
        /// </summary>
        public void Dispose()
        {
            // The setup stores a source whenever it stores a writer, so this one check also guards
            // the _configSource call.
            if (_writer != null)
            {
                _writer.Dispose();
                _configSource.Dispose();
            }
        }

        /// <summary>
        /// Releases the same pair as Dispose, but only when disposing is true; with false it does
        /// nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing && (_writer != null))
            {
                _writer.Dispose();
                _configSource.Dispose();
            }
        }

        /// <summary>
        /// False when no writer exists, without asking the library.
        /// </summary>
        public bool IsLoggingEnabled()
        {
            return (_writer != null) && _writer.IsLoggingEnabled();
        }

        public bool IsTracingEnabled()
        {
            return (_writer != null) && _writer.IsTracingEnabled();
        }

        /// <summary>
        /// Passed through only when a writer exists; otherwise nothing happens.
        /// </summary>
        public void FlushContextItems()
        {
            if (_writer != null)
            {
                _writer.FlushContextItems();
            }
        }

        /// <summary>
        /// Without a writer, the item is silently dropped.
        /// </summary>
        public void SetContextItem(object key, object value)
        {
            if (_writer != null)
            {
                _writer.SetContextItem(key, value);
            }
        }

        /// <summary>
        /// Writes with no categories, default priority and severity, event id 0 and the instance
        /// title.
        /// </summary>
        public void Write(object message)
        {
            if (_writer != null)
            {
                _writer.Write(message, _emptyCategoriesList, DefaultPriority, 0, DefaultSeverity, _title);
            }
        }

        public void Write(object message, IDictionary<string, object> properties)
        {
            if (_writer != null)
            {
                _writer.Write(message, _emptyCategoriesList, DefaultPriority, 0, DefaultSeverity, _title, properties);
            }
        }

        /// <summary>
        /// The categories are passed through as given; only priority, event id, severity and title
        /// are filled in.
        /// </summary>
        public void Write(object message, IEnumerable<string> categories)
        {
            if (_writer != null)
            {
                _writer.Write(message, categories, DefaultPriority, 0, DefaultSeverity, _title);
            }
        }

        /// <summary>
        /// Builds one text from the message followed by each exception in the InnerException chain,
        /// indented four spaces per level. For an exception with one inner exception, the text is
        /// the message line, the outer exception's Message and Stack Trace lines, then the inner
        /// exception's two lines indented by four spaces.
        /// </summary>
        public void Write(object message, Exception exception)
        {
            if (_writer != null)
            {
                StringBuilder sb = new StringBuilder();

                // ToString is called on message, so message must not be null when a writer exists.
                sb.AppendLine(message.ToString());

                Exception innerException = exception;
                int level = 0;
                while (innerException != null)
                {
                    // Level 0 gives no indent, and level 2 gives eight spaces.
                    sb.AppendLine(string.Format("{0}Message: {1}", new string(' ', level * 4), innerException.Message));
                    sb.AppendLine(string.Format("{0}Stack Trace: {1}", new string(' ', level * 4), innerException.StackTrace));
                    innerException = innerException.InnerException;
                    level++;
                }

                // Resolves to the single-category overload below. The text goes out under Error
                // with default priority, event id 0, Information severity and the instance title.
                Write(sb.ToString(), LOGCATEGORY.Error);
            }
        }

        /// <summary>
        /// Takes a single category name rather than a collection, and forwards it to the library
        /// overload that accepts a string.
        /// </summary>
        public void Write(object message, string category)
        {
            if (_writer != null)
            {
                _writer.Write(message, category, DefaultPriority, 0, DefaultSeverity, _title);
            }
        }

        public void Write(object message, IEnumerable<string> categories, IDictionary<string, object> properties)
        {
            if (_writer != null)
            {
                _writer.Write(message, categories, DefaultPriority, 0, DefaultSeverity, _title, properties);
            }
        }

        /// <summary>
        /// The caller chooses the priority; event id stays 0.
        /// </summary>
        public void Write(object message, IEnumerable<string> categories, int priority)
        {
            if (_writer != null)
            {
                _writer.Write(message, categories, priority, 0, DefaultSeverity, _title);
            }
        }

        public void Write(object message, string category, IDictionary<string, object> properties)
        {
            if (_writer != null)
            {
                _writer.Write(message, category, DefaultPriority, 0, DefaultSeverity, _title, properties);
            }
        }

        public void Write(object message, string category, int priority)
        {
            if (_writer != null)
            {
                _writer.Write(message, category, priority, 0, DefaultSeverity, _title);
            }
        }

        public void Write(object message, IEnumerable<string> categories, int priority, IDictionary<string, object> properties)
        {
            if (_writer != null)
            {
                _writer.Write(message, categories, priority, 0, DefaultSeverity, _title, properties);
            }
        }

        /// <summary>
        /// Event id comes from the caller instead of defaulting to 0.
        /// </summary>
        public void Write(object message, IEnumerable<string> categories, int priority, int eventId)
        {
            if (_writer != null)
            {
                _writer.Write(message, categories, priority, eventId, DefaultSeverity, _title);
            }
        }

        public void Write(object message, string category, int priority, IDictionary<string, object> properties)
        {
            if (_writer != null)
            {
                _writer.Write(message, category, priority, 0, DefaultSeverity, _title, properties);
            }
        }

        public void Write(object message, string category, int priority, int eventId)
        {
            if (_writer != null)
            {
                _writer.Write(message, category, priority, eventId, DefaultSeverity, _title);
            }
        }

        /// <summary>
        /// Only the title is still filled in from the instance.
        /// </summary>
        public void Write(object message, IEnumerable<string> categories, int priority, int eventId, TraceEventType severity)
        {
            if (_writer != null)
            {
                _writer.Write(message, categories, priority, eventId, severity, _title);
            }
        }

        public void Write(object message, string category, int priority, int eventId, TraceEventType severity)
        {
            if (_writer != null)
            {
                _writer.Write(message, category, priority, eventId, severity, _title);
            }
        }

        /// <summary>
        /// The given title replaces the instance title for this entry only.
        /// </summary>
        public void Write(object message, IEnumerable<string> categories, int priority, int eventId, TraceEventType severity, string title)
        {
            if (_writer != null)
            {
                _writer.Write(message, categories, priority, eventId, severity, title);
            }
        }

        public void Write(object message, string category, int priority, int eventId, TraceEventType severity, string title)
        {
            if (_writer != null)
            {
                _writer.Write(message, category, priority, eventId, severity, title);
            }
        }

        /// <summary>
        /// Every value comes from the caller; the only addition is the null-writer check.
        /// </summary>
        public void Write(object message, IEnumerable<string> categories, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties)
        {
            if (_writer != null)
            {
                _writer.Write(message, categories, priority, eventId, severity, title, properties);
            }
        }

        public void Write(object message, string category, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties)
        {
            if (_writer != null)
            {
                _writer.Write(message, category, priority, eventId, severity, title, properties);
            }
        }
    }
}
