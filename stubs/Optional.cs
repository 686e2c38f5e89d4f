// Stand-ins for the two optional plug-ins that the telemetry plug-in finds by reflection: a
// tactics AI that reports a creature's mind, and a seasons plug-in that reports the season.
// Small rules computed from their inputs, not the plug-ins' own.
using System;
using BepInEx;
using UnityEngine;

namespace TalverixTactics
{
    [BepInPlugin("calvetro.talverixtactics", "TalverixTactics", "1.0.0")]
    public sealed class TacticsPlugin : BaseUnityPlugin { }

    public static class TacticsApi
    {
        /// <summary>
        /// Aggression, courage, cleverness, retaliation and cohesion in 0..1: stronger creatures
        /// are bolder and cleverer, a hurt one less brave, one hit by several attackers more
        /// vengeful, and creatures near others of their kind hold together.
        /// </summary>
        public static float[] Mind(Character character)
        {
            float stars = character.GetLevel() - 1, boss = character.IsBoss() ? 1f : 0f;
            int attackers = character.GetComponent<ZNetView>()?.GetZDO().GetInt(ZDOVars.s_attackers, 0) ?? 0;
            return new[]
            {
                Mathf.Clamp(0.4f + 0.15f * stars + 0.3f * boss, 0f, 1f),
                Mathf.Clamp(character.GetHealthPercentage(), 0f, 1f),
                Mathf.Clamp(0.2f + 0.2f * stars, 0f, 1f),
                Mathf.Clamp(0.25f * attackers, 0f, 1f),
                boss > 0f ? 0f : 0.5f
            };
        }
    }
}

namespace Seasons
{
    [BepInPlugin("shudnal.Seasons", "Seasons", "1.0.0")]
    public sealed class SeasonsPlugin : BaseUnityPlugin
    {
        public static SeasonState seasonState = new SeasonState();
    }

    public enum Season { Spring, Summer, Fall, Winter }

    public sealed class SeasonState
    {
        /// <summary>
        /// Each season lasts ten in-game days.
        /// </summary>
        public Season GetCurrentSeason()
        {
            double seconds = ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;
            return (Season)((int)(seconds / EnvMan.DayLength) / 10 % 4);
        }
    }
}
