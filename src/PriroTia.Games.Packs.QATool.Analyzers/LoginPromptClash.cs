/*
 * Flags pack types whose login prompt clashes with members they declare themselves. For each named
 * type that the base class's IsAssignableTo accepts as an ISimpleTCPPack, it looks for a member
 * called LoginPrompt. If there is none, an overriding LoginErrorHandler property is reported. If
 * there is one, PromptTypeIncludes reads the prompt's declared source for the Host and Port flags,
 * and any same-named Host or Port property is reported. Each clash is reported once at the type
 * and once at each member involved, and the code fix walks up from any of those locations to the
 * type.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using System.Collections.Immutable;
using System.Linq;


namespace PriroTia.Games.Packs.QATool.Analyzers
{
	[DiagnosticAnalyzer(LanguageNames.CSharp)]
	public class LoginPromptClash : PriroTiaAnalyzerBase
	{
		/// <summary>
		/// The three warnings this analyzer raises; the Rules lookups below are indexed by these
		/// same values.
		/// </summary>
		public override ImmutableArray<WarningType> WarningTypes { get; } =
			[WarningType.HostPromptClash, WarningType.PortPromptClash, WarningType.ErrorHandlerPromptClash];

		public override void Initialize(AnalysisContext context)
		{
			base.Initialize(context);

			// A partial type is a single symbol, so a type split across files is visited once.
			context.RegisterSymbolAction(AnalyzeSymbol, SymbolKind.NamedType);
		}

		private void AnalyzeSymbol(SymbolAnalysisContext context)
		{
			if (context.Symbol is not INamedTypeSymbol typeSymbol)
				return;

			if (!IsAssignableTo(typeSymbol, "PriroTia.Games.Packs.ISimpleTCPPack", false))
				return;

			// Search for an overriding property with the exact name 'LoginErrorHandler'
			IPropertySymbol? loginErrorHandlerProperty = typeSymbol.GetMembers().OfType<IPropertySymbol>()
				.FirstOrDefault(p => p.Name == "LoginErrorHandler" && p.IsOverride);

			// A property or a field is accepted here, while LoginErrorHandler must be a property.
			// GetMembers returns only members declared on this type, so inherited prompts are not
			// seen.
			var loginPromptSymbol = typeSymbol.GetMembers().FirstOrDefault(m => m.Name == "LoginPrompt" && m.Kind is SymbolKind.Property or SymbolKind.Field);

			// With no LoginPrompt on the type, only the error-handler clash can apply, and the
			// Host and Port checks are skipped.
			if (loginPromptSymbol == null)
			{
				if (loginErrorHandlerProperty != null)
				{
					context.ReportDiagnostic(Diagnostic.Create(
						Rules[WarningType.ErrorHandlerPromptClash],
						typeSymbol.Locations[0]));
					context.ReportDiagnostic(Diagnostic.Create(
						Rules[WarningType.ErrorHandlerPromptClash],
						loginErrorHandlerProperty.Locations.FirstOrDefault()));
				}
				return;
			}

			// Both flags are tested on the same source, so LoginPromptType.Host |
			// LoginPromptType.Port sets both and can raise both warnings.
			bool definesHost = PromptTypeIncludes(context, loginPromptSymbol, "Host");
			bool definesPort = PromptTypeIncludes(context, loginPromptSymbol, "Port");

			if (!(definesHost || definesPort))
				return;


			if (definesHost)
			{
				// Search for any property with the exact name 'Host'
				IPropertySymbol? hostProp = typeSymbol.GetMembers().OfType<IPropertySymbol>()
					.FirstOrDefault(p => p.Name == "Host");

				if (hostProp != null)
				{
					context.ReportDiagnostic(Diagnostic.Create(
						Rules[WarningType.HostPromptClash],
						typeSymbol.Locations[0]));
					context.ReportDiagnostic(Diagnostic.Create(
						Rules[WarningType.HostPromptClash],
						hostProp.Locations.FirstOrDefault()));
					context.ReportDiagnostic(Diagnostic.Create(
						Rules[WarningType.HostPromptClash],
						loginPromptSymbol.Locations.FirstOrDefault()));
				}
			}

			if (definesPort)
			{
				// Search for any property with the exact name 'Port'
				IPropertySymbol? portProp = typeSymbol.GetMembers().OfType<IPropertySymbol>()
					.FirstOrDefault(p => p.Name == "Port");

				if (portProp != null)
				{
					context.ReportDiagnostic(Diagnostic.Create(
						Rules[WarningType.PortPromptClash],
						typeSymbol.Locations[0]));
					context.ReportDiagnostic(Diagnostic.Create(
						Rules[WarningType.PortPromptClash],
						portProp.Locations.FirstOrDefault()));
					context.ReportDiagnostic(Diagnostic.Create(
						Rules[WarningType.PortPromptClash],
						loginPromptSymbol.Locations.FirstOrDefault()));
				}
			}
		}

		/// <summary>
		/// Returns true as soon as one declaration of the prompt has an initializer whose source
		/// text contains "LoginPromptType." followed by the flag. The test is on text, so the
		/// constant's value is never evaluated.
		/// </summary>
		private static bool PromptTypeIncludes(SymbolAnalysisContext context, ISymbol loginPromptSymbol, string flag)
		{
			bool included = false;
			foreach (var syntaxRef in loginPromptSymbol.DeclaringSyntaxReferences)
			{
				var syntax = syntaxRef.GetSyntax(context.CancellationToken);

				if (syntax is PropertyDeclarationSyntax propertyDecl)
				{
					// Covers both "LoginPrompt { get; } = X" and "LoginPrompt => X"; a
					// block-bodied getter gives null and that declaration is skipped.
					var initExpr = propertyDecl.Initializer?.Value ?? propertyDecl.ExpressionBody?.Expression;
					if (initExpr == null || !initExpr.ToString().Contains($"LoginPromptType.{flag}")) continue;
					included = true;
					break;
				}

				// A field's declaring syntax is its variable declarator inside the field declaration.
				if (syntax is VariableDeclaratorSyntax { Parent.Parent: FieldDeclarationSyntax fieldDecl })
				{
					// One field declaration can declare several variables, so the declarator named
					// LoginPrompt is picked from the declaration's list.
					var variable = fieldDecl.Declaration.Variables.FirstOrDefault(v => v.Identifier.Text == "LoginPrompt");

					if (variable?.Initializer?.Value is not ExpressionSyntax fieldInitExpr ||
						!fieldInitExpr.ToString().Contains($"LoginPromptType.{flag}"))
						continue;

					included = true;
					break;
				}
			}

			return included;
		}
	}
}
