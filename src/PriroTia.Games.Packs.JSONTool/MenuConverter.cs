/*
 * Turns an EffectPack into the JObject used by the menu UI, with three parts: "meta" describing
 * the game, "effects" keyed by effect ID plus metadata defaults, and an optional "scaleGroups"
 * map. A static table of connector profiles, built once from ConnectorFactory.Available, supplies
 * the connector IDs listed in meta. Most effect fields are written only when they differ from a
 * default, so absent keys mean default behaviour. Durations share one text format from
 * FormatDuration.
 */
using ConnectorLib;
using PriroTia.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectorType = PriroTia.Common.ConnectorType;

namespace PriroTia.Games.Packs.JSONTool
{
	public static class MenuConverter
	{
		/// <summary>
		/// Connector profiles grouped by connector type; filled once in the static constructor and
		/// only read afterwards.
		/// </summary>
		private static readonly Dictionary<ConnectorType, List<ConnectorProfile>> CONNECTORS;

		static MenuConverter()
		{
			CONNECTORS = new Dictionary<ConnectorType, List<ConnectorProfile>>();
			// Each type's profiles are appended to that type's list, so every profile listed under
			// a type in ConnectorFactory.Available ends up in the table.
			foreach (KeyValuePair<ConnectorType, Dictionary<string, ConnectorProfile>> profileSet in ConnectorFactory.Available)
			{
				ConnectorType key = profileSet.Key;
				CONNECTORS.TryAdd(key, new List<ConnectorProfile>());
				CONNECTORS[key].AddRange(profileSet.Value.Values);
			}
		}

