/*
 * Checks the instance writer against the test configuration: the title and default values of each
 * entry, how an exception and its inner exceptions become a single entry in the errors log, and
 * how the writer behaves with no configuration file. With no file, it must report everything off
 * and write nothing. Each test clears the log files and resets Logger both before and after it
 * runs, so no file or cached writer carries over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Symenex.Logging.Tests
{
    public class LogWriterTests : IDisposable
    {
        public LogWriterTests()
        {
            LogFiles.Clear();
        }

        public void Dispose()
        {
            LogFiles.Clear();
        }

        [Fact]
        public void EntriesCarryTheTitleAndDefaults()
        {
            new LogWriter().Write("untitled", LOGCATEGORY.General);
            LogWriter titled = new LogWriter("some title");
            // An explicit title on the call is expected to win over the writer's own title; the
            // next write, which gives none, falls back to the writer's title.
            titled.Write("explicit", LOGCATEGORY.General, 3, 8, TraceEventType.Warning, "other title");
            titled.Write("titled", LOGCATEGORY.General);

            string[] entries = LogFiles.Entries(LogFiles.Main);
            Assert.Equal(3, entries.Length);
            // A writer built without a title is expected to use the calling class's full name. The
            // trailing newline checks that nothing follows that name.
            Assert.Contains("Title: Symenex.Logging.Tests.LogWriterTests" + Environment.NewLine, entries[0]);
            Assert.Contains("Priority: -1", entries[0]);
            Assert.Contains("EventId: 0", entries[0]);
            Assert.Contains("Severity: Information", entries[0]);
            Assert.Contains("Title: other title", entries[1]);
            Assert.Contains("Title: some title", entries[2]);
        }

        [Fact]
        public void AnExceptionChainIsOneIndentedErrorEntry()
        {
            Exception exception = new InvalidOperationException("outer", new IOException("middle", new Exception("inner")));

            new LogWriter("t").Write("it failed", exception);

            string entry = Assert.Single(LogFiles.Entries(LogFiles.Errors));
            string nl = Environment.NewLine;
            Assert.Contains("Categories: Error" + nl, entry);
            // Each inner exception is expected four spaces deeper than its outer one. The stack
            // traces are empty because these exceptions were constructed but never thrown.
            Assert.Contains("Message: it failed" + nl + "Message: outer" + nl + "Stack Trace: " + nl
                + "    Message: middle" + nl + "    Stack Trace: " + nl
                + "        Message: inner" + nl + "        Stack Trace: " + nl, entry);
            // An Error entry must not also land in the main log.
            Assert.Empty(LogFiles.Entries(LogFiles.Main));
        }

        [Fact]
        public void StateFollowsTheConfigurationAndIsOffWithoutOne()
        {
            LogWriter writer = new LogWriter("t");
            Assert.Equal(new[] { LOGCATEGORY.Error, LOGCATEGORY.General }, writer.TraceSources.Keys.OrderBy(k => k));
            Assert.True(writer.IsLoggingEnabled());
            Assert.True(writer.IsTracingEnabled());

            LogFiles.WithConfigAt(LogFiles.Config + ".away", () =>
            {
                LogWriter none = new LogWriter("t");
                // With the configuration moved away, no writer can be built. TraceSources is
                // expected to be null, and both writes must be dropped without throwing.
                Assert.Null(none.TraceSources);
                Assert.False(none.IsLoggingEnabled());
                Assert.False(none.IsTracingEnabled());
                none.Write("lost", LOGCATEGORY.General);
                none.Write("lost", new Exception("lost"));
            });
            Assert.False(File.Exists(LogFiles.Main));
            Assert.False(File.Exists(LogFiles.Errors));
        }
    }
}
