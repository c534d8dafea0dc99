/*
 * Reports failing Respond calls in effect pack methods that give no usable reason. For each effect
 * pack type that is not a pipeline pack, the source of every ordinary method is scanned for
 * unqualified Respond calls that bind to a bool-returning method. Only calls whose status argument
 * names FailTemporary, FailPermanent or FailBidWar are checked further. A constant non-null
 * standard error counts as a reason. Otherwise, when the overload has no ErrorMessage parameter,
 * its string message parameter must receive a constant string of at most 100 characters, or one of
 * the two warnings is raised at the call.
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
    public class RespondFailure : PriroTiaAnalyzerBase
    {
        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);
            context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
        }

        /// <summary>
        /// The longest constant message accepted: a 101-character literal raises the too-long
        /// warning, while a 100-character one does not.
        /// </summary>
        private const int MAX_REASON_LENGTH = 100;

        private void AnalyzeSymbol(SymbolAnalysisContext context)
        {
            if (context.Symbol is not INamedTypeSymbol symbol)
                return;

            if (!IsAssignableTo(symbol, "PriroTia.Games.EffectPack", strict: false))
                return;

            // Skip pipeline packs
            if (IsAssignableTo(symbol, context.Compilation, "PriroTia.Games.PipelinePackBase`1"))
                return;

            var members = symbol.GetMembers();
            // GetMembers returns only members declared on this type, so inherited methods are
            // checked when their own declaring type is analyzed. Constructors, accessors and
            // operators are dropped by the MethodKind filter, but calls inside lambdas or local
            // functions within a method are still found by DescendantNodes below.
            foreach (var method in members.OfType<IMethodSymbol>().Where(m => m.MethodKind == MethodKind.Ordinary))
            {
                // Only the first declaration is read, and methods without source are skipped.
                if (method.DeclaringSyntaxReferences.Length == 0 ||
                method.DeclaringSyntaxReferences[0].GetSyntax(context.CancellationToken) is not MethodDeclarationSyntax methodSyntax)
                    continue;

                var semanticModel = context.Compilation.GetSemanticModel(methodSyntax.SyntaxTree);

                foreach (var invocation in methodSyntax.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    // Only bare Respond(...) calls match; this.Respond or base.Respond have a
                    // member-access expression and are not checked.
                    if (invocation.Expression is not IdentifierNameSyntax identifierName ||
                    (identifierName.Identifier.Text != "Respond"))
                        continue;

                    var symbolInfo = semanticModel.GetSymbolInfo(invocation, context.CancellationToken);
                    // Symbol is null when overload resolution fails or is ambiguous, so such calls
                    // are skipped instead of guessed.
                    if (symbolInfo.Symbol is not IMethodSymbol respondMethod || respondMethod.Name != "Respond" ||
                        respondMethod.ReturnType.SpecialType != SpecialType.System_Boolean)
                        continue;

                    // Find EffectStatus parameter by type
                    var statusParam = respondMethod.Parameters.FirstOrDefault(p => IsAssignableTo(p.Type, "PriroTia.Common.EffectStatus", strict: false));
                    if (statusParam is null)
                        continue;

                    // At least two arguments are assumed. Each argument is found by its parameter's
                    // name or position; an omitted optional argument gives null.
                    if (invocation.ArgumentList.Arguments.Count >= 2)
                    {
                        // Get the status argument
                        var statusArg = GetArgument(invocation.ArgumentList, respondMethod, statusParam.Name);
                        // The status must be written as Identifier.Member, e.g.
                        // EffectStatus.FailTemporary; a fully qualified name, a variable or a
                        // conditional expression does not match, and the call is left alone, as
                        // are all non-failing statuses.
                        if (statusArg?.Expression is not MemberAccessExpressionSyntax memberAccess ||
                        memberAccess.Expression is not IdentifierNameSyntax ||
                        memberAccess.Name.Identifier.Text is not "FailTemporary" and not "FailPermanent" and not "FailBidWar")
                            continue;

                        // Find StandardErrors? parameter by type
                        var standardErrorsParam = respondMethod.Parameters.FirstOrDefault(p => IsAssignableTo(p.Type, "PriroTia.Games.StandardErrors?", strict: false));
                        // An omitted StandardErrors argument, a literal null or a non-constant
                        // expression all fall through to the message check; only a compile-time
                        // constant that is not null counts as a reason.
                        if (standardErrorsParam is not null && GetArgument(invocation.ArgumentList, respondMethod, standardErrorsParam.Name) is { } standardErrorsArg)
                        {
                            var standardErrorsValue = semanticModel.GetConstantValue(standardErrorsArg.Expression, context.CancellationToken);
                            if (standardErrorsValue.HasValue && standardErrorsValue.Value != null)
                                continue;
                        }

                        // Find ErrorMessage parameter by type
                        var errorMessageParam = respondMethod.Parameters.FirstOrDefault(p => IsAssignableTo(p.Type, "PriroTia.Games.ErrorMessage", strict: false));
                        // When the overload has an ErrorMessage parameter, nothing more is checked
                        // and no warning is raised.
                        if (errorMessageParam is null)
                        {
                            // Fallback: find parameter named "message" of type string (case-insensitive)
                            var messageParam = respondMethod.Parameters.FirstOrDefault(p =>
                            p.Name.ToLower().Contains("message") && p.Type.SpecialType == SpecialType.System_String);

                            // A missing message parameter or an omitted message argument goes
                            // straight to the without-reason warning, which takes the enclosing
                            // method name and a 1-based line, since GetLineSpan counts lines from
                            // zero.
                            if (messageParam is not null && GetArgument(invocation.ArgumentList, respondMethod, messageParam.Name) is { } messageArg)
                            {
                                var reasonArg = messageArg.Expression;
                                var reasonValue = semanticModel.GetConstantValue(reasonArg, context.CancellationToken);
                                // A constant null has HasValue true but is not a string, so it is
                                // treated as missing; interpolations with variables or plain
                                // variables are not constant and are reported as well.
                                if (reasonValue.HasValue &&
                                reasonValue.Value is string reason)
                                {
                                    if (reason.Length > MAX_REASON_LENGTH)
                                    {
                                        context.ReportDiagnostic(
                                        Diagnostic.Create(
                                            Rules[WarningType.RespondFailureReasonTooLong],
                                            invocation.GetLocation()));
                                    }
                                    // Any constant string ends the check here, so the
                                    // without-reason warning is never raised on top of the
                                    // too-long one.
                                    continue;
                                }
                            }

                            // If we reach here, the string is missing or not a constant string
                            context.ReportDiagnostic(
                            Diagnostic.Create(
                                Rules[WarningType.RespondFailureWithoutReason],
                                invocation.GetLocation(), method.Name, invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1));
                        }
                    }
                }
            }
        }

        public override ImmutableArray<WarningType> WarningTypes { get; } = [WarningType.RespondFailureWithoutReason, WarningType.RespondFailureReasonTooLong];
    }
}
