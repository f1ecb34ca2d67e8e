/*
 * Stores dream runs in the player's custom data as checksummed text and validates them on every
 * read and write. DreamCodec serialises with DataContractJsonSerializer into version, hash and
 * payload fields, and it checks size and hash before deserialising. It also deep-copies values by
 * round trip and writes files through a temp file that then replaces the target. DreamPersistence
 * keeps one archive per player with at most one run per world, and it re-validates the whole
 * archive before returning an encoded form. DreamPersistenceMetrics adds Stopwatch ticks per stage
 * and reports them as differences from a captured Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace ElbeTec.Dreams
{
    /// <summary>
    /// Checksummed text envelope. Fields are base64 JSON plus SHA-256 so a
    /// single save key cannot be silently truncated or edited.
    /// </summary>
    internal static class DreamCodec
    {
        /// <summary>
        /// 8 MiB limit on the serialised JSON bytes.
        /// </summary>
        internal const int MaximumBytes = 8388608;
        internal static string Encode<T>(T value)
        {
            // The size limit applies to the serialised bytes. The result has the form "1|" +
            // base64 SHA-256 + "|" + base64 JSON.
            using (DreamPersistenceMetrics.Measure(DreamPersistenceStage.Serialization))
            using (MemoryStream stream = new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value); byte[] bytes = stream.ToArray(); if (bytes.Length > MaximumBytes) throw new InvalidDataException("Dream data exceeds safety limit."); return "1|" + Hash(bytes) + "|" + Convert.ToBase64String(bytes); }
        }
        internal static T Decode<T>(string encoded)
        {
            using (DreamPersistenceMetrics.Measure(DreamPersistenceStage.Serialization))
            {
                // Base64 text is about 4/3 the size of its bytes, so twice the byte limit is a
                // cheap bound checked before any decoding.
                if (encoded == null || encoded.Length > MaximumBytes * 2) throw new InvalidDataException("Invalid dream envelope size.");
                string[] parts = encoded.Split('|');
                // Base64 never contains '|', so a valid envelope splits into exactly three parts.
                if (parts.Length != 3 || parts[0] != "1") throw new InvalidDataException("Unsupported dream envelope version.");
                byte[] bytes = Convert.FromBase64String(parts[2]);
                // Hash mismatches throw before deserialisation.
                if (bytes.Length > MaximumBytes || Hash(bytes) != parts[1]) throw new InvalidDataException("Dream checksum mismatch.");
                using (MemoryStream stream = new MemoryStream(bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
        /// <summary>
        /// The round trip builds new objects, and it is subject to the same size limit and
        /// exceptions as Encode and Decode.
        /// </summary>
        internal static T Copy<T>(T data) { return DreamCodec.Decode<T>(DreamCodec.Encode<T>(data)); }
        private static string Hash(byte[] bytes) { using (SHA256 hash = SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(bytes)); }
        internal static void AtomicWrite<T>(string path, T value, Action<T> validate) { using (DreamPersistenceMetrics.Measure(DreamPersistenceStage.Save)) {
            // Validation order is input, re-decoded output, then any existing file. A damaged
            // existing file throws here and is left untouched.
            validate(value); string encoded = DreamCodec.Encode(value); validate(DreamCodec.Decode<T>(encoded)); if (File.Exists(path)) validate(DreamCodec.Decode<T>(File.ReadAllText(path)));
            // Flush(true) forces the temp file to disk before it replaces the target.
            byte[] data = Encoding.UTF8.GetBytes(encoded); using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
            // The previous file is kept as a backup when it is replaced.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak"); else File.Move(path + ".tmp", path);
        } }
    }

    /// <summary>Only one active run per Character/World slot; completed records are removed.</summary>
    internal static class DreamPersistence
    {
        internal const string RunsKey = "torrorex.utilitysorcery.save.dream_runs";
        internal const string DeathsKey = "torrorex.utilitysorcery.save.dream_deaths";
        internal static DreamArchive Read(Player player)
        {
            string value;
            // With no stored key a new empty archive is made for this player. Decode or validation
            // errors propagate to the caller.
            DreamArchive archive = player.m_customData.TryGetValue(DreamPersistence.RunsKey, out value) ? DreamCodec.Decode<DreamArchive>(value) : new DreamArchive { player = player.GetPlayerID() };
            Validate(archive, player.GetPlayerID()); return archive;
        }
        /// <summary>
        /// Returns null when this world has no run.
        /// </summary>
        internal static DreamRun Find(Player player, long world) { return Read(player).runs.Find(r => r.world == world); }
        internal static void Store(Player player, DreamRun run)
        {
            DreamArchive archive = Read(player);
            // Read validates the current archive first, so a damaged one throws and is not
            // overwritten.
            player.m_customData[DreamPersistence.RunsKey] = PrepareArchive(archive, run);
        }

        /// <summary>Same pure mutation/validation edge as <see cref="Store"/> for tests.</summary>
        internal static string PrepareArchive(DreamArchive archive, DreamRun run)
        {
            DreamRun changing = archive.runs.Find(r => r.world == run.world);
            // Saving an older checkpoint of the same run is refused. A run with a different id
            // replaces the old one for that world.
            if (changing != null && changing.id == run.id && changing.checkpoint > run.checkpoint) throw new InvalidDataException("Dream checkpoint revision would move backwards.");
            // The stored run is a codec copy, so later changes to the caller's run do not reach
            // the archive.
            archive.runs.RemoveAll(r => r.world == run.world); archive.runs.Add(DreamCodec.Copy(run)); Validate(archive, archive.player);
            string encoded = DreamCodec.Encode(archive); Validate(DreamCodec.Decode<DreamArchive>(encoded), archive.player); return encoded;
        }
        internal static void Remove(Player player, long world, string runId)
        {
            // Removes only a run matching both world and id. No match is not an error.
            DreamArchive archive = Read(player); archive.runs.RemoveAll(r => r.world == world && r.id == runId); player.m_customData[DreamPersistence.RunsKey] = DreamCodec.Encode(archive);
        }
        internal static void ValidateRun(DreamRun run)
        {
            if (run?.bossVictories != null)
            {
                HashSet<string> seenIds = new HashSet<string>();
                foreach (DreamBossReward victory in run.bossVictories)
                {
                    DreamBossRewards.Validate(victory);
                    // Each victory must pass its own validation, belong to this run and player, be
                    // unselected, and have a unique id.
                    if (victory.run != run.id || victory.player != run.player || victory.selected || !seenIds.Add(victory.id)) throw new InvalidDataException("Invalid run boss victory ledger.");
                }
            }
            Guid id;
            // Format "N" requires 32 hex digits with no hyphens.
            if (run == null || run.version != 1 || !Guid.TryParseExact(run.id, "N", out id) || run.player == 0 || run.world == 0 || run.slot < 0 || run.floor < 1 || run.revision < 1 || run.checkpoint < 0 || run.rewardFragments < 0 || !Enum.IsDefined(typeof(DreamRunState), run.state) || !Enum.IsDefined(typeof(DreamFloorKind), run.nextFloorKind) || !run.origin.Finite || !run.destination.Finite || !DreamPoint.FiniteValue(run.heading) || !run.region.Finite || run.objects == null || run.objects.Count > 1024) throw new InvalidDataException("Unsupported or damaged dream run.");
            if (run.previousFloor != null)
            {
                DreamRun p = run.previousFloor;
                // A previous-floor checkpoint nests only one level. Its floor and revision must
                // each be exactly one less, and it is then validated on its own.
                if (p.previousFloor != null || p.id != run.id || p.world != run.world || p.player != run.player || p.floor != run.floor - 1 || p.revision != run.revision - 1) throw new InvalidDataException("Invalid previous floor checkpoint.");
                DreamPersistence.ValidateRun(p);
            }
            if (run.layout != null)
            {
                if (run.layout.seed != run.seed || run.layout.floor != run.floor) throw new InvalidDataException("Mismatched floor checkpoint.");
                // The layout must match the run's seed and floor. Arena layouts are checked
                // through the arena cache and all others through the planner.
                if (run.layout.kind == DreamFloorKind.Arena) DreamArenaValidationCache.Validate(run); else DreamFloorPlanner.Validate(run.layout);
            }
            if (run.character != null) DreamCharacterContext.Validate(run.character);
            DreamEncounterSchedule.Validate(run);
            DreamPassageState.Validate(run);
            DreamFloorContent.Validate(run.content, run.layout);
            foreach (DreamObjectState item in run.objects) { if (item == null || !item.position.Finite || string.IsNullOrEmpty(item.data) || item.data.Length > 1048576) throw new InvalidDataException("Invalid dream floor object."); }
            HashSet<string> prefabEnemies = new HashSet<string>();
            // Each enemy snapshot must name an enemy that is alive in the ledger, appear only
            // once, and carry the stable hash of that enemy's prefab name from the floor content.
            foreach (DreamObjectState item in run.objects) if (item.enemy != null && (!DreamEnemyLedger.Alive(run, item.enemy) || !prefabEnemies.Add(item.enemy) || item.prefab != run.content.enemies.Find(enemy => enemy.id == item.enemy).prefab.GetStableHashCode())) throw new InvalidDataException("Invalid or duplicate dream enemy snapshot.");
        }
        internal static void Validate(DreamArchive archive, long player)
        {
            // The archive is rejected as a whole, never partly loaded.
            if (archive == null || archive.version != 1 || archive.player != player || archive.runs == null) throw new InvalidDataException("Unsupported or damaged character dream archive; original preserved.");
            HashSet<long> worlds = new HashSet<long>();
            foreach (DreamRun run in archive.runs)
            {
                ValidateRun(run);
                // Each run must belong to this player, and each world may appear at most once.
                if (run.player != player || !worlds.Add(run.world)) throw new InvalidDataException("Duplicate/foreign dream run.");
            }
        }
    }

    /// <summary>Command-only diagnostics for persistence timing and validation reuse.</summary>
    internal static class DreamPersistenceMetrics
    {
        /// <summary>
        /// Counters that Snapshot reports as differences from its capture time.
        /// </summary>
        internal static long FullChecks, Reused;
        /// <summary>
        /// One tick total per stage, indexed by the stage's integer value.
        /// </summary>
        private static readonly long[] ticks = new long[4];
        internal static Scope Measure(DreamPersistenceStage stage) { return new Scope(stage); }
        internal static Snapshot Capture() { return new Snapshot(true); }
        /// <summary>
        /// Measured on dispose. Scopes nest: Encode and Decode inside AtomicWrite count toward both
        /// the Serialization and Save totals.
        /// </summary>
        internal readonly struct Scope : IDisposable { private readonly DreamPersistenceStage stage; private readonly long started; internal Scope(DreamPersistenceStage stage) { this.stage = stage; started = Stopwatch.GetTimestamp(); } public void Dispose() { DreamPersistenceMetrics.ticks[(int)stage] += Stopwatch.GetTimestamp() - started; } }
        internal readonly struct Snapshot
        {
            private readonly long full, reused, fullTicks, structure, serialization, save;
            /// <summary>
            /// Stores the current counters and tick totals as a baseline for the properties and
            /// Report below.
            /// </summary>
            internal Snapshot(bool capture) { full = DreamPersistenceMetrics.FullChecks; reused = DreamPersistenceMetrics.Reused; fullTicks = DreamPersistenceMetrics.ticks[(int)DreamPersistenceStage.Full]; structure = DreamPersistenceMetrics.ticks[(int)DreamPersistenceStage.Structure]; serialization = DreamPersistenceMetrics.ticks[(int)DreamPersistenceStage.Serialization]; save = DreamPersistenceMetrics.ticks[(int)DreamPersistenceStage.Save]; }
            internal long Full { get { return DreamPersistenceMetrics.FullChecks - full; } }
            internal long Hits { get { return DreamPersistenceMetrics.Reused - reused; } }
            /// <summary>
            /// Converts ticks to milliseconds as ticks × 1000 / Stopwatch.Frequency. At a frequency
            /// of 10,000,000, 25,000 ticks report as 2.5. Invariant culture keeps '.' as the
            /// decimal point.
            /// </summary>
            internal string Report() { Func<long, string> ms = t => (t * 1000d / Stopwatch.Frequency).ToString("0.###", CultureInfo.InvariantCulture); return "full_checks=" + Full + " reused=" + Hits + " full_ms=" + ms(DreamPersistenceMetrics.ticks[(int)DreamPersistenceStage.Full] - fullTicks) + " structure_ms=" + ms(DreamPersistenceMetrics.ticks[(int)DreamPersistenceStage.Structure] - structure) + " serialization_ms=" + ms(DreamPersistenceMetrics.ticks[(int)DreamPersistenceStage.Serialization] - serialization) + " save_ms=" + ms(DreamPersistenceMetrics.ticks[(int)DreamPersistenceStage.Save] - save); }
        }
    }
}
