/*
 * Loads a compiled effect pack, creates an instance of it and checks it against a set of pack
 * conventions, collecting warnings in a Report. TryValidate loads the pack through reflection.
 * Verify then runs the general checks: namespace, class name, connector base type, game and effect
 * IDs. It next runs IL checks on the pack's own type definition, read with Mono.Cecil, followed by
 * checks specific to each pack kind. Every check first looks for a SuppressMessageAttribute with
 * category "PriroTia" and the check's diagnostic ID; when one is found, it counts a suppression
 * instead of adding a warning. The code-path check builds a tree of steps from StartEffect,
 * following branches and calls into the pack's own methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ConnectorLib.Inject;
using ConnectorLib.Inject.Emulator;
using ConnectorLib.Inject.VersionProfiles;
using PriroTia.Common;
using PriroTia.Games.Packs.QATool.Analyzers;
using Mono.Cecil;
using Mono.Cecil.Cil;
using ConnectorLib.IRC;
using ConnectorLib.SimpleTCP;

namespace PriroTia.Games.Packs.QATool
{
	public static class PackStandards
	{
		/// <summary>
		/// Game IDs must be identifiers that start with a letter or underscore, so "Mario_64"
		/// passes and "64Mario" fails.
		/// </summary>
		internal const string GAME_SAFENAME = @"^[_a-zA-Z][_a-zA-Z0-9]*$";
		private static readonly Regex GameSafename = new Regex(GAME_SAFENAME);

		/// <summary>
		/// Effect IDs may start with a digit and may contain hyphens, so "give-1up" passes and
		/// "give 1up" fails.
		/// </summary>
		internal const string EFFECT_SAFENAME = @"^[_a-zA-Z0-9\-]+$";
		private static readonly Regex EffectSafename = new Regex(EFFECT_SAFENAME);

		/// <summary>
		/// Resolved once for the class, including non-public members; the getter is invoked in the
		/// InjectEffectPack check to read the version profile list.
		/// </summary>
		private readonly static PropertyInfo InjectEffectPack_VersionProfiles = typeof(InjectEffectPack).GetProperty("VersionProfiles", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
		private readonly static MethodInfo InjectEffectPack_VersionProfiles_get = InjectEffectPack_VersionProfiles.GetGetMethod(nonPublic: true);

		private const BindingFlags BINDING_FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		/// <summary>
		/// Takes the leading identifier of an element name and drops optional angle brackets and
		/// any suffix, so "&lt;Foo&gt;b__0" yields "Foo" and "Bar" yields "Bar".
		/// </summary>
		private static readonly Regex ELEMENT_METHOD = new Regex(@"<?(?<name>[a-zA-Z_][a-zA-Z0-9_]*)>?.*");

		/// <summary>
		/// The size is the number right after the prefix, so "Write16" gives 16 and "Freeze8Bit"
		/// gives 8; "ReadFloat" does not match because no digits follow the prefix.
		/// </summary>
		private static readonly Regex READ_WRITE_CALL = new Regex(@"^(?:Read|Write|Freeze)(?<size>\d+)(.*)$");

		static bool IsCompilerWarningEnabled(IList<string> codeLines, int lineNumber, string warningID)
		{
			var disable = "#pragma warning disable " + warningID;
			var restore = "#pragma warning restore " + warningID;

			var pragma = true;
			for (var l = 0; l < codeLines.Count; l++)
			{
				if (l == lineNumber) return pragma;

				var lT = codeLines[l].Trim();
				if (lT.StartsWith(disable)) pragma = false;
				if (lT.StartsWith(restore)) pragma = true;
			}

			return pragma;
		}

		/// <summary>
		/// Checks only attributes on the target's runtime type, comparing the category and the
		/// check ID without regard to case.
		/// </summary>
		static bool IsSuppressed(object target, WarningType check)
		{
			var suppressed = false;
			foreach (var suppression in target.GetType().GetCustomAttributes<SuppressMessageAttribute>())
			{
				if (!string.Equals(suppression.Category, "PriroTia", StringComparison.InvariantCultureIgnoreCase)) continue;
				if (!string.Equals(suppression.CheckId, check.ToDiagnosticID(), StringComparison.InvariantCultureIgnoreCase)) continue;

				suppressed = true;
				break;
			}

			return suppressed;
		}

		/// <summary>
		/// Member-level check that accepts any overload and any kind of member with the element's
		/// name. Attributes reached through more than one of the concatenated lookups are harmless,
		/// since the first match returns.
		/// </summary>
		static bool IsSuppressed(object target, string element, WarningType check)
		{
			var elementMatch = ELEMENT_METHOD.Match(element);
			element = elementMatch.Groups.TryGetValue("name", out var eM) ? eM.Value : element;

			var type = target.GetType();
			foreach (var suppression in type.GetMethods(BINDING_FLAGS).Where(_ => string.Equals(_.Name, element)).SelectMany(_ => _.GetCustomAttributes<SuppressMessageAttribute>())
				.Concat(type.GetProperties(BINDING_FLAGS).Where(_ => string.Equals(_.Name, element)).SelectMany(_ => _.GetCustomAttributes<SuppressMessageAttribute>()))
				.Concat(type.GetMembers(BINDING_FLAGS).Where(_ => string.Equals(_.Name, element)).SelectMany(_ => _.GetCustomAttributes<SuppressMessageAttribute>()))
				.Concat(type.GetFields(BINDING_FLAGS).Where(_ => string.Equals(_.Name, element)).SelectMany(_ => _.GetCustomAttributes<SuppressMessageAttribute>()))
				.Concat(type.GetEvents(BINDING_FLAGS).Where(_ => string.Equals(_.Name, element)).SelectMany(_ => _.GetCustomAttributes<SuppressMessageAttribute>())))
			{
				if (!string.Equals(suppression.Category, "PriroTia", StringComparison.InvariantCultureIgnoreCase)) continue;
				if (!string.Equals(suppression.CheckId, check.ToDiagnosticID(), StringComparison.InvariantCultureIgnoreCase)) continue;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Matches only overloads whose parameter types equal the given sequence exactly, so an
		/// empty sequence selects the parameterless overload.
		/// </summary>
		static bool IsSuppressed(object target, string method, IEnumerable<Type> parameters, WarningType check)
		{
			foreach (var suppression in target.GetType().GetMethods(BINDING_FLAGS).Where(_ => string.Equals(_.Name, method)).Where(_ => _.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters)).SelectMany(_ => _.GetCustomAttributes<SuppressMessageAttribute>()))
			{
				if (!string.Equals(suppression.Category, "PriroTia", StringComparison.InvariantCultureIgnoreCase)) continue;
				if (!string.Equals(suppression.CheckId, check.ToDiagnosticID(), StringComparison.InvariantCultureIgnoreCase)) continue;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true whenever the pack could be built and verified, even if the report holds
		/// warnings. False means no usable pack type was found or something threw; the exception is
		/// logged and not rethrown.
		/// </summary>
		public static bool TryValidate(string packPath, string sourcePath, [MaybeNullWhen(false)] out IEffectPack pack, [MaybeNullWhen(false)] out Report result)
		{
			try
			{
				if (!TryGetEffectPack(packPath, out var ep))
				{
					Log.Error("The EffectPack object could not be built from the specified source.", false);
					result = null;
					pack = null;
					return false;
				}

				pack = ep;
				result = Verify(ep, packPath, sourcePath);
				return true;
			}
			catch (Exception e)
			{
				Log.Error(e, false);
				result = null;
				pack = null;
				return false;
			}
		}

		/// <summary>
		/// Prefers a type whose name equals the file name, ignoring case, so "Foo.dll" picks type
		/// "foo". Otherwise it takes the first type assignable to EffectPack. The name match does
		/// not check assignability, so a mismatched type fails at the cast and is logged by the
		/// general handler.
		/// </summary>
		private static bool TryGetEffectPack(string packPath, out EffectPack effectPack)
		{
			try
			{
				var dll = Assembly.LoadFile(packPath);
				var type = dll.GetTypes().FirstOrDefault(t => string.Equals(t.Name, Path.GetFileNameWithoutExtension(packPath), StringComparison.InvariantCultureIgnoreCase));
				type ??= dll.GetTypes().FirstOrDefault(t => typeof(EffectPack).IsAssignableFrom(t));

				if (type == null)
				{
					Log.Error("Could not find a valid EffectPack within the assembly.", false);
					effectPack = null;
					return false;
				}

				// The pack's constructor must accept a UserRecord, a Func<PriroTiaBlock, bool> and
				// an Action<object>. It receives a fixed offline user record, a predicate that
				// returns true and a callback that does nothing. If no constructor matches, the
				// exception is caught below.
				effectPack = (EffectPack)Activator.CreateInstance(type, new UserRecord("local-0", "offline", "0", "ccBuild", null, null), new Func<PriroTiaBlock, bool>(_ => true), new Action<object>(_ => { }));
				return true;
			}
			catch (ReflectionTypeLoadException e)
			{
				// Only the first loader exception is logged, even when several types failed to
				// load.
				Log.Error(e.LoaderExceptions[0], false);
				effectPack = null;
				return false;
			}
			catch (TargetInvocationException e)
			{
				// Logs the exception raised inside the pack's constructor rather than the
				// reflection wrapper.
				Log.Error(e.InnerException, false);
				effectPack = null;
				return false;
			}
			catch (Exception e)
			{
				Log.Error(e, false);
				effectPack = null;
				return false;
			}
		}

		/// <summary>
		/// CCPK0000 on the pack type skips every check and returns an empty report. Only the first
		/// matching case of the switch runs, so a pack matching more than one pattern gets only one
		/// kind-specific check.
		/// </summary>
		public static Report Verify(IEffectPack pack, string path, string sourcePath)
		{
			if (IsSuppressed(pack, WarningType.CCPK0000)) return new Report();

			Verify(pack, path, sourcePath, out var report);

			switch (pack)
			{
				case ISimpleTCPPack p:
					Verify(p, report); break;
				case InjectEffectPack p:
					Verify(p, report); break;
				case IConsolePack p:
					Verify(p, report); break;
			}

			return report;
		}

		private static void Verify(IEffectPack pack, string path, string sourcePath, out Report report)
		{
			var source = sourcePath == null ? Array.Empty<string>() : File.ReadAllLines(sourcePath);

			// Reads the same file again as IL. Symbols are read so that sequence points can give
			// line numbers. The definition is disposed when this method returns, after all IL
			// checks have run.
			using var adef = AssemblyDefinition.ReadAssembly(path, new ReaderParameters(ReadingMode.Deferred) { ReadSymbols = true });

			var type = pack.GetType();
			var baseType = type.BaseType;
			// The IL checks inspect only methods declared on this type, not those of its base
			// classes.
			var tdef = adef.MainModule.GetType(type.FullName);

			report = new Report();

			// For a game ID of "SMW", the expected namespace is "PriroTia.Games.Packs.SMW",
			// compared ordinally.
			var expectedNS = "PriroTia.Games.Packs." + pack.Game.ID;
			if (!string.Equals(tdef.Namespace, expectedNS, StringComparison.Ordinal))
			{
				if (IsSuppressed(pack, WarningType.CCPK1000)) report.SuppressionCount++;
				else report.Add(WarningType.CCPK1000.ToWarning(expectedNS));
			}

			// The class name must equal the game ID exactly, including case.
			if (!string.Equals(pack.GetType().Name, pack.Game.ID))
			{
				if (IsSuppressed(pack, WarningType.CCPK1001)) report.SuppressionCount++;
				else report.Add(WarningType.CCPK1001.ToWarning());
			}

			// Stays true for connector types not listed below, so those never raise CCPK1002.
			var isExpectedPack = true;
			switch (pack.Game.Connector)
			{
				case ConnectorType.NESConnector:
				case ConnectorType.FDSConnector:

					if (pack is NESEffectPack) break;
					// Besides the non-generic base, accepts a pack whose immediate base type is a
					// closed NESEffectPack<>; deeper generic ancestry is not examined.
					if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(NESEffectPack<>)) break;
					isExpectedPack = false;
					break;

				case ConnectorType.SNESConnector:

					if (pack is SNESEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.GenesisConnector:

					if (pack is GenesisEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.N64Connector:

					if (pack is N64EffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.GBConnector:

					if (pack is GBEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.GBAConnector:

					if (pack is GBAEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.WiiConnector:

					if (pack is WiiEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.WiiUConnector:

					if (pack is WiiUEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.PS1Connector:

					if (pack is PS1EffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.PS2Connector:

					if (pack is PS2EffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.GCConnector:

					if (pack is GCNEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.SMSConnector:

					if (pack is GameGearEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.RESTConnector:

					if (pack is RESTEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.InjectConnector:

					if (pack is InjectEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.IRCConnector:

					// Client and server IRC connectors are told apart only by the generic argument
					// of the pack base.
					if (pack is IRCEffectPack<IRCClientConnector>) break;
					isExpectedPack = false;
					break;

				case ConnectorType.IRCServerConnector:

					if (pack is IRCEffectPack<IRCServerConnector>) break;
					isExpectedPack = false;
					break;

				case ConnectorType.RCONConnector:

					if (pack is RCONEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.FileConnector:

					if (pack is FileEffectPack) break;
					isExpectedPack = false;
					break;

				case ConnectorType.SimpleTCPClientConnector:

					if (pack is SimpleTCPPack<SimpleTCPClientConnector>) break;
					isExpectedPack = false;
					break;

				case ConnectorType.SimpleTCPServerConnector:

					if (pack is SimpleTCPPack<SimpleTCPServerConnector>) break;
					isExpectedPack = false;
					break;

				case ConnectorType.SimpleWebsocketClientConnector:

					if (pack is SimpleTCPPack<SimpleWebsocketClientConnector>) break;
					isExpectedPack = false;
					break;

				case ConnectorType.SimpleWebsocketServerConnector:

					if (pack is SimpleTCPPack<SimpleWebsocketServerConnector>) break;
					isExpectedPack = false;
					break;

				default:
					break;
			}

			if (!isExpectedPack)
			{
				if (IsSuppressed(pack, WarningType.CCPK1002)) report.SuppressionCount++;
				else report.Add(WarningType.CCPK1002.ToWarning());
			}

			// VerifyGetGameState must run before VerifyIsReady, because the missing-IsReady
			// warning is skipped when report.GameStateExists has been set.
			VerifyGame(pack, report);
			VerifyEffects(pack, report);
			VerifyGetGameState(pack, tdef, report);
			VerifyIsReady(pack, tdef, report);
			VerifyStopEffect(pack, tdef, report);
			VerifyStopAllEffects(pack, tdef, report);
			VerifyConnectorCalls(pack, tdef, report);
			VerifyAOBIsCached(pack, tdef, report);
			VerifyRespondCalls(pack, tdef, report);
			VerifyConnectorCallSizeConsistency(pack, tdef, report);
			VerifyDeprecated(pack, tdef, source, report);
			VerifyCodePaths(pack, tdef, report);
		}

		/// <summary>
		/// Finds getters overridden in the pack type, meaning their base definition is a different
		/// method, among its public instance properties. It warns when Host is overridden and
		/// PromptType is overridden while LoginPrompt has the Custom flag.
		/// </summary>
		private static void Verify(ISimplePipelinePack pack, Report report)
		{
			var type = pack.GetType();
			var properties = type.GetProperties();

			var overridesHost = false;
			var implementsPrompt = false;
			foreach (var property in properties)
			{
				var method = property.GetGetMethod(true);
				if (method == null || method.GetBaseDefinition() == method) continue;

				// property is overridden in the definition.
				switch (property.Name)
				{
					case "Host": overridesHost = true; break;
					// An overridden PromptType counts only if the login prompt includes the Custom
					// flag.
					case "PromptType": if (pack.LoginPrompt.HasFlag(ISimplePipelinePack.LoginPromptType.Custom)) implementsPrompt = true; break;
					default: continue;
				}
			}

			if (implementsPrompt && overridesHost)
			{
				if (IsSuppressed(pack, WarningType.CCPK1004))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK1004.ToWarning());
			}
		}

		/// <summary>
		/// A null or empty version profile list raises CCPK1003.
		/// </summary>
		private static void Verify(InjectEffectPack pack, Report report)
		{
			var versionProfiles = (List<ConnectorLib.Inject.VersionProfiles.VersionProfile>)InjectEffectPack_VersionProfiles_get.Invoke(pack, null);
			if (!(versionProfiles?.Any() ?? false))
			{
				if (IsSuppressed(pack, WarningType.CCPK1003))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK1003.ToWarning());
			}
		}

		/// <summary>
		/// Packs for Wii, Wii U, Dolphin or ScummVM are exempt. Every other console pack needs at
		/// least one ROM table entry. Suppression may sit on the pack type or on the ROM table's
		/// type.
		/// </summary>
		private static void Verify(IConsolePack pack, Report report)
		{
			if (pack is WiiEffectPack) return;
			if (pack is WiiUEffectPack) return;
			if ((pack as EffectPack)?.GameConnector is DolphinConnector) return;
			if ((pack as EffectPack)?.GameConnector is ScummVMConnector) return;

			if (pack.ROMTable.Entries.Any()) return;

			if (IsSuppressed(pack, WarningType.CCPK1008) || IsSuppressed(pack.ROMTable, WarningType.CCPK1008))
			{
				report.SuppressionCount++;
				return;
			}
			report.Add(WarningType.CCPK1008.ToWarning());
		}

		/// <summary>
		/// Checks the game ID against the identifier pattern; an unsuppressed failure reports the
		/// offending ID.
		/// </summary>
		private static void VerifyGame(IEffectPack pack, Report report)
		{
			var name = pack.Game.ID;
			if (!GameSafename.IsMatch(name))
			{
				if (IsSuppressed(pack, WarningType.CCPK1007))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK1007.ToWarning(name));
			}
		}

		/// <summary>
		/// One set is shared across all effects, so duplicates are found in the pack's effect
		/// order. The first occurrence of an ID is never reported.
		/// </summary>
		private static void VerifyEffects(IEffectPack pack, Report report)
		{
			var seenIDs = new HashSet<string>();
			foreach (var effect in pack.Effects)
				Verify(pack, effect, seenIDs, report);
		}

		/// <summary>
		/// Recognises an AOB call on an AddressChain type that returns an AOBAddressChain. Both
		/// type names are compared by prefix, not by equality.
		/// </summary>
		private static bool IsAddressChainAOBScanCall(Instruction ins)
		{
			if (!IsCall(ins.OpCode)) return false;
			if (!(ins.Operand is MethodReference mRef)) return false;
			if (!mRef.DeclaringType.FullName.StartsWith("ConnectorLib.Memory.AddressChain")) return false;
			if (mRef.Name != "AOB") return false;
			if (!mRef.ReturnType.FullName.StartsWith("ConnectorLib.Memory.AOBAddressChain")) return false;
			return true;
		}

		private static bool IsAddressChainCacheCall(Instruction ins)
		{
			if (!IsCall(ins.OpCode)) return false;
			if (!(ins.Operand is MethodReference mRef)) return false;
			if (!mRef.DeclaringType.FullName.StartsWith("ConnectorLib.Memory.AddressChain")) return false;
			if (mRef.Name != "Cache") return false;
			if (!mRef.ReturnType.FullName.StartsWith("ConnectorLib.Memory.CachedAddressChain")) return false;
			return true;
		}

		/// <summary>
		/// Newobj counts as a call, so constructor invocations pass through every call detector
		/// here.
		/// </summary>
		private static bool IsCall(OpCode opCode) => opCode.Code switch
		{
			Code.Call => true,
			Code.Callvirt => true,
			Code.Newobj => true,
			_ => false,
		};

		/// <summary>
		/// A connector call is one whose declaring type lives in a scope whose first dot segment is
		/// "ConnectorLib", such as "ConnectorLib.Inject", or is ConnectorExtensions, and which
		/// returns bool.
		/// </summary>
		private static bool IsBooleanConnectorCall(Instruction ins, bool includeSendMessage = false)
		{
			if (!IsCall(ins.OpCode)) return false;
			if (!(ins.Operand is MethodReference mRef)) return false;

			if (mRef.DeclaringType.Scope.Name.Split('.').FirstOrDefault() != "ConnectorLib" && mRef.DeclaringType.FullName != "ConnectorLib.ConnectorExtensions") return false;

			if (mRef.ReturnType.FullName != typeof(bool).FullName) return false;

			if (!includeSendMessage && mRef.Name == "SendMessage") return false; // Connector does not need to react to send message results.

			return true;
		}

		/// <summary>
		/// Only references whose declaring type is exactly EffectPack match.
		/// </summary>
		private static bool IsRespondCall(Instruction ins)
		{
			if (!IsCall(ins.OpCode)) return false;
			if (!(ins.Operand is MethodReference mRef)) return false;

			if (mRef.DeclaringType.FullName != typeof(EffectPack).FullName) return false;
			if (mRef.Name != "Respond") return false;

			return true;
		}

		/// <summary>
		/// Accepts bool-returning connector calls whose name gives an access size; "Read16" sets
		/// size to 16. On failure, size stays 0.
		/// </summary>
		private static bool IsReadWriteCall(Instruction ins, out int size)
		{
			size = 0;
			if (!IsCall(ins.OpCode)) return false;
			if (!(ins.Operand is MethodReference mRef)) return false;

			if (mRef.DeclaringType.Scope.Name.Split('.').FirstOrDefault() != "ConnectorLib" && mRef.DeclaringType.FullName != "ConnectorLib.ConnectorExtensions") return false;

			if (mRef.ReturnType.FullName != typeof(bool).FullName) return false;

			var sizeMatch = READ_WRITE_CALL.Match(mRef.Name);
			if (!sizeMatch.Success) return false;
			if (!int.TryParse(sizeMatch.Groups["size"].Value, out size)) return false;

			return true;
		}

		/// <summary>
		/// Groups read, write and freeze calls by their constant address and warns once per call at
		/// any address reached with more than one size. Read8 at 0x7E0010 in one method and Write16
		/// at 0x7E0010 in another give two warnings, one for each call.
		/// </summary>
		private static void VerifyConnectorCallSizeConsistency(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			if (pack is ISimpleTCPPack) return;

			var callsByAddress = new Dictionary<ulong, List<(int size, string method, int lineNumber)>>();

			var isSuppressed = IsSuppressed(pack, WarningType.CCPK4001);
			foreach (var m in tDef.Methods)
			{
				if (m.Body == null) continue;

				var ins = m.Body.Instructions;
				for (var i = 0; i < ins.Count - 1; i++)
				{
					var call = ins[i];
					if (call.Operand is not MethodReference mRef) continue;
					if (!IsReadWriteCall(ins[i], out var size)) continue;

					// With one ulong parameter the skip is 0, so the nearest 64-bit constant
					// before the call is taken. With two, the later constant is skipped and the
					// first ulong argument is reached.
					var lastParamIndex = mRef.Parameters.Count(p => p.ParameterType.FullName == typeof(ulong).FullName) - 1;
					if (FindAddressInstruction(call, lastParamIndex, out var address) == null) continue;
					// An address of zero is treated as not found.
					if (address == default) continue;

					if (!callsByAddress.TryGetValue(address, out var lines))
					{
						callsByAddress.Add(address, lines = new List<(int size, string method, int lineNumber)>());
					}

					var lineNumber = MethodDebugInformationEx.GetSequencePoint(m.DebugInformation, call)?.StartLine ?? 0;
					lines.Add((size, m.Name, lineNumber));
				}
			}

			foreach (var (key, lines) in callsByAddress)
			{
				// A warning needs at least two calls to the address and at least two distinct
				// sizes among them.
				if (lines.Count < 2) continue;

				var uniqueSizes = lines.Select(s => s.size).Distinct().Count();
				if (uniqueSizes < 2) continue;

				foreach (var (_, method, lineNumber) in lines)
				{
					if (isSuppressed || IsSuppressed(pack, method, WarningType.CCPK4001))
					{
						report.SuppressionCount++;
					}
					else
					{
						report.Add(WarningType.CCPK4001.ToWarning(method, lineNumber, key.ToPaddedHexDigits()));
					}
				}
			}
		}

		/// <summary>
		/// For each Respond call with a failure status, requires a string load between the status
		/// and the call. Respond(request, status, "reason") passes, while Respond(request, status)
		/// is reported with CCPK7000.
		/// </summary>
		private static void VerifyRespondCalls(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			if (pack is ISimpleTCPPack) return;

			var isSuppressed = IsSuppressed(pack, WarningType.CCPK7000);
			foreach (var m in tDef.Methods)
			{
				if (m.Body == null) continue;

				var ins = m.Body.Instructions;
				for (var i = 0; i < ins.Count - 1; i++)
				{
					if (!IsRespondCall(ins[i])) continue;

					var optr = BackUntil(ins[i], _ => _?.OpCode.Code == Code.Ldc_I4_0 || _?.OpCode.Code == Code.Ldc_I4_S);
					// Ldc_I4_0 has no operand, so the null falls back to (sbyte)0, as does a call
					// with no such load before it. Ldc_I4_S carries an sbyte. Either value is read
					// as the EffectStatus passed to Respond, and calls without a failure status are
					// skipped.
					if (!((EffectStatus)(sbyte)(optr?.Operand ?? (sbyte)0)).IsFailure()) continue;

					// Walks forward from the status load toward the call, and any ldstr on the way
					// counts as a message.
					var hasMessage = false;
					while (optr != ins[i])
					{
						if (optr.OpCode.Code == Code.Ldstr)
						{
							hasMessage = true;
							break;
						}

						optr = optr.Next;
						if (optr == null) break;
					}
					// If the forward walk runs off the end of the list, no warning is given.
					if (hasMessage || optr == null) continue;

					if (isSuppressed || IsSuppressed(pack, m.Name, WarningType.CCPK7000))
					{
						report.SuppressionCount++;
					}
					else
					{
						var lineNumber = MethodDebugInformationEx.GetSequencePoint(m.DebugInformation, ins[i])?.StartLine ?? 0;
						report.Add(WarningType.CCPK7000.ToWarning(m.Name, lineNumber));
					}
				}
			}
		}

		/// <summary>
		/// Returns the instruction itself if it matches, otherwise the nearest earlier match, or
		/// null once the start of the list is passed.
		/// </summary>
		private static Instruction BackUntil(Instruction instruction, Func<Instruction, bool> predicate)
		{
			while (instruction != null)
			{
				if (predicate(instruction)) break;
				instruction = instruction.Previous;
			}
			return instruction;
		}

		/// <summary>
		/// Every AOB call must be followed directly by a Cache call. Because i is post-incremented,
		/// ins[i] is the instruction after the call and ins[i - 1] is the call itself.
		/// </summary>
		private static void VerifyAOBIsCached(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			if (pack is ISimpleTCPPack) return;

			var isSuppressed = IsSuppressed(pack, WarningType.CCPK4100);
			foreach (var m in tDef.Methods)
			{
				if (m.Body == null) continue;

				var ins = m.Body.Instructions;
				for (var i = 0; i < ins.Count - 1;)
				{
					if (!IsAddressChainAOBScanCall(ins[i++])) continue;
					if (IsAddressChainCacheCall(ins[i])) continue;

					// Binds the name of the matched AOB call for the warning text.
					if ((ins[i - 1].Operand as MethodReference)?.FullName is not string mName) continue;

					if (isSuppressed || IsSuppressed(pack, m.Name, WarningType.CCPK4100))
					{
						report.SuppressionCount++;
					}
					else
					{
						var lineNumber = MethodDebugInformationEx.GetSequencePoint(m.DebugInformation, ins[i - 1])?.StartLine ?? 0;
						report.Add(WarningType.CCPK4100.ToWarning(m.Name, lineNumber, mName));
					}
				}
			}
		}

		/// <summary>
		/// Flags bool-returning connector calls whose result is dropped at once. A statement such
		/// as connector.Write8(address, 1); leaves its result to a pop and is reported with
		/// CCPK4000.
		/// </summary>
		private static void VerifyConnectorCalls(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			if (pack is ISimpleTCPPack) return;

			var isSuppressed = IsSuppressed(pack, WarningType.CCPK4000);
			foreach (var m in tDef.Methods)
			{
				if (m.Body == null) continue;

				var ins = m.Body.Instructions;
				for (var i = 0; i < ins.Count - 1;)
				{
					if (!IsBooleanConnectorCall(ins[i++], false)) continue;

					if (ins[i].OpCode.Code != Code.Pop) continue;
					if ((ins[i - 1].Operand as MethodReference)?.FullName is not string mName) continue;

					if (isSuppressed || IsSuppressed(pack, m.Name, WarningType.CCPK4000))
					{
						report.SuppressionCount++;
					}
					else
					{
						var lineNumber = MethodDebugInformationEx.GetSequencePoint(m.DebugInformation, ins[i - 1])?.StartLine ?? 0;
						report.Add(WarningType.CCPK4000.ToWarning(m.Name, lineNumber, mName));
					}
				}
			}
		}

		private static void VerifyDeprecated(IEffectPack pack, TypeDefinition tDef, IList<string> codeLines, Report report)
		{
			// Globally disable deprecated checks for SimpleTCP.
			if (pack is ISimpleTCPPack) return;

			var suppressedType = IsSuppressed(pack, WarningType.CCPK3001);
			var suppressedMember = IsSuppressed(pack, WarningType.CCPK3000);
			var suppressedProperty = IsSuppressed(pack, WarningType.CCPK3002);
			var suppressedEvent = IsSuppressed(pack, WarningType.CCPK3003);
			foreach (var mDef in tDef.Methods)
			{
				if (mDef.Body == null) continue;

				var ins = mDef.Body.Instructions;
				for (var i = 0; i < ins.Count; i++)
				{
					bool localSuppressed;
					WarningType warning;

					// The kind of operand picks both the warning and which pack-wide suppression
					// applies; a field reference uses CCPK3001.
					switch (ins[i].Operand)
					{
						case MethodReference:
							localSuppressed = suppressedMember;
							warning = WarningType.CCPK3000;
							break;
						case FieldReference:
							localSuppressed = suppressedType;
							warning = WarningType.CCPK3001;
							break;
						case PropertyReference:
							localSuppressed = suppressedProperty;
							warning = WarningType.CCPK3002;
							break;
						case EventReference:
							localSuppressed = suppressedEvent;
							warning = WarningType.CCPK3003;
							break;
						default:
							continue;
					}

					if (ins[i].Operand is not MemberReference mRef) continue;
					if (mRef.Resolve() is not IMemberDefinition mem) continue;
					if (mem.CustomAttributes.All(attr => attr.AttributeType.FullName != typeof(ObsoleteAttribute).FullName)) continue;

					if (localSuppressed || IsSuppressed(pack, mDef.Name, warning))
					{
						report.SuppressionCount++;
					}
					else
					{
						var lineNumber = MethodDebugInformationEx.GetSequencePoint(mDef.DebugInformation, ins[i])?.StartLine ?? 0;

						// A source-level disable of either obsolete warning before the line counts
						// as a suppression instead of a report.
						if (!IsCompilerWarningEnabled(codeLines, lineNumber, "CS0612") || !IsCompilerWarningEnabled(codeLines, lineNumber, "CS0618"))
							report.SuppressionCount++;
						else
							report.Add(warning.ToWarning(mDef.Name, lineNumber, mem.FullName));
					}
				}
			}
		}

		private static void VerifyDeprecated(IEffectPack pack, MethodReference mRef)
		{
		}

		/// <summary>
		/// Walks every path from StartEffect's first instruction. CCPK6000 is reported for each
		/// path chosen by a return step inside StartEffect, excluding paths with a mixed call.
		/// CCPK6001 is reported for every call step marked as leading into a callee with mixed
		/// outcomes.
		/// </summary>
		private static void VerifyCodePaths(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			// Without a StartEffect method or with an empty body, nothing is checked; only the
			// first method with that name is used.
			if (tDef.Methods.FirstOrDefault(m => string.Equals(m.Name, "StartEffect")) is not MethodDefinition startEffect) return;
			if (startEffect.Body.Instructions.FirstOrDefault() is not Instruction insStart) return;

			var path = new CodePath(startEffect, insStart);
			VerifyCodePaths(pack, startEffect, path, null, out var _, report: report);

			// Paths are enumerated lazily, so they are turned into arrays once and reused by both
			// loops.
			var paths = path.Select(_ => _.ToArray()).ToArray();

			foreach (var p in paths.WhereAny(_ => _.marks.Contains(MARK_RET) && "StartEffect".Equals(_.codeStep.method.Name)).WhereAll(_ => !_.marks.Contains(MARK_MIXED_CALL)))
			{
				if (IsSuppressed(pack, WarningType.CCPK6000))
				{
					report.SuppressionCount++;
				}
				else
				{
					report.Add(WarningType.CCPK6000.ToWarning(Collapse(p)));
				}
			}

			foreach (var p in paths.WhereAny(_ => _.marks.Contains(MARK_MIXED_CALL)))
			{
				// The same call can be reported more than once, once for each path that passes
				// through it.
				foreach (var step in p.Where(_ => IsCall(_.codeStep.instruction.OpCode) && _.marks.Contains(MARK_MIXED_CALL)))
				{
					if (step?.codeStep.instruction.Operand is not MethodReference mRef) continue;

					if (IsSuppressed(pack, WarningType.CCPK6001))
					{
						report.SuppressionCount++;
					}
					else
					{
						report.Add(WarningType.CCPK6001.ToWarning(mRef.Name));
					}
				}
			}
		}

		/// <summary>
		/// Starts a walk at a method's first instruction. An empty body returns the parent as the
		/// node and false.
		/// </summary>
		private static bool VerifyCodePaths(IEffectPack pack, MethodDefinition method, CodePath codePath, CodePath.PathNode parent, out CodePath.PathNode node, Report report)
		{
			var ins = method.Body.Instructions.FirstOrDefault();
			if (ins == null)
			{
				node = parent;
				return false;
			}

			return VerifyCodePaths(pack, method, ins, codePath, parent, out node, report: report);
		}

		/// <summary>
		/// Walks one instruction and everything reachable from it. It returns true when every path
		/// from here ends in a handling EffectPack call such as Respond, or reaches a step already
		/// visited. It returns false when some path reaches ret first. A node is marked MIXED when
		/// its outcomes disagree.
		/// </summary>
		private static bool VerifyCodePaths(IEffectPack pack, MethodDefinition method, Instruction ins, CodePath codePath, CodePath.PathNode parent, out CodePath.PathNode node, Report report)
		{
			CodeStep codeStep;
			// True only while walking the pack's own StartEffect.
			var isStartEffect = new Func<bool>(() => GetFullTypeName(method) == pack.GetType().FullName && method.Name == nameof(EffectPack.StartEffect));

			codeStep = new CodeStep(method, ins);

			if (parent != null)
			{
				// A step already visited in this method ends the path as handled, which stops
				// loops; node is then the existing node for that step.
				if (!parent.TryAdd(codeStep, out node))
				{
					return true;
				}
			}
			else
			{
				// The first call reuses the root node the CodePath created for this same
				// instruction.
				node = codePath.PathRoot;
			}

			// Reaching ret without a handling call marks the step and reports the path as
			// unhandled.
			if (ins.OpCode.Code == Code.Ret)
			{
				node.marks.Add(MARK_RET);
				return false;
			}

			if (IsCall(ins.OpCode))
			{
				if (isStartEffect())
				{
					// Each call made inside StartEffect clears the visited steps of every other
					// method, so a helper called from two places is walked again from each of
					// them.
					codePath.ClearAllExcept(pack.GetType().FullName + "." + nameof(EffectPack.StartEffect));
				}

				if (ins.Operand is MethodReference efMRef && GetFullTypeName(efMRef) == typeof(EffectPack).FullName)
				{
					// These EffectPack calls end the path as handled.
					if (efMRef.Name is "Respond" or "DelayEffect" or "TryEffect" or "StartTimed" or "RepeatAction" or "BidWar") return true;
				}
				else if (ins.Operand is MethodReference mRef && GetFullTypeName(mRef) == pack.GetType().FullName)
				{
					// Calls to the pack's own methods are walked with the current step as parent.
					// A MIXED callee marks this call MIXED_CALL, and the callee node is linked for
					// Collapse.
					var res = VerifyCodePaths(pack, mRef.Resolve(), codePath, node, out var n, report: report);
					if (n.marks.Contains(MARK_MIXED)) node.marks.Add(MARK_MIXED_CALL);
					node.call = n;
					// If every path in the callee is handled, so is this path.
					if (res) return true;
				}
			}

			// exitState combines the outcomes with a logical and. lastResult holds the previous
			// outcome, so outcomes (true, false) mark the step mixed. firstRun turns false after a
			// conditional branch so that the fall-through outcome is also compared.
			var exitState = true;
			var mixed = false;
			var lastResult = false;
			var firstRun = true;
			try
			{
				if (IsBranchInstruction(ins))
				{
					var branches = GetBranchOutcomes(method, ins);
					for (var b = 0; b < branches.Count; b++)
					{
						var brResult = VerifyCodePaths(pack, method, branches[b], codePath, node, out var res, report: report);
						exitState &= brResult;

						if (res.marks.Contains(MARK_MIXED))
							mixed = true;
						else if (b > 0 && brResult != lastResult)
							mixed = true;

						lastResult = brResult;
					}

					// An unconditional branch has no fall-through, so its target's outcome is
					// final.
					if (ins.OpCode.FlowControl == FlowControl.Branch)
					{
						return exitState;
					}
					else
					{
						firstRun = false;
					}
				}

				if (DoesExecutionContinue(ins))
				{
					var nIResult = VerifyCodePaths(pack, method, ins.Next, codePath, node, out var res, report: report);
					exitState &= nIResult;
					if (res.marks.Contains(MARK_MIXED))
						mixed = true;
					else if (!firstRun && nIResult != lastResult)
						mixed = true;

					return exitState;
				}

				throw new Exception();
			}
			finally
			{
				if (mixed)
				{
					node.marks.Add(MARK_MIXED);
				}
			}
		}

		private static string Collapse(IEnumerable<CodePath.PathNode> codePath)
		{
			var result = new StringBuilder();

			var previousMethodName = (string)null;
			var previousLine = -1;

			var count = 0;
			foreach (var node in codePath)
			{
				var method = node.codeStep.method;
				var instruction = node.codeStep.instruction;
				var methodName = method.Name;
				if (methodName != previousMethodName)
				{
					if (count > 0) result.Append("->");

					result.Append(methodName);
					previousLine = -1;
				}
				previousMethodName = method.Name;

				var currentLine = MethodDebugInformationEx.GetSequencePoint(method.DebugInformation, instruction)?.StartLine ?? 0;
				if (currentLine >= 0xfeefee) continue;

				if (currentLine != previousLine)
				{
					result.Append(':');
					result.Append(currentLine);
				}

				if (node.call != null)
				{
					result.Append("->[");
					result.Append(Collapse(node.call.FollowAll()));
					result.Append(']');
				}
				previousLine = currentLine;

				count++;
			}

			return result.ToString();
		}

		/// <summary>
		/// Builds names in reflection's nested form. Nested in Outer, in namespace NS, becomes
		/// ".Nested" and then "NS.Outer+Nested", since the leading dot from the empty namespace is
		/// trimmed.
		/// </summary>
		private static string GetFullTypeName(MethodReference methodReference)
		{
			var tRef = methodReference.DeclaringType;
			var tFullName = tRef.Namespace + "." + tRef.Name;
			while (tRef.DeclaringType != null)
			{
				tRef = tRef.DeclaringType;
				tFullName = $"{tRef.Namespace}.{tRef.Name}+{tFullName.TrimStart('.')}";
			}
			return tFullName;
		}

		/// <summary>
		/// Covers both conditional and unconditional branches; switch is a conditional branch.
		/// </summary>
		private static bool IsBranchInstruction(Instruction instruction)
		{
			return instruction.OpCode.FlowControl == FlowControl.Cond_Branch || instruction.OpCode.FlowControl == FlowControl.Branch;
		}

		/// <summary>
		/// False for unconditional branches and returns, whose successors are not the next
		/// instruction.
		/// </summary>
		private static bool DoesExecutionContinue(Instruction instruction)
		{
			return !(instruction.OpCode.FlowControl == FlowControl.Branch || instruction.OpCode.FlowControl == FlowControl.Return);
		}

		/// <summary>
		/// Lists jump targets only; the fall-through of a conditional branch is walked separately
		/// by the caller. Each target is looked up again by offset among the method's instructions,
		/// and targets not found there are dropped.
		/// </summary>
		private static List<Instruction> GetBranchOutcomes(MethodDefinition method, Instruction branchInstruction)
		{
			var outcomes = new List<Instruction>();

			if (IsBranchInstruction(branchInstruction))
			{
				switch (branchInstruction.OpCode.OperandType)
				{
					// Simple branch destinations.
					case OperandType.InlineBrTarget:
					case OperandType.ShortInlineBrTarget:
						AddBranchOutcome(branchInstruction.Operand, method, outcomes);
						break;

					// Switch branching destinations
					case OperandType.InlineSwitch:
						foreach (var target in (Instruction[])branchInstruction.Operand)
						{
							AddBranchOutcome(target, method, outcomes);
						}
						break;
				}
			}

			// Local methods
			static void AddBranchOutcome(object operand, MethodDefinition method, List<Instruction> outcomes)
			{
				if (operand is Instruction target)
				{
					var found = method.Body.Instructions.FirstOrDefault(instr => instr.Offset == target.Offset);
					if (found != null)
					{
						outcomes.Add(found);
					}
				}
			}

			return outcomes;
		}

		/// <summary>
		/// Applies only to ConsolePack&lt;&gt; derivatives. A StopEffect that never calls the base
		/// EffectPack.StopEffect(EffectRequest) is reported with CCPK5005. A base call uses the
		/// call opcode, not callvirt. A missing StopEffect is not reported.
		/// </summary>
		private static void VerifyStopEffect(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			if (!pack.GetType().InheritsOpenGeneric(typeof(ConsolePack<>))) return;

			// Make sure the method exists.
			if (tDef.Methods.FirstOrDefault(m => string.Equals(m.Name, "StopEffect")) is not MethodDefinition mDef) return;

			// Make sure it calls the base implementation.
			if (!mDef.Body.Instructions.Any(i => i.OpCode.Code == Code.Call && string.Equals((i.Operand as MethodReference)?.FullName, "System.Boolean PriroTia.Games.EffectPack::StopEffect(PriroTia.Common.EffectRequest)")))
			{
				if (IsSuppressed(pack, WarningType.CCPK5005))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK5005.ToWarning());
			}
		}

		/// <summary>
		/// Unlike StopEffect, a missing StopAllEffects is reported with CCPK5006, and one that
		/// never calls the base version is reported with CCPK5007.
		/// </summary>
		private static void VerifyStopAllEffects(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			if (!pack.GetType().InheritsOpenGeneric(typeof(ConsolePack<>))) return;

			// Make sure the method exists.
			if (tDef.Methods.FirstOrDefault(m => string.Equals(m.Name, "StopAllEffects")) is not MethodDefinition mDef)
			{
				if (IsSuppressed(pack, WarningType.CCPK5006))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK5006.ToWarning());
				return;
			}

			// Make sure it calls the base implementation.
			if (!mDef.Body.Instructions.Any(i => i.OpCode.Code == Code.Call && string.Equals((i.Operand as MethodReference)?.FullName, "System.Boolean PriroTia.Games.EffectPack::StopAllEffects()")))
			{
				if (IsSuppressed(pack, WarningType.CCPK5007))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK5007.ToWarning());
			}
		}

		/// <summary>
		/// A missing IsReady is reported only when no GetGameState was found earlier. An IsReady
		/// whose body starts with loading 1 and returning, as in return true;, is reported with
		/// CCPK5001. Suppression may sit on the type or on IsReady(EffectRequest).
		/// </summary>
		private static void VerifyIsReady(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			if (pack is ISimpleTCPPack) return;
			if (pack.Game.Connector is ConnectorType.TwitchConnector) return;

			if (tDef.Methods.FirstOrDefault(m => string.Equals(m.Name, "IsReady")) is not MethodDefinition mDef)
			{
				if (report.GameStateExists) return;
				if (IsSuppressed(pack, WarningType.CCPK5000))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK5000.ToWarning());
				return;
			}

			var ins = mDef.Body.Instructions;
			if (ins.Count < 2) return;
			if (ins[0].OpCode.Code != Code.Ldc_I4_1) return;
			if (ins[1].OpCode.Code != Code.Ret) return;

			if (IsSuppressed(pack, WarningType.CCPK5001) || IsSuppressed(pack, "IsReady", new[] { typeof(EffectRequest) }, WarningType.CCPK5001))
			{
				report.SuppressionCount++;
				return;
			}
			report.Add(WarningType.CCPK5001.ToWarning());
		}

		/// <summary>
		/// A missing GetGameState is reported with CCPK5002; otherwise GameStateExists is set for
		/// the IsReady check. A body that starts by returning a constant from 0 to 8, or a short
		/// constant, is reported with CCPK5004 and that state's name.
		/// </summary>
		private static void VerifyGetGameState(IEffectPack pack, TypeDefinition tDef, Report report)
		{
			string enumName = null;

			if (pack is ISimpleTCPPack) return;
			if (pack.Game.Connector is ConnectorType.TwitchConnector) return;

			if (tDef.Methods.FirstOrDefault(m => string.Equals(m.Name, "GetGameState")) is not MethodDefinition mDef)
			{
				if (IsSuppressed(pack, WarningType.CCPK5002))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK5002.ToWarning());
				return;
			}

			report.GameStateExists = true;
			var ins = mDef.Body.Instructions;

			if (ins.Count >= 2 && ins[1].OpCode.Code == Code.Ret)
			{
				var optr = ins[0].OpCode.Code;
				// The opcodes from Ldc_I4_0 to Ldc_I4_8 are contiguous, so Ldc_I4_2 minus Ldc_I4_0
				// gives 2. Loading -1 or a full 32-bit constant falls into the last branch, and no
				// warning is given.
				if (optr is >= Code.Ldc_I4_0 and <= Code.Ldc_I4_8)
				{
					// value inlined
					DescribeGameState(optr - Code.Ldc_I4_0);
				}
				else if (optr is Code.Ldc_I4_S)
				{
					// value on stack
					DescribeGameState((sbyte)ins[0].Operand);
				}
				else
				{
					// value from higher up.
					return;
				}

				if (IsSuppressed(pack, WarningType.CCPK5004) || IsSuppressed(pack, "GetGameState", Array.Empty<Type>(), WarningType.CCPK5004))
				{
					report.SuppressionCount++;
					return;
				}
				report.Add(WarningType.CCPK5004.ToWarning(enumName));
			}

			void DescribeGameState(int stateValue)
			{
				var gameState = (GameState)stateValue;
				// An undefined value makes Enum.GetName return null, so the warning then carries
				// no name.
				enumName = Enum.IsDefined(gameState) ? $"{nameof(PriroTia.Games.GameState)}.{Enum.GetName(gameState)}" : Enum.GetName(gameState);
			}
		}

		/// <summary>
		/// Checks one effect's name against the duration pattern, its ID against the safe-name
		/// pattern and its ID against the IDs seen so far. Each part is checked and suppressed on
		/// its own, either on the pack type or on the effect's type.
		/// </summary>
		private static void Verify(IEffectPack pack, Effect effect, HashSet<string> seenIDs, Report report)
		{
			#region Duration Format
			var effectName = effect.Name;
			if (Effect.DURATION.IsMatch(effectName))
			{
				if (IsSuppressed(pack, WarningType.CCPK2000) || IsSuppressed(effect, WarningType.CCPK2000))
				{
					report.SuppressionCount++;
				}
				else
				{
					report.Add(WarningType.CCPK2000.ToWarning(effectName));
				}

				// A null duration counts as 0, so a name that matches the duration pattern also
				// needs a positive duration.
				if ((effect.Duration ?? 0) <= 0)
				{
					if (IsSuppressed(pack, WarningType.CCPK2001) || IsSuppressed(effect, WarningType.CCPK2001))
					{
						report.SuppressionCount++;
					}
					else
					{
						report.Add(WarningType.CCPK2001.ToWarning(effectName));
					}
				}
			}
			#endregion

			#region Safename
			var efID = effect.ID;
			if (!EffectSafename.IsMatch(efID))
			{
				if (IsSuppressed(pack, WarningType.CCPK2003) || IsSuppressed(effect, WarningType.CCPK2003))
				{
					report.SuppressionCount++;
				}
				else
				{
					report.Add(WarningType.CCPK2003.ToWarning(efID));
				}
			}
			#endregion

			#region Duplicate
			// A null seenIDs treats every effect as a duplicate. Otherwise an ID is flagged from
			// its second occurrence on.
			if (seenIDs?.Contains(efID) ?? true)
			{
				if (IsSuppressed(pack, WarningType.CCPK2004) || IsSuppressed(effect, WarningType.CCPK2004))
				{
					report.SuppressionCount++;
				}
				else
				{
					report.Add(WarningType.CCPK2004.ToWarning(efID));
				}
			}
			seenIDs?.Add(efID);
			#endregion
		}

		/// <summary>
		/// Walks back from a call to a 64-bit constant: ldc.i4.0 to ldc.i4.8 or ldc.i4 followed by
		/// conv.i8, or ldc.i8. Each constant found while skip is above zero is passed over.
		/// Reaching an earlier read or write call, or the start of the method, gives null with
		/// address 0. ldc.i4 with -1 sign-extends to 0xFFFFFFFFFFFFFFFF.
		/// </summary>
		internal static Instruction FindAddressInstruction(Instruction i, int skip, out ulong address, int step = 0)
		{
			if (i == null || step > 0 && IsReadWriteCall(i, out _))
			{
				address = default;
				return null;
			}

			switch (i.OpCode.Code)
			{
				case Code.Ldc_I4_0:
				case Code.Ldc_I4_1:
				case Code.Ldc_I4_2:
				case Code.Ldc_I4_3:
				case Code.Ldc_I4_4:
				case Code.Ldc_I4_5:
				case Code.Ldc_I4_6:
				case Code.Ldc_I4_7:
				case Code.Ldc_I4_8:
					if (i.Next?.OpCode.Code != Code.Conv_I8) break;
					if (skip > 0) return FindAddressInstruction(i.Previous, skip - 1, out address, step + 1);
					// The value comes from the opcode name, so "ldc.i4.5" splits to give 5.
					address = ulong.Parse(i.OpCode.Name.Split('.')[2]);
					return i;

				case Code.Ldc_I4:
					if (i.Next?.OpCode.Code != Code.Conv_I8) break;
					if (skip > 0) return FindAddressInstruction(i.Previous, skip - 1, out address, step + 1);
					address = (ulong)(int)i.Operand;
					return i;

				case Code.Ldc_I8:
					if (skip > 0) return FindAddressInstruction(i.Previous, skip - 1, out address, step + 1);
					address = (ulong)(long)(i.Operand ?? 0L);
					return i;
			}

			return FindAddressInstruction(i.Previous, skip, out address, step + 1);
		}

		/// <summary>
		/// Identifies one instruction within one method and serves as a key in the path
		/// dictionaries and sets, using default struct equality over both fields.
		/// </summary>
		private struct CodeStep
		{
			public readonly MethodDefinition method;
			public readonly Instruction instruction;

			public CodeStep(MethodDefinition method, Instruction instruction)
			{
				this.method = method;
				this.instruction = instruction;
			}
		}

		/// <summary>
		/// A tree of steps rooted at the start instruction. breadcrumbs keeps the visited steps of
		/// each method, keyed by type and method name, to stop loops. lookup gives each step a
		/// single node. Enumeration yields every root-to-leaf sequence.
		/// </summary>
		private class CodePath : IEnumerable<IEnumerable<CodePath.PathNode>>
		{
			/// <summary>
			/// branches hold the successor steps, call links a call step to the callee's entry
			/// node, and marks hold RET, MIXED and MIXED_CALL.
			/// </summary>
			public class PathNode
			{
				public readonly CodePath path;
				public readonly CodeStep codeStep;
				public PathNode call;

				public readonly List<PathNode> branches;
				public readonly HashSet<string> marks;

				public PathNode(CodePath path, CodeStep codeStep)
				{
					this.path = path;
					this.codeStep = codeStep;
					this.branches = new();
					this.marks = new HashSet<string>();
				}

				public override string ToString()
				{
					if (marks.Count == 0) return codeStep.instruction.ToString();
					return codeStep.instruction.ToString() + "[" + string.Join(", ", marks) + "]";
				}

				public bool TryAdd(MethodDefinition method, Instruction instruction, out PathNode node)
				{
					return path.TryAdd(this, method, instruction, out node);
				}

				public bool TryAdd(CodeStep step, out PathNode node)
				{
					return path.TryAdd(this, step, out node);
				}


				/// <summary>
				/// Yields the leaf nodes below this node in depth-first order; a node with branches
				/// is not yielded itself.
				/// </summary>
				public IEnumerable<PathNode> FollowAll()
				{
					if (branches.Count == 0) yield return this;

					foreach (var b in branches.SelectMany(b => b.FollowAll())) yield return b;
				}
			}

			private readonly PathNode start;

			public CodePath(MethodDefinition method, Instruction instruction) : this(new CodeStep(method, instruction))
			{
			}

			private readonly Dictionary<string, HashSet<CodeStep>> breadcrumbs = new();
			private readonly Dictionary<CodeStep, PathNode> lookup = new();

			public CodePath(CodeStep start)
			{
				this.start = new PathNode(this, start);
				lookup.Add(start, this.start);
				var steps = new HashSet<CodeStep>() { start };
				breadcrumbs.Add(GetKey(start.method), steps);
			}

			public PathNode PathRoot => start;

			private string GetKey(MethodDefinition method)
			{
				return GetFullTypeName(method) + "." + method.Name;
			}

			public bool TryAdd(PathNode target, MethodDefinition method, Instruction instruction, out PathNode node)
			{
				return TryAdd(target, new CodeStep(method, instruction), out node);
			}

			/// <summary>
			/// Returns false with the existing node when the step was already visited in its
			/// method. A new node is attached under target only when the step has no node yet.
			/// After ClearAllExcept, a step may be missing from breadcrumbs but still have a node;
			/// it is then walked again through that node, which stays under its first parent.
			/// </summary>
			public bool TryAdd(PathNode target, CodeStep step, out PathNode node)
			{
				// Check for loops.
				var key = GetKey(step.method);
				if (!breadcrumbs.TryGetValue(key, out var codeSteps))
				{
					codeSteps = new();
					breadcrumbs.Add(key, codeSteps);
				}

				if (!codeSteps.Add(step))
				{
					target.path.TryFind(step, out node);
					return false;
				}

				if (!lookup.TryGetValue(step, out node))
				{
					node = new PathNode(this, step);
					lookup.Add(step, node);
					target.branches.Add(node);
				}

				return true;
			}

			public bool TryFind(CodeStep step, out PathNode node)
			{
				return lookup.TryGetValue(step, out node);
			}

			/// <summary>
			/// Forgets the visited steps of every method except the given key, so the next calls
			/// into those methods are walked again.
			/// </summary>
			public void ClearAllExcept(string key)
			{
				foreach (var k in breadcrumbs.Keys)
				{
					if (k == key) continue;
					breadcrumbs.Remove(k);
				}
			}

			public IEnumerator<IEnumerable<PathNode>> GetEnumerator()
			{
				return GeneratePaths(start).GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			/// <summary>
			/// Depth-first enumeration of root-to-leaf paths, each built lazily by prefixing the
			/// current node. A node already on the path ends that path and is included as its last
			/// step.
			/// </summary>
			private IEnumerable<IEnumerable<PathNode>> GeneratePaths(PathNode node, IEnumerable<PathNode> visited = null)
			{
				if (node == null) yield break;

				// Initialize the visited list if null.
				visited ??= Enumerable.Empty<PathNode>();

				// If this is a branch start, create a new path.
				var currentPath = new[] { node };

				// If the current node has already been visited, return the result to date.
				if (visited.Contains(node))
				{
					yield return currentPath;
					yield break;
				}
				visited = visited.Append(node);

				// If no further branches, return the result to date.
				if (!node.branches.Any())
				{
					yield return currentPath;
				}
				else
				{
					// Recursively explore each branch.
					foreach (var b in node.branches)
					{
						foreach (var p in GeneratePaths(b, visited))
						{
							// Combine the current path with the branches explored path.
							// This way the recursion is trimmed as the call stack looks
							// into subsequent entries within the above foreach.
							yield return currentPath.Concat(p);
						}
					}
				}
			}
		}

		private const bool SUCCESS = true;
		private const bool FAIL = false;
		/// <summary>
		/// Marks set on path nodes: RET on a ret step, MIXED on a step whose outcomes disagree, and
		/// MIXED_CALL on a call whose callee entry is MIXED.
		/// </summary>
		private const string MARK_RET = "RET";
		private const string MARK_MIXED = "MIXED";
		private const string MARK_MIXED_CALL = "MIXED_CALL";
	}
}
