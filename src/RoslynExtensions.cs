/*
 * Roslyn helpers that turn a type symbol into a name-based spec, and a syntax node into either the
 * framework's 1-based, end-inclusive range or a "path(line,column)" string for log messages.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Extensions
{
    public static class RoslynExtensions
    {
        public static TypeReferenceSpec AsTypeReferenceSpec(this ITypeSymbol type)
        {
            if (type == null)
                return null;

            var ns = type.ContainingNamespace;
            // A type in the global namespace gets an empty namespace, as TypeReferenceSpec
            // expects. Only the simple name is kept, so containing types and generic arity are not
            // part of the spec.
            return new TypeReferenceSpec(ns == null || ns.IsGlobalNamespace ? "" : ns.ToDisplayString(), type.Name);
        }

        /// <summary>
        /// The node's range without trivia, from its first to its last character, both 1-based.
        /// </summary>
        public static SourceRange AsSourceRange(this SyntaxNode node)
        {
            var span = node.GetLocation().GetLineSpan();
            return new SourceRange(new SourcePosition(span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1),
                new SourcePosition(span.EndLinePosition.Line + 1, span.EndLinePosition.Character));
        }

        public static string PathAndLocation(this SyntaxNode node)
        {
            var span = node.GetLocation().GetLineSpan();
            // This gives text such as C.cs(2,5), which the tests look for in the message logged
            // when a file is skipped.
            return $"{span.Path}({span.StartLinePosition.Line + 1},{span.StartLinePosition.Character + 1})";
        }
    }
}
