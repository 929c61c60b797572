/*
 * Rewrites references to types configured to move to another namespace, and removes using
 * directives that the move makes redundant. During one walk of a compilation unit, plain using
 * directives are grouped by namespace, and any name that binds marks its symbol's namespace as
 * used. Names that match a move entry and pass the clash check are rewritten through the update
 * collector. Removal of usings happens only after the whole unit has been walked, so it depends on
 * every usage having been collected first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CSharpUpdater.Extensions;

namespace CSharpUpdater.Steps
{
    internal class NamespaceChanger : UpdaterASTVisitorBase
    {
        /// <summary>
        /// Keyed by the namespace text as written; several directives for one namespace share a
        /// key, and the key is dropped as soon as any bound symbol from that namespace is seen.
        /// </summary>
        private IDictionary<string, IList<UsingDirectiveSyntax>> unusedNamespace = new Dictionary<string, IList<UsingDirectiveSyntax>>();
        /// <summary>
        /// Source namespaces of entries that caused a rewrite; duplicates are harmless because the
        /// list is only searched.
        /// </summary>
        private IList<string> movedFromNamespaces = new List<string>();
        /// <summary>
        /// Alias names from alias directives; a bare identifier matching one is never rewritten.
        /// </summary>
        private ISet<string> aliasedTypes = new HashSet<string>();

        public NamespaceChanger(CSharpUpdaterContext updateContext) : base(updateContext) { }

        public override void VisitUsingDirective(UsingDirectiveSyntax node)
        {
            // The alias target is still visited so it can be rewritten, but an alias directive is
            // never queued for removal.
            if (node.Alias != null)
            {
                aliasedTypes.Add(node.Alias.Name.Identifier.Text);
                node.Name.Accept(this);
            }
            else
            {
                var nsName = node.Name.ToString();
                IList<UsingDirectiveSyntax> usings;
                if (!unusedNamespace.TryGetValue(nsName, out usings))
                {
                    usings = new List<UsingDirectiveSyntax>();
                    unusedNamespace.Add(nsName, usings);
                }
                usings.Add(node);
                // The base visit also hands the directive's name to the name visitors.
                base.VisitUsingDirective(node);
            }
        }

        public override void VisitCompilationUnit(CompilationUnitSyntax node)
        {
            base.VisitCompilationUnit(node);

            // Example: if Foo moved out of Old.Ns and nothing else from Old.Ns bound in the file,
            // every using Old.Ns; directive is removed; had another Old.Ns symbol bound, its key
            // would already be gone and the directives stay.
            var usingsToRemove = unusedNamespace.Where(nsPair => movedFromNamespaces.Contains(nsPair.Key))
                                                .SelectMany(pair => pair.Value);
            foreach (var usingToRemove in usingsToRemove)
                UpdateCollector.Remove(usingToRemove.AsSourceRange());
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            CollectNamespaceUsage(node);
            // Example: Foo with an entry targeting New.Ns gets "New.Ns." inserted before it, and
            // the identifier itself is left untouched.
            MoveToNamespaceIfNeeded(node, node.Identifier.Text, isSimpleTypeName: true);
        }

        public override void VisitQualifiedName(QualifiedNameSyntax node)
        {
            CollectNamespaceUsage(node);
            // ValueText drops a verbatim @ prefix from the right part. The parts are visited only
            // when the whole name was not rewritten, so a rewritten name is not rewritten again
            // piecewise.
            if (!MoveToNamespaceIfNeeded(node, $"{node.Left}.{node.Right.Identifier.ValueText}"))
                base.VisitQualifiedName(node);
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            CollectNamespaceUsage(node);
            // When the evaluator rules the expression out, none of its children are visited
            // either.
            if (!CandidateExpressionEvaluator.HasPotentialTypeReferenceToUpdate(node, GetSemanticModel(node.SyntaxTree)))
                return;
            
            // Example: for Old.Ns.Foo.Bar() the left side Old.Ns.Foo is tried as a whole first.
            // Only if that fails are its parts visited, and the member name is visited only when
            // it is generic, for the sake of its type arguments.
            if (!MoveToNamespaceIfNeeded(node.Expression, node.Expression.ToString()))
            {
                node.Expression.Accept(this);
                if (node.Name is GenericNameSyntax)
                    node.Name.Accept(this);
            }
        }

        public override void VisitGenericName(GenericNameSyntax node)
        {
            // Only the type arguments are checked; the generic type's own name is never looked up
            // among the move entries.
            foreach (var typeArgument in node.TypeArgumentList.Arguments)
                typeArgument.Accept(this);
        }

        private bool MoveToNamespaceIfNeeded(ExpressionSyntax typeNode, string typeName, bool isSimpleTypeName = false)
        {
            // A bare alias counts as handled, so callers do not descend into it.
            if (IsAliasedTypeSimpleReference(typeNode))
                return true;

            var typeSymbol = TypeSymbolInfoFor(typeNode);
            // Attribute usage may omit the suffix, so [Foo] is looked up as FooAttribute. The
            // inserted prefix keeps the short form, while a qualified replacement uses the
            // configured source name.
            if (typeNode.Parent.IsKind(SyntaxKind.Attribute) && !typeName.EndsWith("Attribute"))
            {
                typeName += "Attribute";
            }
            var nsChangeMixin = new NamespaceChangeMixin(typeName, Configuration.MoveToNamespace.ToList());
            // Returning false, whether because no entry matched or because of a clash, tells
            // callers to keep visiting the node's parts.
            if (nsChangeMixin.Config == null)
                return false;
            else if (HasTypeNameClash(typeNode, typeSymbol, nsChangeMixin.Config.Target))
                return false;

            if (isSimpleTypeName)
                UpdateCollector.Insert(typeNode.AsSourceRange().Start, $"{nsChangeMixin.Config.Target}.");
            else
                UpdateCollector.Replace(typeNode.AsSourceRange(), nsChangeMixin.Replacement);
            // Recorded so that VisitCompilationUnit can remove usings of the old namespace once
            // nothing else in the file refers to it.
            movedFromNamespaces.Add(nsChangeMixin.Config.Source.Namespace);
            // A rewrite only adds to the request for another round.
            RequiresAnotherPass |= nsChangeMixin.Config.ForceUpdateRound;
            UpdaterContext.State |= APIUpdater.Framework.Core.APIUpdaterState.Changed;
            return true;
        }

        private bool IsAliasedTypeSimpleReference(ExpressionSyntax typeNode)
        {
            var usedAliasNode = typeNode as IdentifierNameSyntax;
            return usedAliasNode != null && aliasedTypes.Contains(usedAliasNode.Identifier.Text);
        }

        private void CollectNamespaceUsage(ExpressionSyntax typeNode)
        {
            // Only a bound symbol counts, not candidates from failed binding. A symbol of any kind
            // counts, so a call to a method in System keeps using System; alive.
            var typeSymbol = TypeSymbolInfoFor(typeNode);
            if (typeSymbol.Symbol == null)
                return;

            if (typeSymbol.Symbol.ContainingNamespace == null)
                return;
            var nsName = typeSymbol.Symbol.ContainingNamespace.ToDisplayString();
            if (unusedNamespace.ContainsKey(nsName))
                unusedNamespace.Remove(nsName);
        }

        private bool HasTypeNameClash(ExpressionSyntax toBeResolved, SymbolInfo typeSymbol, string targetNamespace)
        {
            var candidateType = TypeSymbolInfoFor(toBeResolved);
            if (candidateType.Symbol == null && candidateType.CandidateSymbols.Length == 0)
                return false; // since we don't know any types, we are safe just replacing that one

            // When binding is ambiguous, only the first candidate is judged.
            var candidateTypeSymbol = candidateType.Symbol ?? candidateType.CandidateSymbols.FirstOrDefault();
            var arrayTypeSymbol = candidateType.Symbol as IArrayTypeSymbol;
            if (arrayTypeSymbol != null)
            {
                // An array whose element type is unresolved counts as not binding, so the rewrite
                // proceeds.
                if (arrayTypeSymbol.ElementType.TypeKind == TypeKind.Unknown)
                    return false;

                candidateTypeSymbol = arrayTypeSymbol.ElementType;
            }

            // A symbol of any other kind, such as a namespace, stops the rewrite.
            if (candidateTypeSymbol.Kind != SymbolKind.NamedType)
                return true; // candidate type should be named type at this point

            if (candidateTypeSymbol.ContainingNamespace.ToDisplayString() == targetNamespace)
                return true; // if we point to the same namespace as the type is already part of than there is no need for an update as we'd end up with a reference to ourself

            // namespace clash
            var existingReferenceNS = candidateTypeSymbol.ContainingNamespace != null && !candidateTypeSymbol.ContainingNamespace.IsGlobalNamespace ?
                candidateTypeSymbol.ContainingNamespace.ToDisplayString() + "." + candidateTypeSymbol.Name :
                candidateTypeSymbol.Name;

            UpdaterContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, 
                                        "Skipping update because type '{0}' (configured to be moved to '{1}.{0}') clashes with '{2}' in '{3}'.", candidateTypeSymbol.Name, targetNamespace, existingReferenceNS, toBeResolved.PathAndLocation());

            return true;
        }
    }

    /// <summary>
    /// Finds the entry whose source type is written as the given name, bare or qualified, and
    /// gives that type's name in the target namespace.
    /// </summary>
    internal class NamespaceChangeMixin
    {
        public NamespaceChangeMixin(string typeName, IList<MoveToNamespaceConfig> configs)
        {
            // Either the bare or the full source name matches, and the first matching entry wins.
            // Example: Name Foo, FullName Old.Foo and Target New give Replacement New.Foo; with no
            // match, both properties stay null.
            Config = configs.FirstOrDefault(config => config.Source.Name == typeName || config.Source.FullName == typeName);
            if (Config != null)
                Replacement = Config.Target + "." + Config.Source.Name;
        }

        public MoveToNamespaceConfig Config { get; private set; }

        public string Replacement { get; private set; }
    }
}
