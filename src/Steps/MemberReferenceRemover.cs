/*
 * A rewrite step that deletes each expression statement whose call, or whose assignment target,
 * binds to a configured member. All other statements are walked as usual.
 */
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Removes statements that only call a configured member or assign to it.
    /// </summary>
    internal class MemberReferenceRemover : UpdaterASTVisitorBase
    {
        public MemberReferenceRemover(CSharpUpdaterContext updaterContext) : base(updaterContext)
        {
        }

        public override void VisitExpressionStatement(ExpressionStatementSyntax node)
        {
            // For an assignment only the left side is checked. A read such as var f = body.x is a
            // declaration, not an expression statement, so it stays. The removed range excludes
            // trivia, so the spaces around the statement remain.
            var reference = (node.Expression as AssignmentExpressionSyntax)?.Left ?? node.Expression;
            if (EntryFor(reference, Configuration.MemberReferencesToRemove, entry => entry) != null)
                UpdateCollector.Remove(node.AsSourceRange());
            else
                base.VisitExpressionStatement(node);
        }
    }
}
