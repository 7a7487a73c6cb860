/*
 * Checks the static Logger facade. The tests cover whether its arguments reach the entry, whether
 * one write to several categories lands in each category's file, whether state reads false until a
 * writer has been looked up, whether context items stay until flushed, and how the writer lookup
 * behaves when the configuration is missing or broken. The constructor and Dispose both clear the
 * log files and reset Logger, so each test starts with no cached writer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Symenex.Logging.Tests
{
    public class LoggerTests : IDisposable
    {
        public LoggerTests()
        {
            LogFiles.Clear();
        }

        public void Dispose()
        {
            LogFiles.Clear();
        }

        [Fact]
        public void WriteLandsOneEntryWithTheGivenValues()
        {
            Logger.Write("hello", LOGCATEGORY.General, 5, 42, TraceEventType.Warning, "the title", new Dictionary<string, object> { { "user", "alice" } });

            string entry = Assert.Single(LogFiles.Entries(LogFiles.Main));
            Assert.Contains("Message: hello", entry);
            Assert.Contains("Categories: General", entry);
            Assert.Contains("Priority: 5", entry);
            Assert.Contains("EventId: 42", entry);
            Assert.Contains("Severity: Warning", entry);
            Assert.Contains("Title: the title", entry);
            Assert.Contains("user=alice", entry);
            Assert.Empty(LogFiles.Entries(LogFiles.Errors));

            // The assertions above tie General to the main log and Error to the errors log, so
            // this single write must add one entry to each file.
            Logger.Write("to both", new[] { LOGCATEGORY.General, LOGCATEGORY.Error });

            Assert.Contains("Message: to both", LogFiles.Entries(LogFiles.Main)[1]);
            Assert.Contains("Message: to both", Assert.Single(LogFiles.Entries(LogFiles.Errors)));
        }

        [Fact]
        public void StateIsOffBeforeTheFirstWriteAndFollowsTheConfigurationAfterIt()
        {
            // Reading state is expected not to look up the writer, so both flags stay false until
            // the first write.
            Assert.False(Logger.IsLoggingEnabled());
            Assert.False(Logger.IsTracingEnabled());

            Logger.Write("first");

            Assert.True(Logger.IsLoggingEnabled());
            Assert.True(Logger.IsTracingEnabled());
        }

        [Fact]
        public void ContextItemsShowUntilFlushed()
        {
            Logger.Write("first");
            Logger.SetContextItem("request", 7);
            Logger.Write("second");
            Logger.FlushContextItems();
            Logger.Write("third");

            string[] entries = LogFiles.Entries(LogFiles.Main);
            Assert.Equal(3, entries.Length);
            Assert.Contains("request=7", entries[1]);
            Assert.DoesNotContain("request=7", entries[2]);
        }

        [Fact]
        public void AFailedSearchIsCachedUntilReset()
        {
            LogFiles.WithConfigAt(LogFiles.Config + ".away", () =>
            {
                Logger.Reset();
                Logger.Write("lost");
                Assert.False(Logger.IsLoggingEnabled());
                Assert.False(Logger.IsTracingEnabled());
            });

            // The configuration is back, but the failed lookup is cached, so this write is
            // expected to be lost as well.
            Logger.Write("still lost");
            Assert.False(File.Exists(LogFiles.Main));

            // Reset drops the cached result, so the next write searches again and finds the
            // restored file.
            Logger.Reset();
            Logger.Write("found");
            Assert.Contains("Message: found", Assert.Single(LogFiles.Entries(LogFiles.Main)));
        }

        [Fact]
        public void FallsBackToTheLibrarysOwnConfig()
        {
            // With the test configuration moved beside the library's assembly, the caller has no
            // file of its own, so this write must reach the log through the library's
            // configuration.
            LogFiles.WithConfigAt(typeof(Logger).Assembly.Location + ".config", () =>
            {
                Logger.Write("from the library's config");

                // A caller's file that is not well-formed is passed over for the next candidate.
                File.WriteAllText(LogFiles.Config, "<configuration>");
                Logger.Reset();
                Logger.Write("past a broken file");
                File.Delete(LogFiles.Config);
            });

            string[] entries = LogFiles.Entries(LogFiles.Main);
            Assert.Equal(2, entries.Length);
            Assert.Contains("Message: from the library's config", entries[0]);
            Assert.Contains("Message: past a broken file", entries[1]);
        }
    }
}
