// Stand-in for the game's creature brains (BaseAI, MonsterAI, AnimalAI) and death leftovers (CharacterDrop, Ragdoll).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new();
    public static List<BaseAI> BaseAIInstances => s_instances;

    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public float m_viewAngle = 90f;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    protected bool m_huntPlayer;
    protected bool m_sleeping;
    private static readonly int s_solidMask = LayerMask.GetMask("Default", "terrain", "static_solid", "piece");

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() { s_instances.Remove(this); }

    protected virtual void FixedUpdate()
    {
        if (!m_character || m_character.IsDead() || m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual bool UpdateAI(float dt) => true;

    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a.IsPVPEnabled() && b.IsPVPEnabled();
        bool aTame = a.IsTamed(), bTame = b.IsTamed();
        if (aTame || bTame) return aTame != bTame && (aTame ? !b.IsPlayer() : !a.IsPlayer());
        if (a.m_faction == b.m_faction) return false;
        return a.m_faction != Character.Faction.AnimalsVeg && b.m_faction != Character.Faction.AnimalsVeg || a.IsPlayer() || b.IsPlayer();
    }

    public bool IsAlerted() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool("alert", m_alerted) : m_alerted;
    public void Alert() => SetAlerted(true);
    protected virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("alert", alert);
    }
    public bool HuntPlayer() => m_huntPlayer;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt && m_enableHuntPlayer;
    public bool IsSleeping() => m_sleeping;
    public void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }

    public bool CanSenseTarget(Character target)
    {
        if (!target || !m_character) return false;
        float distance = Vector3.Distance(target.transform.position, transform.position);
        // Within view range a target is heard when inside the hearing range, or seen when inside the view cone; neither
        // passes the ground, a wall or a piece between the eyes.
        Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0f;
        bool inView = toTarget.sqrMagnitude < 0.0001f || Vector3.Angle(transform.forward, toTarget) <= m_viewAngle * 0.5f;
        return distance < m_viewRange && (distance < m_hearRange || inView) &&
            !Physics.Linecast(m_character.GetEyePoint(), target.GetEyePoint(), s_solidMask, QueryTriggerInteraction.Ignore);
    }

    protected void MoveTowards(Vector3 point, bool run)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f) { StopMoving(); return; }
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.normalized);
        m_character.SetLookDir(dir.normalized);
    }

    public virtual void OnDamaged(Character attacker)
    {
        m_sleeping = false;
        Alert();
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_attackRange = 2f;
    private Character m_targetCreature;
    /// <summary>
    /// Nothing in this stub ever assigns m_targetStatic, so these monsters only chase and attack
    /// characters. In the game, a monster with m_attackPlayerObjects set can also pick player-built
    /// pieces as targets.
    /// </summary>
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos = Vector3.zero;
    private bool m_beenAtLastPos;
    private float m_timeSinceSensedTargetCreature;
    private float m_timeSinceAttack = AttackPause;
    private const float AttackPause = 1f;

    public Character GetTargetCreature() => m_targetCreature;

    // Chases the sensed enemy and attacks it in range, pausing a second between blows; without one it walks to where the
    // enemy was last sensed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt) || m_sleeping) return false;
        m_timeSinceAttack += dt;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature)
        {
            float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
            if (distance > m_attackRange) MoveTowards(m_targetCreature.transform.position, true);
            else
            {
                StopMoving();
                m_character.SetLookDir(m_targetCreature.transform.position - transform.position);
                if (humanoid && !humanoid.InAttack() && m_timeSinceAttack >= AttackPause && humanoid.StartAttack(m_targetCreature, false))
                    m_timeSinceAttack = 0f;
            }
            return true;
        }
        if (!m_beenAtLastPos && m_lastKnownTargetPos != Vector3.zero)
        {
            MoveTowards(m_lastKnownTargetPos, false);
            if (Vector3.Distance(m_lastKnownTargetPos, transform.position) < 1f) m_beenAtLastPos = true;
        }
        else StopMoving();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        m_timeSinceSensedTargetCreature += dt;
        if (!m_targetCreature || m_targetCreature.IsDead()) m_targetCreature = FindEnemy();
        if (m_targetCreature && CanSenseTarget(m_targetCreature))
        {
            canHearTarget = canSeeTarget = true;
            m_timeSinceSensedTargetCreature = 0f;
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = false;
            if (!IsAlerted()) Alert();
        }
        if (m_timeSinceSensedTargetCreature > 30f) m_targetCreature = null;
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other.IsDead() || !IsEnemy(m_character, other)) continue;
            if (!m_huntPlayer && !CanSenseTarget(other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }

    public override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (attacker && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }
}

public class AnimalAI : BaseAI
{
    private Character m_target;
    private float m_inDangerTimer;

    // Runs away from the last attacker or nearby enemy for a while.
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_target && CanSenseTarget(m_target) && !m_target.IsDead()) m_inDangerTimer = 10f;
        m_inDangerTimer -= dt;
        if (m_inDangerTimer > 0f && m_target) MoveTowards(transform.position * 2f - m_target.transform.position, true);
        else StopMoving();
        return true;
    }

    public override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        m_target = attacker;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new();
    private bool m_dropsEnabled = true;
    private Character m_character;

    protected virtual void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character) m_character.m_onDeath += OnDeath;
    }

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), m_character ? m_character.GetCenterPoint() + m_spawnOffset : transform.position + m_spawnOffset, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new();
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || UnityEngine.Random.value > drop.m_chance) continue;
            // This stub never reads m_levelMultiplier or m_dontScale, so the rolled amount stays
            // the same whatever the dead creature's level. In the game, a drop with
            // m_levelMultiplier set yields more for higher-level creatures.
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_onePerPlayer) amount = Math.Max(1, Player.GetAllPlayers().Count);
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> pair in drops)
        {
            int left = pair.Value;
            while (left > 0)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * dropArea;
                GameObject go = Instantiate(pair.Key, centerPos + offset, Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                int stack = item ? Mathf.Min(left, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize)) : 1;
                if (item) { item.m_itemData.m_stack = stack; item.Save(); }
                left -= stack;
            }
        }
    }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public EffectList m_removeEffect = new();
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Invoke(nameof(DestroyNow), m_ttl);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DestroyNow()
    {
        m_removeEffect.Create(transform.position, Quaternion.identity);
        if (m_nview && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
    }
}
