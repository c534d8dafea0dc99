/*
 * Reports calls to bool-returning connector methods whose result is not consumed by a return, a
 * condition, an assignment, a variable initializer or an argument before the enclosing expression
 * statement is reached.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;
using System.Collections.Immutable;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// Works one invocation at a time, with no shared state, so each diagnostic depends only on
    /// that call and its parent operations.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class UnusedConnectorCallReturn : PriroTiaAnalyzerBase
    {
        public override ImmutableArray<WarningType> WarningTypes { get; } = ImmutableArray.Create<WarningType>(WarningType.UnusedConnectorCallReturn);

        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);
            // Invocations are analysed as they are found, with no end-of-compilation step.
            context.RegisterOperationAction(AnalyzeOperation, OperationKind.Invocation);
        }

        private void AnalyzeOperation(OperationAnalysisContext context)
        {
            if (!(context.Operation is IInvocationOperation invocation))
            {
                return;
            }
            var containingType = invocation.TargetMethod.ContainingType;
            if (containingType == null)
            {
                return;
            }
            // As in the size analyzer, only methods declared on types assignable to these two
            // connector names are checked.
            if (!IsAssignableTo(containingType, "ConnectorLib.ConnectorBase", false) && !IsAssignableTo(containingType, "ConnectorLib.ConnectorExtensions", false))
            {
                return;
            }
            // Only bool results are checked, so void and other return types are never reported.
            if (invocation.TargetMethod.ReturnType.SpecialType != SpecialType.System_Boolean)
            {
                return;
            }
            // The parent chain is walked up to the enclosing expression statement, so a call nested
            // inside, say, an argument or a condition counts as used; a call whose value the
            // statement drops, even in an if body or a lambda, is reported.
            for (var parent = invocation.Parent; parent != null && parent.Kind != OperationKind.ExpressionStatement; parent = parent.Parent)
            {
                // Any of these parent kinds means the value flows somewhere, so the method returns
                // without a report. For example, in var ok = !Read8(...) the walk passes the unary
                // operation and stops at the variable initializer.
                switch (parent.Kind)
                {
                    case OperationKind.Return:
                    case OperationKind.Conditional:
                    case OperationKind.SimpleAssignment:
                    case OperationKind.VariableInitializer:
                    case OperationKind.Argument:
                        return;
                }
            }

            // Reached when the walk hits the expression statement or runs out of parents without
            // seeing a consuming kind. The warning sits on the call and names the method.
            context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.UnusedConnectorCallReturn], invocation.Syntax.GetLocation(), "Expression", "", invocation.TargetMethod.Name));
        }
    }
}
