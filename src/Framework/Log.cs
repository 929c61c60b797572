/*
 * Defines a leveled logging interface and a console listener that filters by a minimum level. The
 * filter compares LogLevel values, which rise in declaration order from Debug to Error.
 */
using System;

namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string format, params object[] args);
    }
}

namespace APIUpdater.Framework.Decorations
{
    using APIUpdater.Framework.Log;

    /// <summary>
    /// Writes each message at or above the minimum level to the console, prefixed with the name.
    /// </summary>
    public class ConsoleUpdateListener : IAPIUpdaterListener
    {
        private readonly LogLevel minimum;
        private readonly string name;

        public ConsoleUpdateListener(LogLevel minimum, string name)
        {
            this.minimum = minimum;
            this.name = name;
        }

        public void Log(LogLevel level, string format, params object[] args)
        {
            // Example: with the minimum set to Warning, an Info message is dropped and an Error
            // message is printed as "name [Error] message".
            if (level >= minimum)
                Console.WriteLine("{0} [{1}] {2}", name, level, string.Format(format, args));
        }
    }
}
