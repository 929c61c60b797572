using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// A rewrite step: walks one file and records its edits in the context's collector.
    /// </summary>
    internal abstract class UpdaterASTVisitorBase : CSharpSyntaxWalker
    {
        protected UpdaterASTVisitorBase(CSharpUpdaterContext updaterContext)
        {
            UpdaterContext = updaterContext;
        }

        public CSharpUpdaterContext UpdaterContext { get; private set; }

        public bool RequiresAnotherPass { get; protected set; }

        protected ConfigurationProvider Configuration
        {
            get { return UpdaterContext.Configuration; }
        }

        protected ReplacementCollector UpdateCollector
        {
            get { return UpdaterContext.Collector; }
        }

        /// <summary>
        /// The namespaces that the visited file's non-alias using directives import.
        /// </summary>
        protected ISet<string> Usings { get; private set; } = new HashSet<string>();

        public override void VisitCompilationUnit(CompilationUnitSyntax node)
        {
            Usings = new HashSet<string>(node.DescendantNodes().OfType<UsingDirectiveSyntax>()
                .Where(u => u.Alias == null).Select(u => u.Name.ToString()));
            base.VisitCompilationUnit(node);
        }

        protected SemanticModel GetSemanticModel(SyntaxTree tree)
        {
            return UpdaterContext.Compilation.GetSemanticModel(tree);
        }

        protected SymbolInfo TypeSymbolInfoFor(ExpressionSyntax node)
        {
            return GetSemanticModel(node.SyntaxTree).GetSymbolInfo(node);
        }

        /// <summary>
        /// The first entry whose member matches the containing type and name of the member that
        /// the node binds to, or null.
        /// </summary>
        protected T EntryFor<T>(SyntaxNode node, IEnumerable<T> entries, Func<T, MemberReferenceSpec> memberOf) where T : class
        {
            var symbol = GetSemanticModel(node.SyntaxTree).GetSymbolInfo(node).Symbol;
            if (symbol == null || symbol.ContainingType == null)
                return null;

            var reference = new MemberReferenceSpec(symbol.ContainingType.AsTypeReferenceSpec(), symbol.Name);
            return entries.FirstOrDefault(entry => memberOf(entry).Matches(reference));
        }
    }
}
