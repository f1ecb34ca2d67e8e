/*
 * Runs a local showroom that builds every catalog room of one theme in a grid high above the
 * player and teleports the player between them, so spawn markers can be placed and edited in
 * place. Command opens a theme through Open, whose Build coroutine fills sections one room per
 * frame and then calls Navigate to reach the first room. Update ticks the teleport, releases its
 * protection on arrival, and ends the session with Cleanup once the return teleport started by
 * Exit has landed. Marker edits go through the workspace and are then mirrored by RefreshMarkers.
 * Harmony patches on Player and PieceTable route the marker piece into Add and Remove, and block
 * ordinary building by the showroom player while busy.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ElbeTec.Abilities;
using ElbeTec.Core;
namespace ElbeTec.Dreams
{
    internal sealed class DreamRoomShowroom : MonoBehaviour
    {
        /// <summary>
        /// Private Player methods bound once through reflection; Update calls them after changing
        /// the hammer's pieces, so the build menu and the placement ghost pick up the change.
        /// </summary>
        private static readonly Action<Player> refreshPieces =
            AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));

        private static readonly Action<Player> refreshGhost =
            AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "SetupPlacementGhost"));

        private static readonly Action<Player, bool> refreshPlacement =
            AccessTools.MethodDelegate<Action<Player, bool>>(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"));

        /// <summary>
        /// Reads the player's private placement ghost, so the Place patch can take its position and
        /// rotation.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        internal readonly DreamTeleportService Teleport = new DreamTeleportService();
        /// <summary>
        /// One entry per built room, in gallery order: its definition, its instantiated room
        /// transform, and a world point just above its landing pad. index selects the current
        /// entry.
        /// </summary>
        private readonly List<(DreamRoomDefinition Definition, Transform Transform, Vector3 Standing)> sections = new();
        /// <summary>
        /// Live marker objects keyed "roomId/markerId" with ordinal comparison; RefreshMarkers
        /// keeps this in step with the workspace data.
        /// </summary>
        private readonly Dictionary<string, DreamSpawnMarker> markers = new(StringComparer.Ordinal);

        private Func<bool>? debug;
        private ManualLogSource log = null!;
        private DreamMarkerWorkspace? workspace;
        private GameObject? gallery;
        private GameObject? tools;
        private GameObject? markerPrefab;
        private PieceTable? hammer;
        private Material[]? colors;
        private Font? font;
        private Player? player;
        /// <summary>
        /// Player position and rotation captured by Open. Exit teleports back to them,
        /// Cleanup(restore: true) snaps back to them, and SavePosition exposes origin.
        /// </summary>
        private Vector3 origin;
        private Quaternion heading;
        /// <summary>
        /// returning runs from Exit until Cleanup; building is true while Build runs; session runs
        /// from Open until Cleanup.
        /// </summary>
        private bool returning;
        private bool building;
        private bool menuVisible;
        private bool session;
        /// <summary>
        /// Set once EnsureTool has thrown in Update; after that the tool is never retried and the
        /// marker piece stays hidden.
        /// </summary>
        private bool toolFailed;
        private int index;
        /// <summary>
        /// Counts Exit calls within one session, so each retry picks a different return target.
        /// </summary>
        private int returnAttempts;
        /// <summary>
        /// poll is the realtime of the next quarter-second tool and menu check; nextPlacement
        /// throttles Add.
        /// </summary>
        private float poll;
        private float nextPlacement;
        private Coroutine? construction;
        private AbilityController? abilities;
        /// <summary>
        /// The controller's enabled state before Open, put back by Cleanup.
        /// </summary>
        private bool abilitiesEnabled;
        private DreamPassageDebug? passagePlanes;
        private DreamVeilPreview? veilPreview;

        /// <summary>
        /// Set by Initialize and cleared in OnDestroy. The static Harmony patches reach the live
        /// instance only through this.
        /// </summary>
        internal static DreamRoomShowroom Current { get; private set; }
        internal bool Active => session;
        /// <summary>
        /// Stays true after the session flag drops for as long as teleport protection is held.
        /// </summary>
        internal bool Busy => Active || Teleport.Protected;

        /// <summary>
        /// False while no debug callback is set or it returns false. Otherwise it also needs local
        /// ownership and a non-dedicated instance that is either the server or run by an admin.
        /// </summary>
        internal bool Allowed => (debug?.Invoke() ?? false) && PlayerAuthority.IsLocalOwner(Player.m_localPlayer) &&
                                 ZNet.instance && !ZNet.instance.IsDedicated() && (ZNet.instance.IsServer() || SynchronizationManager.Instance.PlayerIsAdmin);

        /// <summary>
        /// Editing needs a finished gallery with no build, return or teleport in progress. Commands
        /// past the Editing check in Command rely on this to index sections.
        /// </summary>
        internal bool Editing => Allowed && Active && gallery && sections.Count > 0 && !building && !returning && !Teleport.Protected && player == Player.m_localPlayer;

        /// <summary>
        /// Holds the recorded origin while busy with a player held, and null otherwise.
        /// </summary>
        internal Vector3? SavePosition => Busy && player ?
            origin : null;

        /// <summary>
        /// Must run before anything else works: Update returns at once while debug is null.
        /// </summary>
        internal void Initialize(Func<bool> debug, ManualLogSource log)
        {
            this.debug = debug;
            this.log = log;
            Current = this;
        }

        /// <summary>
        /// Returns false only when args[1] is neither "showroom" nor "mark"; every other path
        /// returns true, even on error. Exceptions are logged and printed, and markup the workspace
        /// has already saved is kept.
        /// </summary>
        internal bool Command(string[] args)
        {
            if (args.Length < 2 || args[1] != "showroom" && args[1] != "mark")
                return false;
            try
            {
                // Checked before Allowed, so a player who has lost rights can still leave a
                // showroom.
                if (args.Length == 3 && args[1] == "showroom" && args[2] == "exit") { Exit(); return true; }
                if (!Allowed)
                {
                    Report("Dream showroom: UtilitySorcery DebugMode and administrator rights required.");
                    return true;
                }

                // When no workspace exists, a new one is stored in the field only after Import
                // returns, so a failing import leaves the field unset.
                if (args.Length == 3 && args[1] == "mark" && args[2] == "import")
                {
                    DreamMarkerWorkspace replacement = workspace ?? new DreamMarkerWorkspace(
                        Path.Combine(Paths.ConfigPath, "UtilitySorcery", "Dreams"), false);
                    replacement.Import();
                    workspace = replacement;
                    RefreshMarkers();
                    Info(); Report(workspace.ExportPath);
                    return true;
                }

                // Every other command creates the workspace lazily, with true as its second
                // argument.
                if (workspace == null)
                    workspace = new DreamMarkerWorkspace(Path.Combine(Paths.ConfigPath, "UtilitySorcery", "Dreams"), true);
                if (args[1] == "mark")
                {
                    if (args.Length != 3)
                    {
                        Report("sorcery dream mark export|import");
                        return true;
                    }

                    if (args[2] == "export") { workspace.Export(); Report(workspace.ExportPath); }
                    else Report("sorcery dream mark export|import");
                    return true;
                }

                // Opening a theme does not need Editing; Open runs its own checks and throws with
                // a reason.
                if (args.Length == 3 && (args[2] == "forestcrypt" || args[2] == "sunkencrypt"))
                {
                    Open(args[2] == "forestcrypt" ? Room.Theme.ForestCrypt : Room.Theme.SunkenCrypt);
                    return true;
                }

                // Every branch below indexes sections[index]. Editing guarantees that a gallery
                // and at least one section exist.
                if (!Editing) { Report("Dream showroom is not ready."); return true; }
                if (args.Length == 4 && args[2] == "veil")
                {
                    string mode = args[3];
                    if (mode == "reload") { DreamVeilSettings.Reload(log); return true; }
                    if (mode == "dissolve") { if (veilPreview) veilPreview.Dissolve(); return true; }
                    // An unknown mode is only written to the log as a warning, not printed to the
                    // console.
                    if (mode != "old" && mode != "new" && mode != "compare" && mode != "mask" && mode != "off")
                    {
                        log.LogWarning("[DreamVeil] Showroom modes: old|new|compare|mask|dissolve|off|reload"); return true;
                    }

                    // Only one preview exists at a time. The old one is removed first, even for
                    // "off".
                    ClearVeilPreview();
                    if (mode != "off")
                    {
                        GameObject preview = new("Dream veil showroom preview");
                        preview.transform.SetParent(sections[index].Transform, false);
                        veilPreview = preview.AddComponent<DreamVeilPreview>();
                        // If Prepare throws, the half-built preview is removed and the exception
                        // goes on to the outer catch.
                        try { veilPreview.Prepare(sections[index].Definition, mode, log); }
                        catch { ClearVeilPreview(); throw; }
                    }
                    return true;
                }
                if (args.Length == 3 && args[2] == "passages")
                {
                    // A toggle: a second "passages" call destroys the planes shown by the first.
                    if (passagePlanes) { Destroy(passagePlanes.gameObject); passagePlanes = null; }
                    else
                    {
                        var section = sections[index];
                        List<DreamPassage> ports = new();
                        for (int i = 0; i < section.Definition.ports.Length; i++)
                        {
                            DreamPort port = section.Definition.ports[i];
                            // One passage per port, with id = room id + "p" + port index. Its
                            // center is raised by half the port height, so a 4 m opening gets a
                            // center 2 m above the port point.
                            ports.Add(new DreamPassage
                            {
                                Id = section.Definition.id + "p" + i,
                                Turn = port.outward,
                                Width = port.width,
                                Height = port.height,
                                Center = DreamFloorPlanner.Add(port.point, DreamFloorPlanner.P(0, port.height / 2f, 0))
                            });
                        }
                        passagePlanes = DreamPassageDebug.Create(section.Transform, ports);
                        log.LogInfo("[DreamNavigation] Showroom port geometry template=" + section.Definition.id + " ports=" + ports.Count);
                    }
                }
                else if (args.Length == 3 && args[2] == "next") Navigate((index + 1) % sections.Count);
                else if (args.Length == 3 && args[2] == "prev") Navigate((index + sections.Count - 1) % sections.Count);
                else if (args.Length == 3 && args[2] == "list")
                {
                    for (int i = 0; i < sections.Count; i++)
                        Report((i + 1) + "/" + sections.Count + " | " + sections[i].Definition.id + " | Маркеров: " +
                               workspace!.Data.Markers(sections[i].Definition.id).Count());
                }
                else if (args.Length == 4 && args[2] == "goto")
                {
                    // Matches the room id exactly and takes the first match.
                    int target = sections.FindIndex(s => s.Definition.id == args[3]);
                    if (target < 0) Report("Unknown showroom room: " + args[3]); else Navigate(target);
                }
                else Report("sorcery dream showroom forestcrypt|sunkencrypt|exit|next|prev|goto <roomId>|list");
            }
            catch (Exception exception)
            {
                log.LogError("[DreamShowroom] Command failed; last saved markup retained: " + exception);
                Report(exception.Message);
            }
            return true;
        }

        /// <summary>
        /// Throws with a readable reason if already busy, if the player is dead, teleporting,
        /// attached, in a cutscene or off ordinary ground, if the run forbids it, if the catalog is
        /// not ready or the tool is missing, or if the player is not standing on a surface.
        /// </summary>
        private void Open(Room.Theme theme)
        {
            if (Busy) throw new InvalidOperationException("Exit the current showroom before opening another theme.");
            DreamRunManager run = DreamRunManager.Current;
            player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.IsTeleporting() || player.IsAttached() || player.InCutscene() ||
                !DreamTeleportService.Ordinary(player.transform.position) || (run && !run.CanOpenShowroom))
                throw new InvalidOperationException("Finish the active dream or transition before opening a showroom.");
            if (DreamRoomCatalog.Current?.Ready != true)
                throw new InvalidOperationException("Dream room geometry catalog is still loading or unavailable.");
            EnsureTool();
            if (toolFailed || !markerPrefab)
                throw new InvalidOperationException("Dream marker tool is unavailable; see the previous showroom error.");

            // Recorded before the surface check; the check needs a supported point within 0.3 m of
            // it.
            origin = player.transform.position;
            heading = player.transform.rotation;
            if (!DreamTeleportService.SafeSurface(origin, out Vector3 surface) || Vector3.Distance(origin, surface) > 0.3f)
                throw new InvalidOperationException("Stand on a stable surface before opening a showroom.");
            abilities = player.GetComponent<AbilityController>();
            // Kept disabled for the whole session: Update turns it off again every frame while
            // busy.
            if (abilities) { abilitiesEnabled = abilities.enabled; abilities.enabled = false; }
            session = true;
            gallery = new GameObject("UtilitySorcery local room showroom");
            // Places the gallery at height 8000 with x and z clamped to ±6000, so an origin of
            // (7000, 30, -200) gives (6000, 8000, -200).
            gallery.transform.position = new Vector3(Mathf.Clamp(origin.x, -6000f, 6000f), 8000f, Mathf.Clamp(origin.z, -6000f, 6000f));
            building = true; returning = false; returnAttempts = 0;
            construction = StartCoroutine(Build(theme));
        }

        /// <summary>
        /// Builds one room per frame. complete becomes true only after Navigate(0) succeeds;
        /// otherwise the finally block exits the showroom unless a return is already underway.
        /// </summary>
        private IEnumerator Build(Room.Theme theme)
        {
            bool complete = false;
            try
            {
                DreamRoomDefinition[] definitions = DreamCatalogData.Current.ShowroomRooms(theme);
                // Cell pitch is the largest footprint plus 16 m, but at least 48 m: a 40 m room
                // gives 56, a 20 m room gives 48. With no definitions, Max throws, and the finally
                // block exits.
                float spacing = Math.Max(48f, definitions.Max(d => Math.Max(d.size.x, d.size.z)) + 16f);
                for (int i = 0; i < definitions.Length; i++)
                {
                    DreamRoomDefinition definition = definitions[i];
                    GameObject cell = new(definition.id);
                    cell.transform.SetParent(gallery!.transform, false);
                    // Six columns per row: i = 7 lands in column 1, row 1, at (spacing, 0,
                    // spacing).
                    cell.transform.localPosition = new Vector3((i % 6) * spacing, 0, (i / 6) * spacing);
                    GameObject room = DreamRoomCatalog.Current!.Instantiate(definition.id, cell.transform, DreamFloorPlanner.CatalogVersion);
                    room.transform.localPosition = Vector3.zero; room.transform.localRotation = Quaternion.identity;
                    // Ports[0] serves as the entry. The landing sits 1.6 m outside it along its
                    // outward direction, and the 0.3 m cube is lowered 0.15 m so its top is level
                    // with that point.
                    DreamPort entry = definition.ports[0];
                    Vector3 outside = entry.point + (Vector3)DreamFloorPlanner.Direction(entry.outward) * 1.6f;
                    GameObject landing = GameObject.CreatePrimitive(PrimitiveType.Cube); landing.name = "Showroom landing";
                    landing.layer = LayerMask.NameToLayer("piece");
                    landing.transform.SetParent(cell.transform, false);
                    landing.transform.localPosition = outside - Vector3.up * .15f; landing.transform.localScale = new Vector3(3.2f, .3f, 3.2f);
                    // Uses the wood floor prefab's material for the landing.
                    landing.GetComponent<Renderer>().sharedMaterial = PrefabManager.Instance.GetPrefab("wood_floor")
                        .GetComponentInChildren<Renderer>(true).sharedMaterial;
                    // Stores the standing point in world space, 0.15 m above the landing top, for
                    // Navigate to probe.
                    sections.Add((definition, room.transform, cell.transform.TransformPoint(outside + Vector3.up * .15f)));
                    yield return null;
                }
                RefreshMarkers();
                // Pushes the new transforms into physics, so the surface probe in Navigate sees
                // the just-built colliders.
                Physics.SyncTransforms();
                // building must be cleared before Navigate, which returns without effect while it
                // is set.
                building = false; Navigate(0); complete = true;
            }
            finally
            {
                building = false; construction = null;
                if (!complete && gallery && !returning) Exit();
            }
        }

        /// <summary>
        /// Does nothing during a build, a return or a protected teleport. Throws if the landing has
        /// no supported surface, and index changes only after that check passes.
        /// </summary>
        private void Navigate(int target)
        {
            if (building || returning || Teleport.Protected || !player) return;
            DreamMarkerTypesUI.CloseCurrent();
            Vector3 anchor = sections[target].Standing;
            Physics.SyncTransforms();
            if (!ZNetScene.instance || !DreamTeleportService.SupportedSurface(anchor, out Vector3 standing))
                throw new InvalidOperationException("Showroom landing is obstructed: " + sections[target].Definition.id);
            index = target;
            ClearVeilPreview();
            if (passagePlanes) { Destroy(passagePlanes.gameObject); passagePlanes = null; }
            // The facing vector is room position minus standing, plus up times (standing.y -
            // room.y). Its y part cancels to zero, so the player looks level toward the room
            // origin.
            Teleport.Begin(player, standing, Quaternion.LookRotation(sections[target].Transform.position - standing + Vector3.up * (standing.y - sections[target].Transform.position.y)), default(ZDOID), false, DreamSettings.TransitionTimeout);
            Info();
        }

        private void Update()
        {
            if (debug == null)
                return;

            if (Busy)
            {
                // If the player or network objects are gone, the session ends at once with an
                // instant restore instead of a teleport.
                if (!player || player != Player.m_localPlayer || !ZNet.instance || !ZNetScene.instance)
                {
                    Cleanup(restore: true);
                    return;
                }

                // Losing rights or the gallery starts a return, unless one is already running.
                if (!Allowed || !gallery)
                {
                    if (!returning)
                        Exit();
                }

                Teleport.Tick();

                // Arrival means within 1 m of the target, not teleporting, and the teleport
                // reports ready. Protection is then released, and a finished return also ends the
                // session.
                if (Teleport.Protected && Teleport.InFlight && !player.IsTeleporting() &&
                    Vector3.Distance(player.transform.position, Teleport.Target) <= 1f && Teleport.Ready(true))
                {
                    Teleport.Release();

                    if (returning)
                        Cleanup(restore: false);
                }
                else if (Teleport.Protected && Time.realtimeSinceStartup > Teleport.Deadline)
                {
                    log.LogWarning("[DreamShowroom] Teleport timed out; returning to the recorded position with protection retained.");
                    Exit();
                }

                // If the player falls more than 14 m below the gallery, they are teleported back
                // to the current room's landing.
                if (Editing && player.transform.position.y < gallery!.transform.position.y - 14)
                    Navigate(index);

                if (abilities)
                    abilities.enabled = false;
            }

            // The rest runs at most every 0.25 s of real time, whether or not a session is active.
            if (Time.realtimeSinceStartup < poll)
                return;
            poll = Time.realtimeSinceStartup + .25f;

            if (ObjectDB.instance && Allowed && !toolFailed)
            {
                try
                {
                    EnsureTool();
                }
                catch (Exception exception)
                {
                    toolFailed = true;
                    log.LogError("[DreamShowroom] Marker tool unavailable: " + exception);
                }
            }

            bool visible = Allowed && !toolFailed;
            // Resyncs when either the cached flag or the actual piece list disagrees with visible,
            // so outside edits to the list are corrected too.
            if (markerPrefab && hammer && (menuVisible != visible || hammer.m_pieces.Contains(markerPrefab) != visible))
            {
                menuVisible = visible;

                if (visible)
                    hammer.m_pieces.Add(markerPrefab);
                else
                    hammer.m_pieces.Remove(markerPrefab);

                Player local = Player.m_localPlayer;
                if (local)
                {
                    // Resets the hammer selection to zero, so the player is not left with the
                    // removed piece selected.
                    if (!visible)
                        hammer.SetSelected(Vector2Int.zero);

                    refreshPieces(local);

                    // The ghost is rebuilt only when the hammer is the tool currently in use.
                    if (!visible && local.GetBuildTool() == hammer)
                        refreshGhost(local);
                }
            }
        }
        /// <summary>
        /// Does nothing unless busy with a player. Every call stops any build and cancels any
        /// teleport in flight, then starts a fresh return teleport and counts one more attempt.
        /// </summary>
        internal void Exit()
        {
            if (!Busy || !player)
                return;

            ClearVeilPreview();
            DreamMarkerTypesUI.CloseCurrent();
            returning = true;

            if (construction != null)
            {
                StopCoroutine(construction);
                construction = null;
                building = false;
            }

            Teleport.Cancel();

            // Attempt 0 aims at origin. Attempts 1 to 8 aim 3 m from origin at an angle of that
            // many radians and 1 m up; attempt 2 gives roughly (-1.25, 1, 2.73). From attempt 9
            // on, the service fallback is used.
            Vector3 target = returnAttempts == 0 ? origin : returnAttempts < 9 ? origin + new Vector3(Mathf.Cos(returnAttempts) * 3f, 1, Mathf.Sin(returnAttempts) * 3f) : DreamTeleportService.Fallback();

            // Snaps to a safe surface when one is found; otherwise the raw target is used.
            if (DreamTeleportService.SafeSurface(target, out Vector3 safe))
                target = safe;

            returnAttempts++;
            Teleport.Begin(player, target, heading, default(ZDOID), false, DreamSettings.TransitionTimeout);
        }

        /// <summary>
        /// Ends the session and resets all session state. restore true snaps the player straight
        /// back to origin and is used when the teleport path cannot be relied on; Update passes
        /// false after the return teleport has landed.
        /// </summary>
        private void Cleanup(bool restore)
        {
            ClearVeilPreview();
            DreamMarkerTypesUI.CloseCurrent();
            if (construction != null)
            {
                StopCoroutine(construction);
                construction = null;
            }

            // Moves the player only while still busy, so a call after the session has ended does
            // not pull them back.
            if (restore && player && Busy)
            {
                Teleport.Cancel();
                player.transform.SetPositionAndRotation(origin, heading);
                Rigidbody body = player.GetComponent<Rigidbody>();
                if (body)
                {
                    body.position = origin;
                    body.rotation = heading;
                    body.linearVelocity = Vector3.zero;
                }
            }

            Teleport.Release();

            if (abilities)
                abilities.enabled = abilitiesEnabled;

            abilities = null;

            if (gallery)
            {
                // Destroy is deferred to the end of the frame, so the gallery is deactivated first
                // to vanish at once.
                gallery.SetActive(false);
                Destroy(gallery);
            }

            gallery = null;
            sections.Clear();
            markers.Clear();
            player = null;
            returning = building = session = false;
            passagePlanes = null;
        }

        private void ClearVeilPreview()
        {
            if (veilPreview)
            {
                veilPreview.gameObject.SetActive(false);
                Destroy(veilPreview.gameObject);
                veilPreview = null;
            }
        }

        /// <summary>
        /// Finds the hammer's piece table through ObjectDB. When the table changes, the marker is
        /// taken off the old one and the menu is marked for resync. The marker prefab is built
        /// once. Throws if the default canvas material is unusable; Update catches that and sets
        /// toolFailed.
        /// </summary>
        private void EnsureTool()
        {
            if (toolFailed)
                return;

            GameObject source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            PieceTable found = source ? source.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (!found)
                return;

            if (hammer != found)
            {
                if (hammer && markerPrefab)
                    hammer.m_pieces.Remove(markerPrefab);

                hammer = found;
                menuVisible = false;
            }

            if (markerPrefab)
                return;

            tools = new GameObject("UtilitySorcery local marker tool");
            // The parent is inactive so the prefab template itself never runs, and it survives
            // scene loads.
            tools.SetActive(false);
            DontDestroyOnLoad(tools);

            Material native = Canvas.GetDefaultCanvasMaterial();
            if (!native || !native.shader || !native.shader.isSupported ||
                !native.HasProperty("_MainTex") || !native.HasProperty("_Color"))
            {
                throw new InvalidOperationException("Dream marker unlit shader is unavailable.");
            }

            // Five copies of the canvas material in yellow, red, cyan, magenta and green, using
            // the transparent render queue. They are shared by every marker visual and freed in
            // OnDestroy.
            colors = new[] { Color.yellow, Color.red, Color.cyan, Color.magenta, Color.green }
                .Select(c => new Material(native) { color = c, mainTexture = Texture2D.whiteTexture, renderQueue = (int)RenderQueue.Transparent }).ToArray();

            foreach (Material material in colors)
            {
                // Turns on ordinary depth testing for the UI shader and switches off its clip
                // keywords.
                material.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
                material.DisableKeyword("UNITY_UI_CLIP_RECT");
                material.DisableKeyword("UNITY_UI_ALPHACLIP");
            }

            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            markerPrefab = new GameObject("UtilitySorcery_DreamSpawnMarker");
            markerPrefab.transform.SetParent(tools.transform, false);
            markerPrefab.layer = LayerMask.NameToLayer("piece");

            // A free, rotatable piece with no station, no space requirement and full clipping,
            // usable in dungeons.
            Piece piece = markerPrefab.AddComponent<Piece>();
            piece.m_name = "Dream Spawn Marker";
            piece.m_description = "";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_resources = Array.Empty<Piece.Requirement>();
            piece.m_craftingStation = null;
            piece.m_enabled = true;
            piece.m_allowedInDungeons = true;
            piece.m_canRotate = true;
            piece.m_clipEverything = true;
            piece.m_noInWater = false;
            piece.m_spaceRequirement = 0f;

            GameObject icon = PrefabManager.Instance.GetPrefab("wood_floor");
            if (icon)
                piece.m_icon = icon.GetComponent<Piece>().m_icon;

            markerPrefab.AddComponent<DreamSpawnMarker>().CreateVisual(colors, font, false);
            log.LogInfo("[DreamShowroom] Marker tool ready; shader=" + native.shader.name);
        }

        internal bool IsMarker(Piece piece) =>
            piece && piece.GetComponent<DreamSpawnMarker>();

        /// <summary>
        /// Ignored unless editing and at least 0.25 s after the last placement. The point is
        /// converted to room-local space and dropped if outside the room's authoring bounds. Yaw is
        /// stored relative to the room's rotation.
        /// </summary>
        internal void Add(Vector3 point, Quaternion rotation)
        {
            if (!Editing || Time.realtimeSinceStartup < nextPlacement)
                return;

            (DreamRoomDefinition room, Transform roomTransform, _) = sections[index];
            Vector3 local = roomTransform.InverseTransformPoint(point);
            if (!DreamSpawnPointCatalog.AuthoringBounds(room).Contains((DreamPoint)local, 0f))
                return;

            float yaw = (Quaternion.Inverse(roomTransform.rotation) * rotation).eulerAngles.y;
            DreamSpawnMarkerData data = new()
            {
                id = "marker_" + Guid.NewGuid().ToString("N"),
                types = new[] { "Loot" },
                position = new[] { local.x, local.y, local.z },
                yaw = yaw
            };

            // The first marker in a room creates that room's entry in the catalog.
            workspace!.Edit(catalog =>
            {
                DreamRoomMarkers? roomData = catalog.rooms.FirstOrDefault(r => r.id == room.id);
                if (roomData == null)
                    catalog.rooms.Add(roomData = new DreamRoomMarkers { id = room.id });

                roomData.markers.Add(data);
            });

            nextPlacement = Time.realtimeSinceStartup + .25f;
            RefreshMarkers();
            Info();
        }

        /// <summary>
        /// Acts only on marker objects this showroom created and still tracks.
        /// </summary>
        internal void Cycle(DreamSpawnMarker marker)
        {
            if (!Editing || !marker || !markers.ContainsValue(marker))
                return;

            workspace!.Cycle(marker.RoomId, marker.MarkerId);
            RefreshMarkers();
        }

        /// <summary>
        /// Unlike Cycle and Remove, throws rather than returning silently, so the caller can report
        /// the failure.
        /// </summary>
        internal void SetTypes(DreamSpawnMarker marker, string[] types)
        {
            if (!Editing || !marker || !markers.ContainsValue(marker))
                throw new InvalidOperationException("Dream marker is no longer editable.");

            workspace!.SetTypes(marker.RoomId, marker.MarkerId, types);
            RefreshMarkers();
        }

        private void Remove(DreamSpawnMarker marker)
        {
            if (!Editing || !marker || !markers.ContainsValue(marker))
                return;

            // Single throws if the room entry is missing or duplicated; the Demolish patch logs
            // that exception.
            workspace!.Edit(catalog => catalog.rooms.Single(r => r.id == marker.RoomId).markers.RemoveAll(m => m.id == marker.MarkerId));
            RefreshMarkers(); Info();
        }

        /// <summary>
        /// Reconciles marker objects with workspace data for every built room: it creates missing
        /// objects, pushes current data into every object, and destroys objects whose key no longer
        /// exists.
        /// </summary>
        private void RefreshMarkers()
        {
            if (!gallery)
                return;

            HashSet<string> retained = new(StringComparer.Ordinal);
            foreach ((DreamRoomDefinition room, Transform roomTransform, _) in sections)
                foreach (DreamSpawnMarkerData data in workspace!.Data.Markers(room.id))
                {
                    string key = room.id + "/" + data.id;
                    retained.Add(key);

                    // Also rebuilds entries whose object Unity has already destroyed, since such a
                    // reference compares as false.
                    if (!markers.TryGetValue(key, out DreamSpawnMarker? marker) || !marker)
                    {
                        GameObject markerObject = new(key)
                        {
                            layer = LayerMask.NameToLayer("piece_nonsolid")
                        };
                        markerObject.transform.SetParent(roomTransform, false);
                        marker = markerObject.AddComponent<DreamSpawnMarker>();
                        marker.CreateVisual(colors, font, true);
                        markers[key] = marker;
                    }

                    marker.SetData(room.id, data);
                }

            // Snapshotted with ToArray so entries can be removed while looping.
            foreach (string stale in markers.Keys.Where(key => !retained.Contains(key)).ToArray())
            {
                if (markers[stale])
                {
                    markers[stale].gameObject.SetActive(false);
                    Destroy(markers[stale].gameObject);
                }
                markers.Remove(stale);
            }
        }

        /// <summary>
        /// Shows theme, room id, position in the gallery and marker count in the centre of the
        /// screen.
        /// </summary>
        private void Info()
        {
            if (!gallery || sections.Count == 0 || !player)
                return;

            DreamRoomDefinition definition = sections[index].Definition;
            player.Message(MessageHud.MessageType.Center, definition.theme + " | " + definition.id + " | " +
                (index + 1) + "/" + sections.Count + " | Маркеров: " + workspace!.Data.Markers(definition.id).Count());
        }

        private void Report(string message)
        {
            log.LogInfo("[DreamShowroom] " + message);

            if (Console.instance)
                Console.instance.Print(message);
        }

        /// <summary>
        /// Restores the player if a session is active, takes the marker off the hammer, and frees
        /// the tool objects and materials this instance created.
        /// </summary>
        private void OnDestroy()
        {
            Cleanup(restore: true);

            if (hammer && markerPrefab)
                hammer.m_pieces.Remove(markerPrefab);

            if (tools)
                Destroy(tools);

            if (colors != null)
                foreach (Material material in colors)
                    if (material)
                        Destroy(material);

            if (Current == this)
                Current = null;
        }
        /// <summary>
        /// Casts from 0.3 m above the point over 0.65 m, so it accepts ground up to 0.35 m below
        /// it. The normal must have y ≥ 0.5 (no steeper than 60°), and the hit must belong to the
        /// current room.
        /// </summary>
        private bool Surface(Vector3 point) =>
            Editing && Physics.Raycast(point + Vector3.up * .3f, Vector3.down, out RaycastHit hit, .65f,
                LayerMask.GetMask("piece", "Default", "static_solid", "Default_small"), QueryTriggerInteraction.Ignore) &&
            hit.normal.y >= .5f && hit.collider.transform.IsChildOf(sections[index].Transform);
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class Place
        {
            /// <summary>
            /// With no showroom, the marker piece is never placed. Otherwise other pieces go
            /// through unless the busy showroom player places them. Marker placement is redirected
            /// into Add at the ghost's pose, and the original method is always skipped with a false
            /// result.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                DreamRoomShowroom? showroom = Current;
                if (!showroom)
                {
                    if (piece && piece.GetComponent<DreamSpawnMarker>())
                    {
                        __result = false;
                        return false;
                    }

                    return true;
                }

                bool marker = showroom.IsMarker(piece);
                if (!marker && (!showroom.Busy || __instance != showroom.player))
                    return true;

                __result = false;
                if (marker && showroom.Editing && !DreamMarkerTypesUI.BlocksInput && __instance == showroom.player)
                {
                    // Updates the ghost first, so its position and rotation match this frame.
                    refreshPlacement(__instance, true);
                    GameObject preview = ghost(__instance);
                    if (preview && preview.activeInHierarchy &&
                        showroom.Surface(preview.transform.position))
                    {
                        try { showroom.Add(preview.transform.position, preview.transform.rotation); }
                        catch (Exception exception) { showroom.log.LogError("[DreamShowroom] Marker was not placed: " + exception); }
                    }
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class DirectPlace
        {
            /// <summary>
            /// Same rules as Place for calls that give an explicit position and rotation. A marker
            /// is added only if Surface accepts pos, and the original method never runs for a
            /// marker.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
            {
                DreamRoomShowroom? showroom = Current;
                if (!showroom)
                    return !piece || !piece.GetComponent<DreamSpawnMarker>();
                if (!showroom.IsMarker(piece))
                    return !showroom.Busy || __instance != showroom.player;
                if (showroom.Editing && !DreamMarkerTypesUI.BlocksInput && __instance == showroom.player && showroom.Surface(pos))
                {
                    try { showroom.Add(pos, rot); }
                    catch (Exception exception) { showroom.log.LogError("[DreamShowroom] Marker was not placed: " + exception); }
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class Demolish
        {
            /// <summary>
            /// While busy, the showroom player's demolition never reaches the original. Only a
            /// marker hit within 8 m of the eye is removed; any other hit gives a null marker,
            /// which Remove ignores.
            /// </summary>
            private static bool Prefix(Player __instance, ref bool __result)
            {
                DreamRoomShowroom? showroom = Current;
                if (!showroom || !showroom.Busy || __instance != showroom.player)
                    return true;

                __result = false;
                GameCamera? camera = GameCamera.instance;
                if (showroom.Editing && !DreamMarkerTypesUI.BlocksInput && camera &&
                Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 50f,
                        LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid"), QueryTriggerInteraction.Collide) &&
                    Vector3.Distance(__instance.GetEyePoint(), hit.point) <= 8f)
                {
                    try { showroom.Remove(hit.collider.GetComponentInParent<DreamSpawnMarker>()); }
                    catch (Exception exception) { showroom.log.LogError("[DreamShowroom] Marker was not removed: " + exception); }
                }

                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "FindHoverObject")]
        private static class Hover
        {
            /// <summary>
            /// While editing, makes a marker within 3.5 m the hover target, so its object can be
            /// interacted with.
            /// </summary>
            private static void Postfix(Player __instance, ref GameObject hover)
            {
                DreamRoomShowroom? showroom = Current;
                GameCamera? camera = GameCamera.instance;
                if (!showroom || !showroom.Editing || __instance != showroom.player || !camera)
                    return;

                if (Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 50f,
                        LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "terrain"), QueryTriggerInteraction.Collide) &&
                    Vector3.Distance(__instance.GetEyePoint(), hit.point) <= 3.5f)
                {
                    DreamSpawnMarker marker = hit.collider.GetComponentInParent<DreamSpawnMarker>();
                    if (marker && marker.MarkerId != null)
                        hover = marker.gameObject;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetBuildStamina")]
        private static class Cost
        {
            /// <summary>
            /// Building costs no stamina for the showroom player while busy.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Current && Current.Busy && __instance == Current.player)
                    __result = 0f;
            }
        }

        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class Available
        {
            /// <summary>
            /// Removes the marker from the hammer unless the local player may use it. When allowed,
            /// it adds the marker and swaps in a copy of the known set that includes its name, so
            /// the caller's own set is left unchanged.
            /// </summary>
            private static void Prefix(PieceTable __instance, Player player, ref HashSet<string> knownRecipies)
            {
                DreamRoomShowroom? showroom = Current;
                if (!showroom || __instance != showroom.hammer || !showroom.markerPrefab)
                    return;

                if (!(showroom.Allowed && !showroom.toolFailed && player == Player.m_localPlayer))
                {
                    __instance.m_pieces.Remove(showroom.markerPrefab);
                    return;
                }

                if (!__instance.m_pieces.Contains(showroom.markerPrefab))
                    __instance.m_pieces.Add(showroom.markerPrefab);
                knownRecipies = new HashSet<string>(knownRecipies) { "Dream Spawn Marker" };
            }
        }

        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        private static class Discovery
        {
            /// <summary>
            /// Skips the original for the marker piece, so it is never recorded as a known piece.
            /// </summary>
            private static bool Prefix(Piece piece) =>
                !piece || !piece.GetComponent<DreamSpawnMarker>();
        }
    }
}