		/// <summary>Generates a set of menu data from an EffectPack instance.</summary>
		/// <param name="effectPack">The EffectPack to generate menu data from.</param>
		/// <returns>A JSON representation of the EffectPack that has been optimised for use in the menu UI.</returns>
		public static JObject GenerateJSON(IEffectPack effectPack)
		{
			JObject result = new JObject();

			JObject meta = (JObject)(result["meta"] = new JObject());
			meta["platform"] = effectPack.Game.Path;
			meta["name"] = effectPack.Game.Name;
			meta["connector"] = JArray.FromObject(GetConnectorIDs(effectPack.Game.Connector));
			meta["guide"] = "https://guides.example/guides/" + effectPack.Game.ID;

			// The "patch" flag is set only for console packs where at least one ROM entry contains
			// a patch; otherwise the key is left out.
			if (effectPack is IConsolePack consolePack)
			{
				if (consolePack.ROMTable.Entries.Any(r => r.ContainsPatch))
				{
					meta["patch"] = true;
				}
			}

			// Maps each scale group name to the IDs of the effects that list it; filled while
			// walking the effects and written at the end.
			Dictionary<string, List<string>> scaleGroups = new Dictionary<string, List<string>>();

			JObject effects = (JObject)(result["effects"] = new JObject());
			JObject game = (JObject)(effects["game"] = new JObject());
			foreach (Effect effect in effectPack.Effects)
			{
				JObject effectObj = (JObject)(game[effect.ID] = new JObject());

				JObject effectName = (JObject)(effectObj["name"] = new JObject());
				if (!String.IsNullOrWhiteSpace(effect.Name))
				{
					effectName["public"] = effect.Name;
				}

				if (!String.IsNullOrWhiteSpace(effect.SortName))
				{
					effectName["sort"] = effect.SortName;
				}

				if (effect.Description != null)
				{
					effectObj["description"] = effect.Description;
				}

				if (effect.Note != null)
				{
					effectObj["note"] = effect.Note;
				}

				if (effect.Image != null)
				{
					effectObj["image"] = effect.Image;
				}

				// A price of zero is written as 1, so a pack that leaves Price unset still gets a
				// price of 1 in the menu.
				if (effect.Price != 0)
				{
					effectObj["price"] = effect.Price;
				}
				else
				{
					effectObj["price"] = 1;
				}

				if (effect.Disabled)
				{
					effectObj["disabled"] = true;
				}

				if (effect.NoPooling == true)
				{
					effectObj["unpoolable"] = true;
				}

				if (effect.Inactive)
				{
					effectObj["inactive"] = true;
				}

				if (effect.Alignment is not null)
				{
					effectObj["alignment"] = JObject.FromObject(effect.Alignment);
				}

				if (effect.QueueWarning > 0)
				{
					effectObj["queueWarningLimit"] = effect.QueueWarning;
				}

				if (effect.ViewerCooldown > SITimeSpan.Zero)
				{
					effectObj["userCooldown"] = FormatDuration(effect.ViewerCooldown);
				}

				if (effect.IncompatibleConnectors is not null)
				{
					effectObj["incompatibleConnectors"] = JArray.FromObject(effect.IncompatibleConnectors.Select(Enum.GetName<Connector>));
				}

				// Scaling is written only when both values are set: factor 1.5 with a 30 second
				// decay gives scale {factor: 1.5, duration: "0:0:30.000"}, while factor 1 or a
				// zero decay writes nothing.
				if (effect.ScaleFactor > 1 && effect.ScaleDecayTime > SITimeSpan.Zero)
				{
					JObject scale = (JObject)(effectObj["scale"] = new JObject());
					scale["factor"] = effect.ScaleFactor;
					scale["duration"] = FormatDuration(effect.ScaleDecayTime);
				}

				if (effect.Parameters is not null)
				{
					effectObj["parameters"] = JObject.FromObject(effect.Parameters);
				}

				if (effect.Category is not null)
				{
					effectObj["category"] = JArray.FromObject(effect.Category);
				}

				if (effect.Group is not null)
				{
					effectObj["group"] = JArray.FromObject(effect.Group);
				}

				if (effect.QueueMax != null)
				{
					effectObj["sessionMax"] = effect.QueueMax;
				}

				if (effect.SessionCooldown != null)
				{
					effectObj["sessionCooldown"] = FormatDuration(effect.SessionCooldown);
				}

				// Quantity is written only when it is not exactly one, for example min 1 and max
				// 10.
				if (!effect.Quantity.IsOne)
				{
					JObject quantity = (JObject)(effectObj["quantity"] = new JObject());
					quantity["min"] = effect.Quantity.Minimum;
					quantity["max"] = effect.Quantity.Maximum;
				}

				// A null Duration counts as zero, so only positive durations get a "duration"
				// block.
				if ((effect.Duration ?? SITimeSpan.Zero) > SITimeSpan.Zero)
				{
					JObject duration = (JObject)(effectObj["duration"] = new JObject());
					if (!effect.IsDurationEditable)
					{
						duration["immutable"] = true;
					}
					duration["value"] = FormatDuration(effect.Duration);
				}

				// Stackable effects
				if (effect.ScaleGroups is not null)
				{
					// An effect in several groups is added to each group's list, and a group gets
					// its list the first time any effect names it.
					foreach (string scaleGroup in effect.ScaleGroups)
					{
						if (!scaleGroups.TryGetValue(scaleGroup, out var targetGroup))
						{
							targetGroup = new List<string>();
							scaleGroups.Add(scaleGroup, targetGroup);
						}
						targetGroup.Add(effect.ID);
					}
				}

				// Finally we remove any values that are still null.
				foreach (KeyValuePair<string, JToken> kvp in effectObj)
				{
					if (kvp.Value?.Value<object>() == null)
					{
						effectObj.Remove(kvp.Key);
					}
				}
			}

			JObject metadata = (JObject)(effects["meta"] = new JObject());
			JObject variables = (JObject)(metadata["variables"] = new JObject());
			// A null default is written as the text "[NULL]" rather than as a JSON null.
			foreach ((string key, object value) in effectPack.MetadataDefaults)
			{
				variables[key] = JToken.FromObject(value ?? "[NULL]");
			}

			// "scaleGroups" is left out entirely when no effect named a group.
			if (scaleGroups.Count > 0)
			{
				result["scaleGroups"] = JObject.FromObject(scaleGroups);
			}

			return result;
		}

		/// <summary>
		/// Formats as hours:minutes:seconds.millis, the millis in three digits, e.g. 90.5 seconds
		/// gives "0:1:30.500" and 1.05 s gives "0:0:1.050".
		/// </summary>
		private static string FormatDuration(SITimeSpan? duration)
		{
			// Null stays null, so the key it feeds gets a null value, and zero is written as plain
			// "0" rather than "0:0:0.000".
			if (duration is null) return null;

			// Hours come from the floored TotalHours, not an hours component, and minutes and
			// seconds are not zero-padded.
			return duration == SITimeSpan.Zero ? "0" : $"{Math.Floor(duration.Value.TotalHours)}:{duration.Value.Minutes}:{duration.Value.Seconds}.{duration.Value.Milliseconds:000}";
		}

		/// <summary>
		/// Only visible profiles are yielded, and filtering runs lazily when the result is
		/// enumerated. The dictionary indexer throws KeyNotFoundException for a connector type
		/// missing from the table.
		/// </summary>
		public static IEnumerable<string> GetConnectorIDs(ConnectorType type)
		{
			foreach (ConnectorProfile profile in CONNECTORS[type])
			{
				if (profile.Visibility == ConnectorVisibility.Visible)
				{
					yield return profile.ID;
				}
			}
		}
	}
}
