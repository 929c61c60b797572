/*
 * Rewrites C# sources to follow API changes described by the configuration. RunUpdater parses
 * every input in parallel, builds one compilation over all trees with the given references,
 * defines and unsafe setting, and logs its errors. For each chosen tree it then runs a fresh
 * pipeline of visitor steps that record text replacements in a per-file context. Only files with
 * at least one recorded replacement get new contents and are returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Decorations;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;
using CSharpUpdater.Steps;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater
{

    public class CSharpUpdater : APIUpdaterBase
    {
        /// <summary>
        /// When true, every tree is processed regardless of diagnostics; the one-argument
        /// constructor passes false.
        /// </summary>
        private bool forceUpdate;
        private IAPIUpdaterListener logger;

        public CSharpUpdater(ConfigurationProvider configurationProvider) : this(configurationProvider, false) { }

        public CSharpUpdater(ConfigurationProvider configurationProvider, bool forceUpdate, IAPIUpdaterListener logger = null) : base(configurationProvider)
        {
            this.forceUpdate = forceUpdate;
            // Without a listener, a console listener created with LogLevel.Info is used.
            this.logger = logger ?? new ConsoleUpdateListener(LogLevel.Info, "Script Updater");
        }

        protected override IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, UpdaterParameters parameters)
        {
            var updateableInputs = new List<SourceFile>();

            // The map traces each analysed tree back to the SourceFile it came from, so that
            // file's Contents can be overwritten later.
            var treeToSourceFile = ParseSyntaxTrees(inputs, parameters);
            var compilation = CreateCSharpCompilationFrom(treeToSourceFile.Keys, parameters, logger);
            ISet<string> allowedPathsToCheck = null;
            // Unless forced, only files with at least one non-hidden diagnostic are checked;
            // matching is by the file's full path.
            if (!forceUpdate)
                allowedPathsToCheck =
                    new SortedSet<string>(
                        compilation.GetDiagnostics()
                            .Where(d => d.Location.IsInSource && d.Severity != DiagnosticSeverity.Hidden)
                            .Select(d => d.Location.SourceTree.FilePath));

            foreach (var tree in compilation.SyntaxTrees)
            {
                // Looking a tree up in treeToSourceFile relies on the compilation handing back the
                // same tree objects that were parsed.
                if (allowedPathsToCheck != null && !allowedPathsToCheck.Contains(tree.FilePath))
                    continue;
                // Context and pipeline are rebuilt for each tree, so each file's Collector starts
                // empty and replacements never carry over between files, while all of them share
                // one compilation.
                var context = new CSharpUpdaterContext(compilation, Configuration, logger);
                var updaters = BuildPipeline(context);

                foreach (var upd in updaters)
                {
                    upd.Visit(tree.GetRoot());
                    // RequiresMorePasses accumulates over every step and file, so one step asking
                    // for another pass is enough.
                    RequiresMorePasses |= upd.RequiresAnotherPass;
                    // An aborted file skips its remaining steps, but replacements already
                    // collected are still applied below.
                    if (context.State == APIUpdaterState.AbortFile)
                        break;
                }

                if (context.Collector.Count == 0)
                    continue;

                var file = treeToSourceFile[tree];
                // The tree's current text is wrapped in a RoslynCSharpDocument, the collected
                // replacements are applied to it, and the result becomes the file's new contents.
                file.Contents = context.Collector.ApplyOn(new RoslynCSharpDocument("" + tree), null);
                updateableInputs.Add(file);
            }

            return updateableInputs;
        }

        private CSharpCompilation CreateCSharpCompilationFrom(IEnumerable<SyntaxTree> trees, UpdaterParameters parameters, IAPIUpdaterListener logger)
        {
            var compilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                            allowUnsafe: false);

            // Unsafe code is enabled when the "unsafe" value is "+", blank or null; any other
            // value, such as "-", keeps it disabled, as does a missing key.
            if (parameters.Features.ContainsKey("unsafe"))
            {
                var state = parameters.Features["unsafe"];
                compilationOptions = compilationOptions.WithAllowUnsafe(state == "+" || string.IsNullOrWhiteSpace(state));
            }

            var compilation = CSharpCompilation
                .Create("APIUpdater-CSharp")
                .AddSyntaxTrees(trees)
                .AddReferences(AssemblyReferencesFrom(parameters.References))
                .WithOptions(compilationOptions);

            ReportCompilerErrors(compilation, logger);
            return compilation;
        }

        private static Dictionary<SyntaxTree, SourceFile> ParseSyntaxTrees(SourceFile[] inputs, UpdaterParameters parameters)
        {
            // Sources are parsed as C# 7.1 with parameters.Defines as preprocessor symbols, and
            // each tree takes its input's FileName as its path, which the diagnostic filter
            // matches on.
            var parseOptions = new CSharpParseOptions(LanguageVersion.CSharp7_1,
                          DocumentationMode.Parse,
                          SourceCodeKind.Regular,
                          parameters.Defines);

            SyntaxTree[] syntaxTrees = new SyntaxTree[inputs.Length];
            // Each iteration writes only its own slot, so the array keeps input order without
            // locking.
            Parallel.For(0, inputs.Length, (index) =>
            {
                syntaxTrees[index] = SyntaxFactory.ParseSyntaxTree(inputs[index].Contents, parseOptions, inputs[index].FileName);
            });

            var treeToSourceFile = new Dictionary<SyntaxTree, SourceFile>(inputs.Length);
            for (int i = 0; i < inputs.Length; i++)
                treeToSourceFile[syntaxTrees[i]] = inputs[i];

            return treeToSourceFile;
        }

        private void ReportCompilerErrors(CSharpCompilation compilation, IAPIUpdaterListener logger)
        {
            // Errors are only logged, not thrown, and errors whose message contains
            // "(UnityUpgradable)" are left out.
            var errors = compilation.GetDiagnostics().Where(err => err.Severity == DiagnosticSeverity.Error && !err.GetMessage().Contains("(UnityUpgradable)"));
            if (!errors.Any())
                return;

            foreach (var error in errors)
                logger.Log(LogLevel.Error, "{0}", error);
        }

        private IEnumerable<MetadataReference> AssemblyReferencesFrom(IEnumerable<string> references)
        {
            return references.Select(assemblyPath => MetadataReference.CreateFromFile(assemblyPath));
        }

        private IEnumerable<UpdaterASTVisitorBase> BuildPipeline(CSharpUpdaterContext updateContext)
        {
            // Steps are yielded lazily in this fixed order, each only when its configuration list
            // has entries; an empty configuration gives an empty pipeline and no changes.
            if (Configuration.MoveToNamespace.Any())
                yield return new NamespaceChanger(updateContext);
            if (Configuration.MethodRetargets.Any())
                yield return new MethodRetargeter(updateContext);
            if (Configuration.MemberReferencesToReplace.Any())
                yield return new MemberReferenceReplacer(updateContext);
            if (Configuration.TypesToReplace.Any())
                yield return new TypeReferenceReplacer(updateContext);
            if (Configuration.PropertiesToReplace.Any())
                yield return new DeprecatedGetComponentPropertyShortcutUpdater(updateContext);
            if (Configuration.StringBasedMethodsToReplace.Any())
                yield return new StringBasedAddComponentReplacer(updateContext);
            if (Configuration.MemberReferencesToRemove.Any())
                yield return new MemberReferenceRemover(updateContext);
            if (Configuration.MethodSignatureChanges.Any())
                yield return new MethodSignatureChanger(updateContext);
        }
    }

    public class CSharpUpdaterContext : APIUpdaterContext
    {
        public ReplacementCollector Collector { get; private set; }

        public CSharpCompilation Compilation { get; private set; }

        public CSharpUpdaterContext(CSharpCompilation compilation, ConfigurationProvider configuration, IAPIUpdaterListener logger) : base(configuration)
        {
            Compilation = compilation;
            Listener = logger;
            // A new collector per context means Count reflects only the replacements recorded for
            // one tree.
            Collector = new ReplacementCollector();
        }
    }

    public class ReplacementCollector : UpdateCollectorBase<object>
    {
        public int Count
        {
            get { return _replacements.Count; }
        }

        readonly IList<SourceUpdate> _replacements = new List<SourceUpdate>();

        /// <summary>
        /// The id is ignored: every update goes into one list, whose size Count reports.
        /// </summary>
        protected override IList<SourceUpdate> UpdatesFor(object updateId)
        {
            return _replacements;
        }
    }

    class RoslynCSharpDocument : Document
    {
        readonly string _text;
        public RoslynCSharpDocument(string text) { _text = text; }

        public override string Text
        {
            get { return _text; }
        }

        public override int GetOffset(int line, int column)
        {
            return ConvertPositionFormat(1, 1, 0, (l, c, _, __) => line == l && column == c, (_, __, offset) => offset);
        }

        T ConvertPositionFormat<T>(int line, int column, int offset, Func<int, int, int, char, bool> check,
            Func<int, int, int, T> returnFactory)
        {
            var oldLine = line;
            var oldColumn = column;

            while (offset < _text.Length)
            {
                var c = _text[offset];
                if (check(line, column, offset, c))
                    return returnFactory(line, column, offset);

                offset++;
                // A '\n' ends a line, and a '\r' ends one only when another character follows and
                // it is not '\n'. So "\r\n" advances the line once, on the '\n', and a trailing
                // '\r' never does.
                if (c == '\n' || c == '\r' && offset < _text.Length && _text[offset] != '\n')
                {
                    line++;
                    column = 1;
                }
                else
                    column++;
            }
            return returnFactory(oldLine, oldColumn, 0);
        }
    }
}
