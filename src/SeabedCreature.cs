/*
 * A networked seafloor creature that wanders around a stored home point, flees from nearby players
 * and from attackers, and can be killed for drops or grabbed straight into the local player's
 * inventory. Start has to run first: it registers the damage RPC, puts the owner's copy on the
 * seabed, stores the home in the ZDO and then sets _ready, which every other entry point checks.
 * Only the owner moves the creature. Update steers it toward _target, while Think and FleeFrom
 * pick new targets and schedule the next think. Health is kept in the ZDO, so every client reads
 * the same value.
 */
using UnityEngine;

namespace IxleLio
{
    /// <summary>Grabbable creatures crawling around on the seafloor: lobsters and crabs.</summary>
    public sealed class SeabedCreature : MonoBehaviour, Hoverable, Interactable, IDestructible
    {
        /// <summary>
        /// Item prefab name that Interact puts into the player's inventory; m_dropItem is the
        /// prefab Die scatters when the creature is killed.
        /// </summary>
        public string m_grabItem;
        public string m_dropItem;
        public string m_displayName = "Lobster";
        /// <summary>
        /// Starting health, used only as the default when the ZDO has no health stored yet.
        /// </summary>
        public float m_health = 20f;
        public float m_walkSpeed = 0.35f;
        public float m_fleeSpeed = 1.2f;
        public float m_fleeRange = 4f;
        /// <summary>
        /// Update refuses any step onto seafloor shallower than this, measured by GroundAt down
        /// from the water surface.
        /// </summary>
        public float m_minWaterDepth = 2.5f;
        /// <summary>
        /// Distance from _home beyond which Think picks wander targets around the home instead of
        /// around the current position.
        /// </summary>
        public float m_leashRange = 25f;
        public int m_dropMin = 1;
        public int m_dropMax = 1;
        public EffectList m_hitEffects = new EffectList();
        public EffectList m_deathEffects = new EffectList();

        private const string ZHome = "mf_home";
        private const string RpcDamage = "MF_SeabedDamage";

        private ZNetView m_nview;
        /// <summary>
        /// Set at the end of Start; Update, Damage and Interact do nothing until then.
        /// </summary>
        private bool _ready;
        private bool _dead;
        private bool _fleeing;
        private Vector3 _target;
        private Vector3 _home;
        /// <summary>
        /// Time.time at which Think next runs; setting it to 0 forces a think on the next owner
        /// frame.
        /// </summary>
        private float _nextThink;

        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            // Without a valid network view the component disables itself, so _ready stays false.
            if (m_nview == null || !m_nview.IsValid())
            {
                enabled = false;
                return;
            }

            m_nview.Register<HitData>(RpcDamage, RPC_Damage);

            ZDO zdo = m_nview.GetZDO();
            if (m_nview.IsOwner())
            {
                float gy, depth;
                if (GroundAt(transform.position, out gy, out depth))
                    transform.position = new Vector3(transform.position.x, gy, transform.position.z);
                // A zero vector means no home is stored yet, so the home is written only the first
                // time an owner runs this; later owners keep it.
                if (zdo.GetVec3(ZHome, Vector3.zero) == Vector3.zero)
                    zdo.Set(ZHome, transform.position);
            }

            // Non-owners read the home as well, falling back to the current position if none is
            // stored yet.
            _home = zdo.GetVec3(ZHome, transform.position);
            _target = transform.position;
            // The random first delay keeps creatures that spawned together from thinking on the
            // same frame.
            _nextThink = Time.time + Random.Range(0.5f, 3f);
            _ready = true;
        }

        private void Update()
        {
            if (!_ready || _dead || !m_nview.IsValid() || !m_nview.IsOwner()) return;

            float dt = Time.deltaTime;
            if (Time.time >= _nextThink) Think();

            Vector3 p = transform.position;
            Vector3 to = _target - p;
            to.y = 0f;
            // Within 0.2 m horizontally (0.04 squared) the target counts as reached, and the
            // creature stands still until the next think.
            if (to.sqrMagnitude < 0.04f) return;

            float spd = _fleeing ? m_fleeSpeed : m_walkSpeed;
            Quaternion want = Quaternion.LookRotation(to.normalized, Vector3.up);
            // Turns at 360 degrees a second when fleeing and 120 when wandering, then moves along
            // its current facing, so its path curves toward the target.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, (_fleeing ? 360f : 120f) * dt);

            Vector3 next = p + transform.forward * (spd * dt);
            float groundY, depth;
            // Steps only if ground is found and the water there is at least m_minWaterDepth deep;
            // otherwise it stays put and thinks on the next frame to get a new target.
            if (GroundAt(next, out groundY, out depth) && depth >= m_minWaterDepth)
                transform.position = new Vector3(next.x, groundY, next.z);
            else
                _nextThink = 0f;
        }

