/*
 * Marks Dream monsters by flags in their network data, and through Harmony patches removes their
 * boss hooks and drops, filters who may target or damage them, keeps arena monsters locked onto
 * their bound player, and freezes them until their room and combat state are ready. Allows is the
 * shared rule behind both the AI targeting veto and the damage veto. DreamEnemyGuard.Prepared
 * gates the physics, attack and AI patches. A tagged enemy's death runs a handshake:
 * DreamEnemyDeath asks the server by routed RPC, blocks native OnDeath until Acknowledge marks the
 * request accepted, then invokes OnDeath itself.
 */
using Jotunn.Managers;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ElbeTec.Dreams
{
    internal static class DreamEnemyRuntime
    {
        /// <summary>
        /// A character counts as a Dream enemy only when all four values are set: the no-drops
        /// flag, a run id that parses as a 32-hex-digit Guid ("N" format), and a positive floor and
        /// revision. A missing or zero value in any of them makes it an ordinary character.
        /// </summary>
        internal static bool IsEnemy(ZDO data)
        {
            return data != null
                && data.GetBool("torrorex.utilitysorcery.zdo.dream.no_drops.v1", false)
                && Guid.TryParseExact(data.GetString("torrorex.utilitysorcery.zdo.dream.run", ""), "N", out _)
                && data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0) > 0
                && data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) > 0;
        }

        /// <summary>
        /// Returns null for a null or destroyed component, a missing ZNetView, or a view whose data
        /// is not valid yet, so callers treat such characters as non-enemies.
        /// </summary>
        private static ZDO Data(Component source)
        {
            var view = source ? source.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view.GetZDO() : null;
        }

        internal static void DisableDrops(GameObject source)
        {
            // The true argument also reaches inactive children; each drop table is emptied and
            // switched off.
            foreach (var drop in source.GetComponentsInChildren<CharacterDrop>(true))
            {
                drop.m_drops = new List<CharacterDrop.Drop>();
                drop.SetDropsEnabled(false);
            }
        }

        /// <summary>
        /// Two enemies belong to the same dream instance only when run id, floor and revision all
        /// match; for example floor 3 revision 2 and floor 3 revision 1 of the same run are
        /// separate instances.
        /// </summary>
        internal static bool SameInstance(string run, int floor, int revision, string other, int otherFloor, int otherRevision)
        {
            return run == other && floor == otherFloor && revision == otherRevision;
        }

        internal static bool EnemyPairAllowed(bool leftEnemy, bool rightEnemy)
        {
            // Refuses only a pair of two Dream enemies; any pair with at most one enemy passes
            // this check.
            return !leftEnemy || !rightEnemy;
        }

        internal static bool IsArenaEnemy(ZDO data)
        {
            return IsEnemy(data) && data.GetBool("torrorex.utilitysorcery.zdo.dream.arena.v1", false);
        }

        internal static bool CombatEnabled(ZDO data)
        {
            return data != null
                && DreamCombatState.Enabled(
                    data.GetString("torrorex.utilitysorcery.zdo.dream.run", ""),
                    data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0),
                    data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0));
        }

        /// <summary>
        /// Needs combat enabled for the run, floor and revision and the enemy's room geometry
        /// ready; even then a current run manager can hold combat for this object and make the
        /// result false.
        /// </summary>
        internal static bool CanFight(ZDO data)
        {
            if (!CombatEnabled(data) || !DreamRoom.EnemyGeometryReady(data))
            {
                return false;
            }
            var run = DreamRunManager.Current;
            return !(run != null && run.HoldsCombat(data));
        }

        internal static bool Allows(Character a, Character b)
        {
            return Allows(Data(a), Data(b), a, b);
        }

        /// <summary>
        /// A null hit is let through. When the attacker has no valid view (gone or unloaded), its
        /// data is looked up by the id stored in the hit, so damage from it is still judged as
        /// coming from an enemy.
        /// </summary>
        internal static bool AllowsDamage(Character target, HitData hit)
        {
            if (hit == null)
            {
                return true;
            }
            var attacker = hit.GetAttacker();
            var left = Data(target);
            var right = Data(attacker);
            if (right == null)
            {
                right = ZDOMan.instance?.
                    GetZDO(hit.m_attacker);
            }
            return Allows(left, right, target, attacker);
        }

        /// <summary>
        /// Checks run in order: enemy-enemy pairs are refused, pairs with no enemy are allowed,
        /// then each enemy involved must be able to fight. After the swap, left is the enemy data
        /// and b the other character. With neither another character nor data the hit is allowed. A
        /// player must be the one stored on the enemy and stand within its bounds. Any other
        /// creature must share the enemy's run, floor and revision.
        /// </summary>
        private static bool Allows(ZDO left, ZDO right, Character a, Character b)
        {
            var leftEnemy = IsEnemy(left);
            var rightEnemy = IsEnemy(right);
            if (!EnemyPairAllowed(leftEnemy, rightEnemy))
            {
                return false;
            }
            if (!leftEnemy && !rightEnemy)
            {
                return true;
            }
            if (leftEnemy && !CanFight(left) || rightEnemy && !CanFight(right))
            {
                return false;
            }
            if (!leftEnemy)
            {
                var swap = left;
                left = right;
                right = swap;
                // Only b needs updating because a is not read after this point; b now names the
                // non-enemy side.
                b = a;
            }
            if (!b && right == null)
            {
                return true;
            }
            var player = b as Player;
            if (player != null)
            {
                if (player.GetPlayerID() != left.GetLong("torrorex.utilitysorcery.zdo.dream.enemy_player.v1", 0L))
                {
                    return false;
                }
                // The bounds are stored relative to the origin, so the player position is shifted
                // by the origin before the containment test.
                var origin = left.GetVec3("torrorex.utilitysorcery.zdo.dream.origin", Vector3.zero);
                var volume = new DreamVolume
                {
                    min = left.GetVec3("torrorex.utilitysorcery.zdo.dream.bounds_min", Vector3.zero),
                    max = left.GetVec3("torrorex.utilitysorcery.zdo.dream.bounds_max", Vector3.zero),
                };
                // Fight only inside this run's claimed arena.
                return volume.Contains(player.transform.position - origin, 1f);
            }
            // A null right at this point is an unknown non-player side, which is refused.
            return right != null && SameInstance(
                left.GetString("torrorex.utilitysorcery.zdo.dream.run", ""), left.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0), left.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0),
                right.GetString("torrorex.utilitysorcery.zdo.dream.run", ""), right.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0), right.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0));
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Initialize
        {
            /// <summary>
            /// Characters whose data is not valid at Awake are left unchanged here. The guard is
            /// added at most once per object.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                var data = Data(__instance);
                if (!IsEnemy(data))
                {
                    return;
                }
                // A Dream monster is not a boss. These blank fields remove
                // the native defeated/awakened paths.
                __instance.m_defeatSetGlobalKey = "";
                __instance.m_bossEvent = "";
                __instance.m_dreamCinematic = "";
                DisableDrops(__instance.gameObject);
                if (!__instance.GetComponent<DreamEnemyGuard>())
                {
                    __instance.gameObject.AddComponent<DreamEnemyGuard>();
                }
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class Drops
        {
            /// <summary>
            /// Returning false skips the native method, so a tagged enemy always yields an empty
            /// drop list even if a drop table remained.
            /// </summary>
            private static bool Prefix(CharacterDrop __instance,
                ref List<KeyValuePair<GameObject, int>> __result)
            {
                if (!IsEnemy(Data(__instance)))
                {
                    return true;
                }
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Death
        {
            /// <summary>
            /// The spawn scope is saved before anything changes, so the finalizer can hand it back
            /// even when the native call is skipped. Enemies carrying the enemy.v1 string go
            /// through the server handshake: until the server accepts, Permit returns false and
            /// this OnDeath is cancelled. Other enemies, and accepted ones, open a spawn scope
            /// sourced from the dying character around the native death.
            /// </summary>
            private static bool Prefix(Character __instance, out DreamSpawnScope.Stamp __state)
            {
                __state = DreamSpawnScope.Current;
                var data = Data(__instance);
                if (!IsEnemy(data))
                {
                    return true;
                }
                DisableDrops(__instance.gameObject);
                if (data.GetString("torrorex.utilitysorcery.zdo.dream.enemy.v1", "").Length > 0
                    && !(__instance.GetComponent<DreamEnemyDeath>() ??
                         __instance.gameObject.AddComponent<DreamEnemyDeath>()).Permit())
                {
                    return false;
                }
                DreamSpawnScope.Begin(DreamSpawnScope.Source(__instance));
                return true;
            }

            /// <summary>
            /// Harmony runs the finalizer after every OnDeath call, including skipped calls and
            /// calls that throw, so End always receives the stamp saved before the call. Returning
            /// the exception unchanged lets it keep propagating.
            /// </summary>
            private static Exception Finalizer(DreamSpawnScope.Stamp __state,
                Exception __exception)
            {
                DreamSpawnScope.End(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class Removed
        {
            /// <summary>
            /// As a prefix this runs before the native handler removes the object, so its data can
            /// still be fetched. Only the server notifies the run manager.
            /// </summary>
            private static void Prefix(ZDOMan __instance, ZDOID __0)
            {
                if (ZNet.instance && ZNet.instance.IsServer())
                {
                    DreamRunManager.Current?.EnemyRemoved(
                        __instance.GetZDO(__0));
                }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        private static class Targets
        {
            // Acts only as a veto: when Allows passes, the native IsEnemy decides as usual; when
            // it fails, the result is forced to false.
            private static bool Prefix(Character __0, Character __1, ref bool __result)
            {
                if (Allows(__0, __1))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class ArenaTarget
        {
            /// <summary>
            /// References to private MonsterAI fields, resolved once by name, so the postfix can
            /// overwrite the AI's target state.
            /// </summary>
            private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
                AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
            private static readonly AccessTools.FieldRef<MonsterAI, Vector3> Position =
                AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
            private static readonly AccessTools.FieldRef<MonsterAI, float> SinceSensed =
                AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
            private static readonly AccessTools.FieldRef<MonsterAI, bool> AtPosition =
                AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
            private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> Static =
                AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

            /// <summary>
            /// Runs after each native target update and overrides it while the guard reports an
            /// arena player. Hunting is switched on, player-built objects are ignored, and the AI
            /// is alerted. Target, last known position and sensing timer are reset to the player,
            /// and any static target is cleared, so the native search cannot settle on anything
            /// else. canHearTarget is set true through the ref parameter.
            /// </summary>
            private static void Postfix(MonsterAI __instance, ref bool canHearTarget)
            {
                var guard = __instance.GetComponent<DreamEnemyGuard>();
                var player = guard ? guard.ArenaPlayer : null;
                if (!player)
                {
                    return;
                }

                __instance.m_enableHuntPlayer = true;
                __instance.m_attackPlayerObjects = false;
                if (!__instance.HuntPlayer())
                {
                    __instance.SetHuntPlayer(true);
                }
                if (!__instance.IsAlerted())
                {
                    __instance.Alert();
                }
                Target(__instance) = player;
                Position(__instance) = player.transform.position;
                SinceSensed(__instance) = 0f;
                AtPosition(__instance) = false;
                Static(__instance) = null;
                canHearTarget = true;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Damage
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                // Protection is checked first; if either check fails, the native damage RPC is
                // skipped entirely.
                return !DreamRunManager.ProtectsFromDamage(__instance) &&
                    AllowsDamage(__instance, hit);
            }
        }

        [HarmonyPatch]
        private static class WaitForGeometry
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(Character), "CustomFixedUpdate");
                yield return AccessTools.DeclaredMethod(typeof(Humanoid), "CustomFixedUpdate");
                yield return AccessTools.DeclaredMethod(typeof(Humanoid), "OnAttackTrigger");
                yield return AccessTools.DeclaredMethod(typeof(Character), "AddRootMotion");
            }

            /// <summary>
            /// Characters without a guard run normally; guarded ones skip these physics,
            /// root-motion and attack-trigger steps until Prepared is true.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                var guard = __instance.GetComponent<DreamEnemyGuard>();
                return !guard || guard.Prepared;
            }
        }

        [HarmonyPatch]
        private static class WaitForAI
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI");
                yield return AccessTools.DeclaredMethod(typeof(Humanoid), "StartAttack");
            }

            /// <summary>
            /// __instance is typed as Component so one prefix serves both MonsterAI and Humanoid. A
            /// guarded, unprepared character returns false, so no AI update runs and no attack
            /// starts, and the native body is skipped.
            /// </summary>
            private static bool Prefix(Component __instance, ref bool __result)
            {
                var guard = __instance.GetComponent<DreamEnemyGuard>();
                if (guard && !guard.Prepared)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Holds back the owner's native death until the server acknowledges it. Permit sets pending
    /// and sends the request; Update resends until Acknowledge sets accepted, then invokes OnDeath,
    /// whose patched prefix calls Permit again, which sets finished and lets the death proceed.
    /// </summary>
    internal sealed class DreamEnemyDeath : MonoBehaviour
    {
        private static readonly MethodInfo NativeDeath =
            AccessTools.DeclaredMethod(typeof(Character), "OnDeath");
        private ZNetView view;
        private Character character;
        private bool pending;
        private bool accepted;
        private bool finished;
        private float retry;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            character = GetComponent<Character>();
        }

        internal bool Permit()
        {
            // Refused unless this client owns the object and the character's health is at or below
            // zero; once finished, every later call returns false.
            if (finished || !view || !view.IsValid() || !view.IsOwner() ||
                !character || character.GetHealth() > 0f)
            {
                return false;
            }
            if (accepted)
            {
                finished = true;
                return true;
            }
            pending = true;
            Send();
            return false;
        }

        private void Send()
        {
            // retry limits requests to one per 0.5 s of real time. A server sends to its own UID
            // and a client to its server peer; with no peer nothing is sent, and a later Update
            // tries again.
            if (Time.realtimeSinceStartup < retry || ZRoutedRpc.instance == null)
            {
                return;
            }
            retry = Time.realtimeSinceStartup + 0.5f;
            long target = ZNet.instance.IsServer()
                ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            if (target == 0)
            {
                return;
            }
            var id = view.GetZDO().m_uid;
            // This object's data is pushed to the target before the request, so the receiver can
            // hold it when handling the RPC.
            ZDOMan.instance.ForceSendZDO(target, id);
            ZRoutedRpc.instance.InvokeRoutedRPC(
                target, "torrorex.utilitysorcery.rpc.dream_run.enemy_death.v1", id);
        }

        private void Update()
        {
            if (!pending || finished || !view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            if (accepted)
            {
                // Invoking native OnDeath re-enters the Death prefix, where Permit sees accepted
                // and sets finished, which stops this branch on later frames.
                NativeDeath.Invoke(character, null);
                return;
            }
            Send();
        }

        /// <summary>
        /// Only messages from the server are accepted (or from the host itself when it is the
        /// server), and only for a local instance that is pending, owned here and at zero health or
        /// below. Anything else is ignored, and the owner keeps retrying.
        /// </summary>
        internal static void Acknowledge(long sender, ZDOID id)
        {
            if (!ZNet.instance || !ZNetScene.instance)
            {
                return;
            }
            var expected = ZNet.instance.IsServer()
                ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            if (sender != expected)
            {
                return;
            }
            var found = ZNetScene.instance.FindInstance(id);
            var death = found ? found.GetComponent<DreamEnemyDeath>() : null;
            if (death && death.pending && death.view.IsValid() &&
                death.view.IsOwner() && death.character.GetHealth() <= 0f)
            {
                death.accepted = true;
            }
        }
    }

    /// <summary>
    /// Keeps the rigidbody kinematic while the enemy is not Prepared and restores its earlier
    /// kinematic setting once it is. It also supplies the arena player that the ArenaTarget patch
    /// chases.
    /// </summary>
    internal sealed class DreamEnemyGuard : MonoBehaviour
    {
        private ZNetView view;
        private Rigidbody body;
        private bool held;
        private bool originalKinematic;
        private Player arenaPlayer;
        private float nextPlayerSearch;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            DreamEnemyRuntime.DisableDrops(gameObject);
            Hold(!Prepared);
        }

        internal bool Prepared
        {
            get
            {
                return view && view.IsValid() &&
                    DreamEnemyRuntime.CanFight(view.GetZDO());
            }
        }

        internal Player ArenaPlayer
        {
            get
            {
                // Null unless the enemy is prepared, owned here, flagged as an arena enemy and
                // carrying the enemy.v1 string.
                if (!Prepared || !view.IsOwner() ||
                    !DreamEnemyRuntime.IsArenaEnemy(view.GetZDO()))
                {
                    return null;
                }
                var data = view.GetZDO();
                if (data.GetString("torrorex.utilitysorcery.zdo.dream.enemy.v1", "").Length == 0)
                {
                    return null;
                }
                var id = data.GetLong("torrorex.utilitysorcery.zdo.dream.enemy_player.v1", 0L);
                // The player is looked up only when the cached one is gone or has another id, and
                // at most every 0.5 s of real time, so a missing player stays null between
                // searches.
                if (!arenaPlayer || arenaPlayer.GetPlayerID() != id)
                {
                    if (Time.realtimeSinceStartup >= nextPlayerSearch)
                    {
                        nextPlayerSearch = Time.realtimeSinceStartup + 0.5f;
                        arenaPlayer = Player.GetPlayer(id);
                    }
                }
                // Writing !(health > 0) also rejects NaN. The final Allows call enforces the
                // stored player id and the arena bounds.
                if (!arenaPlayer || arenaPlayer.IsDead() ||
                    !(arenaPlayer.GetHealth() > 0f) ||
                    !DreamEnemyRuntime.Allows(GetComponent<Character>(), arenaPlayer))
                {
                    return null;
                }
                return arenaPlayer;
            }
        }

        private void FixedUpdate()
        {
            Hold(!Prepared);
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so originalKinematic is captured only on the
        /// transition into held and is never overwritten by the value this method set.
        /// </summary>
        private void Hold(bool value)
        {
            if (!body || held == value)
            {
                return;
            }
            if (value)
            {
                originalKinematic = body.isKinematic;
                body.isKinematic = true;
            }
            else
            {
                body.isKinematic = originalKinematic;
            }
            held = value;
        }
    }
}
