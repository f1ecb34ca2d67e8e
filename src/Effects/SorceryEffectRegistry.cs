/*
 * Maps ability ids to a colour set and a rune resource name, using ordinal, case-sensitive keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Effects
{
    internal sealed class AbilityEffectDefinition
    {
        internal Color Primary; internal Color Secondary; internal Color Flash; internal string RuneResource;

        internal AbilityEffectDefinition(Color primary, Color secondary, Color flash, string rune)
        { Primary = primary; Secondary = secondary; Flash = flash; RuneResource = rune; }
    }

    internal sealed class SorceryEffectRegistry
    {
        private readonly Dictionary<string, AbilityEffectDefinition> definitions = new Dictionary<string, AbilityEffectDefinition>(
            StringComparer.Ordinal);
        /// <summary>
        /// Dictionary.Add throws on a duplicate id, so each id can be registered only once.
        /// </summary>
        internal void Register(string id, AbilityEffectDefinition definition) { definitions.Add(id, definition); }
        internal AbilityEffectDefinition Resolve(string id)
        {
            AbilityEffectDefinition definition;
            // A null or unknown id returns null instead of throwing.
            return id != null && definitions.TryGetValue(id, out definition) ? definition : null;
        }
    }
}
