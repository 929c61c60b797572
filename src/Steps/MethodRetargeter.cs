/*
 * A rewrite step that changes the callee of each call bound to a configured source method into the
 * target type and method name. The argument list is left exactly as written.
 */
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Points calls of configured methods at their target method, keeping the arguments.
    /// </summary>
    internal class MethodRetargeter : UpdaterASTVisitorBase
    {
        public MethodRetargeter(CSharpUpdaterContext updaterContext) : base(updaterContext)
        {
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // Inner nodes are walked before this call is checked.
            base.VisitInvocationExpression(node);
            var retarget = EntryFor(node, Configuration.MethodRetargets, entry => entry.Source);
            if (retarget == null)
                return;

            var target = retarget.Target;
            var typeName = target.DeclaringType.Name.QualifyAsRequired(target.DeclaringType.Namespace, Usings, GetSemanticModel(node.SyntaxTree));
            // Only the expression before the argument list is replaced. For example, in a file
            // that imports Game, Game.Logger.Log("a", 1) becomes Debug.Print("a", 1).
            UpdateCollector.Replace(node.Expression.AsSourceRange(), $"{typeName}.{target.Name}");
        }
    }
}
