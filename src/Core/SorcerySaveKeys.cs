/*
 * Save data key strings, all prefixed with the plugin GUID text and '.save.'.
 */
namespace ElbeTec.Core;

public static class SorcerySaveKeys
{
        public const string Progression       = "torrorex.utilitysorcery.save.progression";
        public const string Concentration     = "torrorex.utilitysorcery.save.concentration";
        public const string ProgressionBackup = "torrorex.utilitysorcery.save.progression_backup";
    /// <summary>
    /// The V4 and V5 backup keys differ from the plain backup key, so each backup is stored under
    /// its own name.
    /// </summary>
    public const string ProgressionV4Backup = "torrorex.utilitysorcery.save.progression_backup_vfour";
    public const string ProgressionV5Backup = "torrorex.utilitysorcery.save.progression_backup_vfive";
    public const string DreamRuns = "torrorex.utilitysorcery.save.dream_runs";
    public const string DreamDeaths = "torrorex.utilitysorcery.save.dream_deaths";
}
