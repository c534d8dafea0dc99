/*
 * Offers code fixes for the three login-prompt clash warnings. RegisterCodeFixesAsync maps each
 * diagnostic back to its enclosing type declaration. For the error-handler clash it offers removal
 * of LoginErrorHandler; for Host or Port it offers removal of the clashing property and removal of
 * that flag from the LoginPrompt initializer. Flag removal splits the initializer's chain of |
 * operators into operands, drops those naming the flag, and rebuilds the chain, falling back to
 * LoginPromptType.None when nothing remains. Edits go through DocumentEditor, and actions carry
 * equivalence keys for the batch fixer.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Editing;
using System;
using System.Collections.Immutable;
using System.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace PriroTia.Games.Packs.QATool.Analyzers;

[ExportCodeFixProvider(LanguageNames.CSharp, Name = "LoginPromptClashCodeFixProvider")]
[Shared]
public sealed class LoginPromptClashCodeFixProvider : CodeFixProvider
{
	/// <summary>
	/// These must be the IDs the analyzer reports; ToDiagnosticID turns each WarningType into that
	/// ID.
	/// </summary>
	public override ImmutableArray<string> FixableDiagnosticIds =>
		[WarningType.HostPromptClash.ToDiagnosticID(), WarningType.PortPromptClash.ToDiagnosticID(), WarningType.ErrorHandlerPromptClash.ToDiagnosticID()];

	public override FixAllProvider GetFixAllProvider()
	{
		return WellKnownFixAllProviders.BatchFixer;
	}

	public override async Task RegisterCodeFixesAsync(CodeFixContext context)
	{
		var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
		if (root == null)
			return;

		foreach (Diagnostic diagnostic in context.Diagnostics)
		{
			// The diagnostic may sit on the type, the clashing property or LoginPrompt; walking up
			// from any of them reaches the same type declaration.
			SyntaxNode node = root.FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: true);
			TypeDeclarationSyntax? typeDecl = node.FirstAncestorOrSelf<TypeDeclarationSyntax>();

			if (typeDecl == null)
				continue;

			bool isHost = diagnostic.Id == WarningType.HostPromptClash.ToDiagnosticID();
			bool isPort = diagnostic.Id == WarningType.PortPromptClash.ToDiagnosticID();
			bool isError = diagnostic.Id == WarningType.ErrorHandlerPromptClash.ToDiagnosticID();

			if (!isHost && !isPort && !isError)
				continue;

			if (isError)
			{
				// Only members in this declaration's syntax are searched, so a LoginErrorHandler
				// declared in another part of a partial type gets no fix.
				var errorHandlerProp = typeDecl.Members.OfType<PropertyDeclarationSyntax>()
					.FirstOrDefault(p => p.Identifier.Text == "LoginErrorHandler");

				if (errorHandlerProp != null)
				{
					context.RegisterCodeFix(
						CodeAction.Create(
							title: $"Remove LoginErrorHandler property",
							createChangedDocument: c => RemovePropertyAsync(context.Document, errorHandlerProp, c),
							equivalenceKey: "RemoveLoginErrorHandlerProperty"),
						diagnostic);
				}
			}
			else
			{
				// After the filter above, a non-error diagnostic that is not Host must be Port;
				// the flag name equals the property name, so Port maps to LoginPromptType.Port.
				string propertyName = isHost ? "Host" : "Port";
				string flagName = propertyName;


				var conflictingProp = typeDecl.Members.OfType<PropertyDeclarationSyntax>()
					.FirstOrDefault(p => p.Identifier.Text == propertyName);

				// The property is preferred, and fields are searched only when no LoginPrompt
				// property is declared, matching the analyzer's acceptance of either kind.
				var loginPromptProp = typeDecl.Members.OfType<PropertyDeclarationSyntax>()
					.FirstOrDefault(p => p.Identifier.Text == "LoginPrompt");

				FieldDeclarationSyntax? loginPromptField = null;
				if (loginPromptProp == null)
				{
					loginPromptField = typeDecl.Members.OfType<FieldDeclarationSyntax>()
						.FirstOrDefault(f => f.Declaration.Variables.Any(v => v.Identifier.Text == "LoginPrompt"));
				}


				// Each action is registered on its own, so one Host or Port clash can offer both
				// the property removal and the flag removal.
				if (conflictingProp != null)
				{
					context.RegisterCodeFix(
						CodeAction.Create(
							title: $"Remove {propertyName} property",
							createChangedDocument: c => RemovePropertyAsync(context.Document, conflictingProp, c),
							equivalenceKey: $"Remove{propertyName}Property"),
						diagnostic);
				}


				if (loginPromptProp != null)
				{
					// Same initializer-then-expression-body choice as the analyzer, so the fix
					// reads the same expression the analyzer read.
					var initExpr = loginPromptProp.Initializer?.Value ?? loginPromptProp.ExpressionBody?.Expression;

					if (initExpr != null && ContainsFlag(initExpr, flagName))
					{
						context.RegisterCodeFix(
							CodeAction.Create(
								title: $"Remove {flagName} flag from LoginPrompt",
								createChangedDocument: c => RemoveFlagFromLoginPromptAsync(context.Document, flagName, loginPromptProp, null, c),
								equivalenceKey: $"Remove{flagName}FlagFromLoginPrompt"),
							diagnostic);
					}
				}
				else if (loginPromptField != null)
				{
					var variable = loginPromptField.Declaration.Variables.FirstOrDefault(v => v.Identifier.Text == "LoginPrompt");

					if (variable?.Initializer?.Value is ExpressionSyntax initExpr && ContainsFlag(initExpr, flagName))
					{
						context.RegisterCodeFix(
							CodeAction.Create(
								title: $"Remove {flagName} flag from LoginPrompt",
								createChangedDocument: c => RemoveFlagFromLoginPromptAsync(context.Document, flagName, null, (loginPromptField, variable), c),
								equivalenceKey: $"Remove{flagName}FlagFromLoginPrompt"),
							diagnostic);
					}
				}
			}
		}
	}

	/// <summary>
	/// KeepExteriorTrivia keeps the comments and whitespace around the removed property
	/// declaration.
	/// </summary>
	private static async Task<Document> RemovePropertyAsync(Document document, PropertyDeclarationSyntax prop, System.Threading.CancellationToken cancellationToken)
	{
		DocumentEditor editor = await DocumentEditor.CreateAsync(document, cancellationToken).ConfigureAwait(false);
		editor.RemoveNode(prop, SyntaxRemoveOptions.KeepExteriorTrivia);
		return editor.GetChangedDocument();
	}

	/// <summary>
	/// The property branch wins if both targets are given; with neither, the document comes back
	/// unchanged.
	/// </summary>
	private static async Task<Document> RemoveFlagFromLoginPromptAsync(
		Document document,
		string flagName,
		PropertyDeclarationSyntax? loginPromptProp,
		(FieldDeclarationSyntax Field, VariableDeclaratorSyntax Variable)? loginPromptFieldInfo,
		System.Threading.CancellationToken cancellationToken)
	{
		DocumentEditor editor = await DocumentEditor.CreateAsync(document, cancellationToken).ConfigureAwait(false);

		if (loginPromptProp != null)
		{
			var initExpr = loginPromptProp.Initializer?.Value ?? loginPromptProp.ExpressionBody?.Expression;
			if (initExpr != null)
			{
				ExpressionSyntax newExpr = RemoveFlag(initExpr, flagName);

				// The new expression goes back into the slot it came from, initializer first, in
				// the same order as the ?? above.
				if (loginPromptProp.Initializer?.Value != null)
				{
					editor.ReplaceNode(loginPromptProp, loginPromptProp.WithInitializer(loginPromptProp.Initializer.WithValue(newExpr)));
				}
				else if (loginPromptProp.ExpressionBody != null)
				{
					var newBody = loginPromptProp.ExpressionBody.WithExpression(newExpr);
					editor.ReplaceNode(loginPromptProp, loginPromptProp.WithExpressionBody(newBody));
				}
			}
		}
		else if (loginPromptFieldInfo.HasValue)
		{
			var (field, variable) = loginPromptFieldInfo.Value;

			if (variable.Initializer?.Value is ExpressionSyntax initExpr)
			{
				ExpressionSyntax newExpr = RemoveFlag(initExpr, flagName);
				var newVariable = variable.WithInitializer(variable.Initializer.WithValue(newExpr));
				// The declarator is replaced inside the field first, and then the whole field is
				// swapped, because the editor is given the field node.
				var newField = field.ReplaceNode(variable, newVariable);
				editor.ReplaceNode(field, newField);
			}
		}

		return editor.GetChangedDocument();
	}

	/// <summary>
	/// Same textual test as the analyzer's PromptTypeIncludes, so both agree on when a flag is
	/// present.
	/// </summary>
	private static bool ContainsFlag(ExpressionSyntax expr, string flagName)
	{
		return expr.ToString().Contains($"LoginPromptType.{flagName}");
	}

	/// <summary>
	/// Example: LoginPromptType.Host | LoginPromptType.Port with flag Host flattens to two parts,
	/// keeps only the Port part and returns it alone. With Host as the only part, nothing remains
	/// and the result is LoginPromptType.None.
	/// </summary>
	private static ExpressionSyntax RemoveFlag(ExpressionSyntax expr, string flagName)
	{
		var parts = new System.Collections.Generic.List<ExpressionSyntax>();
		FlattenBitwiseOr(expr, parts);

		var remaining = parts.Where(p => !p.ToString().Contains($"LoginPromptType.{flagName}")).ToList();

		if (remaining.Count == 0)
		{
			return SyntaxFactory.MemberAccessExpression(
				 SyntaxKind.SimpleMemberAccessExpression,
				 SyntaxFactory.IdentifierName("LoginPromptType"),
				 SyntaxFactory.IdentifierName("None"));
		}

		var builder = remaining[0];

		for (int i = 1; i < remaining.Count; i++)
		{
			// Trailing trivia of the left side and leading trivia of the right side are dropped
			// between operands; the finished chain then takes the outer trivia of the original
			// expression.
			builder = SyntaxFactory.BinaryExpression(
				SyntaxKind.BitwiseOrExpression,
				builder.WithoutTrailingTrivia(),
				remaining[i].WithoutLeadingTrivia());
		}

		return builder.WithTriviaFrom(expr);
	}

	private static void FlattenBitwiseOr(ExpressionSyntax expr, System.Collections.Generic.List<ExpressionSyntax> output)
	{
		// Only one layer of parentheses is removed per call, so a doubly parenthesized chain stays
		// a single part.
		expr = expr is ParenthesizedExpressionSyntax paren ? paren.Expression : expr;

		// The left side is visited before the right, so operands keep their source order.
		if (expr is BinaryExpressionSyntax bin && bin.IsKind(SyntaxKind.BitwiseOrExpression))
		{
			FlattenBitwiseOr(bin.Left, output);
			FlattenBitwiseOr(bin.Right, output);
		}
		else
		{
			output.Add(expr);
		}
	}
}
