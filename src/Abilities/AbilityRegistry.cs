using System;
using System.Collections.Generic;

namespace ElbeTec.Abilities;

/// <summary>
/// Abilities keyed by Definition.Id, listed in registration order. A duplicate or blank id is
/// reported through the error callback and not registered.
/// </summary>
internal sealed class AbilityRegistry
{
    private readonly Action<string> error;
    private readonly Dictionary<string, IUtilityAbility> abilities = new(StringComparer.Ordinal);
    private readonly List<string> ordered = new();

    internal AbilityRegistry(Action<string> error) => this.error = error;

    internal IReadOnlyList<string> OrderedIds => ordered;

    internal bool Register(IUtilityAbility ability)
    {
        string id = ability?.Definition?.Id;
        if (string.IsNullOrEmpty(id) || abilities.ContainsKey(id))
        {
            error?.Invoke("Ability registration rejected: " + (string.IsNullOrEmpty(id) ? "missing id" : "duplicate id " + id));
            return false;
        }
        abilities.Add(id, ability);
        ordered.Add(id);
        return true;
    }

    /// <summary>
    /// A null id, such as an empty slot's, finds nothing.
    /// </summary>
    internal bool TryGet(string id, out IUtilityAbility ability)
    {
        ability = null;
        return id != null && abilities.TryGetValue(id, out ability);
    }
}
