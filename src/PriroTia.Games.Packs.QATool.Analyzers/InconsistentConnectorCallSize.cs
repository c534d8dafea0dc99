/*
 * Flags calls on connector types that use the same literal address within one source file but
 * imply different access sizes. Each invocation of a method on a type assignable to
 * ConnectorLib.ConnectorBase or ConnectorLib.ConnectorExtensions is looked up by name in a fixed
 * size table. When its address argument is a converted literal, the call is recorded under its
 * file path and address. A compilation end action then compares the sizes in each group and
 * reports every call in any group that disagrees. The shared dictionary is emptied when each
 * compilation starts, so groups from different compilations are never compared.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// Collects per-call metadata while the compilation is analysed and only reports at the end. A
    /// single call can never be flagged on its own; it takes a second call to the same address in
    /// the same file with a different size.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class InconsistentConnectorCallSize : PriroTiaAnalyzerBase
    {
        /// <summary>
        /// The one warning type this analyzer raises; it is also the key used to look up the rule
        /// passed to Diagnostic.Create.
        /// </summary>
        public override ImmutableArray<WarningType> WarningTypes { get; } = ImmutableArray.Create<WarningType>(WarningType.InconsistentConnectorCallSize);
        /// <summary>
        /// Keyed by file path, then by address; the inner lists are plain List&lt;T&gt;, so each
        /// Add takes the list's lock. Cleared when a compilation starts.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<ulong, List<AnalysisMetadata>>> _addressSizes = new ConcurrentDictionary<string, ConcurrentDictionary<ulong, List<AnalysisMetadata>>>();

        public override void Initialize(AnalysisContext context)
        {
            base.Initialize(context);
            // Invocations are only collected here; reporting waits for the compilation end action,
            // because a mismatch can only be seen once every call in the file has been recorded.
            context.RegisterCompilationStartAction(start =>
            {
                // The dictionary is an instance field, so without this clear the entries recorded
                // for an earlier compilation would still be there and would be compared with the
                // new ones at the end.
                _addressSizes.Clear();
                // Registered inside the start action, so collection is tied to the compilation
                // whose end action reads the results.
                start.RegisterOperationAction(AnalyzeOperation, OperationKind.Invocation);
                // The end action runs after the operation actions for this compilation, so every
                // recorded call is present when the groups are compared.
                start.RegisterCompilationEndAction(CompleteAnalysis);
            });
        }

        /// <summary>
        /// Walks every file and every address recorded in that file and checks whether all calls in
        /// the group agree on size. For example, Read8 and Read16 on the same literal address in
        /// one file give sizes 1 and 2, so both calls are reported.
        /// </summary>
        private void CompleteAnalysis(CompilationAnalysisContext context)
        {
            foreach (var fileEntry in _addressSizes)
            {
                foreach (var addressEntry in fileEntry.Value)
                {
                    var address = addressEntry.Key;
                    var invocations = addressEntry.Value;
                    // With one call there is nothing to compare, so groups of size one are
                    // skipped.
                    if (invocations.Count >= 2)
                    {
                        // The first call's size is the reference. A group with sizes 2, 2 and 4
                        // fails the All check, and all three calls are reported, including the two
                        // that agree with each other.
                        var size = invocations[0].Size;
                        if (!invocations.All(invocation => invocation.Size == size))
                        {
                            foreach (var invocation in invocations)
                            {
                                // Each diagnostic is placed on the call's own syntax. The address
                                // is shown as uppercase hex, zero-padded to at least eight digits:
                                // 0x10 prints as 00000010, and wider values use more digits.
                                context.ReportDiagnostic(Diagnostic.Create(Rules[WarningType.InconsistentConnectorCallSize], invocation.Context.Syntax.GetLocation(), "Expression", "", address.ToString("X8")));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filters each invocation down to connector calls whose address can be read from a
        /// literal, then appends it to the group for its file and address. Calls that fail any
        /// check are dropped silently.
        /// </summary>
        private void AnalyzeOperation(OperationAnalysisContext context)
        {
            if (!(context.Operation is IInvocationOperation invocation))
            {
                return;
            }
            // A target method with no containing type cannot be matched against the connector
            // types, so it is ignored.
            var containingType = invocation.TargetMethod.ContainingType;
            if (containingType == null)
            {
                return;
            }
            // Only methods declared on types assignable to one of these two names are considered.
            // The method name alone is matched later, so a method of the same name on another type
            // is never recorded.
            if (!IsAssignableTo(containingType, "ConnectorLib.ConnectorBase", false) && !IsAssignableTo(containingType, "ConnectorLib.ConnectorExtensions", false))
            {
                return;
            }
            // TryCreate fails when the method name is not in the size table or the address
            // argument is not a literal. Such calls take no part in the comparison.
            if (!AnalysisMetadata.TryCreate(invocation, out var analysis))
            {
                return;
            }
            // Grouping by syntax tree file path keeps the same address in two different files from
            // being compared. GetOrAdd creates the inner dictionary and list on the first call for
            // a file or address.
            var list = _addressSizes
                .GetOrAdd(invocation.Syntax.SyntaxTree.FilePath, _ => new ConcurrentDictionary<ulong, List<AnalysisMetadata>>())
                .GetOrAdd(analysis.Address, _ => new List<AnalysisMetadata>());
            lock (list) list.Add(analysis);
        }

        /// <summary>
        /// Maps a method name to its fixed size and address argument position. Lookup is by name
        /// only, so every overload sharing a name gets the same entry. The size is the width in the
        /// name divided by eight: Read16 gives 2, Read24 gives 3, and the 64 forms give 8. Float
        /// forms use 4 and Double forms use 8, while the 8 forms and Read4L/Read4H/Write4L/Write4H
        /// use 1. Every entry reads the address from argument index 1.
        /// </summary>
        private static readonly Dictionary<string, MethodMetadata> METHOD_SIZES = new Dictionary<string, MethodMetadata>
        {
            { "Read4L", new MethodMetadata("Read4L", 1, 1) },
            { "Read4H", new MethodMetadata("Read4H", 1, 1) },
            { "Write4L", new MethodMetadata("Write4L", 1, 1) },
            { "Write4H", new MethodMetadata("Write4H", 1, 1) },
            { "Read8", new MethodMetadata("Read8", 1, 1) },
            { "CountBits8", new MethodMetadata("CountBits8", 1, 1) },
            { "IsEqual8", new MethodMetadata("IsEqual8", 1, 1) },
            { "IsNotEqual8", new MethodMetadata("IsNotEqual8", 1, 1) },
            { "IsZero8", new MethodMetadata("IsZero8", 1, 1) },
            { "IsNonZero8", new MethodMetadata("IsNonZero8", 1, 1) },
            { "ReadBool8", new MethodMetadata("ReadBool8", 1, 1) },
            { "Write8", new MethodMetadata("Write8", 1, 1) },
            { "Freeze8", new MethodMetadata("Freeze8", 1, 1) },
            { "RangeIncrement8", new MethodMetadata("RangeIncrement8", 1, 1) },
            { "RangeDecrement8", new MethodMetadata("RangeDecrement8", 1, 1) },
            { "RangeAdd8", new MethodMetadata("RangeAdd8", 1, 1) },
            { "Read16", new MethodMetadata("Read16", 2, 1) },
            { "Read16LE", new MethodMetadata("Read16LE", 2, 1) },
            { "Read16BE", new MethodMetadata("Read16BE", 2, 1) },
            { "CountBits16", new MethodMetadata("CountBits16", 2, 1) },
            { "IsEqual16", new MethodMetadata("IsEqual16", 2, 1) },
            { "IsEqual16LE", new MethodMetadata("IsEqual16LE", 2, 1) },
            { "IsEqual16BE", new MethodMetadata("IsEqual16BE", 2, 1) },
            { "IsNotEqual16", new MethodMetadata("IsNotEqual16", 2, 1) },
            { "IsNotEqual16LE", new MethodMetadata("IsNotEqual16LE", 2, 1) },
            { "IsNotEqual16BE", new MethodMetadata("IsNotEqual16BE", 2, 1) },
            { "IsZero16", new MethodMetadata("IsZero16", 2, 1) },
            { "IsNonZero16", new MethodMetadata("IsNonZero16", 2, 1) },
            { "ReadBool16", new MethodMetadata("ReadBool16", 2, 1) },
            { "Write16", new MethodMetadata("Write16", 2, 1) },
            { "Write16LE", new MethodMetadata("Write16LE", 2, 1) },
            { "Write16BE", new MethodMetadata("Write16BE", 2, 1) },
            { "Freeze16", new MethodMetadata("Freeze16", 2, 1) },
            { "Freeze16LE", new MethodMetadata("Freeze16LE", 2, 1) },
            { "Freeze16BE", new MethodMetadata("Freeze16BE", 2, 1) },
            { "RangeIncrement16", new MethodMetadata("RangeIncrement16", 2, 1) },
            { "RangeDecrement16", new MethodMetadata("RangeDecrement16", 2, 1) },
            { "RangeAdd16", new MethodMetadata("RangeAdd16", 2, 1) },
            { "Read24", new MethodMetadata("Read24", 3, 1) },
            { "Read24LE", new MethodMetadata("Read24LE", 3, 1) },
            { "Read24BE", new MethodMetadata("Read24BE", 3, 1) },
            { "CountBits24", new MethodMetadata("CountBits24", 3, 1) },
            { "IsEqual24", new MethodMetadata("IsEqual24", 3, 1) },
            { "IsEqual24LE", new MethodMetadata("IsEqual24LE", 3, 1) },
            { "IsEqual24BE", new MethodMetadata("IsEqual24BE", 3, 1) },
            { "IsNotEqual24", new MethodMetadata("IsNotEqual24", 3, 1) },
            { "IsNotEqual24LE", new MethodMetadata("IsNotEqual24LE", 3, 1) },
            { "IsNotEqual24BE", new MethodMetadata("IsNotEqual24BE", 3, 1) },
            { "IsZero24", new MethodMetadata("IsZero24", 3, 1) },
            { "IsNonZero24", new MethodMetadata("IsNonZero24", 3, 1) },
            { "ReadBool24", new MethodMetadata("ReadBool24", 3, 1) },
            { "Write24", new MethodMetadata("Write24", 3, 1) },
            { "Write24LE", new MethodMetadata("Write24LE", 3, 1) },
            { "Write24BE", new MethodMetadata("Write24BE", 3, 1) },
            { "Freeze24", new MethodMetadata("Freeze24", 3, 1) },
            { "Freeze24LE", new MethodMetadata("Freeze24LE", 3, 1) },
            { "Freeze24BE", new MethodMetadata("Freeze24BE", 3, 1) },
            { "RangeIncrement24", new MethodMetadata("RangeIncrement24", 3, 1) },
            { "RangeDecrement24", new MethodMetadata("RangeDecrement24", 3, 1) },
            { "RangeAdd24", new MethodMetadata("RangeAdd24", 3, 1) },
            { "Read32", new MethodMetadata("Read32", 4, 1) },
            { "Read32LE", new MethodMetadata("Read32LE", 4, 1) },
            { "Read32BE", new MethodMetadata("Read32BE", 4, 1) },
            { "CountBits32", new MethodMetadata("CountBits32", 4, 1) },
            { "IsEqual32", new MethodMetadata("IsEqual32", 4, 1) },
            { "IsEqual32LE", new MethodMetadata("IsEqual32LE", 4, 1) },
            { "IsEqual32BE", new MethodMetadata("IsEqual32BE", 4, 1) },
            { "IsNotEqual32", new MethodMetadata("IsNotEqual32", 4, 1) },
            { "IsNotEqual32LE", new MethodMetadata("IsNotEqual32LE", 4, 1) },
            { "IsNotEqual32BE", new MethodMetadata("IsNotEqual32BE", 4, 1) },
            { "IsZero32", new MethodMetadata("IsZero32", 4, 1) },
            { "IsNonZero32", new MethodMetadata("IsNonZero32", 4, 1) },
            { "ReadBool32", new MethodMetadata("ReadBool32", 4, 1) },
            { "Write32", new MethodMetadata("Write32", 4, 1) },
            { "Write32LE", new MethodMetadata("Write32LE", 4, 1) },
            { "Write32BE", new MethodMetadata("Write32BE", 4, 1) },
            { "Freeze32", new MethodMetadata("Freeze32", 4, 1) },
            { "Freeze32LE", new MethodMetadata("Freeze32LE", 4, 1) },
            { "Freeze32BE", new MethodMetadata("Freeze32BE", 4, 1) },
            { "RangeIncrement32", new MethodMetadata("RangeIncrement32", 4, 1) },
            { "RangeDecrement32", new MethodMetadata("RangeDecrement32", 4, 1) },
            { "RangeAdd32", new MethodMetadata("RangeAdd32", 4, 1) },
            { "Read64", new MethodMetadata("Read64", 8, 1) },
            { "Read64LE", new MethodMetadata("Read64LE", 8, 1) },
            { "Read64BE", new MethodMetadata("Read64BE", 8, 1) },
            { "CountBits64", new MethodMetadata("CountBits64", 8, 1) },
            { "IsEqual64", new MethodMetadata("IsEqual64", 8, 1) },
            { "IsEqual64LE", new MethodMetadata("IsEqual64LE", 8, 1) },
            { "IsEqual64BE", new MethodMetadata("IsEqual64BE", 8, 1) },
            { "IsNotEqual64", new MethodMetadata("IsNotEqual64", 8, 1) },
            { "IsNotEqual64LE", new MethodMetadata("IsNotEqual64LE", 8, 1) },
            { "IsNotEqual64BE", new MethodMetadata("IsNotEqual64BE", 8, 1) },
            { "IsZero64", new MethodMetadata("IsZero64", 8, 1) },
            { "IsNonZero64", new MethodMetadata("IsNonZero64", 8, 1) },
            { "ReadBool64", new MethodMetadata("ReadBool64", 8, 1) },
            { "Write64", new MethodMetadata("Write64", 8, 1) },
            { "Write64LE", new MethodMetadata("Write64LE", 8, 1) },
            { "Write64BE", new MethodMetadata("Write64BE", 8, 1) },
            { "Freeze64", new MethodMetadata("Freeze64", 8, 1) },
            { "Freeze64LE", new MethodMetadata("Freeze64LE", 8, 1) },
            { "Freeze64BE", new MethodMetadata("Freeze64BE", 8, 1) },
            { "RangeIncrement64", new MethodMetadata("RangeIncrement64", 8, 1) },
            { "RangeDecrement64", new MethodMetadata("RangeDecrement64", 8, 1) },
            { "RangeAdd64", new MethodMetadata("RangeAdd64", 8, 1) },
            { "ReadFloat", new MethodMetadata("ReadFloat", 4, 1) },
            { "ReadFloatLE", new MethodMetadata("ReadFloatLE", 4, 1) },
            { "ReadFloatBE", new MethodMetadata("ReadFloatBE", 4, 1) },
            { "FreezeFloat", new MethodMetadata("FreezeFloat", 4, 1) },
            { "FreezeFloatLE", new MethodMetadata("FreezeFloatLE", 4, 1) },
            { "FreezeFloatBE", new MethodMetadata("FreezeFloatBE", 4, 1) },
            { "WriteFloat", new MethodMetadata("WriteFloat", 4, 1) },
            { "WriteFloatLE", new MethodMetadata("WriteFloatLE", 4, 1) },
            { "WriteFloatBE", new MethodMetadata("WriteFloatBE", 4, 1) },
            { "RangeIncrementFloat", new MethodMetadata("RangeIncrementFloat", 4, 1) },
            { "RangeDecrementFloat", new MethodMetadata("RangeDecrementFloat", 4, 1) },
            { "RangeAddFloat", new MethodMetadata("RangeAddFloat", 4, 1) },
            { "ReadDouble", new MethodMetadata("ReadDouble", 8, 1) },
            { "ReadDoubleLE", new MethodMetadata("ReadDoubleLE", 8, 1) },
            { "ReadDoubleBE", new MethodMetadata("ReadDoubleBE", 8, 1) },
            { "FreezeDouble", new MethodMetadata("FreezeDouble", 8, 1) },
            { "FreezeDoubleLE", new MethodMetadata("FreezeDoubleLE", 8, 1) },
            { "FreezeDoubleBE", new MethodMetadata("FreezeDoubleBE", 8, 1) },
            { "WriteDouble", new MethodMetadata("WriteDouble", 8, 1) },
            { "WriteDoubleLE", new MethodMetadata("WriteDoubleLE", 8, 1) },
            { "WriteDoubleBE", new MethodMetadata("WriteDoubleBE", 8, 1) },
            { "RangeIncrementDouble", new MethodMetadata("RangeIncrementDouble", 8, 1) },
            { "RangeDecrementDouble", new MethodMetadata("RangeDecrementDouble", 8, 1) },
            { "RangeAddDouble", new MethodMetadata("RangeAddDouble", 8, 1) },
        };

        /// <summary>
        /// Describes how to find the address and size for one connector method. The size is kept as
        /// a function of the invocation, so a size could depend on the call itself; the int
        /// constructor wraps a constant in that function.
        /// </summary>
        private class MethodMetadata
        {
            private readonly Func<IInvocationOperation, int> _size;

            public string MethodName { get; }
            /// <summary>
            /// Evaluated per invocation rather than stored, so both constructors can be served
            /// through the same delegate.
            /// </summary>
            public int Size(IInvocationOperation context) => _size(context);
            /// <summary>
            /// Position of the address in the invocation's argument list; a negative value makes
            /// TryCreate skip the method entirely.
            /// </summary>
            public int AddressParameterIndex { get; }

            public MethodMetadata(string methodName, int size, int addressParameterIndex)
            {
                MethodName = methodName;
                // The constant is captured by the lambda, which ignores the invocation it is
                // given.
                _size = _ => size;
                AddressParameterIndex = addressParameterIndex;
            }

            public MethodMetadata(string methodName, Func<IInvocationOperation, int> size, int addressParameterIndex)
            {
                MethodName = methodName;
                _size = size;
                AddressParameterIndex = addressParameterIndex;
            }
        }

        /// <summary>
        /// One recorded call: its invocation, for the diagnostic location, plus the address and
        /// size used to group and compare it.
        /// </summary>
        private class AnalysisMetadata
        {
            public IInvocationOperation Context { get; }
            public ulong Address { get; }
            public int Size { get; }

            private AnalysisMetadata(IInvocationOperation context, ulong address, int size)
            {
                Context = context;
                Address = address;
                Size = size;
            }

            /// <summary>
            /// Succeeds only when the method is in the table and the argument at the address index
            /// is a literal seen through a conversion. For example, Read8(x, 0x10) with an int
            /// literal converted to the parameter type gives address 16 and size 1. A named
            /// constant, a computed address, or a literal that already has the parameter type has
            /// no literal under a conversion, so it is not recorded.
            /// </summary>
            public static bool TryCreate(IInvocationOperation invocation, out AnalysisMetadata result)
            {
                if (METHOD_SIZES.TryGetValue(invocation.TargetMethod.Name, out var metadata) && metadata.AddressParameterIndex >= 0)
                {
                    // The bounds check keeps a call with fewer arguments than the table expects
                    // from indexing past the end.
                    if (metadata.AddressParameterIndex < invocation.Arguments.Length
                        && invocation.Arguments[metadata.AddressParameterIndex].Value is IConversionOperation conversionOperation
                        && conversionOperation.Operand is ILiteralOperation literalOperation
                        && literalOperation.ConstantValue.HasValue)
                    {
                        // The literal's boxed constant is widened to ulong, so int and long
                        // literals with the same value land in the same group.
                        var address = Convert.ToUInt64(literalOperation.ConstantValue.Value);
                        var size = metadata.Size(invocation);
                        result = new AnalysisMetadata(invocation, address, size);
                        return true;
                    }
                }

                // On failure the out value is null and the caller discards the call.
                result = null;
                return false;
            }
        }
    }
}
