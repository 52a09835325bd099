// Stand-in of Valheim's characters, players, creature AI, hits and effects for the Coastal Fishing mod: not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
    /// <summary>Extra interact reach (m) for this object.</summary>
    float GetHoverOffset();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker;

    /// <summary>
    /// Only four damage types exist here, so GetTotalDamage sums just these. The game's DamageTypes
    /// also holds other types, such as fire, frost, poison and spirit.
    /// </summary>
    public struct DamageTypes { public float m_damage, m_blunt, m_slash, m_pierce; }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
    public void SetAttacker(Character attacker) =>
        m_attacker = attacker != null && attacker.GetComponent<ZNetView>() is { } v && v.IsValid() ? v.GetZDO().m_uid : ZDOID.None;
    public Character GetAttacker()
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    /// <summary>Stand-in only: the damage texts shown.</summary>
    public readonly List<(Vector3 pos, float damage)> m_shown = new();
    private void Awake() => instance = this;
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false) => m_shown.Add((pos, dmg));
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    /// <summary>
    /// Scale, variant and spawner are ignored here, and every enabled prefab is placed at the base
    /// position. The game's effect list can scale its effects, attach them and pick variants.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawner = default)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
            if (e != null && e.m_enabled && e.m_prefab != null)
                made.Add(UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent));
        return made.ToArray();
    }
}

