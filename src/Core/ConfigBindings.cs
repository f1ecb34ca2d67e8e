using BepInEx.Configuration;

namespace ElbeTec.Core;

/// <summary>Create Jotunn's admin-only config-sync metadata immediately.</summary>
internal static class ConfigBindings
{
    /// <summary>
    /// Convenience overload that wraps plain help text.
    /// </summary>
    internal static ConfigEntry<T> Server<T>(ConfigFile file,string section,string key,T value,string help)=>
        Server(file,section,key,value,new ConfigDescription(help));

    /// <summary>
    /// Only the description text and acceptable values carry over. Any tags on the passed
    /// description are replaced by the admin-only attributes.
    /// </summary>
    internal static ConfigEntry<T> Server<T>(
        ConfigFile file,
        string section,
        string key,
        T value,
        ConfigDescription description)
    {
        // The bound entry itself must carry the admin-only attribute;
        // describing another instance would leave server fields editable.
        return file.Bind(
            section,
            key,
            value,
            new ConfigDescription(
                description.Description,
                description.AcceptableValues,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}
