using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// Common base of the pack analyzers: the descriptor of every warning and the type and
    /// argument helpers they share.
    /// </summary>
    public abstract class PriroTiaAnalyzerBase : DiagnosticAnalyzer
    {
        public const string CATEGORY = "PriroTia";

        protected static readonly IReadOnlyDictionary<WarningType, DiagnosticDescriptor> Rules =
            WarningTypeEx.MESSAGES.ToDictionary(m => m.Key, m => new DiagnosticDescriptor(m.Key.ToDiagnosticID(), m.Value, m.Value, CATEGORY, DiagnosticSeverity.Warning, true));

        public abstract ImmutableArray<WarningType> WarningTypes { get; }

        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => WarningTypes.Select(t => Rules[t]).ToImmutableArray();

        public override void Initialize(AnalysisContext context)
        {
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            context.EnableConcurrentExecution();
        }

        /// <summary>
        /// True when the type, one of its base types or one of its interfaces displays as
        /// fullName; with strict, only the type itself counts.
        /// </summary>
        protected static bool IsAssignableTo(ITypeSymbol type, string fullName, bool strict = false)
        {
            if (strict) return type.ToDisplayString() == fullName;
            for (var t = type; t != null; t = t.BaseType)
                if (t.ToDisplayString() == fullName) return true;
            return type.AllInterfaces.Any(i => i.ToDisplayString() == fullName);
        }

        /// <summary>
        /// True when the type or one of its base types is (a construction of) the type with the
        /// given metadata name, e.g. "PriroTia.Games.PipelinePackBase`1".
        /// </summary>
        protected static bool IsAssignableTo(ITypeSymbol type, Compilation compilation, string metadataName)
        {
            var target = compilation.GetTypeByMetadataName(metadataName);
            if (target == null) return false;
            for (var t = type; t != null; t = t.BaseType)
                if (SymbolEqualityComparer.Default.Equals(t.OriginalDefinition, target)) return true;
            return false;
        }

        /// <summary>
        /// The argument for the named parameter: a "name:" argument, else the positional one;
        /// null when the call leaves it out.
        /// </summary>
        protected static ArgumentSyntax? GetArgument(ArgumentListSyntax? arguments, IMethodSymbol method, string name)
        {
            if (arguments == null) return null;
            var named = arguments.Arguments.FirstOrDefault(a => a.NameColon?.Name.Identifier.Text == name);
            if (named != null) return named;
            for (int i = 0; i < arguments.Arguments.Count && i < method.Parameters.Length; i++)
                if (method.Parameters[i].Name == name && arguments.Arguments[i].NameColon == null) return arguments.Arguments[i];
            return null;
        }

        protected static ArgumentSyntax? GetNamedParameter(BaseObjectCreationExpressionSyntax creation, IMethodSymbol ctor, string name) =>
            GetArgument(creation.ArgumentList, ctor, name);

        protected static string? TryGetStringArgument(ArgumentListSyntax? arguments, string param, IMethodSymbol ctor, SemanticModel model, CancellationToken token) =>
            GetArgument(arguments, ctor, param) is { } argument ? model.GetConstantValue(argument.Expression, token).Value as string : null;

        /// <summary>
        /// True when the object initializer assigns the member; the name is compared ignoring
        /// case, so "duration" finds "Duration = ...".
        /// </summary>
        protected static bool HasInitializerAssignment(InitializerExpressionSyntax? initializer, string name) =>
            initializer != null && initializer.Expressions.OfType<AssignmentExpressionSyntax>()
                .Any(a => a.Left is IdentifierNameSyntax id && string.Equals(id.Identifier.Text, name, System.StringComparison.OrdinalIgnoreCase));

        protected static bool HasNamedArgument(ArgumentListSyntax? arguments, string name) =>
            arguments != null && arguments.Arguments.Any(a => a.NameColon?.Name.Identifier.Text == name);
    }
}