public class StaticTarget : MonoBehaviour { }
public class Tameable : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
public class Growup : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class LevelEffects : MonoBehaviour { }

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    internal void OnDeath()
    {
        foreach (var d in m_drops)
        {
            // m_levelMultiplier is never read here, so the amount does not grow with the
            // creature's level as it does in the game.
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            for (int i = 0; i < n; i++)
                Instantiate(d.m_prefab, transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
        }
    }
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    private static readonly List<Character> s_characters = new();
    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Action<float, Character> m_onDamaged;

    protected ZNetView m_nview;
    private Animator m_animator;
    private Quaternion m_lookYaw = Quaternion.identity;
    protected Vector3 m_lookDir = Vector3.forward;
    private bool m_dead;

    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    protected virtual bool TakeInput() => true;

    public bool IsDead() => m_dead || GetHealth() <= 0f;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public virtual bool IsAttached() => false;
    public virtual bool IsSwimming() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.4f;
    public virtual float GetRunSpeedFactor() => 1f;

    public bool IsEnemy(Character other) =>
        other != this && other.m_faction != m_faction &&
        !(m_faction is Faction.AnimalsVeg || other.m_faction is Faction.AnimalsVeg);

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-4f) return;
        m_lookDir = dir.normalized;
        m_lookYaw = Quaternion.LookRotation(m_lookDir);
    }

    /// <summary>The body turns to the look yaw, as the game's rotation update does.</summary>
    protected void UpdateRotation() => transform.rotation = m_lookYaw;

    /// <summary>The ship under the character's feet.</summary>
    public Ship GetStandingOnShip()
    {
        if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out var hit, 0.8f,
                LayerMask.GetMask("vehicle"), QueryTriggerInteraction.Ignore))
            return hit.collider.GetComponentInParent<Ship>();
        return null;
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public void Damage(HitData hit)
    {
        if (IsDead() || m_nview == null || !m_nview.IsValid()) return;
        float dmg = hit.GetTotalDamage();
        // The total is taken off the health as it is, with no resistances, armour or blocking
        // applied, unlike the game's damage handling.
        m_nview.GetZDO().Set(ZDOVars.s_health, GetHealth() - dmg);
        m_hitEffects.Create(hit.m_point, Quaternion.identity);
        DamageText.instance?.ShowText(HitData.DamageModifier.Normal, hit.m_point, dmg);
        m_onDamaged?.Invoke(dmg, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Walks towards a point on the ground at the given speed; false when there is no ground there.</summary>
    internal bool MoveTowards(Vector3 point, float speed, float dt)
    {
        // Steps go in a straight line with no pathfinding, while the game's AI routes characters
        // through its pathfinder.
        var to = point - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude < 0.01f) return true;
        SetLookDir(to);
        UpdateRotation();
        var next = transform.position + to.normalized * Mathf.Min(speed * dt, to.magnitude);
        if (!ZoneSystem.GroundHeight(next, out var y)) return false;
        transform.position = new Vector3(next.x, y, next.z);
        return true;
    }

    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    public virtual float GetHoverOffset() => 0f;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    private GameObject m_rightItemInstance;
    private int m_currentRightItemHash;

    /// <summary>Shows the item's "attach" child in the right hand.</summary>
    public void SetRightItem(string name)
    {
        int hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        if (hash == m_currentRightItemHash) return;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        m_currentRightItemHash = hash;
        var prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null || m_rightHand == null) return;
        m_rightItemInstance = Instantiate(attach.gameObject, m_rightHand, false);
        m_rightItemInstance.SetActive(true);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Only the right hand is modelled, so any equipable item replaces the right-hand item. The
        // game's humanoid also has left-hand, armour and utility slots.
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        m_rightItem = item;
        m_hiddenRightItem = null;
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null) return;
        var right = m_rightItem;
        UnequipItem(right, false);
        m_hiddenRightItem = right;
    }

    private void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        var right = m_hiddenRightItem;
        m_hiddenRightItem = null;
        if (right != null && m_rightItem == null) EquipItem(right, false);
    }

    private void SetupVisEquipment() =>
        m_visEquipment?.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");

    /// <summary>A hotbar or inventory item used: on the hovered Interactable, else equipped or unequipped.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        var hover = (this as Player)?.GetHoverObject();
        var target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (!item.IsEquipable()) return;
        if (item.m_equipped) UnequipItem(item); else EquipItem(item);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public float m_maxInteractDistance = 3f;
    public float m_maxStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_jumpForce = 8f;
    private float m_stamina = 50f;
    private float m_staminaRegenTimer;
    private GameObject m_hovering;
    private Vector3 m_moveDir;
    private bool m_run;
    private float m_verticalSpeed;
    private float m_dodgeTimer;
    private Vector3 m_dodgeDir;
    private float m_useHoldTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestD = maxRange;
        foreach (var p in GetAllPlayers())
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    /// <summary>
    /// The factor is fixed at 1 here, while the game's value varies with the player's run skill.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetRunSpeedFactor() => 1f;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "") : "";
    public GameObject GetHoverObject() => m_hovering;
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    public bool IsTeleporting() => false;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = 1f;
    }

    /// <summary>
    /// Only the inventory window blocks input here, while the game also checks chat, the console,
    /// menus and other open panels.
    /// </summary>
    protected override bool TakeInput() => !InventoryGui.IsVisible();

    /// <summary>What the player does this frame: move, run, jump, dodge (the game's input and AI call this).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // The attack, block, crouch and auto-run arguments are ignored here, while the game's
        // player acts on them.
        m_moveDir = movedir;
        m_run = run;
        if (movedir.sqrMagnitude > 0.01f) SetLookDir(movedir);
        if (jump && m_verticalSpeed == 0f && OnGround()) m_verticalSpeed = m_jumpForce;
        if (dodge && m_dodgeTimer <= 0f && OnGround())
        {
            m_dodgeTimer = 0.6f;
            m_dodgeDir = movedir.sqrMagnitude > 0.01f ? movedir.normalized : transform.forward;
        }
    }

    public bool IsJumping() => m_verticalSpeed != 0f;

    private bool OnGround() => ZoneSystem.GroundHeight(transform.position + Vector3.up * 0.5f, out var y) && transform.position.y - y < 0.05f;

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        if (this != m_localPlayer || IsDead()) return;

        if (TakeInput()) ReadControls();
        UpdateMovement(dt);
        UpdateHover();
        if (!TakeInput()) return;
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
        {
            m_useHoldTime = 0f;
            Interact(m_hovering, false, ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace"));
        }
        else if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"))
        {
            m_useHoldTime += dt;
            if (m_useHoldTime > 0.2f) Interact(m_hovering, true, ZInput.GetButton("AltPlace"));
        }
        for (int i = 1; i <= 8; i++)
            if (ZInput.GetButtonDown("Hotbar" + i))
            {
                var item = m_inventory.GetItemAt(i - 1, 0);
                if (item != null) UseItem(m_inventory, item, false);
            }
    }

    /// <summary>As the game's player controller: the held buttons become this frame's controls, relative to the camera.</summary>
    private void ReadControls()
    {
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        var forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
        var right = Vector3.Cross(Vector3.up, forward);
        var move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += forward;
        if (ZInput.GetButton("Backward")) move -= forward;
        if (ZInput.GetButton("Right")) move += right;
        if (ZInput.GetButton("Left")) move -= right;
        SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false, ZInput.GetButtonDown("Block"),
            ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), false, ZInput.GetButton("Run"), false, ZInput.GetButtonDown("Dodge"));
    }

    private void Interact(GameObject go, bool hold, bool alt)
    {
        var target = go != null ? go.GetComponentInParent<Interactable>() : null;
        target?.Interact(this, hold, alt);
    }

    private void UpdateMovement(float dt)
    {
        // The transform is moved directly, with a fixed gravity of 20 m/s², while the game moves
        // characters through a Rigidbody.
        UpdateRotation();
        var move = m_moveDir;
        move.y = 0f;
        float speed = m_run ? m_runSpeed * GetRunSpeedFactor() : m_speed;
        var step = move.sqrMagnitude > 0.01f ? move.normalized * speed * dt : Vector3.zero;
        if (m_dodgeTimer > 0f)
        {
            m_dodgeTimer -= dt;
            step = m_dodgeDir * 6f * dt;
        }
        var pos = transform.position + step;
        bool ground = ZoneSystem.GroundHeight(pos + Vector3.up * 0.5f, out var groundY);
        if (m_verticalSpeed != 0f || (ground && pos.y > groundY + 0.05f))
        {
            m_verticalSpeed -= 20f * dt;
            pos.y += m_verticalSpeed * dt;
        }
        if (ground && pos.y <= groundY + 0.05f && m_verticalSpeed <= 0f)
        {
            pos.y = groundY;
            m_verticalSpeed = 0f;
        }
        transform.position = pos;
    }

    /// <summary>The hovered object: what the camera ray meets within interact reach.</summary>
    private void UpdateHover()
    {
        m_hovering = null;
        var cam = GameCamera.instance;
        if (cam == null) return;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "item");
        var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 50f, mask, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider.GetComponentInParent<Player>() != this).OrderBy(h => h.distance);
        foreach (var h in hits)
        {
            var hoverable = h.collider.GetComponentInParent<Hoverable>();
            float reach = m_maxInteractDistance + (hoverable?.GetHoverOffset() ?? 0f);
            if (Vector3.Distance(transform.position + Vector3.up * 1.6f, h.point) <= reach) m_hovering = h.collider.gameObject;
            return;
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_fleeRange = 25f;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    protected Character m_character;
    protected ZNetView m_nview;
    private Vector3 m_spawnPoint;
    private float m_randomMoveUpdateTimer;
    private Vector3 m_randomMoveTarget;
    private bool m_alerted;
    private bool m_huntPlayer;
    private ZDOID m_targetInfo;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetVec3("spawnpoint", transform.position) : transform.position;
        m_nview?.GetZDO()?.Set("spawnpoint", m_spawnPoint);
        m_randomMoveTarget = transform.position;
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) => true;

    /// <summary>The nearest enemy within view range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character best = null;
        float bestD = m_viewRange;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !m_character.IsEnemy(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = c; }
        }
        return best;
    }

    protected void RandomMovement(float dt)
    {
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveUpdateTimer = m_randomMoveInterval;
            var r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
        }
        m_character.MoveTowards(m_randomMoveTarget, m_character.m_walkSpeed, dt);
    }

    private void SetAlerted(bool alert) => m_alerted = alert;
    private void SetTargetInfo(ZDOID targetId) => m_targetInfo = targetId;
    protected void Alert(Character target)
    {
        SetAlerted(true);
        SetTargetInfo(target.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None);
    }
    public bool IsAlerted() => m_alerted;
    public bool HuntPlayer() => m_huntPlayer;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
}

