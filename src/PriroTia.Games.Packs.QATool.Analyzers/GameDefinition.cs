/*
 * Runs once per named type: it finds a property named Game whose type is PriroTia.Common.Game,
 * resolves the constructor used in that property's initializer, and reads the id argument when it
 * is a string literal. If binding fails, constructor lookup falls back to candidate symbols, then
 * to the created type's constructors. The literal id then goes through three independent checks,
 * and each failure is reported separately. Types lacking the property, an initializer, a
 * resolvable constructor or a literal id produce no diagnostics.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// Checks a Game property initialized with a PriroTia.Common.Game creation: its id must be a
    /// safe name, equal the class name, and match the namespace PriroTia.Games.Packs.&lt;id&gt;.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class GameDefinition : PriroTiaAnalyzerBase
    {
        public override ImmutableArray<WarningType> WarningTypes { get; } = ImmutableArray.Create(
            WarningType.NamespaceIDMismatch,
            WarningType.ClassNameIDMismatch,
            WarningType.BadGameID
        );

        /// <summary>
        /// The first character must be a letter or underscore, and the rest letters, digits or
        /// underscores: "Pong2" matches, while "2Pong" and "Pong-2" do not.
        /// </summary>
        public static readonly Regex GAME_SAFENAME = new Regex(@"^([_a-zA-Z][_a-zA-Z0-9]*)$", RegexOptions.Compiled);

        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);

            context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
        }

        private void AnalyzeSymbol(SymbolAnalysisContext context)
        {
            if (!(context.Symbol is INamedTypeSymbol type))
                return;

            // The type check rules out an unrelated property that is merely named Game; only the
            // first match is used.
            var propGame = type.GetMembers()
                .OfType<IPropertySymbol>()
                .FirstOrDefault(p => p.Name == "Game" && p.Type is INamedTypeSymbol t && t.Name == "Game" && t.ContainingNamespace?.ToDisplayString() == "PriroTia.Common");


            // A property seen only through metadata has no syntax to read, so it is skipped.
            if (propGame == null || propGame.DeclaringSyntaxReferences.Length == 0)
                return;

            // find creation expression `Game("WhateverIDThisIs")`
            var syntax = propGame.DeclaringSyntaxReferences[0].GetSyntax(context.CancellationToken);
            if (!(syntax is PropertyDeclarationSyntax gameProperty))
                return;
            // Only a property initializer is read, covering both explicit and target-typed new;
            // expression-bodied or accessor-based Game properties are not checked.
            if (!(gameProperty.Initializer?.Value is BaseObjectCreationExpressionSyntax expr))
                return;

            var model = context.Compilation.GetSemanticModel(expr.SyntaxTree);
            var info = model.GetSymbolInfo(expr, context.CancellationToken);

            if (!(info.Symbol is IMethodSymbol ctor))
            {
                ctor = info.CandidateSymbols.OfType<IMethodSymbol>().FirstOrDefault();
                if (ctor == null)
                {
                    // Last resort when the creation does not bind, for example because an argument
                    // has errors.
                    var typeinfo = model.GetTypeInfo(expr, context.CancellationToken);
                    if (typeinfo.Type is INamedTypeSymbol gameType)
                    {
                        var argCount = expr.ArgumentList?.Arguments.Count ?? 0;
                        // Picks the constructor with the fewest parameters that can still take
                        // every given argument and has a parameter named id in any case; with one
                        // argument, (string id) wins over (string id, string name).
                        ctor = gameType.InstanceConstructors
                            .Where(c => c.Parameters.Length >= argCount).
                            OrderBy(c => c.Parameters.Length)
                            .FirstOrDefault(c => c.Parameters.Any(p => p.Name.Equals("id", StringComparison.OrdinalIgnoreCase)));
                    }
                }
            }
            if (ctor == null)
                return;

            var arg = GetNamedParameter(expr, ctor, "id");
            if (arg == null)
                return;

            // ValueText is the unescaped content without quotes; a constant or interpolated id
            // gives null, and the checks are skipped.
            var gameID = arg.Expression is LiteralExpressionSyntax lex && lex.IsKind(SyntaxKind.StringLiteralExpression) ? lex.Token.ValueText : null;
            if (String.IsNullOrEmpty(gameID))
                return;

            // This is null for a struct or record, which skips the class-name check and changes
            // where a namespace mismatch is reported.
            var classNode = type.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax(context.CancellationToken) as ClassDeclarationSyntax;
            // safe names
            if (!GAME_SAFENAME.IsMatch(gameID))
            {
                context.ReportDiagnostic(Diagnostic.Create(
                    Rules[WarningType.BadGameID],
                    arg.GetLocation(),
                    gameID));
            }
            // class name vs id match
            if (classNode != null && gameID != type.Name)
            {
                // The mismatch is flagged both at the class name and at the id argument, so either
                // place can be edited.
                context.ReportDiagnostic(Diagnostic.Create(
                    Rules[WarningType.ClassNameIDMismatch],
                    classNode.Identifier.GetLocation()));
                context.ReportDiagnostic(Diagnostic.Create(
                    Rules[WarningType.ClassNameIDMismatch],
                    arg.GetLocation()));
            }
            // namespace vs id match
            var expected = $"PriroTia.Games.Packs.{gameID}";
            var actual = type.ContainingNamespace?.ToDisplayString() ?? string.Empty;

            if (expected != actual)
            {
                // Matches block and file-scoped namespaces alike.
                var nsLocation = classNode?.FirstAncestorOrSelf<BaseNamespaceDeclarationSyntax>()?.Name?.GetLocation();
                var span = nsLocation ?? type.ContainingNamespace?.Locations.FirstOrDefault();
                if (span != null)
                {
                    context.ReportDiagnostic(Diagnostic.Create(
                        Rules[WarningType.NamespaceIDMismatch],
                        span,
                        expected));
                }
                var loc = arg.GetLocation();
                // This avoids a second report when the namespace location and the argument
                // location are the same span.
                if (span == null || !span.SourceSpan.Equals(loc.SourceSpan))
                {
                    context.ReportDiagnostic(Diagnostic.Create(
                        Rules[WarningType.NamespaceIDMismatch],
                        loc,
                        expected));
                }
            }
        }
    }
}
