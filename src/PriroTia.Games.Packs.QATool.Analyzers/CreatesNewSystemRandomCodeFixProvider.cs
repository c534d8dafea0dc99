/*
 * A Roslyn code fix for the diagnostic derived from WarningType.CreatesNewSystemRandom, which
 * swaps the flagged object creation for an RNG expression, written as "RNG" or as "this.RNG" when
 * RNG already names a parameter, property or variable declarator in the scanned scope.
 * RegisterCodeFixesAsync locates the creation under the diagnostic span and offers a plain
 * replacement, plus an inline-and-remove variant when the creation is the sole initializer of a
 * local or a field. The inline variants rewrite later uses of the declared name, remove the
 * declaration and then pass the whole root through RngNormalizer. The fix-all provider runs the
 * same logic on one DocumentEditor per syntax tree, preferring removal and falling back to
 * replacement.
 */
using System;
using System.Collections.Generic;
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
using Microsoft.CodeAnalysis.Editing;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// Shared makes one provider instance serve every request; that works because all of its state
    /// is static and read-only.
    /// </summary>
    [ExportCodeFixProvider(LanguageNames.CSharp, Name = "CreatesNewSystemRandomCodeFixProvider"), Shared]
    public class CreatesNewSystemRandomCodeFixProvider : CodeFixProvider
    {
        /// <summary>
        /// Computed once from the WarningType. Both FixableDiagnosticIds and the fix-all filter
        /// compare against it, so it has to equal the ID the analyzer reports, or no fix is ever
        /// offered.
        /// </summary>
        private static readonly string DIAGNOSTIC_ID = WarningTypeEx.ToDiagnosticID(WarningType.CreatesNewSystemRandom);

        public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create(DIAGNOSTIC_ID);

        /// <summary>
        /// The custom provider ignores the equivalence key of the action that was invoked, so
        /// running fix-all from any of the three actions gives the same removal-preferring result.
        /// </summary>
        public override FixAllProvider GetFixAllProvider() => RemovalPreferredFixAllProvider.Instance;

        public override async Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            // Only the first diagnostic is read, and every action below is registered against it.
            Diagnostic diagnostic = context.Diagnostics.First();
            Microsoft.CodeAnalysis.Text.TextSpan diagnosticSpan = diagnostic.Location.SourceSpan;

            SyntaxNode root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
            // Without a syntax root there is nothing to search, so no action is registered.
            if (root == null)
            {
                return;
            }

            // A span outside the root throws; the diagnostic comes from this document, so it fits.
            SyntaxNode node = root.FindNode(diagnosticSpan, getInnermostNodeForTie: false);
            // FindNode with getInnermostNodeForTie false returns the outermost node sharing the
            // span, which can be a wrapper such as an argument around the creation. The descendant
            // search then takes the first creation inside it.
            ObjectCreationExpressionSyntax creation = node as ObjectCreationExpressionSyntax
                ?? node.DescendantNodesAndSelf().OfType<ObjectCreationExpressionSyntax>().FirstOrDefault();
            // If the span holds no creation, no action is offered at all.
            if (creation == null)
            {
                return;
            }

            // primary, safe replacement
            context.RegisterCodeFix(
                CodeAction.Create(
                    "Replace with RNG property",
                    _ => ReplaceWithRngAsync(context.Document, root, creation),
                    equivalenceKey: "CreatesNewSystemRandomCodeFixProvider_Replace"),
                diagnostic);

            // removal variants when the initializer is simple
            SyntaxNode parent = creation.Parent;
            // Offered only when the creation is the entire initializer of the only declarator in a
            // local declaration statement. "var r = new Random();" qualifies, but "Random a = new
            // Random(), b = null;" does not, and neither does "new Random().Next()", whose parent
            // is not an EqualsValueClause. A direct parent block is not checked here;
            // InlineAndRemoveLocalAsync returns the document unchanged without one.
            if (parent is EqualsValueClauseSyntax
                && parent.Parent is VariableDeclaratorSyntax declarator
                && declarator.Parent is VariableDeclarationSyntax declaration
                && declaration.Parent is LocalDeclarationStatementSyntax localDecl
                && declaration.Variables.Count == 1)
            {
                context.RegisterCodeFix(
                    CodeAction.Create(
                        "Use RNG property (remove local variable)",
                        _ => InlineAndRemoveLocalAsync(context.Document, root, localDecl, declarator.Identifier.ValueText),
                        equivalenceKey: "CreatesNewSystemRandomCodeFixProvider_InlineLocal"),
                    diagnostic);
            }

            // The same shape for a field, for example "private Random rng = new Random(seed);". In
            // every variant the creation's arguments, such as seed, disappear along with it.
            if (parent is EqualsValueClauseSyntax
                && parent.Parent is VariableDeclaratorSyntax fieldDecl
                && fieldDecl.Parent is VariableDeclarationSyntax fieldVarDecl
                && fieldVarDecl.Parent is FieldDeclarationSyntax fieldStatement
                && fieldVarDecl.Variables.Count == 1)
            {
                context.RegisterCodeFix(
                    CodeAction.Create(
                        "Use RNG property (remove field)",
                        _ => InlineAndRemoveFieldAsync(context.Document, root, fieldStatement, fieldDecl.Identifier.ValueText),
                        equivalenceKey: "CreatesNewSystemRandomCodeFixProvider_InlineField"),
                    diagnostic);
            }
        }

        /// <summary>
        /// Only the creation expression changes. The declaration and its type stay, so "Random r =
        /// new Random();" becomes "Random r = RNG;", or "this.RNG" where the member names RNG too.
        /// </summary>
        private static Task<Document> ReplaceWithRngAsync(Document document, SyntaxNode root, ObjectCreationExpressionSyntax creation)
        {
            // The conflict scan covers only the nearest enclosing member declaration. For a field
            // initializer that member is the field declaration itself, so a field named RNG leads
            // to "this.RNG". No normalizer pass runs in this action, so other "this.RNG" or
            // "RNG?." text in the file stays as it is.
            SyntaxNode newExpression = CreateRngExpression(HasRngNameConflict(creation.FirstAncestorOrSelf<MemberDeclarationSyntax>(), null)).WithTriviaFrom(creation);
            // This works on the root captured when the action was registered, and the action's
            // cancellation token is not used.
            SyntaxNode newRoot = root.ReplaceNode(creation, newExpression);
            return Task.FromResult(document.WithSyntaxRoot(newRoot));
        }

        private static Task<Document> InlineAndRemoveLocalAsync(Document document, SyntaxNode root, LocalDeclarationStatementSyntax localDecl, string identifier)
        {
            // A declaration that is not directly inside a block, such as one in a switch section,
            // leaves the document unchanged, so the action does nothing there.
            if (!(localDecl.Parent is BlockSyntax block))
            {
                return Task.FromResult(document);
            }

            // The index limits the search to statements after the declaration, because earlier
            // ones cannot refer to the local.
            int index = block.Statements.IndexOf(localDecl);
            if (index < 0)
            {
                return Task.FromResult(document);
            }

            // Excluding the declaration being removed means that "var RNG = new Random();" does
            // not, by itself, force "this.RNG".
            bool nameConflict = HasRngNameConflict(block.FirstAncestorOrSelf<MemberDeclarationSyntax>(), localDecl);

            // Matching is by text, not by symbol. Any identifier with that name in a later
            // statement, including ones in nested blocks and lambdas and a member name in "obj.r",
            // is replaced.
            List<IdentifierNameSyntax> identifierUses = block.Statements
                .Skip(index + 1)
                .SelectMany(s => s.DescendantNodes().OfType<IdentifierNameSyntax>())
                .Where(id => id.Identifier.ValueText == identifier)
                .ToList();

            var memberAccessUses = new List<SyntaxNode>();
            var simpleUses = new List<IdentifierNameSyntax>();
            // For "this.x", the whole member access is queued so that it becomes a single RNG
            // expression. Other matches replace just the identifier.
            foreach (IdentifierNameSyntax u in identifierUses)
            {
                if (u.Parent is MemberAccessExpressionSyntax ma && ma.Expression is ThisExpressionSyntax && ma.Name == u)
                {
                    memberAccessUses.Add(ma);
                }
                else
                {
                    simpleUses.Add(u);
                }
            }

            // Each ReplaceNodes call returns a new tree. Tracking lets GetCurrentNodes and
            // GetCurrentNode find the original nodes in that tree; without it, the second
            // replacement and the removal would refer to nodes from the old tree.
            SyntaxNode newRoot = root.TrackNodes(simpleUses.Concat<SyntaxNode>(memberAccessUses).Concat(new SyntaxNode[] { localDecl }));
            if (simpleUses.Count > 0)
            {
                // Trivia is copied from the node being replaced so that surrounding spacing and
                // comments stay in place.
                newRoot = newRoot.ReplaceNodes(newRoot.GetCurrentNodes(simpleUses), (orig, _) => CreateRngExpression(nameConflict).WithTriviaFrom(orig));
            }
            if (memberAccessUses.Count > 0)
            {
                newRoot = newRoot.ReplaceNodes(newRoot.GetCurrentNodes(memberAccessUses), (orig, _) => CreateRngExpression(nameConflict).WithTriviaFrom(orig));
            }

            // The declaration is removed only after the replacements. KeepExteriorTrivia keeps any
            // comment or blank line that sits outside the statement.
            newRoot = newRoot.RemoveNode(newRoot.GetCurrentNode(localDecl), SyntaxRemoveOptions.KeepExteriorTrivia);
            // This runs after every replacement. When nothing in the file is named RNG it strips
            // "this." from RNG, and it also turns "RNG?.X" into "RNG.X".
            newRoot = NormalizeRngUsage(newRoot, HasRngNameConflict(newRoot, null));

            return Task.FromResult(document.WithSyntaxRoot(newRoot));
        }

        private static Task<Document> InlineAndRemoveFieldAsync(Document document, SyntaxNode root, FieldDeclarationSyntax fieldStatement, string identifier)
        {
            // Only fields declared directly in a class, struct, record or interface declaration
            // are handled; otherwise the document is returned unchanged.
            if (!(fieldStatement.Parent is TypeDeclarationSyntax typeDecl))
            {
                return Task.FromResult(document);
            }

            // The whole type is scanned for conflicts, leaving out the field statement that is
            // about to be removed.
            bool nameConflict = HasRngNameConflict(typeDecl, fieldStatement);

            // Every identifier in the type with the field's name is collected, except those in the
            // field statement itself. This includes nested types and same-named locals or
            // parameters, since matching is by text. Uses outside this type declaration are not
            // touched.
            List<IdentifierNameSyntax> references = typeDecl.DescendantNodes()
                .OfType<IdentifierNameSyntax>()
                .Where(id => id.Identifier.ValueText == identifier && !fieldStatement.Span.Contains(id.Span))
                .ToList();

            var memberAccessUses = new List<SyntaxNode>();
            var simpleUses = new List<IdentifierNameSyntax>();
            foreach (IdentifierNameSyntax u in references)
            {
                if (u.Parent is MemberAccessExpressionSyntax ma && ma.Expression is ThisExpressionSyntax && ma.Name == u)
                {
                    memberAccessUses.Add(ma);
                }
                else
                {
                    simpleUses.Add(u);
                }
            }

            // Tracking is needed here for the same reason as in the local variant: each
            // replacement returns a new tree, and the removal has to find the field in it.
            SyntaxNode newRoot = root.TrackNodes(simpleUses.Concat<SyntaxNode>(memberAccessUses).Concat(new SyntaxNode[] { fieldStatement }));
            if (simpleUses.Count > 0)
            {
                newRoot = newRoot.ReplaceNodes(newRoot.GetCurrentNodes(simpleUses), (orig, _) => CreateRngExpression(nameConflict).WithTriviaFrom(orig));
            }
            if (memberAccessUses.Count > 0)
            {
                newRoot = newRoot.ReplaceNodes(newRoot.GetCurrentNodes(memberAccessUses), (orig, _) => CreateRngExpression(nameConflict).WithTriviaFrom(orig));
            }

            newRoot = newRoot.RemoveNode(newRoot.GetCurrentNode(fieldStatement), SyntaxRemoveOptions.KeepExteriorTrivia);
            // The conflict is recomputed after the removal. For example, removing "Random RNG =
            // new Random();" can clear the only conflict, so every "this.RNG" then becomes "RNG".
            newRoot = NormalizeRngUsage(newRoot, HasRngNameConflict(newRoot, null));

            return Task.FromResult(document.WithSyntaxRoot(newRoot));
        }

        // verifies if RNG is already in scope so we don't shadow it if found previously
        private static bool HasRngNameConflict(SyntaxNode scopeRoot, SyntaxNode excludeNode)
        {
            // The scan returns true on the first match. It checks parameters, then properties,
            // then variable declarators (locals and fields) inside scopeRoot. Methods, and members
            // outside scopeRoot such as base classes, are not considered. For example, "void F(int
            // RNG)" anywhere in the scope gives true.
            foreach (ParameterSyntax p in scopeRoot.DescendantNodes().OfType<ParameterSyntax>())
            {
                if (p.Identifier.ValueText == "RNG") return true;
            }

            foreach (PropertyDeclarationSyntax prop in scopeRoot.DescendantNodes().OfType<PropertyDeclarationSyntax>())
            {
                if (prop.Identifier.ValueText == "RNG") return true;
            }

            foreach (VariableDeclaratorSyntax d in scopeRoot.DescendantNodes().OfType<VariableDeclaratorSyntax>())
            {
                // Declarators inside excludeNode are skipped, by span containment, so the
                // declaration being removed does not count against itself.
                if (excludeNode != null && excludeNode.Span.Contains(d.Span)) continue;
                if (d.Identifier.ValueText == "RNG") return true;
            }

            return false;
        }

        /// <summary>
        /// false gives the bare "RNG", and true gives "this.RNG", which gets past a parameter or
        /// local of that name. Neither form is checked against a declared RNG member.
        /// </summary>
        private static ExpressionSyntax CreateRngExpression(bool conflict)
        {
            if (!conflict)
            {
                return SyntaxFactory.IdentifierName("RNG");
            }
            return SyntaxFactory.MemberAccessExpression(
                SyntaxKind.SimpleMemberAccessExpression,
                SyntaxFactory.ThisExpression(),
                SyntaxFactory.IdentifierName("RNG"));
        }

        // preserves this.RNG vs RNG distinction when required
        private static SyntaxNode NormalizeRngUsage(SyntaxNode root, bool conflict)
        {
            // keepThis follows conflict: when RNG is taken, "this." is kept. Collapsing
            // null-conditional access on RNG happens either way, anywhere in the document.
            var rewriter = new RngNormalizer(conflict);
            return rewriter.Visit(root);
        }

        // removal-preferring fix-all provider
        private sealed class RemovalPreferredFixAllProvider : FixAllProvider
        {
            /// <summary>
            /// A single stateless instance, returned by GetFixAllProvider.
            /// </summary>
            public static readonly FixAllProvider Instance = new RemovalPreferredFixAllProvider();

            public override IEnumerable<FixAllScope> GetSupportedFixAllScopes()
            {
                // Fix-all is supported at document, project and solution scope.
                return new[] { FixAllScope.Document, FixAllScope.Project, FixAllScope.Solution };
            }

            public override async Task<CodeAction> GetFixAsync(FixAllContext context)
            {
                // Project-level diagnostics have no source location, so the filter drops them
                // along with any diagnostic that has another ID.
                IEnumerable<Diagnostic> allDiagnostics = await CollectDiagnosticsAsync(context).ConfigureAwait(false);
                Diagnostic[] targeted = allDiagnostics
                    .Where(d => d.Id == DIAGNOSTIC_ID && d.Location != null && d.Location.IsInSource && d.Location.SourceTree != null)
                    .ToArray();

                if (targeted.Length == 0)
                {
                    // Returning null means no fix-all action is offered.
                    return null;
                }

                return CodeAction.Create(
                    "Replace new System.Random with RNG (prefer removing declarations)",
                    async ct =>
                    {
                        // Each tree appears in only one group. Its document is therefore fetched
                        // from newSolution before that document changes, so GetDocument(tree)
                        // still finds it.
                        Solution newSolution = context.Solution;
                        IEnumerable<IGrouping<SyntaxTree, Diagnostic>> groups = targeted.GroupBy(d => d.Location.SourceTree);

                        foreach (IGrouping<SyntaxTree, Diagnostic> treeGroup in groups)
                        {
                            SyntaxTree tree = treeGroup.Key;
                            Document document = newSolution.GetDocument(tree);
                            if (document == null)
                            {
                                continue;
                            }

                            // Nodes found in root are passed to the editor, which matches them
                            // against the tree it was created from.
                            DocumentEditor editor = await DocumentEditor.CreateAsync(document, ct).ConfigureAwait(false);
                            SyntaxNode root = await document.GetSyntaxRootAsync(ct).ConfigureAwait(false);
                            if (root == null)
                            {
                                continue;
                            }

                            // process back-to-front to preserve spans
                            foreach (Diagnostic diagnostic in treeGroup.OrderByDescending(d => d.Location.SourceSpan.Start))
                            {
                                // The node covering the span; the creation search then takes the
                                // first creation inside it.
                                SyntaxNode node = root.FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: false);
                                // This is the same creation lookup as in RegisterCodeFixesAsync.
                                ObjectCreationExpressionSyntax creation = node as ObjectCreationExpressionSyntax
                                    ?? node.DescendantNodesAndSelf().OfType<ObjectCreationExpressionSyntax>().FirstOrDefault();
                                if (creation == null)
                                {
                                    continue;
                                }

                                // The removal variant comes first. false means the creation is not
                                // the sole initializer of a local in a block or of a field in a
                                // type, so a plain replacement is recorded instead.
                                if (!TryApplyRemovalVariant(editor, creation))
                                {
                                    // Here the conflict scan covers the whole document, wider than
                                    // the single-member scope the plain replace action uses. A
                                    // parameter named RNG anywhere in the file therefore yields
                                    // "this.RNG".
                                    bool nameConflict = CreatesNewSystemRandomCodeFixProvider.HasRngNameConflict(root, null);
                                    editor.ReplaceNode(creation, CreateRngExpression(nameConflict).WithTriviaFrom(creation));
                                }
                            }

                            SyntaxNode changedRoot = editor.GetChangedRoot();
                            // This is recomputed on the edited root, because removed declarations
                            // may have held the only RNG name. It then decides whether "this."
                            // survives normalization.
                            bool conflict = CreatesNewSystemRandomCodeFixProvider.HasRngNameConflict(changedRoot, null);
                            changedRoot = NormalizeRngUsage(changedRoot, conflict);
                            newSolution = newSolution.WithDocumentSyntaxRoot(document.Id, changedRoot);
                        }

                        return newSolution;
                    },
                    "CreatesNewSystemRandom_FixAll");
            }

            private static async Task<IEnumerable<Diagnostic>> CollectDiagnosticsAsync(FixAllContext context)
            {
                var list = new List<Diagnostic>();
                // Project and solution scope gather project-level diagnostics and each document's
                // diagnostics. Document scope gathers only the current document's.
                switch (context.Scope)
                {
                    case FixAllScope.Document:
                        list.AddRange(await context.GetDocumentDiagnosticsAsync(context.Document).ConfigureAwait(false));
                        break;
                    case FixAllScope.Project:
                        list.AddRange(await context.GetProjectDiagnosticsAsync(context.Project).ConfigureAwait(false));
                        foreach (Document d in context.Project.Documents)
                        {
                            list.AddRange(await context.GetDocumentDiagnosticsAsync(d).ConfigureAwait(false));
                        }
                        break;
                    case FixAllScope.Solution:
                        foreach (Project p in context.Solution.Projects)
                        {
                            list.AddRange(await context.GetProjectDiagnosticsAsync(p).ConfigureAwait(false));
                            foreach (Document d in p.Documents)
                            {
                                list.AddRange(await context.GetDocumentDiagnosticsAsync(d).ConfigureAwait(false));
                            }
                        }
                        break;
                }
                return list;
            }

            /// <summary>
            /// Mirrors InlineAndRemoveLocalAsync and InlineAndRemoveFieldAsync, but records the
            /// edits in the shared editor instead of building a new root. It returns true when it
            /// has scheduled a removal.
            /// </summary>
            private static bool TryApplyRemovalVariant(DocumentEditor editor, ObjectCreationExpressionSyntax creation)
            {
                SyntaxNode parent = creation.Parent;

                // local initializer: var x = new System.Random(...) ;
                if (parent is EqualsValueClauseSyntax ev
                    && ev.Parent is VariableDeclaratorSyntax decl
                    && decl.Parent is VariableDeclarationSyntax declaration
                    && declaration.Parent is LocalDeclarationStatementSyntax localDecl
                    && declaration.Variables.Count == 1
                    && localDecl.Parent is BlockSyntax block)
                {
                    string identifier = decl.Identifier.ValueText;
                    int localIndex = block.Statements.IndexOf(localDecl);
                    if (localIndex < 0)
                    {
                        return false;
                    }

                    // The scope is the enclosing member, excluding the local's own declaration, as
                    // in the single-fix variant.
                    bool nameConflict = HasRngNameConflict(block.FirstAncestorOrSelf<MemberDeclarationSyntax>(), localDecl);

                    // replace later uses of the local
                    List<IdentifierNameSyntax> identifierUses = block.Statements
                        .Skip(localIndex + 1)
                        .SelectMany(s => s.DescendantNodes().OfType<IdentifierNameSyntax>())
                        .Where(id => id.Identifier.ValueText == identifier)
                        .ToList();

                    var memberAccessUses = new List<MemberAccessExpressionSyntax>();
                    var simpleUses = new List<IdentifierNameSyntax>();
                    foreach (IdentifierNameSyntax u in identifierUses)
                    {
                        if (u.Parent is MemberAccessExpressionSyntax ma && ma.Expression is ThisExpressionSyntax && ma.Name == u)
                        {
                            memberAccessUses.Add(ma);
                        }
                        else
                        {
                            simpleUses.Add(u);
                        }
                    }

                    foreach (IdentifierNameSyntax u in simpleUses.Distinct())
                    {
                        editor.ReplaceNode(u, CreateRngExpression(nameConflict).WithTriviaFrom(u));
                    }
                    foreach (MemberAccessExpressionSyntax ma in memberAccessUses.Distinct())
                    {
                        editor.ReplaceNode(ma, CreateRngExpression(nameConflict).WithTriviaFrom(ma));
                    }

                    // The removal is recorded after the replacements, which all lie outside the
                    // declaration, so the editor applies both.
                    editor.RemoveNode(localDecl, SyntaxRemoveOptions.KeepExteriorTrivia);
                    return true;
                }

                // field initializer on class: private System.Random rng = new System.Random(...);
                if (parent is EqualsValueClauseSyntax
                    && parent.Parent is VariableDeclaratorSyntax fieldDecl
                    && fieldDecl.Parent is VariableDeclarationSyntax fieldVarDecl
                    && fieldVarDecl.Parent is FieldDeclarationSyntax fieldStatement
                    && fieldVarDecl.Variables.Count == 1
                    && fieldStatement.Parent is TypeDeclarationSyntax typeDecl)
                {
                    // The whole type is scanned, excluding this field statement.
                    bool nameConflict = HasRngNameConflict(typeDecl, fieldStatement);
                    string identifier = fieldDecl.Identifier.ValueText;

                    // These are text matches inside the type only, as in
                    // InlineAndRemoveFieldAsync.
                    List<IdentifierNameSyntax> references = typeDecl.DescendantNodes()
                        .OfType<IdentifierNameSyntax>()
                        .Where(id => id.Identifier.ValueText == identifier && !fieldStatement.Span.Contains(id.Span))
                        .ToList();

                    var memberAccessUses = new List<MemberAccessExpressionSyntax>();
                    var simpleUses = new List<IdentifierNameSyntax>();
                    foreach (IdentifierNameSyntax u in references)
                    {
                        if (u.Parent is MemberAccessExpressionSyntax ma && ma.Expression is ThisExpressionSyntax && ma.Name == u)
                        {
                            memberAccessUses.Add(ma);
                        }
                        else
                        {
                            simpleUses.Add(u);
                        }
                    }

                    foreach (IdentifierNameSyntax u in simpleUses.Distinct())
                    {
                        editor.ReplaceNode(u, CreateRngExpression(nameConflict).WithTriviaFrom(u));
                    }
                    foreach (MemberAccessExpressionSyntax ma in memberAccessUses.Distinct())
                    {
                        editor.ReplaceNode(ma, CreateRngExpression(nameConflict).WithTriviaFrom(ma));
                    }

                    // Removing the whole statement is possible because the declaration holds
                    // exactly one variable.
                    editor.RemoveNode(fieldStatement, SyntaxRemoveOptions.KeepExteriorTrivia);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Rewrites the whole root after inline or fix-all edits: it collapses "this.RNG" to "RNG"
        /// unless told to keep "this.", and it turns null-conditional access on RNG into plain
        /// access.
        /// </summary>
        private sealed class RngNormalizer : CSharpSyntaxRewriter
        {
            private readonly bool _keepThis;

            public RngNormalizer(bool keepThis)
            {
                _keepThis = keepThis;
            }

            public override SyntaxNode VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
            {
                // When "this." must be kept, member accesses are only visited for nested nodes.
                if (_keepThis)
                {
                    return base.VisitMemberAccessExpression(node);
                }

                // Only a receiver that is exactly "this" followed by RNG matches. "other.RNG" and
                // "base.RNG" are visited normally.
                if (node != null && node.Expression is ThisExpressionSyntax && node.Name is IdentifierNameSyntax id)
                {
                    if (id.Identifier.Text == "RNG")
                    {
                        return id.WithTriviaFrom(node);
                    }
                }

                return base.VisitMemberAccessExpression(node);
            }

            public override SyntaxNode VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
            {
                // Only the first link of the chain is collapsed. "RNG?.Next()" becomes
                // "RNG.Next()", "RNG?.Seed" becomes "RNG.Seed" and "RNG?[0]" becomes "RNG[0]". In
                // "RNG?.A.B", WhenNotNull is a member access rather than a binding, so it stays as
                // written.
                if (node.Expression is IdentifierNameSyntax id && id.Identifier.Text == "RNG")
                {
                    if (node.WhenNotNull is MemberBindingExpressionSyntax mb)
                    {
                        return SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression, id, mb.Name).WithTriviaFrom(node);
                    }
                    if (node.WhenNotNull is InvocationExpressionSyntax inv && inv.Expression is MemberBindingExpressionSyntax imb)
                    {
                        var memberAccess = SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression, id, imb.Name);
                        // Only the callee is swapped, and the invocation keeps its argument list.
                        return inv.WithExpression(memberAccess).WithTriviaFrom(node);
                    }
                    if (node.WhenNotNull is ElementBindingExpressionSyntax eb)
                    {
                        return SyntaxFactory.ElementAccessExpression(id, eb.ArgumentList).WithTriviaFrom(node);
                    }
                }

                // The same three shapes are handled when the receiver is "this.RNG", such as
                // "this.RNG?.Next()"; another object's RNG keeps its null check.
                if (node.Expression is MemberAccessExpressionSyntax ma && ma.Expression is ThisExpressionSyntax && ma.Name is IdentifierNameSyntax mi && mi.Identifier.Text == "RNG")
                {
                    if (node.WhenNotNull is MemberBindingExpressionSyntax mb2)
                    {
                        // The "this.RNG" receiver is kept as it is; only the "?." is removed.
                        return SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression, ma, mb2.Name).WithTriviaFrom(node);
                    }
                    if (node.WhenNotNull is InvocationExpressionSyntax inv2 && inv2.Expression is MemberBindingExpressionSyntax imb2)
                    {
                        var memberAccess = SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression, ma, imb2.Name);
                        return inv2.WithExpression(memberAccess).WithTriviaFrom(node);
                    }
                    if (node.WhenNotNull is ElementBindingExpressionSyntax eb2)
                    {
                        return SyntaxFactory.ElementAccessExpression(ma, eb2.ArgumentList).WithTriviaFrom(node);
                    }
                }

                // Every other conditional access, including those whose receiver is not RNG, is
                // visited normally.
                return base.VisitConditionalAccessExpression(node);
            }
        }
    }
}
