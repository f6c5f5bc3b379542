/*
 * Holds one point in a track's timeline and the jumps that may be taken there: Lua expressions
 * mapped to candidate jumps, plus default candidates used when none of the expressions is true.
 * Instances are immutable; the Set methods build replacements, and Comparer orders them by Time
 * alone so a probe from FromTime can locate one by binary search.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Neo.IronLua;

namespace CoronaBGMPlayer
{
    public sealed class CheckPoint
    {
        private static readonly Random _random = new();

        public TimeSpan Time { get; }
        /// <summary>
        /// map of LUA expression => Destinations.
        /// </summary>
        public ImmutableDictionary<string, ImmutableArray<JumpTo>> Destinations { get; }
        public ImmutableArray<JumpTo> DefaultDestinations { get; }

        public static CheckPoint FromTime(TimeSpan time) => new CheckPoint(time, ImmutableDictionary<string, ImmutableArray<JumpTo>>.Empty, default);
        public CheckPoint(
            TimeSpan time,
            ImmutableDictionary<string, ImmutableArray<JumpTo>> destinations,
            ImmutableArray<JumpTo> defaultDestinations)
        {
            // Expressions with no candidates are dropped, and an uninitialised default list
            // becomes empty, so ChooseDestination can test IsEmpty without further guards.
            destinations = destinations
                .Where(kv => kv.Value.Any())
                .ToImmutableDictionary();
            if (defaultDestinations.IsDefault) defaultDestinations = ImmutableArray<JumpTo>.Empty;
            Time = time;
            Destinations = destinations;
            DefaultDestinations = defaultDestinations;
        }

        /// <summary>
        /// Evaluates the matching tags from this and parameters.
        /// </summary>
        /// <returns>null if not matched, Destinations Tuple if matched.</returns>
        public JumpTo? ChooseDestination(Lua lua)
        {
            var result = ImmutableArray<JumpTo>.Empty;
            foreach (var expr in Destinations.Keys)
            {
                LuaResult ret;
                // Prefixing return lets a bare expression such as a comparison yield its value; if
                // that does not parse, the text is run as a full chunk, which must return its own
                // result.
                try { ret = lua.RunLuaCode("return " + expr); }
                catch (LuaParseException) { ret = lua.RunLuaCode(expr); }

                // Only a true first result counts; the first true expression, in the dictionary's
                // enumeration order, wins.
                if (ret.GetValueOrDefault<bool>(0, false))
                {
                    result = Destinations[expr];
                    break; // stop iterating over evaluations
                }
            }

            if (result.IsEmpty)
            {
                if (DefaultDestinations.IsEmpty) return null;
                result = DefaultDestinations;
            }

            return result[_random.Next(result.Length)];
        }

        public CheckPoint SetTime(TimeSpan time) => new CheckPoint(time, Destinations, DefaultDestinations);
        public CheckPoint SetDestinations(
            ImmutableDictionary<string, ImmutableArray<JumpTo>> destinations) => new CheckPoint(Time, destinations, DefaultDestinations);

        public CheckPoint SetDefaultDestinations(ImmutableArray<JumpTo> defaultDestinations) =>
            new CheckPoint(Time, Destinations, defaultDestinations);

        public static IComparer<CheckPoint> Comparer { get; } =
            Comparer<CheckPoint>.Create((a, b) => a.Time.CompareTo(b.Time));
    }
}
