/*
 * Requires each non-pipeline effect pack type to declare its own override of the parameterless,
 * bool-returning StopAllEffects and to call base.StopAllEffects inside it. Only members declared
 * on the type itself are searched, so a pack that inherits the override from an intermediate class
 * is still reported as missing it. The override's block body or expression body is scanned for the
 * base call, and a second warning is placed on the override when none is found.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using System.Collections.Immutable;
using System.Linq;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class StopAllEffects : PriroTiaAnalyzerBase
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

            // Look for StopAllEffects override
            var stopMethod = symbol.GetMembers().OfType<IMethodSymbol>().FirstOrDefault(m =>
            {
                // Name, zero parameters, bool return and override must all match; a method of that
                // name declared with new, or not overriding, counts as missing.
                return m is not null &&
                m.Name == "StopAllEffects" &&
                m.Parameters.Length == 0 &&
                m.ReturnType?.SpecialType == SpecialType.System_Boolean &&
                m.IsOverride;
            });

            // An override without source is reported the same way as no override, at the type's
            // first declaration location.
            if (stopMethod == null || stopMethod.DeclaringSyntaxReferences.Length == 0)
            {
                context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.MissingStopAllEffects], symbol.Locations[0]));
                return;
            }

            // This is null when the declaration is not a method declaration; then neither branch
            // below runs and callsBase stays false.
            var methodSyntax = stopMethod.DeclaringSyntaxReferences[0].GetSyntax(context.CancellationToken) as MethodDeclarationSyntax;

            bool callsBase = false;

            // Any base.StopAllEffects invocation anywhere in the body counts, including one inside
            // a lambda, one in an unreached branch, or one whose result is ignored.
            if (methodSyntax?.Body != null)
            {
                callsBase = methodSyntax.Body.DescendantNodes()
                .OfType<InvocationExpressionSyntax>()
                .Any(invocation =>
                {
                    if (invocation.Expression is MemberAccessExpressionSyntax memberAccess &&
                    memberAccess.Expression is BaseExpressionSyntax &&
                    memberAccess.Name?.Identifier.Text == "StopAllEffects")
                    {
                        return true;
                    }
                    return false;
                });
            }
            else if (methodSyntax?.ExpressionBody != null)
            {
                callsBase = methodSyntax.ExpressionBody.DescendantNodes()
                .OfType<InvocationExpressionSyntax>()
                .Any(invocation =>
                {
                    if (invocation.Expression is MemberAccessExpressionSyntax memberAccess &&
                    memberAccess.Expression is BaseExpressionSyntax &&
                    memberAccess.Name?.Identifier.Text == "StopAllEffects")
                    {
                        return true;
                    }
                    return false;
                });
            }

            // An override with no body at all, such as an abstract or extern one, also reaches
            // here with callsBase false and is reported.
            if (!callsBase)
            {
                context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.MissingStopAllEffectsBaseCall], stopMethod.Locations[0]));
            }
        }

        public override ImmutableArray<WarningType> WarningTypes { get; } = [WarningType.MissingStopAllEffects, WarningType.MissingStopAllEffectsBaseCall];
    }
}
