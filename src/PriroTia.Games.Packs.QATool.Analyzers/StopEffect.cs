/*
 * Checks that a non-pipeline effect pack's own override of StopEffect, taking one EffectRequest
 * and returning bool, calls base.StopEffect somewhere in its body. Unlike the StopAllEffects
 * check, a pack without such an override raises nothing, and an override lacking source or a body
 * is skipped. The block body or the expression body is searched for an invocation of
 * base.StopEffect, and a warning at the override's location is raised when none exists.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using System;
using System.Collections.Immutable;
using System.Linq;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class StopEffect : PriroTiaAnalyzerBase
    {
        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);
            context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
        }

        private void AnalyzeSymbol(SymbolAnalysisContext context)
        {
            if (context.Symbol is not INamedTypeSymbol symbol)
                return;

            if (!IsAssignableTo(symbol, "PriroTia.Games.EffectPack", strict: false))
                return;

            // Skip pipeline packs
            if (IsAssignableTo(symbol, context.Compilation, "PriroTia.Games.PipelinePackBase`1"))
                return;

            // Look for StopEffect override
            var stopMethod = symbol.GetMembers().OfType<IMethodSymbol>().FirstOrDefault(m =>
            {
                // Requires exactly one parameter whose type is assignable to EffectRequest, so
                // overloads with other signatures are ignored; GetMembers covers only members
                // declared on this type.
                return m is not null &&
                m.Name == "StopEffect" &&
                m.Parameters.Length == 1 &&
                m.ReturnType?.SpecialType == SpecialType.System_Boolean &&
                m.IsOverride &&
                IsAssignableTo(m.Parameters[0].Type, "PriroTia.Common.EffectRequest", strict: false);
            });

            if (stopMethod == null || stopMethod.DeclaringSyntaxReferences.Length == 0)
                return;

            var methodSyntax = stopMethod.DeclaringSyntaxReferences[0].GetSyntax(context.CancellationToken) as MethodDeclarationSyntax;
            // This also returns when the declaration is not a MethodDeclarationSyntax, which keeps
            // the later uses of methodSyntax from seeing null.
            if (methodSyntax?.Body == null && methodSyntax?.ExpressionBody == null)
                return;

            bool callsBase = false;

            // A method has either a block body or an expression body, so at most one branch runs;
            // a base.StopEffect call in a nested lambda, in unreached code or with its result
            // discarded still counts.
            if (methodSyntax.Body != null)
            {
                callsBase = methodSyntax.Body.DescendantNodes()
                .OfType<InvocationExpressionSyntax>()
                .Any(invocation =>
                {
                    // The arguments are not checked, so base.StopEffect called with a different
                    // request also satisfies the rule.
                    if (invocation.Expression is MemberAccessExpressionSyntax memberAccess &&
                    memberAccess.Expression is BaseExpressionSyntax &&
                    memberAccess.Name?.Identifier.Text == "StopEffect")
                    {
                        return true;
                    }
                    return false;
                });
            }
            else if (methodSyntax.ExpressionBody != null)
            {
                callsBase = methodSyntax.ExpressionBody.DescendantNodes()
                .OfType<InvocationExpressionSyntax>()
                .Any(invocation =>
                {
                    if (invocation.Expression is MemberAccessExpressionSyntax memberAccess &&
                    memberAccess.Expression is BaseExpressionSyntax &&
                    memberAccess.Name?.Identifier.Text == "StopEffect")
                    {
                        return true;
                    }
                    return false;
                });
            }

            // The warning is placed at the override's first source location.
            if (!callsBase)
                context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.MissingStopEffectBaseCall], stopMethod.Locations[0]));
        }

        public override ImmutableArray<WarningType> WarningTypes { get; } = [WarningType.MissingStopEffectBaseCall];
    }
}
