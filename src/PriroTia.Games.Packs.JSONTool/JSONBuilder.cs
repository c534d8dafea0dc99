/*
 * Loads a pack assembly from disk, creates its EffectPack by reflection, and turns it into
 * indented menu JSON through MenuConverter. Each failure is logged and reported as false with an
 * empty string, so callers never see an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PriroTia.Common;
using Log = PriroTia.Common.Log;

namespace PriroTia.Games.Packs.JSONTool
{
	public static class JSONBuilder
	{
		/// <summary>
		/// Returns false with an empty result if the pack cannot be built or serialised, and true
		/// with the indented JSON text otherwise.
		/// </summary>
		public static bool TryGetMenu(string packPath, out string result)
		{
			try
			{
				if (!TryGetEffectPack(packPath, out EffectPack effectPack))
				{
					Log.Error($"The EffectPack object could not be built from the specified source.");
					result = string.Empty;
					return false;
				}

				result = MenuConverter.GenerateJSON(effectPack).ToString(Newtonsoft.Json.Formatting.Indented);
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				result = string.Empty;
				return false;
			}
		}

		/// <summary>
		/// Prefers an EffectPack type whose name matches the file name, ignoring case (Foo.dll
		/// matches a type named foo), and falls back to the first EffectPack type in the assembly.
		/// </summary>
		private static bool TryGetEffectPack(string packPath, out EffectPack effectPack)
		{
			try
			{
				Assembly assembly = Assembly.LoadFile(packPath);

				// Attempt to find the EffectPack with the same name as the assembly file.
				Type type = assembly.GetTypes().FirstOrDefault(t => String.Equals(t.Name, Path.GetFileNameWithoutExtension(packPath), StringComparison.InvariantCultureIgnoreCase) && typeof(EffectPack).IsAssignableFrom(t)) ?? assembly.GetTypes().FirstOrDefault(t => typeof(EffectPack).IsAssignableFrom(t));
				if (type is null)
				{
					Log.Error("Could not find a valid EffectPack within the assembly.");
					effectPack = null;
					return false;
				}

				// The pack is built with a placeholder user, a block check that accepts every
				// block, and a callback that does nothing, so no live session is needed. The type
				// needs a constructor taking these three arguments, or the catch below reports
				// false.
				UserRecord fakeUser = new UserRecord("local-0", "offline", "0", "ccBuild", null, null);
				effectPack = (EffectPack)Activator.CreateInstance(type, fakeUser, new Func<PriroTiaBlock, bool>(block => true), new Action<object>((data) => { }));
				return true;
			}
			catch (ReflectionTypeLoadException ex)
			{
				// GetTypes throws this when some types fail to load; only the first loader
				// exception is logged.
				Log.Error(ex.LoaderExceptions[0]);
				effectPack = null;
				return false;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				effectPack = null;
				return false;
			}
		}
	}
}
