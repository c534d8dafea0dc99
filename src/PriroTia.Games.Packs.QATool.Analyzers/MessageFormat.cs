/*
 * Reports each type derived from PipelinePackBase<T> that overrides a MessageFormat property. The
 * warning is placed at the property's first location, and types that only inherit the property are
 * not reported.
 */
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace PriroTia.Games.Packs.QATool.Analyzers;

using static WarningType;

[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class MessageFormat : PriroTiaAnalyzerBase
{
	public override ImmutableArray<WarningType> WarningTypes { get; } = [WarningType.MessageFormat];

	public override void Initialize(AnalysisContext context)
	{
		base.Initialize(context);

		context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
	}

	private void AnalyzeSymbol(SymbolAnalysisContext context)
	{
		if (context.Symbol is not INamedTypeSymbol typeSymbol)
			return;

		// "`1" is the metadata form of a generic type with one type parameter.
		if (!IsAssignableTo(typeSymbol, context.Compilation, "PriroTia.Games.PipelinePackBase`1"))
			return;

		var property = typeSymbol.GetMembers("MessageFormat").OfType<IPropertySymbol>().FirstOrDefault(x => x.IsOverride);
		if (property is null)
			return;

		context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.MessageFormat], property.Locations[0]));
	}
}