        private void Think()
        {
            Vector3 p = transform.position;
            _nextThink = Time.time + Random.Range(3f, 7f);

            // A player within m_fleeRange overrides wandering.
            Player near = Player.GetClosestPlayer(p, m_fleeRange);
            if (near != null)
            {
                FleeFrom(near.transform.position);
                return;
            }

            _fleeing = false;
            Vector3 anchor = Vector3.Distance(p, _home) > m_leashRange ? _home : p;
            Vector2 r = Random.insideUnitCircle * 5f;
            // Wander target is a random point up to 5 m around the anchor. For example, a creature
            // 30 m from home with the default 25 m leash wanders back around its home.
            _target = anchor + new Vector3(r.x, 0f, r.y);
        }

        private void FleeFrom(Vector3 danger)
        {
            Vector3 p = transform.position;
            Vector3 away = p - danger;
            away.y = 0f;
            // When the danger is right on top of it, it backs away from its own facing.
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            _target = p + away.normalized * 6f;
            _fleeing = true;
            // Rethinks after 1.5 s, so it keeps fleeing for as long as the player stays near.
            _nextThink = Time.time + 1.5f;
        }

        private static bool GroundAt(Vector3 p, out float groundY, out float depth)
        {
            // Casts from 1 m above the water surface straight down, up to 300 m, against terrain.
            // Depth is the water level minus the ground height: water at 30 and ground at 24 gives
            // 6. On a miss it returns false with depth 0.
            float water = Water.Level(p);
            groundY = p.y;
            depth = 0f;
            RaycastHit hit;
            Vector3 origin = new Vector3(p.x, water + 1f, p.z);
            if (!Physics.Raycast(origin, Vector3.down, out hit, 300f, Util.TerrainMask,
                                 QueryTriggerInteraction.Ignore))
                return false;
            groundY = hit.point.y;
            depth = water - groundY;
            return true;
        }

        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Character;
        }

        public void Damage(HitData hit)
        {
            if (!_ready || _dead || !m_nview.IsValid()) return;
            // Damage goes through the RPC, and only the owner's copy applies it.
            m_nview.InvokeRPC(RpcDamage, new object[] { hit });
        }

        private void RPC_Damage(long sender, HitData hit)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || _dead) return;
            ZDO zdo = m_nview.GetZDO();
            // Health is shared through the ZDO, and a creature already at zero ignores further
            // hits.
            float health = zdo.GetFloat(ZDOVars.s_health, m_health);
            if (health <= 0f) return;

            float dmg = hit.GetTotalDamage();
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, hit.m_point, dmg, false);
            m_hitEffects.Create(hit.m_point, Quaternion.identity, null, 1f, -1, default(ZDOID));
            // Hit feedback is shown even for zero damage, but nothing else changes in that case.
            if (dmg <= 0f) return;

            health -= dmg;
            zdo.Set(ZDOVars.s_health, health);

            Character attacker = hit.GetAttacker();
            // Flees from the attacker, or from the hit point when there is no attacker.
            FleeFrom(attacker != null ? attacker.transform.position : hit.m_point);

            if (health <= 0f) Die();
        }

        private void Die()
        {
            _dead = true;
            m_deathEffects.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));

            GameObject drop = Util.ItemPrefab(m_dropItem);
            if (drop != null)
            {
                // Random.Range on ints excludes the maximum, hence the +1; a min and max of 1 give
                // exactly one drop.
                int n = Random.Range(m_dropMin, m_dropMax + 1);
                for (int i = 0; i < n; i++)
                {
                    Vector3 offset = Vector3.up * 0.3f + Random.insideUnitSphere * 0.2f;
                    Object.Instantiate(drop, transform.position + offset,
                                       Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                }
            }
            ZNetScene.instance.Destroy(gameObject);
        }

        public string GetHoverText()
        {
            return _dead ? string.Empty : Util.Localize(m_displayName + "\n" + Util.KeyHint(Util.KeyUse, "Grab"));
        }

        public string GetHoverName()
        {
            return m_displayName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Only a press by the local player, not a hold, can grab a live creature.
            if (hold || _dead || !_ready || player == null || player != Player.m_localPlayer) return false;

            GameObject prefab = Util.ItemPrefab(m_grabItem);
            if (prefab == null) return false;

            Inventory inv = player.GetInventory();
            // A full inventory still returns true, so the interaction counts as handled and only
            // shows a message.
            if (!inv.CanAddItem(prefab, 1))
            {
                Util.Center("No room in your inventory.");
                return true;
            }

            // Ownership is claimed before the network object is destroyed.
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            _dead = true;
            inv.AddItem(prefab, 1);
            ZNetScene.instance.Destroy(gameObject);
            Util.TopLeft("Caught a " + m_displayName.ToLowerInvariant() + ".");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
