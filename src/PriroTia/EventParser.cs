/*
 * Turns an event script into a list of timed EventTick objects. Each line is tested against the
 * command patterns in a fixed order, and the first pattern that matches produces one event. Lines
 * that match none, and lines whose first non-blank text is //, are skipped without notice. The
 * patterns are not anchored, so a command can sit anywhere in a line, but each line yields at most
 * one event. Any exception, such as a missing file or a number too large for int, throws the whole
 * result away: the error is logged and null is returned.
 */
using PriroTia.Events;
using PriroTia.Entities.Enemies;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System;

namespace PriroTia
{
    public class EventParser
    {
        /// <summary>
        /// Matches only when // is the first non-blank text, so a command followed by a trailing //
        /// comment still parses.
        /// </summary>
        private static readonly Regex Comment = new Regex(@"^\s*//.*", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// SetSpawner(time, enemy[, density][, tickRate]); the last two groups are optional in the
        /// pattern, and a missing one gives density 1 or a tick rate of 0 (a spawn on every tick).
        /// </summary>
        private static readonly Regex SetSpawnerRegex = new Regex(@"SetSpawner\((\d+),\s*(\w+)(?:,\s*(\d+))?(?:,\s*(\d+))?\);", RegexOptions.Compiled);
        /// <summary>
        /// ClearSpawner allows spaces just inside its parentheses, which the other patterns do not.
        /// </summary>
        private static readonly Regex ClearSpawnerRegex = new Regex(@"ClearSpawner\(\s*(\d+)\s*\);", RegexOptions.Compiled);
        /// <summary>
        /// The rate needs a decimal point, as in 2. or 0.5; SetBackground(5, sky, 2); matches
        /// neither background form and is skipped. SetBackgroundImmediate lines never match here,
        /// because this pattern needs ( right after SetBackground.
        /// </summary>
        private static readonly Regex SetBackground = new Regex(@"SetBackground\((\d+),\s*(\w+)(?:,\s*(\d+\.\d*))?\);", RegexOptions.Compiled);
        private static readonly Regex SetBackgroundImmediate = new Regex(@"SetBackgroundImmediate\((\d+),\s*(\w+)\);", RegexOptions.Compiled);
        /// <summary>
        /// Scales need digits on both sides of the point, so 1.5 is read but 2 and .5 are not.
        /// </summary>
        private static readonly Regex SetPlayerSpeedRegex = new Regex(@"SetPlayerSpeedScale\((\d+),\s*(\d+\.\d+)\);", RegexOptions.Compiled);
        private static readonly Regex SetEnemySpeedRegex = new Regex(@"SetEnemySpeedScale\((\d+),\s*(\d+\.\d+)\);", RegexOptions.Compiled);
        /// <summary>
        /// Brightness and rate each accept a whole number, a decimal, or a leading point such as
        /// .5.
        /// </summary>
        private static readonly Regex SetWorldBrightnessRegex = new Regex(@"SetWorldBrightness\((\d+),\s*(\d*\.\d+|\d+),\s*(\d*\.\d+|\d+)\);", RegexOptions.Compiled);
        public static List<EventTick> Parse(string file)
        {
            try
            {
                List<EventTick> result = new List<EventTick>();
                // The whole file is read at once; a missing or unreadable file throws and lands in
                // the catch.
                string[] lines = File.ReadAllLines(file);
                foreach (string line in lines)
                {
                    Match match = Comment.Match(line);
                    if (match.Success)
                        continue;
                    // SetSpawner
                    match = SetSpawnerRegex.Match(line);
                    if (match.Success)
                    {
                        // A long run of digits overflows int and throws, which drops the result
                        // for the whole file.
                        int timestamp = int.Parse(match.Groups[1].Value);
                        string enemyString = match.Groups[2].Value;
                        // SetSpawner(30, fly) yields density 1 and tick rate 0, while
                        // SetSpawner(30, fly, 3, 2) yields 3 and 2.
                        int density = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 1;
                        int tickRate = match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 0;
                        result.Add(CreateSpawnerEvent(timestamp, enemyString, density, tickRate));
                        continue;
                    }
                    // ClearSpawner
                    match = ClearSpawnerRegex.Match(line);
                    if (match.Success)
                    {
                        int timestamp = int.Parse(match.Groups[1].Value);
                        result.Add(new ClearSpawner(timestamp));
                        continue;
                    }
                    // SetBackground
                    match = EventParser.SetBackground.Match(line);
                    if (match.Success)
                    {
                        int timestamp = int.Parse(match.Groups[1].Value);
                        string background = match.Groups[2].Value;
                        // InvariantCulture keeps . as the decimal separator whatever the machine's
                        // locale.
                        float rate = match.Groups[3].Success ? float.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : 1;
                        // Backgrounds from scripts always get scale 1, and the rate defaults to 1
                        // when it is left out.
                        result.Add(CreateBackgroundEvent(timestamp, background, rate, 1, false));
                        continue;
                    }
                    // SetBackgroundImmediate
                    match = SetBackgroundImmediate.Match(line);
                    if (match.Success)
                    {
                        int timestamp = int.Parse(match.Groups[1].Value);
                        string background = match.Groups[2].Value;
                        result.Add(CreateBackgroundEvent(timestamp, background, 1, 1, true));
                        continue;
                    }
                    // SetPlayerSpeedRegex
                    match = SetPlayerSpeedRegex.Match(line);
                    if (match.Success)
                    {
                        int timestamp = int.Parse(match.Groups[1].Value);
                        float scale = float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                        result.Add(CreatePlayerSpeedEvent(timestamp, scale));
                        continue;
                    }
                    // SetEnemySpeedRegex
                    match = SetEnemySpeedRegex.Match(line);
                    if (match.Success)
                    {
                        int timestamp = int.Parse(match.Groups[1].Value);
                        float scale = float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                        result.Add(CreateEnemySpeedEvent(timestamp, scale));
                        continue;
                    }
                    // SetWorldBrightnessRegex
                    match = SetWorldBrightnessRegex.Match(line);
                    if (match.Success)
                    {
                        int timestamp = int.Parse(match.Groups[1].Value);
                        float brightness = float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                        float rate = float.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                        result.Add(CreateWorldBrightnessEvent(timestamp, brightness, rate));
                        continue;
                    }
                }
                return result;
            }
            catch (Exception)
            {
                Logger.ErrorLog("Unable to parse event file \"" + file + "\"");
                return null;
            }
        }
        /// <summary>
        /// Timestamp and tick rate widen from int to double here, and an enemy name with no match
        /// becomes EnemyType.Unknown rather than failing.
        /// </summary>
        public static SpawnerEvent CreateSpawnerEvent(double timestamp, string enemyType, int density, double tickRate)
        {
            return new SpawnerEvent(timestamp, StringToEnemy(enemyType), density, tickRate);
        }

        public static BackgroundEvent CreateBackgroundEvent(double timestamp, string texture, float rate = 1, float scale = 1, bool immediate = false)
        {
            return new BackgroundEvent(timestamp, texture, rate, scale, immediate);
        }
        public static PlayerSpeedEvent CreatePlayerSpeedEvent(double timestamp, float scale)
        {
            return new PlayerSpeedEvent(timestamp, scale);
        }
        public static EnemySpeedEvent CreateEnemySpeedEvent(double timestamp, float scale)
        {
            return new EnemySpeedEvent(timestamp, scale);
        }
        public static WorldBrightnessEvent CreateWorldBrightnessEvent(double timestamp, float brightness, float rate)
        {
            return new WorldBrightnessEvent(timestamp, brightness, rate);
        }

        public static EnemyType StringToEnemy(string name)
        {
            // Casts the integers 1 up to the number of names minus one to EnemyType and compares
            // lowercased names, so "BOTFLY" and "botfly" match alike; the value 0 is never tried.
            for (int i = 1; i < Enum.GetNames(typeof(EnemyType)).Length; i++)
            {
                EnemyType enemyType = (EnemyType)i;
                if (enemyType.ToString().ToLower() == name.ToLower())
                {
                    return enemyType;
                }
            }
            return EnemyType.Unknown;
        }
    }
}
