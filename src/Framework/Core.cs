/*
 * These are the framework's core types: an updater base that clears its pass flag before each run,
 * the file type used for both input and output, compile parameters, a per-run context with a
 * listener and state flags, and the text-edit model. Edits are collected as 1-based, end-inclusive
 * ranges. They are applied to a Document, which turns positions into offsets, from the last edit
 * back to the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Core
{
    public abstract class APIUpdaterBase
    {
        protected APIUpdaterBase(ConfigurationProvider configuration)
        {
            Configuration = configuration;
        }

        public ConfigurationProvider Configuration { get; private set; }

        public bool RequiresMorePasses { get; protected set; }

        public IEnumerable<SourceFile> Update(SourceFile[] inputs, UpdaterParameters parameters)
        {
            // The flag is cleared before each run so an earlier Update's request for more passes
            // does not carry over. If RunUpdater yields lazily, the flag is only final once the
            // result has been enumerated.
            RequiresMorePasses = false;
            return RunUpdater(inputs, parameters);
        }

        protected abstract IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, UpdaterParameters parameters);
    }

    public class SourceFile
    {
        public SourceFile(string fileName, string contents)
        {
            FileName = fileName;
            Contents = contents;
        }

        public string FileName { get; private set; }

        /// <summary>
        /// This property is settable because the tests read the rewritten text back from the same
        /// SourceFile objects they passed in.
        /// </summary>
        public string Contents { get; set; }
    }

    public class UpdaterParameters
    {
        public IEnumerable<string> References { get; set; } = new List<string>();

        public IEnumerable<string> Defines { get; set; } = new List<string>();

        /// <summary>
        /// The tests set an "unsafe" entry here and check that it changes which errors the
        /// compilation reports.
        /// </summary>
        public IDictionary<string, string> Features { get; set; } = new Dictionary<string, string>();
    }

    public class APIUpdaterContext
    {
        public APIUpdaterContext(ConfigurationProvider configuration)
        {
            Configuration = configuration;
        }

        public ConfigurationProvider Configuration { get; private set; }

        public IAPIUpdaterListener Listener { get; set; }

        public APIUpdaterState State { get; set; }
    }

    /// <summary>
    /// This is a flags enum, so Changed and AbortFile can be set together.
    /// </summary>
    [Flags]
    public enum APIUpdaterState
    {
        Changed = 1,
        AbortFile = 2
    }
}

namespace APIUpdater.Framework.Core.Replacements
{
    /// <summary>
    /// A 1-based line and column.
    /// </summary>
    public class SourcePosition
    {
        public SourcePosition(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; private set; }

        public int Column { get; private set; }
    }

    /// <summary>
    /// A range whose end position is its last character.
    /// </summary>
    public class SourceRange
    {
        public SourceRange(SourcePosition start, SourcePosition end)
        {
            Start = start;
            End = end;
        }

        public SourcePosition Start { get; private set; }

        public SourcePosition End { get; private set; }
    }

    /// <summary>
    /// Puts the text in place of the range; a range without an end is an insertion before its start.
    /// </summary>
    public class SourceUpdate
    {
        public SourceUpdate(SourceRange range, string text)
        {
            Range = range;
            Text = text;
        }

        public SourceRange Range { get; private set; }

        public string Text { get; private set; }
    }

    public abstract class Document
    {
        public abstract string Text { get; }

        public abstract int GetOffset(int line, int column);
    }

    public abstract class UpdateCollectorBase<T>
    {
        public void Insert(SourcePosition position, string text)
        {
            // Insert and Replace both record into the list for default(T), so ApplyOn sees these
            // edits only when it is called with that id. A null end marks the edit as an
            // insertion.
            UpdatesFor(default(T)).Add(new SourceUpdate(new SourceRange(position, null), text));
        }

        public void Replace(SourceRange range, string text)
        {
            UpdatesFor(default(T)).Add(new SourceUpdate(range, text));
        }

        public void Remove(SourceRange range)
        {
            // A removal is a replacement with empty text over the inclusive range.
            Replace(range, "");
        }

        protected abstract IList<SourceUpdate> UpdatesFor(T updateId);

        /// <summary>
        /// Applies the updates from the last position to the first, so that each offset still
        /// holds, and returns the new text.
        /// </summary>
        public string ApplyOn(Document document, T updateId)
        {
            var text = document.Text;
            // All offsets are computed against the original text before any edit is made. Sorting
            // by start, descending, means no edit shifts the offsets of the edits still to come.
            var updates = UpdatesFor(updateId)
                .Select(update => new
                {
                    Start = document.GetOffset(update.Range.Start.Line, update.Range.Start.Column),
                    End = update.Range.End == null ? -1 : document.GetOffset(update.Range.End.Line, update.Range.End.Column),
                    update.Text
                })
                .OrderByDescending(update => update.Start);
            foreach (var update in updates)
                text = text.Remove(update.Start, Math.Max(update.End - update.Start + 1, 0)).Insert(update.Start, update.Text);
            return text;
        }
    }
}
