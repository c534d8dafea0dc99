/*
 * Reports problems with Effect constructions once per named type. Each `new` expression whose type
 * is exactly PriroTia.Common.Effect is checked for an Alignment initializer entry, for its id
 * against a character pattern, and for a name that matches the pack's duration pattern. After
 * that, ids that occur more than once are reported. AnalyzeNamedType walks every declaration of
 * the type symbol, so partial parts share one id map. Argument and initializer lookups go through
 * helpers that receive the bound constructor, so arguments can be matched by parameter name.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// Checks every Effect creation inside a type's members, other than its nested types, for
    /// alignment, ID format, duration naming and duplicate IDs within that type.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class EffectDefinition : PriroTiaAnalyzerBase
    {
        /// <summary>
        /// Accepts one or more ASCII letters, digits, underscores or hyphens: "fire_burn-2" passes,
        /// while "fire burn" and "fire.burn" fail.
        /// </summary>
        private static readonly Regex EFFECT_SAFENAME_REGEX = new Regex("^([_a-zA-Z0-9\\-]+)$", RegexOptions.Compiled);
        public override ImmutableArray<WarningType> WarningTypes { get; } = ImmutableArray.Create(WarningType.DurationInName, WarningType.EffectDurationMissing, WarningType.EffectAlignmentMissing, WarningType.BadEffectID, WarningType.DuplicateEffectID);
        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);
            // Registered for NamedType symbols, so the whole check, including the duplicate map,
            // runs per type rather than per syntax node.
            context.RegisterSymbolAction(AnalyzeNamedType,
                SymbolKind.NamedType);
        }

        private void AnalyzeNamedType(SymbolAnalysisContext context)
        {
            if (context.Symbol is not INamedTypeSymbol namedType) return;
            // Keys are case-insensitive, so "Burn" and "burn" count as the same id, and the map
            // sits outside the declaration loop so partial declarations share it.
            var safenames = new Dictionary<string, List<Location>>(StringComparer.OrdinalIgnoreCase);
            foreach (var syntaxRef in namedType.DeclaringSyntaxReferences)
            {
                // Enum and delegate declarations are not TypeDeclarationSyntax and are skipped.
                if (syntaxRef.GetSyntax(context.CancellationToken) is not TypeDeclarationSyntax typeDecl) continue;
                // Nested type declarations are excluded so their effects are not counted for this
                // type; lambdas, field initializers and method bodies are all searched.
                var creations = typeDecl.Members.Where(m => m is not TypeDeclarationSyntax)
                    .SelectMany(m => m.DescendantNodes())
                    .Where(n => n is ObjectCreationExpressionSyntax || n is ImplicitObjectCreationExpressionSyntax);

                foreach (var creationNode in creations)
                {
                    var semanticModel = context.Compilation.GetSemanticModel(creationNode.SyntaxTree, ignoreAccessibility: false);
                    var typeInfo = semanticModel.GetTypeInfo(creationNode, context.CancellationToken);
                    if (typeInfo.Type is not { } type) continue;
                    // This is an exact display-string match, so creations of types derived from
                    // Effect are not checked.
                    if (type.ToDisplayString() != "PriroTia.Common.Effect") continue;
                    // ArgumentList is null for `new Effect { ... }` without parentheses, and
                    // Initializer is null when there are no braces; both nulls are passed on to
                    // the helpers.
                    var argumentList = creationNode switch
                    {
                        BaseObjectCreationExpressionSyntax { ArgumentList: var args } => args,
                        _ => null
                    };
                    var initializer = creationNode switch
                    {
                        BaseObjectCreationExpressionSyntax { Initializer: var init } => init,
                        _ => null
                    };

                    var symbolInfo = semanticModel.GetSymbolInfo(creationNode, context.CancellationToken);
                    // When the constructor cannot be resolved, for example after failed overload
                    // resolution, the creation is skipped and none of its checks report.
                    if (symbolInfo.Symbol is not IMethodSymbol ctorSymbol) continue;
                    // Either value may be null, and the later checks treat null as absent.
                    string? safename = TryGetStringArgument(argumentList, "id", ctorSymbol, semanticModel, context.CancellationToken);
                    string? name = TryGetStringArgument(argumentList, "name", ctorSymbol, semanticModel, context.CancellationToken);

                    bool hasAlignment = HasInitializerAssignment(initializer, "alignment");
                    if (!hasAlignment)
                        context.ReportDiagnostic(Diagnostic.Create(
                            Rules[WarningType.EffectAlignmentMissing],
                            creationNode.GetLocation(), name ?? safename ?? "<unknown>"));
                    // Only a named duration argument or an initializer entry counts; this value is
                    // used only when the name matches the duration pattern.
                    bool hasDuration =
                        HasNamedArgument(argumentList, "duration") ||
                        HasInitializerAssignment(initializer, "duration");

                    // Missing or blank ids skip both the format check and the duplicate map.
                    if (!string.IsNullOrWhiteSpace(safename))
                    {
                        if (!EFFECT_SAFENAME_REGEX.IsMatch(safename))
                        {
                            context.ReportDiagnostic(Diagnostic.Create(
                                Rules[WarningType.BadEffectID],
                                creationNode.GetLocation(), safename));
                        }
                        // An id that fails the pattern is still recorded, so it can also be
                        // reported as a duplicate.
                        if (!safenames.TryGetValue(safename, out List<Location>? list))
                        {
                            list = new List<Location>();
                            safenames[safename] = list;
                        }
                        list.Add(creationNode.GetLocation());
                    }

                    // DurationInName fires for every matching name, and EffectDurationMissing is
                    // added when no duration was found as well.
                    if (!string.IsNullOrWhiteSpace(name) && PackStandards.DURATION.IsMatch(name))
                    {
                        context.ReportDiagnostic(Diagnostic.Create(
                            Rules[WarningType.DurationInName],
                            creationNode.GetLocation(), name));
                        if (!hasDuration)
                            context.ReportDiagnostic(Diagnostic.Create(
                                Rules[WarningType.EffectDurationMissing],
                                creationNode.GetLocation(), name));
                    }

                }
            }

            foreach (var kvp in safenames)
            {
                // For example, "burn" twice and "Burn" once give a list of three, so three
                // DuplicateEffectID diagnostics are reported, one at each creation, using the
                // spelling of the first key inserted.
                if (kvp.Value.Count <= 1) continue;
                foreach (var loc in kvp.Value)
                    context.ReportDiagnostic(Diagnostic.Create(
                        Rules[WarningType.DuplicateEffectID],
                        loc, kvp.Key));
            }
        }
    }
}
