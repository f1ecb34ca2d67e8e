// Stand-in for the game's Player: the local humanoid with stamina, eitr, foods, skills, dodge, teleport, building, interaction, walking and a ZPackage save.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }

    private const int c_saveVersion = 1;
    private static readonly List<Player> s_players = new();
    public static Player m_localPlayer;

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public float m_eitrRegenDelay = 2f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_maxCarryWeight = 300f;
    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 5f;
    public float m_guardianPowerCooldown;
    public float m_hardDeathCooldown = 600f;
    public bool m_autoRun;
    public EffectList m_spawnEffects = new();
    [NonSerialized] public Dictionary<string, string> m_customData = new();

    private Skills m_skills;
    private List<Food> m_foods = new();
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_eitr;
    private float m_maxEitr;
    private float m_staminaRegenTimer;
    private float m_eitrRegenTimer;
    private float m_foodUpdateTimer;
    private float m_foodRegenTimer;
    private float m_adrenaline;
    private float m_adrenalineDegenTimer;
    private float m_adrenalineGuardianPower;
    private float m_timeSinceDeath = 999999f;
    private long m_playerID;
    private string m_playerName = "";
    private bool m_godMode;
    private bool m_debugFly;
    private bool m_pvp;
    private bool m_firstSpawn = true;
    private bool m_isDead;

    private Vector3 m_queuedDodgeDir = Vector3.zero;
    private float m_queuedDodgeTimer;
    private bool m_inDodge;
    private bool m_dodgeInvincible;
    private bool m_dodgeInvincibleCached;
    private float m_dodgeTimer;

    private bool m_teleporting;
    private float m_teleportTimer;
    private float m_teleportCooldown;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;

    private bool m_attached;
    private string m_attachAnimation = "";
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;

    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_noPlacementCost;
    private readonly HashSet<string> m_knownRecipes = new();
    private CraftingStation m_currentStation;
    private readonly List<ItemDrop.ItemData> m_actionQueue = new();

    protected override void Awake()
    {
        m_health = m_baseHP;
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ? GetComponent<Skills>() : gameObject.AddComponent<Skills>();
        m_maxStamina = m_stamina = m_baseStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
        UpdateAvailablePiecesList();
    }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.GetPlayerID() == playerID);

    public void SetLocalPlayer() => m_localPlayer = this;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        if (Zdo != null) { Zdo.Set(ZDOVars.s_playerID, playerID); Zdo.Set("playerName", name); }
    }
    public long GetPlayerID() => Zdo != null ? Zdo.GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored here. In the game, a first spawn with it set brings in the
        // valkyrie that carries the player down.
        m_firstSpawn = false;
        m_spawnEffects.Create(transform.position, Quaternion.identity);
    }

    // Frame input of the local player: interact with what is hovered (Use pressed or held), dodge, block and build.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Zdo != null && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (m_attached && m_attachPoint) transform.position = m_attachPoint.position;
        if (IsDead()) { m_timeSinceDeath += dt; return; }
        if (this != m_localPlayer) return;
        UpdateHover();
        bool takeInput = TakeInput();
        if (takeInput)
        {
            bool alt = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
            if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
            {
                if (m_hovering) Interact(m_hovering, false, alt);
                else if (m_attached) AttachStop();
            }
            else if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"))
            {
                if (m_hovering) Interact(m_hovering, true, alt);
            }
            // Walking: the movement keys move along the flat look direction; Run runs.
            Vector3 forward = Vector3.ProjectOnPlane(m_lookDir, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
            SetMoveDir((ZInput.GetButton("Forward") ? forward : Vector3.zero) - (ZInput.GetButton("Backward") ? forward : Vector3.zero)
                + (ZInput.GetButton("Right") ? right : Vector3.zero) - (ZInput.GetButton("Left") ? right : Vector3.zero));
            SetRun(ZInput.GetButton("Run"));
            SetBlocking(ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"));
            if (ZInput.GetButtonDown("Jump") && ZInput.GetButton("Block")) Dodge(m_moveDir.sqrMagnitude > 0f ? m_moveDir : -transform.forward);
            if (ZInput.GetButtonDown("Attack") && !InPlaceMode()) StartAttack(null, false);
            if (ZInput.GetButtonDown("SecondaryAttack") && !InPlaceMode()) StartAttack(null, true);
            // The hotbar: keys 1..8 use the items in the inventory's top row.
            for (int slot = 0; slot < 8; slot++) if (ZInput.GetKeyDown(KeyCode.Alpha1 + slot)) UseItem(null, m_inventory.GetItemAt(slot, 0), false);
        }
        UpdatePlacement(takeInput);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead() && !InCutscene() && !IsTeleporting() && !InventoryGui.IsVisible();

    private void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null) interactable.Interact(this, hold, alt);
    }

    private void UpdateHover()
    {
        FindHoverObject(out GameObject hover, out Character hoverCreature);
        m_hovering = hover;
        m_hoveringCreature = hoverCreature;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        RaycastHit best = default;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(GetEyePoint(), GetLookDir(), m_maxInteractDistance))
        {
            if (!hit.collider || hit.collider.transform.IsChildOf(transform)) continue;
            if (!found || hit.distance < best.distance) { best = hit; found = true; }
        }
        if (!found) return;
        GameObject go = best.collider.attachedRigidbody ? best.collider.attachedRigidbody.gameObject : best.collider.gameObject;
        if (go.GetComponentInParent<Hoverable>() != null || go.GetComponentInParent<Interactable>() != null) hover = go;
        hoverCreature = go.GetComponentInParent<Character>();
    }

    public GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        if (IsDead()) return;
        UpdateFood(fixedDeltaTime, false);
        UpdateStats(fixedDeltaTime);
        UpdateDodge(fixedDeltaTime);
        UpdateTeleport(fixedDeltaTime);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - fixedDeltaTime);
        UpdateEyeRotation();
    }

    private void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
        m_adrenalineDegenTimer -= dt;
        if (m_adrenalineDegenTimer <= 0f && m_adrenaline > 0f) m_adrenaline = Mathf.Max(0f, m_adrenaline - dt);
    }

    // Foods burn down; together they set the maximum health, stamina and eitr and regenerate health every ten seconds.
    private void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            m_foodUpdateTimer = 0f;
            m_foods.RemoveAll(food => (food.m_time -= 1f) <= 0f && !forceUpdate);
            float health = m_baseHP, stamina = m_baseStamina, eitr = 0f;
            // Here each food adds its full values until it runs out. In the game, a food's health,
            // stamina and eitr shrink as its time burns down.
            foreach (Food food in m_foods) { health += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
            SetMaxHealth(health, true);
            SetMaxStamina(stamina, true);
            SetMaxEitr(eitr, true);
        }
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = 1f;
        foreach (Food food in m_foods) if (food.m_item != null) regen += food.m_item.m_shared.m_foodRegen;
        Heal(regen);
    }

    public List<Food> GetFoods() => m_foods;

    private bool EatFood(ItemDrop.ItemData item)
    {
        string name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
        // This stub always refuses a food already in the list. The game lets it be eaten again
        // once enough of its time has burned away.
        if (m_foods.Count >= 3 || m_foods.Exists(food => food.m_name == name)) return false;
        m_foods.Add(new Food { m_name = name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        UpdateFood(0f, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || !inventory.ContainsItem(item) || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !EatFood(item)) return false;
        if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void SetMaxHealth(float health, bool flashBar) { SetMaxHealth(health); if (GetHealth() > health) SetHealth(health); }
    public void SetMaxStamina(float stamina, bool flashBar) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    private void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, eitr); }
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public override bool HaveStamina(float amount = 0f) => m_godMode || m_stamina > amount || amount <= 0f;
    public override bool HaveEitr(float amount = 0f) => m_godMode || amount <= 0f || m_eitr > amount;
    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f || m_godMode) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina * Game.m_staminaRate);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }
    public override void UseEitr(float eitr)
    {
        if (eitr <= 0f || m_godMode) return;
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public Skills GetSkills() => m_skills;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills) m_skills.RaiseSkill(skill, value); }
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0f;
    public void OnSkillLevelup(Skills.SkillType skill, float level) => Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLowerInvariant() + ": " + (int)level);

    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool IsDebugFlying() => m_debugFly;
    public override bool IsPVPEnabled() => Zdo != null ? Zdo.GetBool(ZDOVars.s_pvp, m_pvp) : m_pvp;
    public void SetPVP(bool enabled) { m_pvp = enabled; if (Zdo != null) Zdo.Set(ZDOVars.s_pvp, enabled); }
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public float GetEquipmentBlockStaminaModifier() => 0f;
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_actionQueue.Contains(item);
    private void ClearActionQueue() => m_actionQueue.Clear();

    public void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_queuedDodgeTimer > 0f && !m_inDodge && IsOnGround() && !InAttack() && HaveStamina(m_dodgeStaminaUsage))
        {
            m_queuedDodgeTimer = 0f;
            m_inDodge = m_dodgeInvincible = true;
            m_dodgeTimer = 0.7f;
            UseStamina(m_dodgeStaminaUsage);
            transform.rotation = Quaternion.LookRotation(new Vector3(m_queuedDodgeDir.x, 0f, m_queuedDodgeDir.z).normalized);
        }
        if (m_inDodge)
        {
            m_dodgeTimer -= dt;
            if (m_body && !m_body.isKinematic) m_body.linearVelocity = new Vector3(m_queuedDodgeDir.x, 0f, m_queuedDodgeDir.z).normalized * 6f + Vector3.up * m_body.linearVelocity.y;
            if (m_dodgeTimer <= 0.25f) m_dodgeInvincible = false;
            if (m_dodgeTimer <= 0f) m_inDodge = false;
        }
        if (m_dodgeInvincibleCached == m_dodgeInvincible) return;
        m_dodgeInvincibleCached = m_dodgeInvincible;
        if (Zdo != null) Zdo.Set(ZDOVars.s_dodgeinv, m_dodgeInvincible);
    }

    public bool InDodge() => m_inDodge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsDodgeInvincible() => Zdo != null ? Zdo.GetBool(ZDOVars.s_dodgeinv) : m_dodgeInvincible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { m_teleportCooldown += dt; return; }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        if (m_body) m_body.linearVelocity = Vector3.zero;
        if (m_distantTeleport && ZNetScene.instance && !ZNetScene.instance.IsAreaReady(m_teleportTargetPos) && m_teleportTimer < 8f) return;
        m_teleporting = false;
        ResetCloth();
    }

    public override bool IsTeleporting() => m_teleporting;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        if (hideWeapons) HideHandItems();
        if (attachPoint) transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
        if (m_body) { m_body.linearVelocity = Vector3.zero; m_body.isKinematic = true; }
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        if (m_body) m_body.isKinematic = false;
        ShowHandItems();
        ResetCloth();
    }

    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool IsSitting() => m_attached && m_attachAnimation == "attach_chair";

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEyeRotation()
    {
        if (m_eye && m_eye != transform && m_lookDir.sqrMagnitude > 0f) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    protected override void OnEquipmentChanged()
    {
        base.OnEquipmentChanged();
        PieceTable buildPieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (buildPieces == m_buildPieces) return;
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
        SetupPlacementGhost();
    }

    public PieceTable GetBuildTool() => m_buildPieces;
    public bool InPlaceMode() => m_buildPieces != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name)) UpdateAvailablePiecesList();
    }

    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    private void SetupPlacementGhost()
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;
        if (!piece) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.gameObject.name;
    }

    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) { m_placementStatus = PlacementStatus.Invalid; return; }
        bool hit = PieceRayTest(out Vector3 point, out _);
        m_placementGhost.SetActive(hit);
        if (hit) m_placementGhost.transform.position = point;
        // Here a ray hit alone makes placement Valid, and no other PlacementStatus value is ever
        // set. The game also checks build zones, space, water and the other cases that enum names.
        m_placementStatus = hit ? PlacementStatus.Valid : PlacementStatus.NoRayHits;
    }

    private bool PieceRayTest(out Vector3 point, out Collider collider)
    {
        point = Vector3.zero;
        collider = null;
        if (!Physics.Raycast(GetEyePoint(), GetLookDir(), out RaycastHit hit, m_maxPlaceDistance, ~0, QueryTriggerInteraction.Ignore)) return false;
        point = hit.point;
        collider = hit.collider;
        return true;
    }

    private void UpdatePlacement(bool takeInput)
    {
        if (!InPlaceMode()) return;
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")) TryPlacePiece(m_buildPieces.GetSelectedPiece());
        else if (ZInput.GetButtonDown("Remove") || ZInput.GetButtonDown("JoyRemove")) RemovePiece();
    }

    private bool HaveRequirements(Piece piece)
    {
        if (m_noPlacementCost) return true;
        // Only item counts against m_amount are checked here. Unlike the game, the piece's
        // m_craftingStation does not have to be nearby.
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (!piece || !m_placementGhost || m_placementStatus != PlacementStatus.Valid || !HaveRequirements(piece)) return false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        if (!m_noPlacementCost)
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (!req.m_resItem) continue;
                int left = req.m_amount;
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
                {
                    if (left <= 0 || item.m_shared.m_name != req.m_resItem.m_itemData.m_shared.m_name) continue;
                    int take = Mathf.Min(left, item.m_stack);
                    m_inventory.RemoveItem(item, take);
                    left -= take;
                }
            }
        UseStamina(GetBuildStamina());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece) placedPiece.SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(pos, rot, placed.transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        if (!PieceRayTest(out _, out Collider collider) || !collider) return false;
        Piece piece = collider.GetComponentInParent<Piece>();
        if (!piece || !piece.m_canBeRemoved) return false;
        ZNetView view = piece.GetComponent<ZNetView>();
        // This stub gives nothing back for a removed piece and makes no permission check. In the
        // game, removing a piece first checks the player may build there and drops its recoverable
        // resources.
        if (view && view.IsValid()) view.Destroy(); else Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (IsDead()) return;
        m_isDead = true;
        if (Zdo != null) Zdo.Set(ZDOVars.s_dead, true);
        m_timeSinceDeath = 0f;
        // The inventory stays on the player here. The game moves it into a tombstone on death.
        m_foods.Clear();
        m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects();
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    public override bool IsDead() => Zdo != null ? Zdo.GetBool(ZDOVars.s_dead) : m_isDead;

    // Writes the character state; Load reads it back in the same order and replaces m_customData.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // The layout written here is this stub's own and does not match the game's player save.
        pkg.Write(c_saveVersion);
        pkg.Write(GetMaxHealth()); pkg.Write(GetHealth());
        pkg.Write(m_maxStamina); pkg.Write(m_stamina);
        pkg.Write(m_maxEitr); pkg.Write(m_eitr);
        pkg.Write(m_firstSpawn); pkg.Write(m_timeSinceDeath); pkg.Write(m_guardianPowerCooldown);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes) pkg.Write(recipe);
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods)
        {
            pkg.Write(food.m_name); pkg.Write(food.m_time); pkg.Write(food.m_health); pkg.Write(food.m_stamina); pkg.Write(food.m_eitr);
        }
        m_skills.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        // The version number is read and discarded here. The game's Load branches on it to read
        // older saves.
        pkg.ReadInt();
        float maxHealth = pkg.ReadSingle(), health = pkg.ReadSingle();
        SetMaxHealth(maxHealth);
        SetHealth(health);
        m_maxStamina = pkg.ReadSingle(); m_stamina = pkg.ReadSingle();
        m_maxEitr = pkg.ReadSingle(); m_eitr = pkg.ReadSingle();
        m_firstSpawn = pkg.ReadBool(); m_timeSinceDeath = pkg.ReadSingle(); m_guardianPowerCooldown = pkg.ReadSingle();
        m_inventory.Load(pkg);
        m_knownRecipes.Clear();
        int recipes = pkg.ReadInt();
        for (int i = 0; i < recipes; i++) m_knownRecipes.Add(pkg.ReadString());
        m_foods.Clear();
        int foods = pkg.ReadInt();
        for (int i = 0; i < foods; i++)
        {
            Food food = new Food { m_name = pkg.ReadString(), m_time = pkg.ReadSingle(), m_health = pkg.ReadSingle(), m_stamina = pkg.ReadSingle(), m_eitr = pkg.ReadSingle() };
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(food.m_name) : null;
            if (!prefab) continue;
            food.m_item = prefab.GetComponent<ItemDrop>().m_itemData;
            m_foods.Add(food);
        }
        m_skills.Load(pkg);
        m_customData.Clear();
        int entries = pkg.ReadInt();
        for (int i = 0; i < entries; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) { item.m_equipped = false; EquipItem(item, false); }
        UpdateAvailablePiecesList();
    }
}
