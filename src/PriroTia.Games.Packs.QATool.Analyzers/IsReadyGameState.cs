/*
 * Reports readiness and game-state problems on effect pack classes. Each named type deriving from
 * EffectPack, but not from the generic PipelinePackBase, is searched for its own IsReady override
 * and its own parameterless GetGameState override. A first-statement heuristic over each found
 * override's source flags an IsReady that returns the literal true and a GetGameState that returns
 * a member read off the bare identifier GameState. When neither override is declared, a missing
 * warning is placed on the type.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using System.Collections.Immutable;
using System.Linq;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class IsReadyGameState : PriroTiaAnalyzerBase
    {
        public override ImmutableArray<WarningType> WarningTypes { get; } = [WarningType.IsReadyMissing, WarningType.IsReadyAlwaysTrue, WarningType.GetGameStateMissing, WarningType.GetGameStateConstant];

        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);
            context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
        }

        private void AnalyzeSymbol(SymbolAnalysisContext context)
        {
            if (context.Symbol is not INamedTypeSymbol namedTypeSymbol)
                return;

            // Make sure the subject is a pack

            if (!IsAssignableTo(namedTypeSymbol, "PriroTia.Games.EffectPack", false))
                return;

            // Types built on the one-type-argument PipelinePackBase are skipped entirely, even
            // though they also pass the EffectPack check.
            if (IsAssignableTo(namedTypeSymbol, context.Compilation, "PriroTia.Games.PipelinePackBase`1"))
                return;

            // Check IsReady

            var isReady = namedTypeSymbol.GetMembers().OfType<IMethodSymbol>().FirstOrDefault(
                m => m is
                {
                    // GetMembers yields only members declared on this type, so an inherited
                    // override or a non-override IsReady is not found, and the first match wins.
                    Name: "IsReady",
                    Parameters.Length: 1,
                    ReturnType.SpecialType: SpecialType.System_Boolean,
                    IsOverride: true
                } && IsAssignableTo(m.Parameters[0].Type, "PriroTia.Common.EffectRequest", false));

            var getGameState = namedTypeSymbol.GetMembers().OfType<IMethodSymbol>().FirstOrDefault(
                m => m is
                {
                    // The return type only has to be assignable to GameState, so a derived return
                    // type still matches.
                    Name: "GetGameState",
                    Parameters.Length: 0,
                    IsOverride: true
                } && IsAssignableTo(m.ReturnType, "PriroTia.Games.GameState", false));

            if (isReady is not null)
            {

                // Symbols without source have no syntax references and go unchecked; only the
                // first declaring reference is read.
                if (isReady.DeclaringSyntaxReferences.Length > 0)
                {
                    //Get the method body
                    if (isReady.DeclaringSyntaxReferences[0].GetSyntax(context.CancellationToken) is MethodDeclarationSyntax methodDecl)
                    {
                        // Simple heuristic: if it has a return statement that returns true directly or an expression body of true
                        var body = methodDecl.Body;
                        if (body != null && body.Statements.Count >= 1)
                        {
                            // Only the first statement is tested, and by its text, so a leading
                            // `return true;` is flagged while `return (true);` is not.
                            if (body.Statements[0] is ReturnStatementSyntax returnStmt && returnStmt.Expression?.ToString() == "true")
                            {
                                context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.IsReadyAlwaysTrue], isReady.Locations[0]));
                            }
                        }
                        else if (methodDecl.ExpressionBody?.Expression.ToString() == "true")
                        {
                            // Reached for expression bodies such as `=> true`; an empty block also
                            // lands here, but it has no expression body and reports nothing.
                            context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.IsReadyAlwaysTrue], isReady.Locations[0]));
                        }
                    }
                }
            }

            if (getGameState is not null)
            {
                if (getGameState.DeclaringSyntaxReferences.Length > 0)
                {
                    if (getGameState.DeclaringSyntaxReferences[0].GetSyntax(context.CancellationToken) is MethodDeclarationSyntax methodDecl)
                    {
                        var body = methodDecl.Body;
                        if (body != null && body.Statements.Count >= 1)
                        {
                            // Flags a leading `return GameState.X;` and passes that text as the
                            // message argument; a qualified `Games.GameState.X` has a member
                            // access, not an identifier, on its left and is not flagged.
                            if (body.Statements[0] is ReturnStatementSyntax returnStmt && returnStmt.Expression is MemberAccessExpressionSyntax memberAccess)
                            {
                                if (memberAccess.Expression is IdentifierNameSyntax identifier && identifier.Identifier.Text == "GameState")
                                {
                                    context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.GetGameStateConstant], getGameState.Locations[0], memberAccess.ToString()));
                                }
                            }
                        }
                        else if (methodDecl.ExpressionBody?.Expression is MemberAccessExpressionSyntax memberAccess)
                        {
                            if (memberAccess.Expression is IdentifierNameSyntax identifier && identifier.Identifier.Text == "GameState")
                            {
                                context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.GetGameStateConstant], getGameState.Locations[0], memberAccess.ToString()));
                            }
                        }
                    }
                }
            }


            // GetGameStateMissing is reported only when both overrides are absent; having either
            // one suppresses it.
            if (getGameState is null && isReady is null)
            {

                context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.GetGameStateMissing], namedTypeSymbol.Locations[0]));

            }
        }
    }
}
