/*
 * Decides, from syntax and semantic binding, whether an expression might name a type that a
 * namespace move could need to rewrite. The static entry point runs the visitor over one
 * expression. Composite nodes such as parentheses, casts, invocations and member access recurse
 * into their parts, so a verdict flows up from the leftmost names. Node kinds without an override
 * get the visitor's default result, which is the enum's zero value, NoPossibleTypeReference.
 */
using System;
using System.Linq;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    internal class CandidateExpressionEvaluator : CSharpSyntaxVisitor<CandidateExpressionEvaluator.ValidationResult>
    {
        /// <summary>
        /// Only PotentialCandidate counts as a yes to the caller;
        /// PotentialReferenceAsGenericArgument is an intermediate verdict that member access turns
        /// into a candidate.
        /// </summary>
        internal enum ValidationResult
        {
            NoPossibleTypeReference,
            PotentialCandidate,
            PotentialReferenceAsGenericArgument
        }

        private readonly SemanticModel _semanticModel;

        public static bool HasPotentialTypeReferenceToUpdate(ExpressionSyntax expression, SemanticModel semanticModel)
        {
            CandidateExpressionEvaluator evaluator = new CandidateExpressionEvaluator(semanticModel);

            return expression.Accept(evaluator) == ValidationResult.PotentialCandidate;
        }

        private CandidateExpressionEvaluator(SemanticModel semanticModel)
        {
            _semanticModel = semanticModel;
        }

        public override ValidationResult VisitIdentifierName(IdentifierNameSyntax node)
        {
            // A name that doesn't bind, or binds only to an error type or a namespace, may be a
            // moved type or part of its old qualified name. A name that binds to anything else,
            // such as a local or a type that still resolves, is ruled out.
            var symbolInfo = _semanticModel.GetSymbolInfo(node);
            var symbol = symbolInfo.Symbol ?? symbolInfo.CandidateSymbols.FirstOrDefault();

            if (symbol == null)
                return ValidationResult.PotentialCandidate;

            if (symbol.Kind == SymbolKind.ErrorType || symbol.Kind == SymbolKind.Namespace)
            {
                return ValidationResult.PotentialCandidate;
            }
            return ValidationResult.NoPossibleTypeReference;
        }

        public override ValidationResult VisitGenericName(GenericNameSyntax node)
        {
            // The generic name itself is not judged; its type arguments might hold a reference.
            return ValidationResult.PotentialReferenceAsGenericArgument;
        }

        public override ValidationResult VisitTypeOfExpression(TypeOfExpressionSyntax node)
        {
            return ValidationResult.PotentialCandidate;
        }

        public override ValidationResult VisitBinaryExpression(BinaryExpressionSyntax node)
        {
            if (node.IsKind(SyntaxKind.AsExpression) || node.IsKind(SyntaxKind.IsExpression))
            {
                return ValidationResult.PotentialCandidate;
            }
            return ValidationResult.NoPossibleTypeReference;
        }

        public override ValidationResult VisitDefaultExpression(DefaultExpressionSyntax node)
        {
            return ValidationResult.PotentialCandidate;
        }

        public override ValidationResult VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
        {
            return node.Expression.Accept(this);
        }

        public override ValidationResult VisitCastExpression(CastExpressionSyntax node)
        {
            // Only the cast's target type is judged, not the value being cast; a predefined type
            // such as int falls to the default verdict.
            return node.Type.Accept(this);
        }

        public override ValidationResult VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            // Example: for foo.Bar<Baz>() with foo a local, the left side rules itself out, but
            // the generic name makes the access a candidate, while foo.Bar does not. Any other
            // verdict on the left side, including the generic-argument one, makes the access a
            // candidate.
            if (node.Expression.Accept(this) == ValidationResult.NoPossibleTypeReference)
                return node.Name.Accept(this) == ValidationResult.PotentialReferenceAsGenericArgument ? ValidationResult.PotentialCandidate : ValidationResult.NoPossibleTypeReference;
            return ValidationResult.PotentialCandidate;
        }

        public override ValidationResult VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // An invocation is judged only by what is invoked; its arguments are never inspected.
            return node.Expression.Accept(this);
        }
    }
}
