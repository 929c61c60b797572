/*
 * Decides whether a type name inserted into a file needs its namespace prefix. A blank namespace
 * never needs it, and a namespace not in scope always does. An in-scope namespace needs it only
 * when the file itself declares a type with the same simple name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater
{
    public static class StringExtensions
    {
        public static string QualifyAsRequired(this string unqualifiedTypeName, string @namespace, ISet<string> namespacesInScope,
            SemanticModel model)
        {
            if (String.IsNullOrWhiteSpace(@namespace))
                return unqualifiedTypeName;

            if (!namespacesInScope.Contains(@namespace))
                return @namespace + "." + unqualifiedTypeName;

            return HasNameClashWith(model, namespacesInScope, @namespace, unqualifiedTypeName)
                ? @namespace + "." + unqualifiedTypeName
                : unqualifiedTypeName;
        }

        static bool HasNameClashWith(SemanticModel model, ISet<string> namespacesInScope, string @namespace, string unqualifiedTypeName)
        {
            // Every type declaration in the tree counts, whatever its nesting or enclosing
            // namespace, because "" is passed as its namespace. E.g. name T in the in-scope
            // namespace N becomes "N.T" if the file declares any type named T.
            return model.SyntaxTree.GetCompilationUnitRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>()
                .Any(node => NameClashChecker(node.Identifier.ToString(), "", @namespace, unqualifiedTypeName, namespacesInScope));
        }

        static bool NameClashChecker(string actualSimpleName, string actualNamespace, string candidateNamespace,
            string unqualifiedTypeName, ISet<string> namespacesInScope)
        {
            return actualSimpleName == unqualifiedTypeName && actualNamespace != candidateNamespace &&
                   (namespacesInScope.Contains(actualNamespace) || string.IsNullOrWhiteSpace(actualNamespace));
        }
    }
}
