// Stands in for Enterprise Library 5 logging, which the NuGet registry here does not serve: the
// logging members that src/ calls, written from those callers. It reads Enterprise Library's own
// <loggingConfiguration> layout and writes each entry as plain text to file listeners.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>
    /// Makes a writer from the loggingConfiguration section of a configuration file.
    /// </summary>
    public class LogWriterFactory : IDisposable
    {
        private readonly FileConfigurationSource _source;

        public LogWriterFactory(FileConfigurationSource source)
        {
            _source = source;
        }

        /// <summary>
        /// Throws when the file is not well-formed XML or has no loggingConfiguration section.
        /// </summary>
        public LogWriter Create()
        {
            XElement section = XDocument.Load(_source.Path).Root.Element("loggingConfiguration");
            if (section == null)
            {
                throw new InvalidOperationException("No loggingConfiguration section in " + _source.Path);
            }
            return new LogWriter(section, Path.GetDirectoryName(Path.GetFullPath(_source.Path)));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The process's writer, taken from the container once.
    /// </summary>
    public static class Logger
    {
        private static LogWriter _writer;

        public static LogWriter Writer
        {
            get { return _writer ?? (_writer = EnterpriseLibraryContainer.Current.GetAllInstances<LogWriter>().First()); }
        }

        public static void Reset()
        {
            if (_writer != null)
            {
                _writer.Dispose();
            }
            _writer = null;
        }
    }

    /// <summary>
    /// A file listener: LogWriter.Write appends each entry it gets to its file, opening and closing
    /// it every time.
    /// </summary>
    public class LogListener
    {
        public LogListener(string name, string fileName)
        {
            Name = name;
            FileName = fileName;
        }

        public string Name { get; }
        public string FileName { get; }
    }

    /// <summary>
    /// A category source: entries whose severity passes its switch go to its listeners.
    /// </summary>
    public class LogSource
    {
        public LogSource(string name, SourceLevels level, IList<LogListener> listeners)
        {
            Name = name;
            Switch = new SourceSwitch(name) { Level = level };
            Listeners = listeners;
        }

        public string Name { get; }
        public SourceSwitch Switch { get; }
        public IList<LogListener> Listeners { get; }
    }

    public class LogWriter : IDisposable
    {
        private const int DefaultPriority = -1;
        private const TraceEventType DefaultSeverity = TraceEventType.Information;

        private readonly bool _loggingEnabled;
        private readonly bool _tracingEnabled;
        private readonly string _defaultCategory;
        private readonly Dictionary<object, object> _contextItems = new Dictionary<object, object>();
        /// <summary>
        /// Appends from several threads at once overwrite each other, so all writers take turns.
        /// </summary>
        private static readonly object AppendLock = new object();

        internal LogWriter(XElement section, string folder)
        {
            _tracingEnabled = bool.Parse((string)section.Attribute("tracingEnabled") ?? "false");
            _defaultCategory = (string)section.Attribute("defaultCategory");
            _loggingEnabled = !Adds(section, "logFilters").Any(f => string.Equals((string)f.Attribute("enabled"), "false", StringComparison.OrdinalIgnoreCase));

            Dictionary<string, LogListener> listeners = Adds(section, "listeners").ToDictionary(
                l => (string)l.Attribute("name"),
                l => new LogListener((string)l.Attribute("name"), Path.Combine(folder, (string)l.Attribute("fileName"))));
            TraceSources = Adds(section, "categorySources").ToDictionary(
                s => (string)s.Attribute("name"),
                s => new LogSource(
                    (string)s.Attribute("name"),
                    Enum.Parse<SourceLevels>((string)s.Attribute("switchValue") ?? "All", true),
                    Adds(s, "listeners").Select(l => listeners[(string)l.Attribute("name")]).ToList()));
        }

        private static IEnumerable<XElement> Adds(XElement parent, string collection)
        {
            return parent.Elements(collection).Elements("add");
        }

        public IDictionary<string, LogSource> TraceSources { get; }

        public bool IsLoggingEnabled()
        {
            return _loggingEnabled;
        }

        public bool IsTracingEnabled()
        {
            return _tracingEnabled;
        }

        public void SetContextItem(object key, object value)
        {
            _contextItems[key] = value;
        }

        public void FlushContextItems()
        {
            _contextItems.Clear();
        }

        /// <summary>
        /// Listeners hold no open file between entries, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public void Write(object message)
        {
            Write(message, new string[0]);
        }

        public void Write(object message, IDictionary<string, object> properties)
        {
            Write(message, new string[0], properties);
        }

        public void Write(object message, string category, IDictionary<string, object> properties)
        {
            Write(message, new[] { category }, properties);
        }

        public void Write(object message, IEnumerable<string> categories, IDictionary<string, object> properties)
        {
            Write(message, categories, DefaultPriority, properties);
        }

        public void Write(object message, string category, int priority, IDictionary<string, object> properties)
        {
            Write(message, new[] { category }, priority, properties);
        }

        public void Write(object message, IEnumerable<string> categories, int priority, IDictionary<string, object> properties)
        {
            Write(message, categories, priority, 0, DefaultSeverity, "", properties);
        }

        public void Write(object message, string category, int priority = DefaultPriority, int eventId = 0, TraceEventType severity = DefaultSeverity, string title = "", IDictionary<string, object> properties = null)
        {
            Write(message, new[] { category }, priority, eventId, severity, title, properties);
        }

        /// <summary>
        /// Routes the entry to the sources of its categories, or of the default category when it
        /// has none, and writes it once to each listener of a source whose level it passes.
        /// </summary>
        public void Write(object message, IEnumerable<string> categories, int priority = DefaultPriority, int eventId = 0, TraceEventType severity = DefaultSeverity, string title = "", IDictionary<string, object> properties = null)
        {
            if (!_loggingEnabled)
            {
                return;
            }
            List<string> names = categories.ToList();
            IEnumerable<LogListener> listeners = (names.Count > 0 ? names : new List<string> { _defaultCategory })
                .Where(name => name != null && TraceSources.ContainsKey(name))
                .Select(name => TraceSources[name])
                .Where(source => source.Switch.ShouldTrace(severity))
                .SelectMany(source => source.Listeners)
                .Distinct();

            IEnumerable<string> items = (properties ?? new Dictionary<string, object>()).Select(p => p.Key + "=" + p.Value)
                .Concat(_contextItems.Select(c => c.Key + "=" + c.Value));
            string entry = new StringBuilder()
                .AppendLine("Message: " + message)
                .AppendLine("Categories: " + string.Join(", ", names))
                .AppendLine("Priority: " + priority)
                .AppendLine("EventId: " + eventId)
                .AppendLine("Severity: " + severity)
                .AppendLine("Title: " + title)
                .AppendLine("Properties: " + string.Join(", ", items))
                .AppendLine(new string('-', 40))
                .ToString();
            lock (AppendLock)
            {
                foreach (LogListener listener in listeners)
                {
                    File.AppendAllText(listener.FileName, entry);
                }
            }
        }
    }
}
