/*
 * A rewrite step that first walks a call's inner nodes, then checks that the call has exactly one
 * string-literal argument and binds to a configured method. If both hold, it rewrites everything
 * from the method name to the end of the call as a generic call with no arguments.
 */
using APIUpdater.Framework.Core.Replacements;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Turns a call of a configured method with one string literal naming a type, such as
    /// AddComponent("Light"), into the generic call AddComponent&lt;Light&gt;().
    /// </summary>
    internal class StringBasedAddComponentReplacer : UpdaterASTVisitorBase
    {
        public StringBasedAddComponentReplacer(CSharpUpdaterContext updaterContext) : base(updaterContext)
        {
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            base.VisitInvocationExpression(node);
            var arguments = node.ArgumentList.Arguments;
            // The syntax checks run before the semantic lookup, so a call such as
            // go.AddComponent(n), or one with two arguments, is left alone without binding.
            if (arguments.Count != 1 || !arguments[0].Expression.IsKind(SyntaxKind.StringLiteralExpression))
                return;
            if (EntryFor(node, Configuration.StringBasedMethodsToReplace, entry => entry) == null)
                return;

            // ValueText is the literal's unescaped content without quotes. It is used unchanged as
            // the type name and is not looked up as a type.
            var typeName = ((LiteralExpressionSyntax)arguments[0].Expression).Token.ValueText;
            var name = (node.Expression as MemberAccessExpressionSyntax)?.Name ?? node.Expression;
            // The range starts at the method name, so any receiver is kept:
            // go.AddComponent("Light") becomes go.AddComponent<Light>(). For a bare call, the name
            // is the whole callee expression.
            UpdateCollector.Replace(new SourceRange(name.AsSourceRange().Start, node.AsSourceRange().End), $"{name}<{typeName}>()");
        }
    }
}
