/*
 * Quick fix for the MessageFormat diagnostic that deletes the entire property declaration
 * containing the reported span. RegisterCodeFixesAsync walks up from the diagnostic's node to the
 * enclosing property and registers one action, which later removes that property through a
 * DocumentEditor.
 */
using System.Collections.Immutable;
using System.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.Editing;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
namespace PriroTia.Games.Packs.QATool.Analyzers
{
    [ExportCodeFixProvider(LanguageNames.CSharp, Name="MessageFormatCodeFixProvider")]
    [Shared]
    public sealed class MessageFormatCodeFixProvider : CodeFixProvider
    {
        public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create(WarningType.MessageFormat.ToDiagnosticID());

        public override FixAllProvider GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

        public override async Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
            if (root == null) return;
            // Only the first diagnostic in the context is acted on.
            var diag = context.Diagnostics.First();
            var node = root.FindNode(diag.Location.SourceSpan, getInnermostNodeForTie: true);
            // The diagnostic may sit on the property itself or on any node inside it, such as its
            // name or an accessor; outside a property, no fix is offered.
            var propDecl = node.FirstAncestorOrSelf<PropertyDeclarationSyntax>();
            if (propDecl == null) return;
            context.RegisterCodeFix(
                CodeAction.Create(
                    "Remove MessageFormat property",
                    c => RemovePropertyAsync(context.Document, propDecl, c),
                    nameof(MessageFormatCodeFixProvider)),
                diag);
        }

        private static async Task<Document> RemovePropertyAsync(Document document, PropertyDeclarationSyntax property, CancellationToken cancellationToken)
        {
            var editor = await DocumentEditor.CreateAsync(document, cancellationToken).ConfigureAwait(false);
            // KeepExteriorTrivia keeps the property's leading and trailing trivia, so a comment
            // directly above it stays in the file.
            editor.RemoveNode(property, SyntaxRemoveOptions.KeepExteriorTrivia);
            return editor.GetChangedDocument();
        }
    }
}
