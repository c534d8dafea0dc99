/*
 * Offers quick fixes for three diagnostics about a game definition class: the constant string ID
 * passed to the constructor in its PriroTia.Common Game property, the class name, and the last
 * segment of its PriroTia.Games.Packs namespace. RegisterCodeFixesAsync locates the class, reads
 * the ID and the namespace part, and works out which of them disagree. When both the class name
 * and the namespace disagree with the ID, it offers three unify actions that rewrite all three
 * through ApplyUnifiedAsync. Otherwise it offers fixes for one pair at a time. The helpers do
 * either a syntax replacement in one document or a solution-wide rename.
 */
using System;
using System.Collections.Immutable;
using System.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Rename;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// The class holds only a static readonly field and no per-request state, which fits the Shared
    /// export where one instance serves every request.
    /// </summary>
    [ExportCodeFixProvider(LanguageNames.CSharp, Name = nameof(GameDefinitionCodeFixProvider)), Shared]
    public sealed class GameDefinitionCodeFixProvider : CodeFixProvider
    {
        /// <summary>
        /// The diagnostic IDs this provider answers; the same three IDs are used below to pick each
        /// diagnostic out of the context.
        /// </summary>
        private static readonly ImmutableArray<string> IDS =
            [
                WarningType.BadGameID.ToDiagnosticID(),
                WarningType.ClassNameIDMismatch.ToDiagnosticID(),
                WarningType.NamespaceIDMismatch.ToDiagnosticID(),
            ];

        public override ImmutableArray<string> FixableDiagnosticIds => IDS;

        /// <summary>
        /// BatchFixer groups fixes by equivalence key, so every registered action carries a
        /// distinct key.
        /// </summary>
        public override FixAllProvider? GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

        public override async Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
            if (root == null) return;

            ClassDeclarationSyntax? classDecl = null;
            // The first diagnostic whose span maps to a node inside a class decides which class is
            // fixed; diagnostics outside any class are skipped.
            foreach (var diag in context.Diagnostics)
            {
                // getInnermostNodeForTie picks the deepest node when several share the same span.
                if (root.FindNode(diag.Location.SourceSpan, getInnermostNodeForTie: true) is not { } node) continue;
                if ((classDecl = node.FirstAncestorOrSelf<ClassDeclarationSyntax>()) is null) continue;
                break;
            }
            if (classDecl is null) return;

            var semanticModel = await context.Document.GetSemanticModelAsync(context.CancellationToken).ConfigureAwait(false);
            if (semanticModel == null) return;

            // For a partial class the declared symbol is the merged type, so GetMembers also sees
            // a Game property declared in another part.
            if (semanticModel.GetDeclaredSymbol(classDecl, context.CancellationToken) is not { } typeSymbol) return;

            // The property is matched by its name, its type name and the namespace string, and the
            // first match wins.
            var gameProp = typeSymbol.GetMembers().OfType<IPropertySymbol>()
                .FirstOrDefault(p => p.Name == "Game" && p.Type is INamedTypeSymbol { Name: "Game" } gt &&
                    gt.ContainingNamespace?.ToDisplayString() == "PriroTia.Common");

            string? currentGameID = null;
            ArgumentSyntax? gameIDArgNode = null;
            if (gameProp is not null && gameProp.DeclaringSyntaxReferences.Length > 0)
            {
                // Only an initializer of the form "new Game(...)" or target-typed "new(...)" is
                // recognised. An expression-bodied or getter-based property yields no ID. The
                // property may sit in another file of a partial class, so that tree's model is used.
                if (await gameProp.DeclaringSyntaxReferences[0].GetSyntaxAsync(context.CancellationToken) is
                    PropertyDeclarationSyntax { Initializer.Value: BaseObjectCreationExpressionSyntax creation } &&
                    semanticModel.Compilation.GetSemanticModel(creation.SyntaxTree) is var propModel &&
                    propModel.GetSymbolInfo(creation, context.CancellationToken).Symbol is IMethodSymbol ctor &&
                    GetNamedParameter(creation, ctor, "id") is { } idArg)
                {
                    gameIDArgNode = idArg;
                    // Only a compile-time constant counts, such as a literal or a const field. A
                    // null literal or an interpolated string leaves currentGameID null.
                    var val = propModel.GetConstantValue(idArg.Expression, context.CancellationToken);
                    if (val.HasValue && val.Value is string s) currentGameID = s;
                }
            }
            // Without a readable ID there is nothing to compare against, so no fix is offered, not
            // even for BadGameID.
            if (currentGameID is null) return;

            // The nearest enclosing namespace is used, block or file-scoped. With nested
            // namespaces only the innermost name is matched.
            var nsDecl = classDecl.FirstAncestorOrSelf<BaseNamespaceDeclarationSyntax>();
            string? namespaceGamePart = null;
            if (nsDecl?.Name is { } nsName)
            {
                // Take the last segment after "PriroTia.Games.Packs.", allowing any prefix
                // before it. For "Foo.PriroTia.Games.Packs.MyGame" the game part is "MyGame".
                // Nested segments after it make the match fail.
                var m = System.Text.RegularExpressions.Regex.Match(nsName.ToString(),
                    @"(?:^|.*\.)PriroTia\.Games\.Packs\.([A-Za-z_][A-Za-z0-9_]*)$");
                if (m.Success) namespaceGamePart = m.Groups[1].Value;
            }

            var className = typeSymbol.Name;
            // Example: ID "my-game" fails the check, so neither mismatch flag can be set and only
            // the BadGameID fix remains possible.
            bool gIdValid = IsValidIdentifier(currentGameID);
            bool clsValid = IsValidIdentifier(className);
            bool nsValid = namespaceGamePart is not null && IsValidIdentifier(namespaceGamePart);

            // A mismatch needs both sides to be valid identifiers. Class "Chess" with ID "Chess"
            // and namespace "PriroTia.Games.Packs.Checkers" gives cMismatch false and nMismatch
            // true.
            bool cMismatch = gIdValid && clsValid && className != currentGameID;
            bool nMismatch = gIdValid && nsValid && namespaceGamePart != currentGameID;

            // Each lookup is null when the context lacks that diagnostic, and fixes tied to a
            // missing diagnostic are not registered.
            var diags = context.Diagnostics.ToArray();
            var badGameIDDiag = diags.FirstOrDefault(d => d.Id == WarningType.BadGameID.ToDiagnosticID());
            var classMismatchDiag = diags.FirstOrDefault(d => d.Id == WarningType.ClassNameIDMismatch.ToDiagnosticID());
            var nsMismatchDiag = diags.FirstOrDefault(d => d.Id == WarningType.NamespaceIDMismatch.ToDiagnosticID());
            var allDiags = diags.ToImmutableArray();

            // Both flags true means the ID, class name and namespace part are all valid. Each
            // unify action rewrites all three and is registered against every diagnostic in the
            // context, so no separate BadGameID fix is added here.
            if (cMismatch && nMismatch)
            {
                if (nsValid && gameIDArgNode != null)
                    context.RegisterCodeFix(CodeAction.Create(
                        $"Unify to namespace '{namespaceGamePart}'",
                        c => ApplyUnifiedAsync(context.Document, typeSymbol, classDecl!, gameIDArgNode!, nsDecl, namespaceGamePart!, c),
                        equivalenceKey: "UnifyNamespace"), allDiags);

                if (gIdValid && gameIDArgNode != null)
                    context.RegisterCodeFix(CodeAction.Create(
                        $"Unify to game ID '{currentGameID}'",
                        c => ApplyUnifiedAsync(context.Document, typeSymbol, classDecl!, gameIDArgNode!, nsDecl, currentGameID!, c),
                        equivalenceKey: "UnifyGameID"), allDiags);

                if (clsValid && gameIDArgNode != null)
                    context.RegisterCodeFix(CodeAction.Create(
                        $"Unify to class name '{className}'",
                        c => ApplyUnifiedAsync(context.Document, typeSymbol, classDecl!, gameIDArgNode!, nsDecl, className, c),
                        equivalenceKey: "UnifyClassName"), allDiags);
            }
            else
            {
                // At most one mismatch flag is true on this branch, and each fix here touches only
                // one of the two names involved.
                if (cMismatch)
                {
                    // The rename runs over the whole solution, so references to the class
                    // elsewhere are updated as well.
                    if (gIdValid && classMismatchDiag != null)
                        context.RegisterCodeFix(CodeAction.Create(
                            $"Rename class to '{currentGameID}'",
                            c => RenameClassAsync(context.Document, typeSymbol, currentGameID!, c),
                            equivalenceKey: "ClassToGameID"), classMismatchDiag);

                    if (clsValid && gameIDArgNode != null && classMismatchDiag != null)
                        context.RegisterCodeFix(CodeAction.Create(
                            $"Change game ID to '{className}'",
                            c => ChangeGameIDAsync(context.Document, gameIDArgNode!, className, c),
                            equivalenceKey: "GameIDToClass"), classMismatchDiag);
                }

                if (nMismatch)
                {
                    if (gIdValid && nsDecl != null && nsMismatchDiag != null)
                    {
                        // The whole namespace is replaced, so any prefix before
                        // "PriroTia.Games.Packs." is dropped.
                        var expectedNS = "PriroTia.Games.Packs." + currentGameID;
                        context.RegisterCodeFix(CodeAction.Create(
                            $"Change namespace to '{expectedNS}'",
                            c => ChangeNamespaceAsync(context.Document, nsDecl!, expectedNS, c),
                            equivalenceKey: "NamespaceToGameID"), nsMismatchDiag);
                    }

                    if (nsValid && gameIDArgNode != null && nsMismatchDiag != null)
                        context.RegisterCodeFix(CodeAction.Create(
                            $"Change game ID to '{namespaceGamePart}'",
                            c => ChangeGameIDAsync(context.Document, gameIDArgNode!, namespaceGamePart!, c),
                            equivalenceKey: "GameIDToNamespace"), nsMismatchDiag);
                }

                // The bad ID is replaced with the class name, which must itself be a valid
                // identifier.
                if (badGameIDDiag != null && gameIDArgNode != null && clsValid)
                {
                    context.RegisterCodeFix(CodeAction.Create(
                        $"Change game ID to '{className}'",
                        c => ChangeGameIDAsync(context.Document, gameIDArgNode!, className, c),
                        equivalenceKey: "FixBadGameID"), badGameIDDiag);
                }
            }
        }

        /// <summary>
        /// The argument keeps its name colon, if any, and only its expression becomes a new string
        /// literal. The returned document may differ from the one passed in.
        /// </summary>
        private static async Task<Document> ChangeGameIDAsync(Document document, ArgumentSyntax gameIDArg, string newValue, CancellationToken ct)
        {
            // The ID is written in the file that holds it, which for a partial class may be
            // another file of the project.
            document = document.Project.GetDocument(gameIDArg.SyntaxTree)!;
            var root = await document.GetSyntaxRootAsync(ct).ConfigureAwait(false);
            if (root == null) return document;
            var literal = SyntaxFactory.LiteralExpression(SyntaxKind.StringLiteralExpression, SyntaxFactory.Literal(newValue));
            var newArg = gameIDArg.WithExpression(literal);
            // ReplaceNode finds gameIDArg by node identity, so the argument must come from the
            // same unedited tree as root.
            var newRoot = root.ReplaceNode(gameIDArg, newArg);
            return document.WithSyntaxRoot(newRoot);
        }

        /// <summary>
        /// Default SymbolRenameOptions leave file names, strings and comments unchanged; the
        /// declarations in every part and the references are renamed.
        /// </summary>
        private static async Task<Solution> RenameClassAsync(Document document, INamedTypeSymbol typeSymbol, string newName, CancellationToken ct)
        {
            return await Renamer.RenameSymbolAsync(document.Project.Solution, typeSymbol,
                new SymbolRenameOptions(), newName, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Only this declaration's name is replaced, and its members stay as they are. Using
        /// directives and qualified names elsewhere are not touched.
        /// </summary>
        private static async Task<Document> ChangeNamespaceAsync(Document document, BaseNamespaceDeclarationSyntax nsDecl, string newNamespace, CancellationToken ct)
        {
            var root = await document.GetSyntaxRootAsync(ct).ConfigureAwait(false);
            if (root == null) return document;
            // ParseName turns the dotted string into a qualified name node.
            var newName = SyntaxFactory.ParseName(newNamespace);
            var newDecl = nsDecl.WithName(newName);
            var newRoot = root.ReplaceNode(nsDecl, newDecl);
            return document.WithSyntaxRoot(newRoot);
        }

        private static async Task<Solution> ApplyUnifiedAsync(Document document, INamedTypeSymbol typeSymbol,
            ClassDeclarationSyntax classDecl, ArgumentSyntax gameIDArg, BaseNamespaceDeclarationSyntax? nsDecl, string unified, CancellationToken ct)
        {
            // Order matters. The ID and namespace edits are plain syntax replacements, the ID in
            // its own file and the namespace in this document. The solution-wide rename runs last,
            // so its result carries both earlier edits.
            var doc = await ChangeGameIDAsync(document, gameIDArg, unified, ct).ConfigureAwait(false);
            // If the ID was in another file, doc now points there; this fetches the class's own
            // file from the updated solution.
            doc = doc.Project.GetDocument(document.Id)!;
            if (nsDecl != null)
            {
                var updatedRoot = await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
                // nsDecl belongs to the old tree, so the matching node in the new tree is found by
                // its start position. The ID argument lies after the namespace start, so editing
                // it in the same file does not shift that position.
                var currentNsDecl = updatedRoot?.DescendantNodes().OfType<BaseNamespaceDeclarationSyntax>()
                                      .FirstOrDefault(ns => ns.SpanStart == nsDecl.SpanStart)
                                      ?? nsDecl;
                doc = await ChangeNamespaceAsync(doc, currentNsDecl, "PriroTia.Games.Packs." + unified, ct).ConfigureAwait(false);
            }
            // The rename is skipped when the class already carries the unified name.
            if (typeSymbol.Name != unified)
            {
                var freshRoot = await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
                // The class is found again by its old name in the edited tree. Its symbol is then
                // taken from the updated compilation, so the rename starts from a solution that
                // already holds both edits.
                var freshDecl = freshRoot?.DescendantNodes().OfType<ClassDeclarationSyntax>()
                                  .FirstOrDefault(c => c.Identifier.Text == typeSymbol.Name)
                                  ?? classDecl;
                var freshModel = await doc.GetSemanticModelAsync(ct).ConfigureAwait(false);
                var freshSymbol = freshModel?.GetDeclaredSymbol(freshDecl, ct);
                if (freshSymbol != null)
                    return await Renamer.RenameSymbolAsync(doc.Project.Solution, freshSymbol,
                        new SymbolRenameOptions(), unified, ct).ConfigureAwait(false);
            }
            return doc.Project.Solution;
        }

        private static bool IsValidIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (!SyntaxFacts.IsIdentifierStartCharacter(value[0])) return false;
            for (int i = 1; i < value.Length; i++)
                if (!SyntaxFacts.IsIdentifierPartCharacter(value[i])) return false;
            return true;
        }

        /// <summary>
        /// A named argument such as id: "Chess" is preferred. Otherwise the argument at the same
        /// index as the parameter is used, so new Game(title, "Chess") with parameters (name, id)
        /// returns the second argument.
        /// </summary>
        private static ArgumentSyntax? GetNamedParameter(BaseObjectCreationExpressionSyntax creation, IMethodSymbol ctor, string name)
        {
            if (creation.ArgumentList is null) return null;
            foreach (var arg in creation.ArgumentList.Arguments)
                if (arg.NameColon is { Name: SimpleNameSyntax { Identifier: var sid } } && sid.Text == name) return arg;
            for (int i = 0, n = creation.ArgumentList.Arguments.Count; i < n && i < ctor.Parameters.Length; i++)
                if (ctor.Parameters[i].Name == name) return creation.ArgumentList.Arguments[i];
            return null;
        }
    }
}
