using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Immutable;
using System.Linq;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp.Syntax;
    using Microsoft.CodeAnalysis.Diagnostics;

    /// <summary>
    /// Warns when a console pack, other than a RetroPC effect pack, leaves ROMTable undeclared or
    /// builds an empty one.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class EmptyROMTable : PriroTiaAnalyzerBase
    {
        public override ImmutableArray<WarningType> WarningTypes { get; } = ImmutableArray.Create(
            WarningType.EmptyROMTable
        );

        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);

            context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
        }

        private void AnalyzeSymbol(SymbolAnalysisContext context)
        {
            if (!(context.Symbol is INamedTypeSymbol type))
                return;

            if (!IsAssignableTo(type, "PriroTia.Games.IConsolePack"))
                return;

            if (IsAssignableTo(type, "PriroTia.Games.RetroPCEffectPack"))
                return; // RetroPC pretends to be a console but really isn't one

            var property = type.GetMembers().OfType<IPropertySymbol>().FirstOrDefault(p => p.Name == "ROMTable");
            // A property with no syntax reference comes only from metadata, so this type declares
            // no override of its own and is reported at its first location.
            if (property == null || property.DeclaringSyntaxReferences.Length == 0)
            {
                // no property override found, which is wrong
                context.ReportDiagnostic(Diagnostic.Create(
                    Rules[WarningType.EmptyROMTable],
                    type.Locations[0]));
                return;
            }

            // Only the first declaration is read, and anything other than a property declaration
            // is skipped without a warning.
            if (!(property.DeclaringSyntaxReferences[0].GetSyntax(context.CancellationToken) is PropertyDeclarationSyntax propertyNode))
                return;

            if (propertyNode.ExpressionBody?.Expression != null)
            {
                CheckExpression(context, propertyNode.ExpressionBody?.Expression);
            }
            else if (propertyNode.AccessorList != null)
            {
                var getter = propertyNode.AccessorList.Accessors.FirstOrDefault(a => a.Keyword.Text == "get");
                if (getter?.Body != null)
                {
                    // Only the first return statement in the getter is checked, so a getter that
                    // returns from branches is judged by its first return alone.
                    var returnStatement = getter.Body.Statements.OfType<ReturnStatementSyntax>().FirstOrDefault();
                    CheckExpression(context, returnStatement?.Expression);
                }
                else if (getter?.ExpressionBody != null)
                {
                    CheckExpression(context, getter.ExpressionBody.Expression);
                }
            }
        }

        private void CheckExpression(SymbolAnalysisContext context, ExpressionSyntax expr)
        {
            switch (expr)
            {
                // empty object creation
                case ObjectCreationExpressionSyntax ex:
                    // A creation with no argument list gives null here, which is not 0, so it is
                    // not reported; nor is one whose initializer adds entries.
                    if (ex.ArgumentList?.Arguments.Count == 0 && !(ex.Initializer?.Expressions.Count > 0))
                        break;
                    return;

                // new ROM[0] { }
                case ArrayCreationExpressionSyntax ex:
                    // This compares the size text, so only a literal 0 counts; a constant or
                    // expression that evaluates to zero passes. An empty initializer counts too.
                    if (ex.Type.RankSpecifiers.Any(r => r.Sizes.Any(s => s.ToString() == "0")) || ex.Initializer?.Expressions.Count == 0)
                        break;
                    return;

                // new ROM[] { }
                case ImplicitArrayCreationExpressionSyntax ex:
                    if (ex.Initializer?.Expressions.Count == 0)
                        break;
                    return;

                default:
                    // A null expression, or any other form of expression, ends here without a
                    // report.
                    return;
            }

            // got here? then the ROMTable is empty
            context.ReportDiagnostic(Diagnostic.Create(
                Rules[WarningType.EmptyROMTable],
                expr.GetLocation()));
        }
    }
}
