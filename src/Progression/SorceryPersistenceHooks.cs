/*
 * Wraps Player.Load so the mod's progression entries in m_customData start out removed before the
 * game loads the player. The prefix saves and deletes the progression entry, a resource entry and
 * three backup entries. The Finalizer restores the saved values only when Load threw, so a failed
 * load leaves the data as it was. After a successful load the saved copies are simply dropped.
 */
using System;
using HarmonyLib;
using ElbeTec.Core;

namespace ElbeTec.Progression
{
    internal static class SorceryPersistenceHooks
    {
        private const string CharacterDataKey =
            "torrorex.utilitysorcery.save.progression";
        private const string ResourceDataKey =
            "torrorex.utilitysorcery.save.concentration";
        private const string BackupDataKey =
            "torrorex.utilitysorcery.save.progression_backup";
        private const string V4BackupDataKey =
            "torrorex.utilitysorcery.save.progression_backup_vfour";
        private const string V5BackupDataKey =
            "torrorex.utilitysorcery.save.progression_backup_vfive";

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        private static class CharacterLoad
        {
            /// <summary>
            /// The out __state object is created here and handed by Harmony to the Finalizer for
            /// this same call.
            /// </summary>
            private static void Prefix(
                Player __instance,
                out PreviousData __state)
            {
                // Each Had flag records whether the key existed, which tells a missing entry apart
                // from one that held null.
                __state = new PreviousData
                {
                    HadData = __instance.m_customData.TryGetValue(
                        CharacterDataKey,
                        out string json),
                    Json = json
                };
                // Removed v1 fields must not be revived by snapshots.
                __state.HadResource = __instance.m_customData.TryGetValue(
                    ResourceDataKey,
                    out __state.Resource);
                __instance.m_customData.Remove(ResourceDataKey);
                // Backups cannot revive within-life state.
                __state.HadBackup = __instance.m_customData.TryGetValue(
                    BackupDataKey,
                    out __state.Backup);
                __instance.m_customData.Remove(BackupDataKey);
                __state.HadV4Backup = __instance.m_customData.TryGetValue(
                    V4BackupDataKey,
                    out __state.V4Backup);
                __instance.m_customData.Remove(V4BackupDataKey);
                __state.HadV5Backup = __instance.m_customData.TryGetValue(
                    V5BackupDataKey,
                    out __state.V5Backup);
                __instance.m_customData.Remove(V5BackupDataKey);

                // The progression entry goes last; all five removals finish before the original
                // Load runs.
                __instance.m_customData.Remove(CharacterDataKey);
            }

            /// <summary>
            /// Harmony runs the Finalizer whether or not Load threw. Returning __exception
            /// unchanged lets the same exception keep propagating.
            /// </summary>
            private static Exception Finalizer(
                Player __instance,
                PreviousData __state,
                Exception __exception)
            {
                // The null-conditional guard keeps restoration off when no state object exists.
                if (__exception != null && __state?.HadData == true)
                {
                    __instance.m_customData[CharacterDataKey] =
                        __state.Json;
                }
                if (__exception != null && __state?.HadResource == true)
                {
                    __instance.m_customData[ResourceDataKey] =
                        __state.Resource;
                }
                if (__exception != null && __state?.HadBackup == true)
                {
                    __instance.m_customData[BackupDataKey] =
                        __state.Backup;
                }
                if (__exception != null && __state?.HadV4Backup == true)
                {
                    __instance.m_customData[V4BackupDataKey] =
                        __state.V4Backup;
                }
                if (__exception != null && __state?.HadV5Backup == true)
                {
                    __instance.m_customData[V5BackupDataKey] =
                        __state.V5Backup;
                }
                return __exception;
            }
        }

        /// <summary>
        /// Holds one flag-and-value pair for each removed key, filled by the prefix and read only
        /// on failure.
        /// </summary>
        private sealed class PreviousData
        {
            internal bool HadData;
            internal string Json;
            internal bool HadResource;
            internal string Resource;
            internal bool HadBackup;
            internal string Backup;
            internal bool HadV4Backup;
            internal string V4Backup;
            internal bool HadV5Backup;
            internal string V5Backup;
        }
    }
}
