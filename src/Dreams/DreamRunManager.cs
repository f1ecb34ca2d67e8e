/*
 * Runs the client side of a dream run for the local player and, on a server, hosts a
 * DreamRunServer that answers routed requests. Update drives everything each frame: it rebinds RPC
 * handlers when the routed RPC instance changes, keeps one pending request alive by resending its
 * cached bytes until a reply or a 40 second deadline, steers teleports, and checkpoints the run
 * every five seconds. Replies arrive in Receive, which matches them to the pending request id and
 * moves the run through entry, activation, content, settlement and suspension. Leaving goes
 * through SuspendAndReturn or Settle into BeginReturn, a teleport to the stored origin, and
 * FinishReturn, which flushes the profile before telling the server. Two Harmony prefixes tie
 * native saves and deaths into the same flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using ElbeTec.Audio;
using ElbeTec.Core;
using ElbeTec.Concentration;
using ElbeTec.Localization;
using ElbeTec.Progression;
using UnityEngine;

namespace ElbeTec.Dreams;

/// <summary>
/// Current is the instance that the static helpers and both Harmony prefixes reach. Initialize
/// assigns it, and OnDestroy clears it only if it still points here. Each static entry point treats
/// a missing manager as no dream in progress.
/// </summary>
internal sealed class DreamRunManager : MonoBehaviour
{
  /// <summary>
  /// Key of a bool on the local player's ZDO. Update rewrites it every 0.2 seconds with whether the
  /// player has the dreaming status effect, so the flag travels with the player's network object.
  /// </summary>
  internal const string PermitTag = "torrorex.utilitysorcery.zdo.dream.permit";
  internal static DreamRunManager Current { get; private set; }
  /// <summary>
  /// Shared with the rest of the dream code: Protect and Release bracket each transition, and
  /// CanUseContent and HoldsCombat read its Protected flag.
  /// </summary>
  internal readonly DreamTeleportService Teleport = new();
  readonly DreamBedEntry bedEntry = new();
  private readonly DreamWakeSequence wakeSequence = new();
  private DreamLoadProfile loadProfile;
  private Func<bool> debugEnabled;
  private ManualLogSource log;
  private SorceryPersistence progression;
  private ZRoutedRpc router;
  private DreamRunServer server;
  private Player player;
  private DreamRun run;
  private DreamCharacterContext context;
  private Bed bed;
  /// <summary>
  /// pending is the id of the single outstanding request and works as a lock: Request refuses to
  /// start another while it is set, and Receive drops replies whose id differs. pendingOp names the
  /// operation, and pendingContentTarget names the find or offer a content request touched.
  /// </summary>
  private string pending, pendingOp, pendingContentTarget;
  /// <summary>
  /// Exact packet of the pending request, resent unchanged by Update so every retry carries the
  /// same request id.
  /// </summary>
  private byte[] requestBytes;
  /// <summary>
  /// Real-time marks. deadline ends the pending request 40 seconds after Request. nextRetry paces
  /// resends and hello retries. nextSave paces five-second checkpoints and profile-flush retries.
  /// nextServerTick limits the server tick to once a second.
  /// </summary>
  private float deadline, nextRetry, nextSave, nextServerTick;
  /// <summary>
  /// entering lasts from an enter or floor reply until active, and returning from BeginReturn until
  /// FinishReturn succeeds. initialized is set by the first run or none reply. brokenArchive blocks
  /// entry for the session. settlementAuthorized lets FinishReturn remove a finished run instead of
  /// asking the server again.
  /// </summary>
  private bool entering, returning, initialized, brokenArchive, settlementAuthorized;
  /// <summary>
  /// Set by the native save prefix when a checkpoint throws; Update turns it into a suspend on its
  /// next frame outside a return.
  /// </summary>
  private bool checkpointFailed;
  /// <summary>
  /// Set when FinishReturn could not flush the profile; while it holds, Update calls FinishReturn
  /// again every five seconds.
  /// </summary>
  private bool retryFinish;
  /// <summary>
  /// True from a content request until its reply, its denial or an abort. While set, Checkpoint
  /// does nothing, so a local capture cannot overwrite the server's economy result.
  /// </summary>
  private bool contentPending;
  private float nextSaveError;
  private float nextPermit;
  private float nextLifecycleError;
  /// <summary>
  /// Counts RetryReturn calls since BeginReturn; it selects the retry destination.
  /// </summary>
  private int returnAttempt;
  /// <summary>
  /// requestedTotem is the totem used for a wake exit, held until the reply arrives. spinningTotem
  /// is the one animating during the wake sequence.
  /// </summary>
  private DreamWakeTotem requestedTotem, spinningTotem;
  private DreamCandle transitionCandle;
  private SorceryAudioRegistry candleAudio;
  private AudioSource candleSound;
  private bool candleSoundFailed;
  /// <summary>
  /// Boss reward polls are paced five seconds apart. rewardRequest holds the id of the latest poll
  /// so only its reply is used.
  /// </summary>
  private float nextRewardPoll;
  private string rewardRequest;
  /// <summary>
  /// Starts fresh load timing for an entry or descent, but only while preparation profiling is on.
  /// Any unfinished earlier profile is closed as a failure first.
  /// </summary>
  private void BeginLoadProfile()
  {
    if (DreamPreparationProfile.Enabled)
    {
      loadProfile?.Finish(false);
      loadProfile = new DreamLoadProfile();
    }
  }
  /// <summary>
  /// An enemy of this run is held out of combat while the teleport is protected and the run is in
  /// transition: entering, returning, not Active, or with a next, wake or suspend request
  /// outstanding. For example, once a protected player sends a next request from an Active run,
  /// that run's enemies are held until the reply.
  /// </summary>
  internal bool HoldsCombat(ZDO enemy) =>
    Teleport.Protected && run != null && enemy.GetString("torrorex.utilitysorcery.zdo.dream.run") == run.id &&
    (entering || returning || run.state != DreamRunState.Active || pendingOp == "next" || pendingOp == "wake" || pendingOp == "suspend");
  /// <summary>
  /// Only a server decides damage protection, through its DreamRunServer; clients and non-player
  /// targets get false.
  /// </summary>
  internal static bool ProtectsFromDamage(Character target) =>
    target is Player && Current && ZNet.instance && ZNet.instance.IsServer() && (Current.server?.Protects((Player)target) ?? false);
  /// <summary>
  /// Active covers any installed dream character context, including during entry; BeginReturn drops
  /// the context, so returning ends it at once.
  /// </summary>
  internal bool Active => context != null && !returning;
  /// <summary>
  /// RunId stays null until the dream items are installed in the context, so spawn stamps,
  /// navigation and interaction checks ignore a run that is still being set up.
  /// </summary>
  internal string RunId => context?.DreamItemsInstalled == true ? run?.id : null;
  internal int Floor => run?.floor ?? 0;
  internal DreamSpawnScope.Stamp SpawnStamp =>
    RunId == null ? default : DreamSpawnScope.Stamp.FromRun(run);
  /// <summary>
  /// A stamp is given only when the player wears the dream inventory and that inventory belongs to
  /// this run; otherwise the default stamp is returned.
  /// </summary>
  internal DreamSpawnScope.Stamp CharacterStamp(Player local) =>
    DreamCharacterContext.IsDreamInventory(local) && DreamCharacterContext.Current.RunId == run?.id
      ? DreamSpawnScope.Stamp.FromRun(run)
      : default;
  internal int Revision => run?.revision ?? 0;
  internal DreamRun NavigationRun => run;
  /// <summary>
  /// Navigation tracks only while content can be used, entry is over, and combat state is enabled
  /// for this exact run, floor and revision.
  /// </summary>
  internal bool NavigationTracks => CanUseContent && !entering && DreamCombatState.Enabled(RunId, Floor, Revision);
  internal bool NavigationApplies(DreamRoom room)
  {
    // Adds two conditions to AtmosphereApplies: the run is Active and entry is over.
    return AtmosphereApplies(room) && run.state == DreamRunState.Active && !entering;
  }
  internal void InvalidateNavigation()
  {
    DreamRoom.ForRun(RunId)?.GetComponentInChildren<DreamNavigationController>(true)?.ResetSample();
  }
  /// <summary>
  /// Passages go straight to the server without Request, so they never occupy the pending slot and
  /// are never retried. The answer comes back in Receive's passage branch, matched by run id,
  /// revision and floor, and then by request id in the navigation controller.
  /// </summary>
  internal void SendPassage(string request, string id, DreamPoint before, DreamPoint after)
  {
    if (!NavigationTracks) return;
    ZPackage p = Packet("passage", request); p.Write(Floor); p.Write(id); p.Write((Vector3)before); p.Write((Vector3)after); Send(p.GetArray());
  }
  /// <summary>
  /// A passage is recorded only once; a duplicate returns before persistence, so the stored list
  /// stays unique.
  /// </summary>
  internal void ConfirmPassage(string id)
  {
    if (run == null) return;
    run.exploredPassages ??= new List<string>();
    if (run.exploredPassages.Contains(id)) return;
    run.exploredPassages.Add(id);
    DreamPersistence.Store(player, run);
  }
  internal DreamFloorLayout AmbientLayout => MusicApplies ? run?.layout : null;
  /// <summary>
  /// Music needs a living local player in a loaded world on a client. Dedicated servers, dead
  /// players, and runs with a pending death or reward get none.
  /// </summary>
  internal bool MusicApplies => isActiveAndEnabled && Active && run != null &&
      player && player == Player.m_localPlayer && !player.IsDead() &&
      player.GetHealth() > 0f && run.state != DreamRunState.DeathPending &&
      run.state != DreamRunState.RewardPending && ZNet.instance && ZNetScene.instance &&
      !ZNet.instance.IsDedicated();
  /// <summary>
  /// The room must carry this run's id and revision, so rooms from an older revision do not count.
  /// The player must also be inside the floor bounds with a 2 unit margin.
  /// </summary>
  internal bool AtmosphereApplies(DreamRoom room)
  {
    return MusicApplies && run.layout != null && run.state != DreamRunState.DeathPending &&
      run.state != DreamRunState.RewardPending && room.Data != null &&
      room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run") == run.id &&
      room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision") == run.revision &&
      Inside(player.transform.position, 2f);
  }
  /// <summary>
  /// Converts the world point to layout coordinates by subtracting the run's region offset before
  /// the bounds test; a run without a layout counts as outside.
  /// </summary>
  internal bool Inside(Vector3 point, float margin = 0f) =>
      run?.layout != null && run.layout.bounds.Contains(DreamFloorPlanner.Sub((DreamPoint)point, run.region), margin);
  internal void UseExit(bool next, ZDOID root, DreamWakeTotem totem = null, DreamCandle candle = null)
  {
    if (!CanUseContent) return;
    // Only a wake exit keeps the totem; the settle reply reads it to start the spin.
    requestedTotem = next ? null : totem;
    Action(next ? "next" : "wake", root: root, candle: candle);
  }
  /// <summary>
  /// Undoes the candle blown out for a descent by relighting it and clearing the fade. Each abort
  /// of a next request passes through here.
  /// </summary>
  private void RestoreDescent()
  {
    if (transitionCandle) transitionCandle.SetLit(true);
    transitionCandle = null;
    Teleport.CandleFade.Clear();
  }
  /// <summary>
  /// Plays once per descent on a 2D source added to this object, and builds the registry on first
  /// use. A missing clip or any exception sets candleSoundFailed, so later calls return at once.
  /// The volume is the square root of the SFX volume, so a setting of 0.25 plays at 0.5.
  /// </summary>
  private void PlayCandleBlow()
  {
    if (candleSoundFailed || ZNet.instance && ZNet.instance.IsDedicated()) return;
    try
    {
      if (candleAudio == null)
      {
        candleAudio = new SorceryAudioRegistry(log);
        candleAudio.Register("dream_candle_blow", "UtilitySorcery.Dreams.CandleBlow", null);
      }
      AudioClip clip = candleAudio.Resolve("dream_candle_blow");
      if (!clip) { candleSoundFailed = true; return; }
      if (!candleSound)
      {
        candleSound = gameObject.AddComponent<AudioSource>();
        candleSound.playOnAwake = false;
        candleSound.loop = false;
        candleSound.spatialBlend = 0f;
        candleSound.volume = 1f;
      }
      candleSound.PlayOneShot(clip, Mathf.Sqrt(AudioMan.GetSFXVolume()));
    }
    catch (Exception exception)
    {
      // A failed sound disables later attempts; the wick still goes out.
      candleSoundFailed = true; log.LogWarning("[DreamCandle] Blow sound unavailable: " + exception);
    }
  }
  /// <summary>
  /// With no manager, everything is allowed. A server asks its DreamRunServer and allows when it
  /// has none. A client in a run blocks only its own player, and only when either end lies outside
  /// the floor bounds plus 2 units; other players' ids pass.
  /// </summary>
  internal static bool AllowsInteraction(long player, Vector3 from, Vector3 to)
  {
    DreamRunManager manager = Current;
    if (!manager) return true;
    return ZNet.instance && ZNet.instance.IsServer()
      ? manager.server?.Allows(player, from, to) ?? true
      : manager.RunId == null || (manager.player.GetPlayerID() != player || manager.Inside(from, 2f) && manager.Inside(to, 2f));
  }
  /// <summary>
  /// Only dream-tagged, non-player objects with a known prefab reach the tracker, and only on the
  /// server; clients stop after the checks.
  /// </summary>
  internal void Track(ZDO zdo)
  {
    if (!ZNet.instance || !ZNetScene.instance) return;
    if (string.IsNullOrEmpty(zdo.GetString("torrorex.utilitysorcery.zdo.dream.run"))) return;
    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
    if (!prefab || prefab.GetComponent<Player>()) return;
    if (ZNet.instance.IsServer()) server?.Track(zdo);
  }
  internal void EnemyRemoved(ZDO zdo) => server?.EnemyRemoved(zdo);
  internal DreamRun DisplayRun => Active && !entering ? run : null;
  /// <summary>
  /// Content needs a visible Active run with no return, no pending request and no teleport
  /// protection. One content action therefore blocks the next until its reply releases protection.
  /// </summary>
  internal bool CanUseContent => DisplayRun?.state == DreamRunState.Active && !returning && pending == null && !Teleport.Protected;
  /// <summary>
  /// Protects the player and stores a local checkpoint without sending it. It then requests the
  /// operation with the floor, content sequence, checkpoint number, encoded character, target, grid
  /// x and y, and quality. If any step throws, the run is suspended without capture and the
  /// exception reaches the caller.
  /// </summary>
  internal void UseContent(string operation, string target, int x = -1, int y = -1, int quality = 0)
  {
    if (!CanUseContent || run.content == null || !player || player.IsDead() || player.GetHealth() <= 0f) return;
    Teleport.Protect(player);
    try
    {
      Checkpoint(false);
      contentPending = true;
      pendingContentTarget = target;
      Request(operation, p =>
      {
        p.Write(run.floor); p.Write(run.content.sequence); p.Write(run.checkpoint);
        p.Write(DreamCodec.Encode(run.character)); p.Write(target); p.Write(x); p.Write(y); p.Write(quality);
      });
    }
    catch { contentPending = false; SuspendAndReturn(false); throw; }
  }

  internal bool CanResume => initialized && !brokenArchive && run != null && run.state == DreamRunState.Suspended;
  internal bool CanOpenShowroom => initialized && !brokenArchive && context == null && !returning && !entering &&
                                   pending == null && !Teleport.Protected;
  /// <summary>
  /// Consuming also waits while a showroom is busy.
  /// </summary>
  internal bool CanConsume(Player local) => PlayerAuthority.IsLocalOwner(local) && context == null && !returning &&
                                            (!DreamRoomShowroom.Current || !DreamRoomShowroom.Current.Busy);
  /// <summary>
  /// While returning, the run origin is exposed as the position an ordinary save should use instead
  /// of where the dream body stands.
  /// </summary>
  internal Vector3? OrdinarySavePosition => returning && run != null ? (Vector3)run.origin : null;

  #region Lifecycle and Native Lifecycle Hooks
  /// <summary>
  /// Must run before Update does anything, since Update returns while debugEnabled is null; it also
  /// makes this instance Current.
  /// </summary>
  internal void Initialize(SorceryPersistence progression, Func<bool> debugEnabled, ManualLogSource log)
  {
    this.debugEnabled = debugEnabled; this.progression = progression; this.log = log; Current = this;
  }

  internal void UnsupportedSaveLayout()
  {
    log?.LogError("[DreamRun] Unsupported native Player.Save format/layout; dream entry disabled, ordinary save method left unchanged.");
  }
  /// <summary>
  /// A host uses its own UID and a client uses the server peer's. The value is 0 when there is no
  /// server peer, and Send then drops the packet.
  /// </summary>
  private long Server { get => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L; }

  internal bool DebugAllowed => debugEnabled() && PlayerAuthority.IsLocalOwner(Player.m_localPlayer) && ZNet.instance &&
      (ZNet.instance.IsServer() || SynchronizationManager.Instance.PlayerIsAdmin);

  /// <summary>
  /// Drives the whole lifecycle each frame, and the order of steps matters. A running wake sequence
  /// returns early, which blocks retries and teleports. Timeouts are checked before bed entry and
  /// teleports. The bounds check and periodic checkpoints run only when nothing else is in flight.
  /// </summary>
  private void Update()
  {
    if (debugEnabled == null) return;
    DreamPreparationProfile.Flush();
    DreamLoadProfile.Flush();
    // Leaving the world tears state down once; a non-null router shows that a previous session was
    // bound.
    if (!ZNet.instance || !ZNetScene.instance || ZRoutedRpc.instance == null)
    {
      if (router != null) ResetWorld();
      return;
    }
    // A new routed RPC instance means a new session: old state is reset, a fresh DreamRunServer is
    // built, and four handlers are registered. The reply handler is registered on every peer, host
    // included.
    if (!ReferenceEquals(router, ZRoutedRpc.instance))
    {
      ResetWorld(); router = ZRoutedRpc.instance;
      server = new DreamRunServer(debugEnabled, log, router);
      router.Register<ZPackage>("torrorex.utilitysorcery.rpc.dream_run.request.v1", server.Receive);
      router.Register<ZDOID>("torrorex.utilitysorcery.rpc.dream_run.enemy_death.v1", server.EnemyDied);
      router.Register<ZDOID>("torrorex.utilitysorcery.rpc.dream_run.enemy_death_ack.v1", DreamEnemyDeath.Acknowledge);
      router.Register<ZPackage>("torrorex.utilitysorcery.rpc.dream_run.reply.v1", Receive);
    }
    try
    {
      DreamRoomCatalog.Current?.Poll();
      loadProfile?.ObserveFrame();

      // Only a server ticks its run server, at most once per real second.
      if (ZNet.instance.IsServer() && Time.realtimeSinceStartup >= nextServerTick)
      {
        nextServerTick = Time.realtimeSinceStartup + 1f;
        server.Tick();
      }
      // A dedicated server has no local player, so it stops after the server tick.
      if (ZNet.instance.IsDedicated()) return;
      Player current = Player.m_localPlayer;
      if (!PlayerAuthority.IsLocalOwner(current)) return;
      // When the local player changes, the stored run for this world is loaded. A load failure
      // marks the archive broken, but the first request still goes out. A saved run already in
      // DeathPending asks for death instead of hello.
      if (!ReferenceEquals(player, current))
      {
        player = current;
        try { run = DreamPersistence.Find(player, ZNet.instance.GetWorldUID()); }
        catch (Exception exception)
        {
          brokenArchive = true; log.LogError("[DreamRun] Character archive preserved; dream entry disabled: " + exception);
        }
        Request(run?.state == DreamRunState.DeathPending ? "death" : "hello");
      }
      // Until the first run or none reply arrives, a hello starts whenever no request is pending
      // and nextRetry has passed.
      if (!initialized && pending == null && Time.realtimeSinceStartup >= nextRetry) Request("hello");
      if (initialized && Time.realtimeSinceStartup >= nextRewardPoll && progression.CanWrite(player))
        PollBossReward();
      if (Time.realtimeSinceStartup >= nextPermit)
      {
        nextPermit = Time.realtimeSinceStartup + .2f;
        player.GetComponent<ZNetView>().GetZDO().Set(PermitTag,
          player.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("TorrorexUS_SE_Dreaming")));
      }
      Teleport.Tick();
      // While a wake spin runs, nothing else in Update proceeds. Once the sequence reports ready,
      // given the time and whether the totem is still active, Settle commits and begins the
      // return. A Settle failure lands in the catch below and suspends the run.
      if (wakeSequence.Active)
      {
        if (wakeSequence.Ready(Time.realtimeSinceStartup, spinningTotem && spinningTotem.isActiveAndEnabled))
        {
          ClearWake();
          Settle();
        }
        else spinningTotem.Spin(wakeSequence.Elapsed(Time.realtimeSinceStartup));
        return;
      }
      // Calls FinishReturn again, five seconds apart, for a return whose profile flush failed.
      if (retryFinish && Time.realtimeSinceStartup >= nextSave)
      {
        nextSave = Time.realtimeSinceStartup + 5f;
        FinishReturn();
      }
      if (checkpointFailed && context != null && !returning)
      {
        checkpointFailed = false;
        SuspendAndReturn(false);
        return;
      }
      // The pending request is resent every second with the same bytes. For a descent whose candle
      // fade has not reached its send point, nextRetry stays at now, so the check repeats next
      // frame instead of a second later.
      if (pending != null && Time.realtimeSinceStartup >= nextRetry)
      {
        if (pendingOp == "next" && Teleport.CandleFade.Active && !Teleport.CandleFade.ReadyToSend(Time.realtimeSinceStartup))
          nextRetry = Time.realtimeSinceStartup;
        else
        {
          nextRetry = Time.realtimeSinceStartup + 1f; Send(requestBytes);
        }
      }
      // A request unanswered for 40 seconds is dropped, and a hello simply starts over. Anything
      // else shows the failure and, inside a dream, leaves. A DeathPending run returns directly;
      // any other run suspends and captures a checkpoint only when no content operation was
      // waiting.
      if (pending != null && Time.realtimeSinceStartup > deadline)
      {
        string timedOut = pendingOp;
        ClearRequest();
        log.LogWarning($"[DreamRun] Request timed out; operation={timedOut} floor={run?.floor} seed={run?.seed}");
        if (timedOut == "hello") { Request("hello"); return; }
        Message("$reddequs_dream_entry_failed");
        if (context != null)
        {
          if (run.state == DreamRunState.DeathPending) BeginReturn();
          else SuspendAndReturn(!contentPending);
        }
      }
      // Bed entry waits for its fade before teleporting; if the bed becomes invalid meanwhile, the
      // run is suspended.
      if (bedEntry.Waiting)
      {
        if (!bedEntry.Valid) { SuspendAndReturn(); return; }
        if (bedEntry.Ready) { bedEntry.FadeStarted(); StartTeleport(true); }
      }
      // During a teleport, rejected floor geometry suspends at once. A missed deadline retries a
      // return or suspends an entry. Arrival needs the player no longer teleporting, within 3
      // units of the target, and both readiness checks passing; it then finishes a return or sends
      // the ready request for an entry.
      if (Teleport.InFlight)
      {
        string geometryFailure = Teleport.GeometryFailure;
        if (geometryFailure != null)
        {
          log.LogError("[DreamRun] Floor rejected; returning immediately: " + geometryFailure);
          Teleport.Cancel();
          SuspendAndReturn(false);
          return;
        }
        if (Time.realtimeSinceStartup > Teleport.Deadline)
        {
          log.LogWarning($"[DreamRun] Teleport timed out; returning={returning} floor={run?.floor} seed={run?.seed} position={player.transform.position} target={Teleport.Target} room={Teleport.Room} areaReady={ZNetScene.instance && ZNetScene.instance.IsAreaReady(Teleport.Target)} readiness={Teleport.ReadinessBlocker}");
          Teleport.Cancel();
          if (returning) RetryReturn();
          else SuspendAndReturn();
          return;
        }
        if (!player.IsTeleporting() && Teleport.Ready() &&
            Vector3.Distance(player.transform.position, Teleport.Target) < 3f && Teleport.Ready(true))
        {
          Teleport.InFlight = false;
          if (returning) FinishReturn(); else if (entering) { loadProfile?.Phase("server_confirmation_wait"); SendCheckpoint("ready"); }
        }
      }
      // Once the player is settled on a floor, straying more than 1 unit outside the bounds
      // suspends the run; otherwise a checkpoint is stored and sent every five seconds.
      if (context != null && !entering && !returning && pending == null)
      {
        if (!Inside(player.transform.position, 1f)) { SuspendAndReturn(); return; }
        if (Time.realtimeSinceStartup >= nextSave) { nextSave = Time.realtimeSinceStartup + 5f; Checkpoint(); }
      }
    }
    catch (Exception exception)
    {
      // Logs at most once every ten seconds, so a failure repeated each frame does not flood the
      // log.
      if (Time.realtimeSinceStartup >= nextLifecycleError)
      {
        nextLifecycleError = Time.realtimeSinceStartup + 10f;
        log.LogError("[DreamRun] Lifecycle failed; ordinary save projection retained: " + exception);
      }
      if (context != null && !returning) SuspendAndReturn();
    }
  }
  /// <summary>
  /// Tears everything down when the session changes or the manager is destroyed. The checkpoint is
  /// taken before context.Restore, so the dream character is captured while still installed. If the
  /// player object is already gone, the context is only forgotten. All flags, the pending request
  /// and reward polling reset, so the next session starts again from hello.
  /// </summary>
  private void ResetWorld()
  {
    RestoreDescent();
    if (candleSound) candleSound.Stop();
    ClearWake(); requestedTotem = null;
    DreamMusicController.ResetCurrent();
    DreamArenaValidationCache.Clear();
    DreamCombatState.Clear();
    DreamLayoutValidationCache.Clear();
    loadProfile?.Finish(false);
    loadProfile = null;
    DreamAtmosphereController.RestoreCurrent();
    bedEntry.Stop();
    if (context != null)
    {
      if (context.Player)
      {
        try { Checkpoint(false); } catch (Exception exception) { log.LogError("[DreamRun] World teardown retained the last valid checkpoint: " + exception); }
        context.Restore();
      }
      else DreamCharacterContext.ForgetDestroyed();
    }
    context = null; Teleport.Release(); router = null; server = null; player = null; run = null;
    entering = returning = initialized = brokenArchive = settlementAuthorized = checkpointFailed = retryFinish = contentPending = false;
    ClearRequest(); rewardRequest = null; nextRewardPoll = 0f;
  }
  #endregion
  #region Entry Authority
  /// <summary>
  /// Returns true whenever this method handles the bed interaction, including refusals shown as a
  /// message. It returns false only for a player this client does not own. A busy showroom swallows
  /// the interaction silently. A valid bed sends enter with the bed's ZDO id and false, where the
  /// debug enter command writes an empty id and true.
  /// </summary>
  internal bool RequestBed(Bed source, Player local)
  {
    if (DreamRoomShowroom.Current && DreamRoomShowroom.Current.Busy) return true;
    if (!PlayerAuthority.IsLocalOwner(local)) return false;
    if (!ReferenceEquals(local, player) || !initialized || brokenArchive || context != null || pending != null ||
        !source || !source.m_spawnPoint || local.IsDead() || local.GetHealth() <= 0f ||
        local.IsTeleporting() || local.IsAttached() || local.InCutscene() ||
        !PrivateArea.CheckAccess(source.transform.position))
    {
      Message("$reddequs_dream_entry_invalid"); return true;
    }
    ZNetView view = source.GetComponent<ZNetView>();
    if (!view || !view.IsValid()) { Message("$reddequs_dream_entry_invalid"); return true; }
    bed = source;
    Request("enter", p => { p.Write(view.GetZDO().m_uid); p.Write(false); });
    return true;
  }
  /// <summary>
  /// Starts the single tracked request with a new id, the Packet header plus body, cached bytes,
  /// and a 40 second deadline. The first send is immediate unless a delay is given or the operation
  /// is combatReady; those wait for Update's resend, after sendDelay or 0.06 seconds. For example,
  /// a candle descent passes 0.15, so nothing leaves before then.
  /// </summary>
  private void Request(string operation, Action<ZPackage> body = null, float sendDelay = 0f)
  {
    if (router == null || !player || pending != null) return;
    pending = Guid.NewGuid().ToString("N"); pendingOp = operation;
    if (operation == "enter") BeginLoadProfile();
    ZPackage p = Packet(operation, pending); body?.Invoke(p); requestBytes = p.GetArray();
    deadline = Time.realtimeSinceStartup + 40f;
    nextRetry = Time.realtimeSinceStartup + (sendDelay > 0 ? sendDelay : operation == "combatReady" ? .06f : 1f);
    if (operation != "combatReady" && sendDelay <= 0) Send(requestBytes);
  }
  /// <summary>
  /// Every request starts with the operation, request id, run id or an empty string, and revision
  /// or 0, in that order.
  /// </summary>
  private ZPackage Packet(string op, string request)
  {
    ZPackage p = new(); p.Write(op); p.Write(request); p.Write(run?.id ?? ""); p.Write(run?.revision ?? 0);
    return p;
  }
  /// <summary>
  /// Drops the packet when there is no router, network, server id or bytes; Update still resends a
  /// dropped tracked request.
  /// </summary>
  private void Send(byte[] bytes)
  {
    if (router != null && ZNet.instance && Server != 0 && bytes != null)
      router.InvokeRoutedRPC(Server, "torrorex.utilitysorcery.rpc.dream_run.request.v1", new ZPackage(bytes));
  }
  /// <summary>
  /// Also forgets the wake totem, so Receive copies it before clearing.
  /// </summary>
  private void ClearRequest() { pending = pendingOp = pendingContentTarget = null; requestBytes = null; requestedTotem = null; }
  #endregion
  #region Save Checkpoints
  /// <summary>
  /// Builds a new checkpoint on a copy of the run: the character is captured into the copy, and its
  /// counter is raised with checked arithmetic. run is replaced only after the store, so a failing
  /// capture or store leaves the previous checkpoint in place. Nothing happens while switching,
  /// returning, during a content operation, or at zero health.
  /// </summary>
  internal void Checkpoint(bool send = true)
  {
    if (context == null || context.Switching || returning || contentPending || run == null ||
        player.GetHealth() <= 0f) return;
    using DreamLoadProfile.Scope profile = DreamLoadProfile.Measure("client_checkpoint");
    var before = DreamPersistenceMetrics.Capture();
    var copy = DreamCodec.Copy(run);
    copy.character = DreamCharacterContext.Capture(player); copy.checkpoint = checked(run.checkpoint + 1L);
    DreamPersistence.Store(player, copy); run = copy;
    if (DreamPreparationProfile.Enabled) log.LogInfo("[DreamCheckpoint] side=client " + before.Report());
    // After entry, the checkpoint is also sent to the server as an untracked packet with a fresh
    // id.
    if (send && !entering)
    {
      ZPackage package = Packet("checkpoint", Guid.NewGuid().ToString("N"));
      package.Write(run.content?.sequence ?? 0);
      package.Write(run.checkpoint); package.Write(DreamCodec.Encode(run.character)); Send(package.GetArray());
    }
  }
  /// <summary>
  /// Stores the current state and sends it as a tracked request such as ready, arena or dungeon; it
  /// does nothing while another request is pending.
  /// </summary>
  private void SendCheckpoint(string op)
  {
    if (pending != null) return;
    Checkpoint(false);
    Request(op, p => { p.Write(run.content?.sequence ?? 0); p.Write(run.checkpoint); p.Write(DreamCodec.Encode(run.character)); });
  }
  #endregion
  #region Operation Responses
  /// <summary>
  /// Accepts packets only from the server, up to 12 MiB (12582912 bytes). Boss reward, passage and
  /// combat messages are matched by their own ids or run fields. Every other reply must carry the
  /// pending request id, so duplicates from resends and replies to abandoned requests are ignored.
  /// </summary>
  private void Receive(long sender, ZPackage package)
  {
    if (!this || !isActiveAndEnabled || !player || !ZNet.instance || sender != Server || package.Size() > 12582912) return;
    try
    {
      string op = package.ReadString(), request = package.ReadString();
      if (op == "bossReward")
      {
        // Only the answer to the latest poll counts; an empty payload means there is no reward.
        if (request != rewardRequest) return; rewardRequest = null;
        string rewardJson = package.ReadString();
        if (rewardJson.Length > 0) ReceiveBossReward(DreamCodec.Decode<DreamBossReward>(rewardJson));
        return;
      }
      if (op == "passage")
      {
        string runId = package.ReadString();
        int revision = package.ReadInt();
        int floor = package.ReadInt();
        string passage = package.ReadString();
        bool accepted = package.ReadBool();
        if (runId == RunId && revision == Revision && floor == Floor)
        {
          DreamRoom.ForRun(runId)?.GetComponentInChildren<DreamNavigationController>(true)?.Acknowledge(request, passage, accepted);
        }
        return;
      }
      if (op == "combat")
      {
        // Combat state is applied only on clients; the host ignores it. The run id must parse as a
        // 32-digit GUID, and revision, floor and generation must all be positive.
        if (ZNet.instance.IsServer()) return;
        string runId = package.ReadString();
        int revision = package.ReadInt();
        int floor = package.ReadInt();
        long generation = package.ReadLong();
        bool enabled = package.ReadBool();
        Guid value;
        if (Guid.TryParseExact(runId, "N", out value) && revision > 0 && floor > 0 && generation > 0)
          DreamCombatState.Apply(runId, revision, floor, generation, enabled);
        return;
      }
      if (request != pending) return;
      loadProfile?.Phase("client_response_" + op);
      using var profileResponse = DreamLoadProfile.Measure("client_response_" + op);
      string json = package.ReadString(); ZDOID response = package.ReadZDOID();
      // The operation, content target and totem are copied before ClearRequest wipes them, because
      // the branches below still need them.
      string action = pendingOp, contentTarget = pendingContentTarget; DreamWakeTotem preparedTotem = requestedTotem; requestedTotem = null; ClearRequest();
      if (op == "combatActive") return;
      if (op == "contentDenied")
      {
        contentPending = false; Teleport.Release();
        if (action is "loot" or "sell")
          Message("$reddequs_dream_find_denied");
        return;
      }
      // A refused descent, or a wait reply to one, is abandoned: the candle relights, protection
      // lifts, and the next checkpoint comes five seconds later.
      if (op == "nextDenied" || (op == "wait" && action == "next"))
      {
        if (action != "next") return;
        loadProfile?.Finish(false); loadProfile = null;
        RestoreDescent(); Teleport.Release(); nextSave = Time.realtimeSinceStartup + 5f; return;
      }
      // The request is already cleared here, so pushing nextRetry only delays the automatic hello
      // while the manager is uninitialized.
      if (op == "wait") { nextRetry = Time.realtimeSinceStartup + 5f; return; }
      if (op == "error")
      {
        nextRetry = Time.realtimeSinceStartup + 5f;
        Message("$reddequs_dream_entry_failed"); if (context != null) SuspendAndReturn(); return;
      }
      if (op == "full") { nextRetry = Time.realtimeSinceStartup + 5f; Message("$reddequs_dream_regions_full"); if (context != null) SuspendAndReturn(); return; }
      if (op == "potion") { player.GetInventory().AddItem(PrefabManager.Instance.GetPrefab("TorrorexUS_DreamPotion"), 1); return; }
      if (op == "region") { log.LogInfo(package.ReadString()); return; }
      // The server has no run for this character. A locally saved run contradicts that, so entry
      // is disabled while ordinary play continues.
      if (op == "none")
      {
        initialized = true;
        if (run != null)
        {
          brokenArchive = true;
          log.LogError("[DreamRun] Server journal lacks the character's saved run; local diagnostic archive retained. Ordinary play remains available.");
        }
        return;
      }
      if (op == "done") return;
      // Each remaining reply carries a run that must validate and belong to this player and world;
      // any other reply is dropped.
      var received = DreamCodec.Decode<DreamRun>(json);
      DreamPersistence.ValidateRun(received);
      if (received.player != player.GetPlayerID() || received.world != ZNet.instance.GetWorldUID()) return;
      if (op == "content")
      {
        // A receipt must answer a waiting content request for the same run, revision and floor,
        // and the server's operation list must contain this request id. Otherwise the throw
        // suspends the run.
        if (!contentPending || received.id != run.id || received.revision != run.revision || received.floor != run.floor ||
            !received.content.operations.Contains(request))
          throw new InvalidOperationException("Mismatched dream operation receipt.");
        // Feedback is worked out against the old run before it is replaced. A sale is recognised
        // when the old run has not yet recorded this request and the target find is still untaken.
        DreamFind receivedFind = DreamPickupFeedback.ConfirmedFind(run, received, request, action, contentTarget);
        DreamFind sold = action == "sell" && !run.content.operations.Contains(request)
          ? DreamFloorContent.AllFinds(run.content).FirstOrDefault(f => f.id == contentTarget && !f.taken) : null;
        DreamOffer purchasedOffer = action == "buy" ? run.content.encounter?.offers.Find(o => o.id == contentTarget) : null;
        // A received gear find or a bought offer is looked up as a duplicate already in the
        // inventory.
        ItemDrop.ItemData item = receivedFind != null && DreamContentTransactions.Gear(receivedFind)
          ? DreamContentTransactions.Duplicate(player.GetInventory(), receivedFind.prefab)
          : purchasedOffer != null ? DreamContentTransactions.Duplicate(player.GetInventory(), purchasedOffer.prefab) : null;
        // A repair action, or a duplicate already at its maximum quality, counts as repaired; any
        // other improvable duplicate counts as upgraded. With a duplicate at quality 3 of 4 the
        // message says upgraded; at 4 of 4 it says repaired.
        bool improvement = DreamContentTransactions.CanImproveDuplicate(item, run.id), repaired = action == "repair" || (improvement && item.m_quality >= item.m_shared.m_maxQuality), upgraded = improvement && !repaired;
        var before = run;
        // The server's economy inventory is installed before the run is stored and replaced, so
        // the saved checkpoint and the worn items agree.
        context.InstallEconomyInventory(received.character);
        DreamPersistence.Store(player, received);
        run = received;
        contentPending = false; Teleport.Release(); nextSave = Time.realtimeSinceStartup + 5f;
        if (action == "buy")
          try { DreamMerchantDisplay.ConfirmPurchase(before, received, request, contentTarget); }
          catch (Exception exception) { log.LogWarning("[DreamMerchant] Purchase presentation failed: " + exception); }
        if (sold != null) Message(SorceryLocalization.Format("$reddequs_dream_sold_find", DreamContentTransactions.Sale(sold)));
        if (repaired) Message("$reddequs_dream_repaired_item");
        else if (upgraded) Message("$reddequs_dream_upgraded_find");
        else if (receivedFind != null)
          try { DreamPickupFeedback.Show(player, receivedFind); }
          catch (Exception exception) { log.LogError("[DreamRun] Pickup feedback failed: " + exception); }
        return;
      }
      // Keeps the larger checkpoint number and, before confirmation, a locally prepared character
      // for the same revision and floor.
      MergePreparedCheckpoint(received, run);
      run = received; initialized = true;
      // A confirmed run arriving in any reply except active records the awakening without the
      // discovery message; the active branch records it with the message.
      if (run.confirmed && op != "active") ConfirmAwakening(false);
      if (op == "created")
      {
        DreamPersistence.Store(player, run); log.LogInfo("[DreamRun] Test floor created: " + run.id); return;
      }
      if (op == "scheduled")
      {
        DreamPersistence.Store(player, run);
        log.LogInfo("[DreamRun] Next floor kind=" + run.nextFloorKind + "; use the floor vegvisir for the normal saved transition.");
        return;
      }
      if (op == "suspended")
      {
        DreamPersistence.Store(player, run); if (context != null) BeginReturn(); return;
      }
      // On a first entry, if the server has no character, one is created from the player and the
      // selected hotbar slot and placed at the destination. The run and the ordinary profile are
      // saved before the dream context is installed, so the saved profile predates the dream
      // inventory. A bed entry starts its fade, and Update starts the teleport afterwards.
      if (op == "enter" || op == "floor")
      {
        DreamConfiguration.ValidateResources(run.content);
        Teleport.Protect(player);
        if (context == null)
        {
          if (run.character == null)
          {
            run.character = DreamCharacterContext.New(player, SelectedSlot(), false);
            run.character.position = run.destination;
          }
          DreamPersistence.Store(player, run); PersistProfile();
          context = DreamCharacterContext.Enter(player, run.character, run.id);
        }
        entering = true; returning = false;
        if (op == "enter") DreamMusicController.ResetCurrent();
        Teleport.Room = response;
        Teleport.Expect(run);
        if (op == "enter" && bed && bedEntry.Begin(player, bed)) return;
        StartTeleport(true);
        return;
      }
      if (op == "active")
      {
        // If entry is still in progress and the room is not ready, the run suspends. Otherwise it
        // is marked Active and confirmed, the permit is consumed, the descent is restored, and
        // combatReady is requested for the room.
        if (entering && !Teleport.Ready(true)) { SuspendAndReturn(false); return; }
        entering = false; run.state = DreamRunState.Active; run.confirmed = true; ConfirmAwakening();
        context?.ConsumePermit();
        DreamPersistence.Store(player, run);
        RestoreDescent();
        Teleport.Release(); loadProfile?.Finish(true); loadProfile = null;
        Request("combatReady", p => p.Write(Teleport.Room));
        nextSave = Time.realtimeSinceStartup + 5f; return;
      }
      if (op == "settle")
      {
        // A wake exit from a reward-pending run first plays the totem spin, and Update settles
        // when the sequence is ready. Every other settle commits at once.
        if (action == "wake" && context != null && run.state == DreamRunState.RewardPending && preparedTotem)
        {
          Teleport.Protect(player); bedEntry.Stop();
          DreamPersistence.Store(player, run); spinningTotem = preparedTotem;
          wakeSequence.Begin(Time.realtimeSinceStartup); return;
        }
        Settle();
        return;
      }
    }
    catch (Exception exception)
    {
      // Inside a dream, a failed reply suspends the run, skipping capture while a content reply
      // was pending. Outside one, a half-started entry is unwound, and a run still Entering is
      // reported to the server as suspended.
      log.LogError("[DreamRun] Response failed; retaining recovery checkpoint: " + exception);
      if (context != null) SuspendAndReturn(!contentPending);
      else if (DreamCharacterContext.Current == null && !returning && !Teleport.InFlight)
      {
        bedEntry.Stop(); entering = false; ClearRequest(); RestoreDescent();
        loadProfile?.Finish(false); loadProfile = null;
        Teleport.Release();
        if (run?.state == DreamRunState.Entering) Request("suspend");
      }
    }
  }

  /// <summary>
  /// Reads the hotbar's private selection, clamped to 0..7; without a hotbar, slot 0 is used.
  /// </summary>
  private static int SelectedSlot()
  {
    HotkeyBar hotbar = FindFirstObjectByType<HotkeyBar>();
    return hotbar ? Mathf.Clamp(AccessTools.FieldRefAccess<HotkeyBar, int>("m_selected")(hotbar), 0, 7) : 0;
  }

  /// <summary>
  /// Commits the dream awakening once per character, and a failed update throws to the caller's
  /// handler. The first awakening refills the concentration pool to its maximum. If the shift
  /// ability was not yet known, the discovery message and a shout follow.
  /// </summary>
  private void ConfirmAwakening(bool notify = true)
  {
    PlayerSorceryData snapshot = progression.Snapshot(player);
    if (snapshot == null || snapshot.DreamAwakeningCompleted) return;
    bool firstAwakening = !snapshot.FirstAwakeningCompleted;
    bool firstDiscovery = SorceryProgression.FindAbility(snapshot, "shift") == null;
    if (!progression.Update(player, SorceryProgression.AwakenInDream))
      throw new InvalidOperationException("Confirmed dream awakening could not commit.");
    if (firstAwakening) { ConcentrationPool pool = ConcentrationService.Current?.Get(player); pool?.Refund(pool.AvailableMaximum); }
    PersistProfile();
    if (firstDiscovery)
    {
      if (notify) AbilityDiscovered();
      if (Chat.instance) Chat.instance.SendText(Talker.Type.Shout, SorceryLocalization.Translate("$reddequs_dream_awakening_thought"));
    }
  }
  private void AbilityDiscovered()
  {
    player.Message(MessageHud.MessageType.Center, SorceryLocalization.Translate("$reddequs_message_ability_discovered"));
  }

  /// <summary>
  /// Built directly rather than through Request, so polling never takes the pending slot. The
  /// header carries an empty run id and revision 0, and with default arguments the packet is a
  /// plain poll. Each call replaces rewardRequest, so only the newest reply is used.
  /// </summary>
  private void PollBossReward(string id = "", bool select = false, bool acknowledge = false,
      bool unlock = false, int skill = 0, float from = 0f, int maxedSkill = 0)
  {
    nextRewardPoll = Time.realtimeSinceStartup + 5f; rewardRequest = Guid.NewGuid().ToString("N");
    ZPackage package = new(); package.Write("bossReward"); package.Write(rewardRequest); package.Write("");
    package.Write(0); package.Write(id); package.Write(select); package.Write(acknowledge);
    package.Write(unlock); package.Write(skill); package.Write(from); package.Write(maxedSkill);
    Send(package.GetArray());
  }
  /// <summary>
  /// Moves a reward forward through repeated polls. An unselected reward is answered with a
  /// selection. A selected one becomes a receipt, its skill is applied, and the receipt is
  /// completed and acknowledged. An acknowledged reward triggers the next poll at once. The receipt
  /// stored in progression lets each step repeat after a failure or a duplicate reply.
  /// </summary>
  private void ReceiveBossReward(DreamBossReward reward)
  {
    DreamBossRewards.Validate(reward);
    if (reward.player != player.GetPlayerID() || !progression.CanWrite(player)) return;
    if (reward.acknowledged) { nextRewardPoll = Time.realtimeSinceStartup; return; }
    PlayerSorceryData snapshot = progression.Snapshot(player);
    DreamBossReceipt receipt = snapshot.dreamBossReceipts?.Find(r => r.id == reward.id);
    if (!reward.selected)
    {
      // An existing receipt fixes the choice. Otherwise the unlock comes from the Eikthyr check
      // for a character without that defeat, and a skill is previewed from the reward seed only
      // when nothing is unlocked.
      bool unlock = receipt?.unlock ?? DreamBossRewards.Eikthyr(reward) && !snapshot.DreamEikthyrDefeated;
      global::Skills.Skill preview = receipt != null || unlock ? null : DreamSkillReward.Choose(player.GetSkills(), reward.seed);
      PollBossReward(reward.id, true, false, unlock, receipt?.skill ?? (preview == null ? 0 : (int)preview.m_info.m_skill), receipt?.from ?? (preview != null ? preview.m_level : 0f));
      return;
    }
    bool toastNewDiscovery = false;
    if (receipt == null)
    {
      if (reward.skill != 0)
      {
        // If the chosen skill cannot be raised because it is already maxed, another is chosen,
        // skipping the reward's skipped skills, and sent back as a new selection. Any other
        // failure keeps the reward for a later poll.
        if (!DreamSkillReward.TryTarget(player.GetSkills(), reward.skill, out float from, out float target))
        {
          if (DreamSkillReward.AtMaximum(player.GetSkills(), reward.skill))
          {
            global::Skills.Skill maxed = DreamSkillReward.Choose(player.GetSkills(), reward.seed, reward.skippedSkills);
            PollBossReward(reward.id, maxedSkill: reward.skill, skill: maxed == null ? 0 : (int)maxed.m_info.m_skill, from: maxed != null ? maxed.m_level : 0f);
            return;
          }
          log.LogWarning("[DreamReward] Chosen native skill unavailable; reward retained: " + reward.id);
          return;
        }
        reward.from = from; reward.target = target;
      }
      toastNewDiscovery = reward.unlock && SorceryProgression.FindAbility(snapshot, "telekinesis") == null;
      if (!progression.Update(player, current => DreamRewardService.PrepareBoss(current, reward))) return;
      receipt = progression.Snapshot(player).dreamBossReceipts.Find(r => r.id == reward.id);
    }
    // The skill is applied before the receipt is marked completed, so a failure leaves it
    // incomplete and the next poll tries again.
    if (!receipt.completed)
    {
      if (receipt.skill != 0 && !DreamSkillReward.Apply(player.GetSkills(), receipt.skill, receipt.target))
      { log.LogWarning("[DreamReward] Registered skill unavailable; reward retained: " + reward.id); return; }
      if (!progression.Update(player, current => current.dreamBossReceipts.Find(r => r.id == reward.id).completed = true)) return;
      if (receipt.skill == 0 && !reward.unlock) log.LogInfo("[DreamReward] All eligible Skills are at maximum; no target for " + reward.id);
    }
    PersistProfile();
    if (toastNewDiscovery && Active && run?.id == reward.run) AbilityDiscovered();
    PollBossReward(reward.id, true, true, receipt.unlock, receipt.skill, receipt.from);
  }
  /// <summary>
  /// Merges only runs with the same id, player and world.
  /// </summary>
  internal static void MergePreparedCheckpoint(DreamRun received, DreamRun local)
  {
    if (local == null || local.id != received.id || local.player != received.player || local.world != received.world)
      return;
    // For example, a local checkpoint 12 and a received 10 give 12, so an older reply does not
    // move the counter back.
    received.checkpoint = Math.Max(local.checkpoint, received.checkpoint);
    if (!received.confirmed && received.character == null && local.character != null && local.revision == received.revision && local.floor == received.floor)
    {
      received.character = DreamCodec.Copy(local.character);
      received.character.position = received.destination;
    }
  }
  /// <summary>
  /// Entry targets the layout's spawn point and yaw inside the expected room; the return targets
  /// the stored origin and heading. A failed start suspends an entry or retries a return.
  /// </summary>
  private void StartTeleport(bool toRoom)
  {
    loadProfile?.Phase(toRoom ? "teleport_area_geometry_wait" : "return_wait");
    if (toRoom) { if (!Teleport.Begin(player, (Vector3)DreamRunRules.EntryTarget(run), Quaternion.Euler(0, run.layout.spawnYaw, 0), Teleport.Room, true, DreamSettings.TransitionTimeout)) SuspendAndReturn(); }
    else if (!Teleport.Begin(player, (Vector3)run.origin, Quaternion.Euler(0, run.heading, 0), default, false, DreamSettings.TransitionTimeout)) RetryReturn();
  }
  internal void BeforeTeleportMove(Player local, float timer) => bedEntry.BeforeMove(local, timer);
  /// <summary>
  /// Leaves the dream from any state, but returns early if a return is already under way. Runs
  /// pending death or reward go straight to BeginReturn without a suspend. Otherwise a checkpoint
  /// is taken when asked and no content reply is pending. The run is stored as Suspended even if
  /// that checkpoint fails, and suspend is requested after ClearRequest has freed the slot.
  /// </summary>
  internal void SuspendAndReturn(bool capture = true)
  {
    if (run == null || returning) return;
    RestoreDescent();
    loadProfile?.Finish(false); loadProfile = null;
    Teleport.Protect(player);
    bedEntry.Stop(); ClearRequest();
    if (run.state == DreamRunState.DeathPending || run.state == DreamRunState.RewardPending) { BeginReturn(); return; }
    try
    {
      if (capture && !contentPending) Checkpoint();
      run.state = DreamRunState.Suspended; DreamPersistence.Store(player, run);
    }
    catch (Exception exception) { log.LogError("[DreamRun] Last valid checkpoint retained during recovery: " + exception); }
    contentPending = false;
    Request("suspend");
    BeginReturn();
  }
  /// <summary>
  /// Restores the ordinary character before any teleport and clears all dream presentation. An
  /// origin that is no longer ordinary ground is replaced by the fallback point. A failed profile
  /// flush is only logged, and the teleport still starts.
  /// </summary>
  private void BeginReturn()
  {
    RestoreDescent();
    ClearWake();
    requestedTotem = null;
    contentPending = false;
    DreamAtmosphereController.RestoreCurrent();
    Teleport.Protect(player); bedEntry.Stop(); context?.Restore(); context = null; entering = false;
    returning = true; returnAttempt = 0;
    if (!DreamTeleportService.Ordinary((Vector3)run.origin)) run.origin = (DreamPoint)DreamTeleportService.Fallback();
    try { PersistProfile(); }
    catch (Exception exception) { log.LogError("[DreamRun] Profile flush failed during recovery; last pre-entry profile remains authoritative: " + exception); }
    StartTeleport(false);
  }
  /// <summary>
  /// Attempts 1 to 8 circle the origin at radius 3 and 1 unit up, at an angle of the attempt number
  /// in radians; attempt 1 offsets about (1.62, 1, 2.52). From attempt 9 the fallback point is
  /// used, set 0.15 above the ground when its area is loaded. A surface found by SafeSurface
  /// overrides the choice.
  /// </summary>
  private void RetryReturn()
  {
    returnAttempt++;
    Vector3 destination = returnAttempt < 9 ? (Vector3)run.origin + new Vector3(Mathf.Cos(returnAttempt) * 3f, 1f, Mathf.Sin(returnAttempt) * 3f) : DreamTeleportService.Fallback();
    if (returnAttempt >= 9 && ZNetScene.instance.IsAreaReady(destination) && ZoneSystem.instance.GetGroundHeight(destination, out float height)) destination.y = height + .15f;
    if (DreamTeleportService.SafeSurface(destination, out Vector3 safe)) destination = safe;
    Teleport.Begin(player, destination, Quaternion.Euler(0, run.heading, 0), default, false, DreamSettings.TransitionTimeout);
  }
  /// <summary>
  /// Runs on arrival, and the origin is updated to where the player stands. A finished run without
  /// authorization asks the server for death. Otherwise persistence is updated first, removing a
  /// finished run or storing a suspended one, and the profile is flushed before returned is
  /// requested.
  /// </summary>
  private void FinishReturn()
  {
    retryFinish = false; run.origin = (DreamPoint)player.transform.position; Teleport.Release();
    bool terminal = run.state == DreamRunState.RewardPending || run.state == DreamRunState.DeathPending;
    if (terminal && !settlementAuthorized) { returning = false; ClearRequest(); Request("death"); return; }
    // If the profile flush fails, restore the previous saved entry and retry
    // the return flush before sending the server acknowledgement.
    string previousEntry = player.m_customData.TryGetValue("torrorex.utilitysorcery.save.dream_runs", out string prior) ? prior : null;
    if (terminal) DreamPersistence.Remove(player, run.world, run.id);
    else { run.state = DreamRunState.Suspended; DreamPersistence.Store(player, run); }
    try { PersistProfile(); }
    catch (Exception exception)
    {
      if (previousEntry != null) player.m_customData["torrorex.utilitysorcery.save.dream_runs"] = previousEntry;
      retryFinish = true; nextSave = Time.realtimeSinceStartup + 5f;
      log.LogError("[DreamRun] Return is safe; settlement acknowledgement waits for a successful profile flush: " + exception);
      return;
    }
    returning = false; ClearRequest(); Request("returned");
    // A host answers at once: a "settle" reply that already began another return keeps its run.
    if (terminal && !returning) { run = null; settlementAuthorized = false; }
  }
  /// <summary>
  /// Writes the player into the profile with the logout point at the origin while returning, so a
  /// reload lands outside the dream; a failed save throws.
  /// </summary>
  private void PersistProfile()
  {
    PlayerProfile profile = Game.instance.GetPlayerProfile(); profile.SavePlayerData(player);
    profile.SetLogoutPoint(returning && run != null ? (Vector3)run.origin : player.transform.position);
    if (!profile.Save()) throw new InvalidOperationException("Ordinary profile flush failed; transition retained.");
  }

  /// <summary>
  /// A failed reward commit throws; on success, settlementAuthorized lets FinishReturn remove the
  /// run.
  /// </summary>
  private void Settle()
  {
    Teleport.Protect(player);
    bedEntry.Stop();
    if (!DreamRewardService.Settle(player, run, progression)) throw new InvalidOperationException("Dream settlement could not commit.");
    settlementAuthorized = true;
    DreamPersistence.Store(player, run);
    BeginReturn();
  }
  private void ClearWake()
  {
    wakeSequence.Clear(); spinningTotem = null;
  }
  /// <summary>
  /// Returns true to replace the native death, and the Death prefix then skips Player.OnDeath. Only
  /// the first call marks DeathPending, zeroes the reward fragments and requests death. Settlement
  /// and profile failures are only logged, and the death reply finishes the run later.
  /// </summary>
  internal bool OnDreamDeath(Player local)
  {
    if (!ReferenceEquals(local, player) || context == null || returning) return false;
    Teleport.Protect(player);
    if (run.state != DreamRunState.DeathPending)
    {
      ClearRequest(); run.state = DreamRunState.DeathPending; run.rewardFragments = 0L;
      DreamPersistence.Store(player, run); Request("death");
      try { DreamRewardService.Settle(player, run, progression); }
      catch (Exception exception) { log.LogError("[DreamRun] Death receipt unavailable; server acknowledgement retained for recovery: " + exception); }
      try { PersistProfile(); }
      catch (Exception exception) { log.LogError("[DreamRun] Death settlement will retry its profile flush: " + exception); }
    }
    return true;
  }
  /// <summary>
  /// Checks that the run can act, turns a dead player into a dream death, and stores a checkpoint
  /// before the transition. For a descent, the candle blows out and fades, and the request is
  /// delayed 0.15 seconds. next and wake requests carry the content sequence, checkpoint and
  /// character.
  /// </summary>
  private void Action(string operation, bool debug = false, ZDOID root = default, DreamCandle candle = null)
  {
    if (run == null || pending != null || returning || wakeSequence.Active) return;
    if (operation == "wake" || operation == "next") { if (run.state != DreamRunState.Active) return; }
    if (context != null)
    {
      if (player.IsDead() || player.GetHealth() <= 0f)
      {
        OnDreamDeath(player);
        return;
      }
    }
    if (operation == "next") BeginLoadProfile();
    if (context != null) Teleport.Protect(player);
    try { Checkpoint(false); }
    catch (Exception exception)
    {
      log.LogError("[DreamRun] Transition checkpoint failed; keeping the accepted floor: " + exception);
      SuspendAndReturn(false); return;
    }
    if (operation == "next" && candle) { transitionCandle = candle; Teleport.CandleFade.Begin(Time.realtimeSinceStartup); candle.SetLit(false); PlayCandleBlow(); }
    Request(operation, p => { p.Write(debug); p.Write(root);
      if (operation == "next" || operation == "wake")
      {
        p.Write(run.content?.sequence ?? 0);
        p.Write(run.checkpoint); p.Write(DreamCodec.Encode(run.character));
      } }, Teleport.CandleFade.Active ? .15f : 0f);
    // If the request did not start, the blown candle and protection are undone at once.
    if (pending == null && Teleport.CandleFade.Active) { RestoreDescent(); Teleport.Release(); }
  }
  /// <summary>
  /// recover works without debug rights; every other command except a busy showroom check needs
  /// them.
  /// </summary>
  internal void DebugCommand(string operation)
  {
    if (DreamRoomShowroom.Current && DreamRoomShowroom.Current.Busy) return;
    if (operation == "recover") { SuspendAndReturn(); return; }
    if (!DebugAllowed) { Message("$reddequs_dream_debug_denied"); return; }
    switch (operation)
    {
      case "veilreload": DreamVeilSettings.Reload(log); break;
      case "passages": DreamRoom room = DreamRoom.ForRun(RunId); DreamNavigationController navigation = room?.GetComponentInChildren<DreamNavigationController>(true); if (navigation != null) navigation.ToggleDiagnostics(); break;
      case "profile": DreamPreparationProfile.Enabled = !DreamPreparationProfile.Enabled; log.LogInfo("[DreamProfile] Capture=" + DreamPreparationProfile.Enabled); break;
      case "profilebench": log.LogWarning("[DreamProfile] Native dungeon diagnostics require a build with DreamDiagnostics=true."); break;
      case "potion": Request("potion"); break;
      case "create": if (initialized && context == null && !brokenArchive) Request("create"); break;
      case "enter": if (initialized && context == null && !brokenArchive) Request("enter", p => { p.Write(default(ZDOID)); p.Write(true); }); break;
      case "arena": case "dungeon": if (Active && !entering && pending == null) SendCheckpoint(operation); break;
      case "wake": case "exit": Action("wake", true); break;
      case "death": if (context != null) OnDreamDeath(player); break;
      case "save": Checkpoint(); PersistProfile(); break;
      case "check":
        if (run == null) break;
        {
          // Reloads the stored run, validates it, and compares its character to a native save and
          // load of the current player.
          DreamRun copy = DreamCodec.Copy(DreamPersistence.Find(player, run.world));
          DreamPersistence.ValidateRun(copy);
          log.LogInfo("[DreamRun] Checksum and schema valid; native inventory save/load equal=" + (copy.character != null && DreamCharacterContext.VerifyCheckpoint(player, copy.character)));
        }
        break;
      case "layout": case "graph":
        if (run?.layout == null) break;
        if (run.layout.kind == DreamFloorKind.Arena)
        {
          log.LogInfo("[DreamArena] seed=" + run.seed + " generator=" + run.layout.arena.generator + " preset=" + run.layout.arena.preset + " decorations=" + run.layout.arena.decorations.Count + " bounds=" + ((Vector3)run.layout.bounds.min).ToString() + ".." + ((Vector3)run.layout.bounds.max).ToString());
          foreach (DreamArenaMarker marker in run.layout.arena.markers)
            log.LogInfo("[DreamArena] marker=" + marker.kind + " pos=" + ((Vector3)marker.position).ToString() + " radius=" + marker.radius);
          break;
        }
        log.LogInfo("[DreamFloor] seed=" + run.layout.seed + " generator=" + run.layout.generator + " catalog=" + run.layout.catalog + " rooms=" + run.layout.rooms.Count + " entrance=0 exit=" + run.layout.exit + " depth=" + DreamFloorPlanner.Depth(run.layout, run.layout.exit) + " rejected=" + run.layout.rejected + " attempt=" + run.layout.attempt);
        for (int i = 0; i < run.layout.rooms.Count; i++)
        {
          var placement = run.layout.rooms[i];
          log.LogInfo("[DreamFloor] room=" + i + " id=" + placement.room + " pos=" + ((Vector3)placement.position).ToString() + " turn=" + placement.turn + " parent=" + placement.parent + " ports=" + placement.parentPort + "/" + placement.port);
        }
        foreach (var cap in run.layout.caps)
        {
          var placement = DreamEndCaps.Placement(run.layout.rooms[cap.room], cap.port, run.layout.catalog, cap.template);
          log.LogInfo("[DreamFloor] cap room=" + cap.room + " port=" + cap.port + " id=" + placement.room + " pos=" + ((Vector3)placement.position).ToString() + " turn=" + placement.turn);
        }
        break;
      case "seedcheck": if (run?.layout != null) log.LogInfo("[DreamFloor] " + DreamFloorPlanner.SeedCheck(run.layout)); break;
      case "list": Request("region"); break;
      case "status":
        log.LogInfo($"[DreamRun] RunId={run?.id} world={run?.world} floor={run?.floor} state={run?.state} kind={run?.layout?.kind} next={run?.nextFloorKind} slot={run?.slot} region={(run == null ? "none" : ((Vector3)run.destination).ToString())} revision={run?.revision} checkpoint={run?.checkpoint}");
        break;
    }
  }

  private void Message(string token)
  {
    if (player) player.Message(MessageHud.MessageType.Center, token);
  }

  private void OnDestroy()
  {
    ResetWorld();
    candleAudio?.Dispose();
    if (Current == this) Current = null;
  }
  #endregion

  #region Native Save Protection
  /// <summary>
  /// Takes a dream checkpoint before each native save of the managed player. A failure sets
  /// checkpointFailed for Update and is logged at most every ten seconds, while the native save
  /// still runs.
  /// </summary>
  [HarmonyPatch(typeof(Player), "Save")] static class Save
  {
    static void Prefix(Player __instance)
    {
      if (!Current || !ReferenceEquals(Current.player, __instance)) return;
      try { Current.Checkpoint(); }
      catch (Exception exception)
      {
        Current.checkpointFailed = true;
        if (Time.realtimeSinceStartup >= Current.nextSaveError)
        {
          Current.nextSaveError = Time.realtimeSinceStartup + 10f;
          Current.log.LogError("[DreamRun] Dream checkpoint failed; ordinary save projection is still safe: " + exception);
        }
      }
    }
  }

  [HarmonyPatch(typeof(Player), "OnDeath")] static class Death
  {
    /// <summary>
    /// Returning false skips the native death whenever the dream handled it.
    /// </summary>
    static bool Prefix(Player __instance) =>
      !Current || !Current.OnDreamDeath(__instance);
  }
  #endregion
}