public class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        var enemy = Player.GetClosestPlayer(transform.position, m_fleeRange);
        if (enemy != null)
        {
            var away = transform.position - enemy.transform.position;
            m_character.MoveTowards(transform.position + away.normalized * 3f, m_character.m_runSpeed, dt);
        }
        else RandomMovement(dt);
        return true;
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_attackPlayerObjects = true;
    public bool m_enableHuntPlayer;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;

    protected override void Awake()
    {
        base.Awake();
        m_character.m_onDamaged += OnDamaged;
        m_nview?.Register<Vector3, float, ZDOID>("RPC_OnNearProjectileHit", RPC_OnNearProjectileHit);
    }

    public Character GetTargetCreature() => m_targetCreature;

    /// <summary>Takes the nearest enemy as target and chases it at run speed; else wanders near the spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        // No attack is ever made here, while the game's monster AI attacks its target when it is
        // in range.
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            m_targetCreature = FindEnemy();
            if (m_targetCreature != null) Alert(m_targetCreature);
        }
        if (m_targetCreature != null) m_character.MoveTowards(m_targetCreature.transform.position, m_character.m_runSpeed, dt);
        else RandomMovement(dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDamaged(float damage, Character attacker)
    {
        if (m_targetCreature != null || attacker == null) return;
        m_targetCreature = attacker;
        Alert(attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attackerID)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(attackerID) : null;
        var attacker = go != null ? go.GetComponent<Character>() : null;
        if (attacker != null && m_targetCreature == null)
        {
            m_targetCreature = attacker;
            Alert(attacker);
        }
    }
}
