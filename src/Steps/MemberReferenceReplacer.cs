using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Renames every reference to a configured member, bare or after a dot.
    /// </summary>
    internal class MemberReferenceReplacer : UpdaterASTVisitorBase
    {
        public MemberReferenceReplacer(CSharpUpdaterContext updaterContext) : base(updaterContext)
        {
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            var replacement = EntryFor(node, Configuration.MemberReferencesToReplace, entry => entry.Source);
            if (replacement != null)
                UpdateCollector.Replace(node.AsSourceRange(), replacement.Target);
        }
    }
}
