/*
 * Collects the error and info messages of one operation. Each Add call also writes the message to
 * Logger and the console, while Merge only appends another collector's lists without writing them
 * again. HasErrors and ToString read what was collected, with errors first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calnenia.Updater.Libs.Configuration;

namespace Calnenia.Updater.Libs.Classes
{
    /// <summary>
    /// Messages of one operation, handed to the UI over the pipe. What it records also goes to the
    /// log and the console.
    /// </summary>
    [Serializable]
    public class MessageLogger
    {
        public List<string> Errors { get; } = new List<string>();
        public List<string> Infos { get; } = new List<string>();

        /// <summary>
        /// Shortcut for a collector that holds one info message, which is logged and printed at
        /// once.
        /// </summary>
        public static MessageLogger Info(string message)
        {
            var logger = new MessageLogger();
            logger.AddInfo(message);
            return logger;
        }

        public void AddError(string message)
        {
            Errors.Add(message);
            Logger.Error(message);
            Console.WriteLine(message);
        }

        public void AddInfo(string message)
        {
            Infos.Add(message);
            Logger.Info(message);
            Console.WriteLine(message);
        }

        public void Merge(MessageLogger other)
        {
            // A null other counts as empty, so merging null adds nothing.
            Errors.AddRange(other?.Errors ?? Enumerable.Empty<string>());
            Infos.AddRange(other?.Infos ?? Enumerable.Empty<string>());
        }

        public bool HasErrors()
        {
            return Errors.Count > 0;
        }

        public override string ToString()
        {
            // Errors come before infos whatever order they were added in; with no messages the
            // result is an empty string.
            return string.Join(Environment.NewLine, Errors.Concat(Infos));
        }
    }
}
