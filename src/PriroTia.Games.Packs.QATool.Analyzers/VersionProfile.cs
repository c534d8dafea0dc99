/*
 * Warns when a type assignable to PriroTia.Games.InjectEffectPack has a constructor of the
 * expected three-parameter shape whose body assigns neither VersionProfiles nor VersionProfile.
 * The check runs once per named type. It picks that constructor from the symbol, then scans the
 * syntax of each of its declarations for a matching assignment. If none is found, it reports at
 * the constructor's location.
 */
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
namespace PriroTia.Games.Packs.QATool.Analyzers
{
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class VersionProfile : PriroTiaAnalyzerBase
    {
        public override ImmutableArray<WarningType> WarningTypes { get; } = ImmutableArray.Create(WarningType.MissingVersionProfile);

        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);
            context.RegisterSymbolAction(AnalyzeSymbol,
                SymbolKind.NamedType);
        }
        private void AnalyzeSymbol(SymbolAnalysisContext context)
        {
            if (context.Symbol is not INamedTypeSymbol namedType) return;
            // Types not assignable to InjectEffectPack are dropped before any constructor search.
            if (!IsAssignableTo(namedType, "PriroTia.Games.InjectEffectPack")) return;
            // Only a constructor shaped (UserRecord, Func<PriroTiaBlock-derived, bool>,
            // Action<string>) is checked; types without one get no diagnostic.
            var ctor = namedType.Constructors.FirstOrDefault(ctor =>
            {
                if (ctor.Parameters.Length != 3) return false;
                // Only the simple type name is compared, so a UserRecord from any namespace
                // passes.
                if (ctor.Parameters[0].Type.Name != "UserRecord") return false;
                if (ctor.Parameters[1].Type is not INamedTypeSymbol func || func.Name != "Func") return false;
                if (func.TypeArguments.Length != 2) return false;
                // The first Func argument may be PriroTiaBlock or any type assignable to it, and
                // the second must be bool, as in Func<PriroTiaBlock, bool>.
                if(!IsAssignableTo(func.TypeArguments[0], "PriroTia.Common.PriroTiaBlock")) return false;
                if(func.TypeArguments[1].SpecialType != SpecialType.System_Boolean) return false;
                if (ctor.Parameters[2].Type is not INamedTypeSymbol action || action.Name != "Action") return false;
                if (action.TypeArguments.Length != 1) return false;
                if (action.TypeArguments[0].SpecialType != SpecialType.System_String) return false;
                return true;
            });
            // FirstOrDefault takes the first constructor that matches the shape.
            if (ctor == null) return;
            foreach (var syntaxRef in ctor.DeclaringSyntaxReferences)
            {
                if (syntaxRef.GetSyntax() is not ConstructorDeclarationSyntax ctorSyntax) continue;
                // Only bare identifiers on the left count, so `VersionProfile = x` matches but
                // `this.VersionProfile = x` does not; an expression-bodied constructor has a null
                // Body and yields no assignments.
                var assignments = ctorSyntax.Body?.DescendantNodes().OfType<AssignmentExpressionSyntax>()
                    .Where(assign =>
                        assign.Left is IdentifierNameSyntax id &&
                        (id.Identifier.Text == "VersionProfiles" || id.Identifier.Text == "VersionProfile"));
                // One declaration that contains such an assignment is enough to suppress the
                // warning.
                if (assignments != null && assignments.Any()) return;
            }

            // The diagnostic is placed at the first source location of the matched constructor.
            context.ReportDiagnostic(Diagnostic.Create(
                Rules[WarningType.MissingVersionProfile],
                ctor.Locations[0]));
        }
    }
}
