/*
 * Warns when a chain built from the static AOB method of a one-type-parameter AddressChain in
 * ConnectorLib.Memory reaches a field, property, return or argument without a Cache call on it.
 * Each invocation is visited. A direct AOB call climbs its parent operations to find where its
 * value lands. Any other invocation is treated as a possible chain top, checked for being stored,
 * and walked down through its receivers. When that walk ends at a local, the local's initializer
 * is bound through the semantic model to see whether it held an uncached AOB.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Immutable;

namespace PriroTia.Games.Packs.QATool.Analyzers;

[DiagnosticAnalyzer(LanguageNames.CSharp)]
public class UncachedAddressChainAOB : PriroTiaAnalyzerBase
{
    public override ImmutableArray<WarningType> WarningTypes { get; } = [WarningType.UncachedAddressChainAOB];

    public override void Initialize(AnalysisContext context)
    {
        base.Initialize(context);
        context.RegisterOperationAction(AnalyzeOperation, OperationKind.Invocation);
    }

    private void AnalyzeOperation(OperationAnalysisContext context)
    {
        if (context.Operation is not IInvocationOperation invocationOperation)
            return;

        // The fallback names keep the message arguments non-null when there is no containing
        // symbol or type.
        string className = context.ContainingSymbol?.ContainingType?.Name ?? "Type";
        string memberName = context.ContainingSymbol?.Name ?? "Member";

        // The AOB method is recognised by name, static-ness, container name, arity and namespace
        // text rather than by a symbol lookup.
        bool isDirectStatic = string.Equals(invocationOperation.TargetMethod.Name, "AOB", StringComparison.Ordinal)
            && invocationOperation.TargetMethod.ContainingType is INamedTypeSymbol dsContainer
            && string.Equals(dsContainer.Name, "AddressChain", StringComparison.Ordinal)
            && dsContainer.Arity == 1
            && string.Equals(dsContainer.ContainingNamespace?.ToDisplayString(), "ConnectorLib.Memory", StringComparison.Ordinal)
            && invocationOperation.TargetMethod.IsStatic;

        // Check direct static AOB
        if (isDirectStatic)
        {
            bool uncached = true;
            IOperation current = invocationOperation;

            while (current.Parent is IOperation parent)
            {
                switch (parent)
                {
                    // Any invocation keeps the climb going; in `AOB(...).Cache()` the Cache call
                    // has the AOB result as its Instance and marks the chain cached before the
                    // storage site is reached.
                    case IInvocationOperation pInv:
                        // Did we hit a Cache method?
                        if (uncached && string.Equals(pInv.TargetMethod.Name, "Cache", StringComparison.Ordinal) && pInv.Instance == current)
                            uncached = false;
                        current = pInv;
                        break;
                    case IConversionOperation pConv:
                        current = pConv;
                        break;
                    case IParenthesizedOperation pPar:
                        current = pPar;
                        break;
                    // Field and property initializers, plain returns, arguments and field or
                    // property assignments count as storage sites: reaching one ends the climb and
                    // reports if no Cache was seen.
                    case IFieldInitializerOperation:
                        if (uncached)
                            context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.UncachedAddressChainAOB],
                                invocationOperation.Syntax.GetLocation(), className, memberName));
                        return;
                    case IPropertyInitializerOperation:
                        if (uncached)
                            context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.UncachedAddressChainAOB],
                               invocationOperation.Syntax.GetLocation(), className, memberName));
                        return;
                    case IAssignmentOperation assignment:
                        // An assignment to a local or to any other target ends the climb without a
                        // report.
                        if (assignment.Target is IFieldReferenceOperation or IPropertyReferenceOperation && uncached)
                            context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.UncachedAddressChainAOB],
                               invocationOperation.Syntax.GetLocation(), className, memberName));
                        return;
                    // The Kind filter admits only plain returns; a yield return fails it and keeps
                    // climbing through the default branch.
                    case IReturnOperation { Kind: OperationKind.Return }:
                    case IArgumentOperation:
                        if (uncached)
                            context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.UncachedAddressChainAOB],
                                invocationOperation.Syntax.GetLocation(), className, memberName));
                        return;
                    // Ends without a report; the other branch follows such a local if a chain
                    // built on it is later stored.
                    case IVariableInitializerOperation:
                        // Temporary variable initialization is safe
                        return;
                    // Any other parent is passed through; if the root is reached without a match,
                    // nothing is reported.
                    default:
                        current = parent;
                        break;
                }
            }
        }
        else
        {
            // Check for usage of an AOB chain result
            // Get the top-most invocation acting as the instance for this AOB
            IOperation parentChainOperation = invocationOperation;
            // Climbs while the parent call uses this one as its receiver; in `a.B().C()`, starting
            // from B reaches C, and B then returns here.
            while (parentChainOperation.Parent is IInvocationOperation pInv && pInv.Instance == parentChainOperation)
                parentChainOperation = pInv;
            // The chain is judged once, when the top call itself is analyzed.
            if (parentChainOperation != invocationOperation)
                return;

            IOperation topOp = parentChainOperation;
            while (topOp.Parent is IConversionOperation or IParenthesizedOperation)
                topOp = topOp.Parent;

            var wrapper = topOp.Parent;
            // The chain must be the assigned value of a field or property assignment, a returned
            // value, an argument, or a field or property initializer; a local initializer stops
            // the check.
            bool isStored = (wrapper is IAssignmentOperation assignmentWrapper && assignmentWrapper.Value == topOp
                    && assignmentWrapper.Target is IFieldReferenceOperation or IPropertyReferenceOperation)
                || wrapper is IReturnOperation
                || wrapper is IArgumentOperation
                || wrapper is IFieldInitializerOperation or IPropertyInitializerOperation;
            if (!isStored)
                return;

            // Walks down through receivers, conversions and parentheses, and stops at the first
            // Cache call, at a receiverless call, or at any other operation, leaving checkNode
            // there.
            bool foundCache = false;
            IOperation checkNode = parentChainOperation;
            while (checkNode != null)
            {
                switch (checkNode)
                {
                    case IInvocationOperation checkInv when string.Equals(checkInv.TargetMethod.Name, "Cache", StringComparison.Ordinal):
                        foundCache = true;
                        break;
                    case IInvocationOperation checkInv when checkInv.Instance is not null:
                        checkNode = checkInv.Instance;
                        continue;
                    case IConversionOperation checkConv:
                        checkNode = checkConv.Operand;
                        continue;
                    case IParenthesizedOperation checkPar:
                        checkNode = checkPar.Operand;
                        continue;
                }
                break; // Stop once a cache is found or the chain ends
            }

            // A chain rooted at a direct AOB call stops at that call and is left to the direct
            // branch; only a chain rooted at a local gets the follow-up below.
            if (foundCache) return; // Chain has a cache

            // Semantic fallback for local variables
            if (checkNode is not ILocalReferenceOperation localRef)
                return;

            var localSymbol = localRef.Local;
            // Only the first declaring syntax and its `= value` initializer are read; an out
            // variable or pattern variable is not a VariableDeclaratorSyntax and is not followed.
            var localDeclRef = localSymbol.DeclaringSyntaxReferences.Length > 0 ? localSymbol.DeclaringSyntaxReferences[0] : null;
            if (localDeclRef is null) return;

            if (localDeclRef.GetSyntax(context.CancellationToken) is not VariableDeclaratorSyntax declarator)
                return;

            var initializerExpr = declarator.Initializer?.Value;
            if (initializerExpr is null) return;

            var semanticModel = context.Compilation.GetSemanticModel(initializerExpr.SyntaxTree);
            var declaringOperation = semanticModel.GetOperation(initializerExpr, context.CancellationToken);
            if (declaringOperation is null)
                return;

            bool containsDirectStatic = false;
            bool containsCache = false;

            // Unlike the walk above, this one continues past Cache calls, so a Cache anywhere
            // above the AOB sets containsCache, and reaching the direct AOB ends the search.
            var searchOperation = declaringOperation;
            while (searchOperation != null)
            {
                switch (searchOperation)
                {
                    case IInvocationOperation invInvoc:
                        if (string.Equals(invInvoc.TargetMethod.Name, "Cache", StringComparison.Ordinal))
                            containsCache = true;

                        if (string.Equals(invInvoc.TargetMethod.Name, "AOB", StringComparison.Ordinal) && invInvoc.TargetMethod.IsStatic)
                        {
                            if (invInvoc.TargetMethod.ContainingType is INamedTypeSymbol container &&
                                string.Equals(container.Name, "AddressChain", StringComparison.Ordinal) &&
                                container.Arity == 1 &&
                                string.Equals(container.ContainingNamespace?.ToDisplayString(), "ConnectorLib.Memory", StringComparison.Ordinal))
                            {
                                containsDirectStatic = true;
                                // This break leaves the switch, and the break after the switch
                                // then leaves the loop.
                                break;
                            }
                        }

                        if (invInvoc.Instance is null)
                            break;

                        searchOperation = invInvoc.Instance;
                        continue;
                    case IConversionOperation convOp:
                        searchOperation = convOp.Operand; continue;
                    case IParenthesizedOperation parOp:
                        searchOperation = parOp.Operand; continue;
                }
                break;
            }

            // `var c = AddressChain<T>.AOB(...); Field = c.M();` is flagged, while an initializer
            // that ends in `.Cache()` is not.
            if (!containsDirectStatic || containsCache)
                return;

            // The location is the stored chain, not the AOB call inside the local's initializer.
            Location reportedLoc = parentChainOperation.Syntax.GetLocation();

            context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.UncachedAddressChainAOB],
                reportedLoc, className, memberName));
        }
    }
}
