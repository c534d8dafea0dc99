/*
 * Offers a quick fix for the EffectAlignmentMissing diagnostic that adds an Alignment entry to the
 * flagged Effect creation's object initializer. RegisterCodeFixesAsync finds the creation
 * expression from the diagnostic's span and registers one action. That action runs later with its
 * own cancellation token, rebuilds the creation through a DocumentEditor and returns the changed
 * document. The inserted value is written as plain identifiers, so it only compiles where
 * Alignment, Morality and Orderliness resolve in the edited file.
 */
using System.Collections.Immutable;
using System.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Editing;
namespace PriroTia.Games.Packs.QATool.Analyzers
{
    [ExportCodeFixProvider(LanguageNames.CSharp, Name = "EffectAlignmentCodeFixProvider"), Shared]
    public class EffectAlignmentCodeFixProvider : CodeFixProvider
    {
        /// <summary>
        /// The ID comes from the same WarningType enumeration that EffectDefinition reports with,
        /// so this fixer is offered only for the missing-alignment warning.
        /// </summary>
        public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create(WarningType.EffectAlignmentMissing.ToDiagnosticID());

        /// <summary>
        /// BatchFixer applies the registered action for each diagnostic in scope and merges the
        /// edits, and each fix replaces only its own creation node.
        /// </summary>
        public override FixAllProvider GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

        public override async Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
            if (root == null) return;
            // Only the first diagnostic in the context is used, and the action is registered for
            // that one alone.
            var diagnostic = context.Diagnostics[0];
            var span = diagnostic.Location.SourceSpan;
            // The diagnostic is reported on the whole creation expression, so the inner node is
            // taken (an argument holding only the creation has the same span) and must itself be
            // the creation.
            var node = root.FindNode(span, getInnermostNodeForTie: true);
            var objectCreation = node as BaseObjectCreationExpressionSyntax;
            // If the span resolves to any other kind of node, no fix is offered rather than
            // editing an unrelated node.
            if (objectCreation == null) return;
            // The equivalence key is the class name, which is what groups these actions together
            // for fix-all.
            context.RegisterCodeFix(
                CodeAction.Create(
                    "Add default alignment",
                    c => AddDefaultAlignmentAsync(context.Document, objectCreation, c),
                    nameof(EffectAlignmentCodeFixProvider)),
                diagnostic);
        }

        private async Task<Document> AddDefaultAlignmentAsync(
            Document document,
            BaseObjectCreationExpressionSyntax objectCreation,
            CancellationToken cancellationToken)
        {
            var editor = await DocumentEditor.CreateAsync(document, cancellationToken).ConfigureAwait(false);
            // The cast binds tighter than the addition, so this yields `Alignment =
            // (Alignment)Morality.Neutral + Orderliness.Neutral`, built without any semantic
            // model.
            var alignmentAssignment = SyntaxFactory.AssignmentExpression(
                SyntaxKind.SimpleAssignmentExpression,
                SyntaxFactory.IdentifierName("Alignment"),
                SyntaxFactory.BinaryExpression(
                    SyntaxKind.AddExpression,
                    SyntaxFactory.CastExpression(
                        SyntaxFactory.IdentifierName("Alignment"),
                        SyntaxFactory.MemberAccessExpression(
                            SyntaxKind.SimpleMemberAccessExpression,
                            SyntaxFactory.IdentifierName("Morality"),
                            SyntaxFactory.IdentifierName("Neutral"))),
                    SyntaxFactory.MemberAccessExpression(
                        SyntaxKind.SimpleMemberAccessExpression,
                        SyntaxFactory.IdentifierName("Orderliness"),
                        SyntaxFactory.IdentifierName("Neutral"))));
            // A creation without braces, such as `new Effect("id", "Name")`, gets a fresh empty
            // object initializer, so it becomes `new Effect("id", "Name") { Alignment = ... }`.
            var initializer = objectCreation.Initializer ?? SyntaxFactory.InitializerExpression(SyntaxKind.ObjectInitializerExpression);
            // The new entry is appended after the existing ones, so `{ Duration = d }` becomes `{
            // Duration = d, Alignment = ... }`.
            var newInitializer = initializer.AddExpressions(alignmentAssignment);
            var newObjectCreation = objectCreation.WithInitializer(newInitializer);
            // The replacement is keyed on the original node instance, so objectCreation must come
            // from this document's tree, as it does when the action runs against context.Document.
            editor.ReplaceNode(objectCreation, newObjectCreation);
            return editor.GetChangedDocument();
        }
    }
}
