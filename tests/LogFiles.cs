using System;
using System.IO;
using System.Linq;
using Xunit;

// Logger keeps static state and all tests share one log file, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Symenex.Logging.Tests
{
    /// <summary>
    /// The test configuration (App.config, copied beside the test assembly) and the files its
    /// listeners write.
    /// </summary>
    internal static class LogFiles
    {
        public static readonly string Config = typeof(LogFiles).Assembly.Location + ".config";
        public static readonly string Main = Path.Combine(Path.GetDirectoryName(Config), "test.log");
        public static readonly string Errors = Path.Combine(Path.GetDirectoryName(Config), "errors.log");

        public static void Clear()
        {
            File.Delete(Main);
            File.Delete(Errors);
            Logger.Reset();
        }

        /// <summary>
        /// The entries written to a log file, none when it does not exist.
        /// </summary>
        public static string[] Entries(string path)
        {
            return File.Exists(path)
                ? File.ReadAllText(path).Split(new string('-', 40) + Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
                : new string[0];
        }

        /// <summary>
        /// Runs the action with the test configuration moved to another path, then puts it back.
        /// </summary>
        public static void WithConfigAt(string path, Action action)
        {
            File.Move(Config, path);
            try
            {
                action();
            }
            finally
            {
                File.Move(path, Config, true);
            }
        }
    }
}
