/*
 * Runs the logging wrappers end to end: a static write that carries a property, a write through a
 * writer instance, and a write of an exception that wraps another. It then prints example.log so
 * each entry can be seen.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Symenex.Logging.Example
{
    public class Program
    {
        public static void Main()
        {
            // The example is the entry assembly, so Logger finds its writer through the container,
            // built from Example.dll.config.
            Logger.Write("Order 42 received", LOGCATEGORY.General, 2, new Dictionary<string, object> { { "Customer", "Contoso" } });

            LogWriter writer = new LogWriter();
            writer.Write("Saving order 42", LOGCATEGORY.General);
            try
            {
                try
                {
                    throw new IOException("The disk is full.");
                }
                catch (IOException e)
                {
                    // Wrapping keeps the IOException as the inner exception, so the exception
                    // written below has two levels.
                    throw new InvalidOperationException("Order 42 could not be saved.", e);
                }
            }
            catch (Exception e)
            {
                writer.Write("Saving order 42 failed", e);
            }

            Console.Write(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example.log")));
        }
    }
}
