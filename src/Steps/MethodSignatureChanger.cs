using System.Linq;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Rewrites the arguments of calls of configured methods in the order the entry gives.
    /// </summary>
    internal class MethodSignatureChanger : UpdaterASTVisitorBase
    {
        public MethodSignatureChanger(CSharpUpdaterContext updaterContext) : base(updaterContext)
        {
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            var change = EntryFor(node, Configuration.MethodSignatureChanges, entry => entry.Source);
            if (change == null)
            {
                base.VisitInvocationExpression(node);
                return;
            }

            // An index the call does not have is skipped.
            var arguments = node.ArgumentList.Arguments;
            var newArguments = change.ArgumentOrder.Where(index => index < arguments.Count).Select(index => arguments[index].ToString());
            UpdateCollector.Replace(node.ArgumentList.AsSourceRange(), $"({string.Join(", ", newArguments)})");
        }
    }
}
