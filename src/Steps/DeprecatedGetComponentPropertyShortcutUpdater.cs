/*
 * Rewrites property references listed in Configuration.PropertiesToReplace into GetComponent<T>()
 * calls. Each identifier is visited after its children. One that resolves to a property is
 * described by the property's declaring type, its name and the identifier's own type, with arrays
 * reduced to their element type, and is matched against the configured sources. On a match, the
 * identifier's range is replaced by a call whose type argument is qualified through
 * QualifyAsRequired, and another pass is requested.
 */
using APIUpdater.Framework.Configuration;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater.Steps
{
    internal class DeprecatedGetComponentPropertyShortcutUpdater : UpdaterASTVisitorBase
    {
        public DeprecatedGetComponentPropertyShortcutUpdater(CSharpUpdaterContext updaterContext) : base(updaterContext)
        {
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            base.VisitIdentifierName(node);
            ReplacePropertyReferenceIfRequired(node, node);
        }

        void ReplacePropertyReferenceIfRequired(SyntaxNode thingThatShouldResolveToProperty,
            SyntaxNode expressionToReplace)
        {
            var tree = thingThatShouldResolveToProperty.SyntaxTree;
            var sm = GetSemanticModel(tree);

            var symbolInfo = sm.GetSymbolInfo(thingThatShouldResolveToProperty);
            if (symbolInfo.Symbol == null || symbolInfo.Symbol.Kind != SymbolKind.Property)
                return;
            var typeOfContainingSymbol = GetTypeOf(sm, thingThatShouldResolveToProperty);

            var referenceSpec = new MemberReferenceSpec(symbolInfo.Symbol.ContainingType.AsTypeReferenceSpec(),
                symbolInfo.Symbol.Name, typeOfContainingSymbol.AsTypeReferenceSpec());
            var replacement =
                Configuration.PropertiesToReplace.SingleOrDefault(candidate => candidate.Source.Matches(referenceSpec));
            if (replacement == null)
                return;

            // Qualification uses the full name of the declaring type's namespace.
            var userDefinedTypeName = replacement.PropertyType.QualifyAsRequired(referenceSpec.DeclaringType.Namespace, Usings, sm);

            UpdateCollector.Replace(expressionToReplace.AsSourceRange(), $"GetComponent<{userDefinedTypeName}>()");

            RequiresAnotherPass = true;
        }

        private ITypeSymbol GetTypeOf(SemanticModel sm, SyntaxNode node)
        {
            // For an expression of type T[], the element type T is used, so array-typed references
            // match entries written for T.
            var info = sm.GetTypeInfo(node);
            if (info.Type is IArrayTypeSymbol array)
                return array.ElementType;

            return info.Type;
        }
    }
}
