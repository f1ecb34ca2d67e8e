using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Abilities;

/// <summary>
/// An ability's id and text tokens, with its modifiers as parameters in display order.
/// </summary>
public sealed class AbilityDefinition
{
    public string Id { get; }
    public string NameToken { get; }
    public string DescriptionToken { get; }
    public IReadOnlyList<AbilityParameterDefinition> Parameters { get; }
    /// <summary>
    /// The mark's tint while the ability is active; null falls back to the configured colour.
    /// </summary>
    public Color? ActivationColor { get; init; }

    public AbilityDefinition(string id, string nameToken, string descriptionToken,
        params AbilityParameterDefinition[] parameters)
    {
        Id = id;
        NameToken = nameToken;
        DescriptionToken = descriptionToken;
        Parameters = parameters;
    }
}

public sealed class AbilityParameterDefinition
{
    public string Id { get; }
    public string NameToken { get; }
    public string DescriptionToken { get; }

    public AbilityParameterDefinition(string id, string nameToken, string descriptionToken)
    {
        Id = id;
        NameToken = nameToken;
        DescriptionToken = descriptionToken;
    }
}
