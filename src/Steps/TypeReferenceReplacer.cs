using System.Linq;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Replaces each written reference to a configured type, bare or qualified, by the target type.
    /// </summary>
    internal class TypeReferenceReplacer : UpdaterASTVisitorBase
    {
        public TypeReferenceReplacer(CSharpUpdaterContext updaterContext) : base(updaterContext)
        {
        }

        public override void Visit(SyntaxNode node)
        {
            // "var" binds to the type it stands for, but names none.
            var expression = node as ExpressionSyntax;
            var type = expression == null || (node as TypeSyntax)?.IsVar == true ? null : TypeSymbolInfoFor(expression).Symbol as ITypeSymbol;
            var replacement = type == null ? null : Configuration.TypesToReplace.FirstOrDefault(entry => entry.Source.FullName == type.AsTypeReferenceSpec().FullName);
            if (replacement == null)
            {
                base.Visit(node);
                return;
            }

            var target = replacement.Target;
            UpdateCollector.Replace(node.AsSourceRange(), target.Name.QualifyAsRequired(target.Namespace, Usings, GetSemanticModel(node.SyntaxTree)));
        }
    }
}
