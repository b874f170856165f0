// Stand-in for the game's creatures and riding: Character (health, level, movement, death),
// Humanoid, Player (aim, use key, controls, riding, teleport), MonsterAI (follow and patrol),
// Tameable (taming state, saddle), Sadle (mount control, steering, stamina), effects, hits, skills.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    bool ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
}

public class HitData
{
    /// <summary>
    /// Damage is a single float in this stub, while the game's hit data carries separate damage
    /// types that are summed for the total.
    /// </summary>
    public float m_damage;
    public ZDOID m_attacker;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage;
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
}

public class Skills
{
    public enum SkillType { None, Swords, Run, Jump, Riding }
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillFactor(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? Mathf.Clamp01(level / 100f) : 0f;
    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = level;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab))
        {
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class Character : MonoBehaviour, Hoverable
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = string.Empty;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_swimSpeed = 2f, m_turnSpeed = 180f, m_jumpForce = 8f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward;
    private bool m_run, m_dead;
    public bool m_inAttack;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_lookDir = transform.forward;
        s_characters.Add(this);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && GetMaxHealth() <= 0f)
        {
            SetMaxHealth(m_health);
            SetHealth(m_health);
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public void SetLevel(int level) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level); }
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, 0f) : 0f;
    public void SetHealth(float health) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth())); }
    public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) : 0f;

    public void SetMaxHealth(float health)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public bool IsDead() => m_dead;
    public bool InAttack() => m_inAttack;
    /// <summary>
    /// Swimming is a fixed height test here. The game decides it from the water level at the
    /// character's position.
    /// </summary>
    public bool IsSwimming() => transform.position.y < -1f;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetLookDir(Vector3 dir) { if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized; }
    public void SetRun(bool run) => m_run = run;

    public void Heal(float hp, bool showText = true)
    {
        if (!m_dead && hp > 0f) SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead || !m_nview.IsValid()) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        string tamedName = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, string.Empty) : string.Empty;
        return tamedName.Length > 0 ? tamedName : Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public string GetHoverText() => GetHoverName();

    /// <summary>Starts a jump: the body's upward speed becomes the jump force.</summary>
    protected void Jump(bool force = false)
    {
        if (m_body && !m_dead) m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, m_jumpForce, m_body.linearVelocity.z);
    }

    /// <summary>
    /// Turns toward the look direction and moves along the move direction at walk or run speed; a body
    /// with frozen position is not moved.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        if (m_dead) return;
        float dt = Time.fixedDeltaTime;
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 0.0001f)
        {
            Vector3 forward = transform.forward;
            float current = (float)(Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI);
            float target = (float)(Math.Atan2(look.x, look.z) * 180.0 / Math.PI);
            float delta = ((target - current) % 360f + 540f) % 360f - 180f;
            float step = Mathf.Clamp(delta, -m_turnSpeed * dt, m_turnSpeed * dt);
            transform.rotation = Quaternion.Euler(0f, current + step, 0f);
        }
        const RigidbodyConstraints frozen = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ;
        if (m_moveDir.sqrMagnitude > 0.0001f && !(m_body && (m_body.constraints & frozen) == frozen))
        {
            float speed = IsSwimming() ? m_swimSpeed : m_run ? m_runSpeed : m_speed;
            transform.position += m_moveDir.normalized * speed * dt;
        }
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public float m_maxInteractDistance = 5f;
    private IDoodadController m_doodadController;
    private GameObject m_hovering;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private bool m_attached;
    private long m_playerID;
    private string m_playerName = string.Empty;
    private readonly Skills m_skills = new Skills();
    private float m_useHoldTimer;
    private bool m_teleporting, m_teleportMoved;
    private float m_teleportTimer;
    private Vector3 m_teleportFromPos, m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public GameObject GetHoverObject() => m_hovering;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        if (controller == null) return;
        m_doodadController = null;
        controller.OnUseStop(this);
    }

    public void AttachStart(Transform attachPoint, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_moveDir = Vector3.zero;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
    }

    public bool IsAttached() => m_attached;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>Uses the item on what the player aims at.</summary>
    public bool UseItem(ItemDrop.ItemData item)
    {
        Interactable target = m_hovering ? m_hovering.GetComponentInParent<Interactable>() : null;
        return target != null && target.UseItem(this, item);
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        UpdateHover();
        bool alt = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (Input.GetKeyDown(KeyCode.E))
        {
            m_useHoldTimer = 0f;
            Interact(m_hovering, false, alt);
        }
        else if (Input.GetKey(KeyCode.E) && (m_useHoldTimer += Time.deltaTime) >= 0.2f)
        {
            m_useHoldTimer = 0f;
            Interact(m_hovering, true, alt);
        }
        UpdateTeleport(Time.deltaTime);
    }

    /// <summary>The use key interacts with what is aimed at; with nothing usable aimed at, it stops riding.</summary>
    private void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go ? go.GetComponentInParent<Interactable>() : null;
        if (target != null) target.Interact(this, hold, alt);
        else if (!hold && m_doodadController != null) StopDoodadControl();
    }

    /// <summary>Finds the nearest enabled box collider hit by the line of sight, unless a doodad is controlled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHover()
    {
        m_hovering = null;
        if (m_doodadController != null) return;
        Vector3 eye = transform.position + Vector3.up * 1.6f;
        float best = m_maxInteractDistance;
        foreach (GameObject go in Engine.SceneObjects.Where(o => o.activeInHierarchy && !o.transform.IsChildOf(transform)).ToList())
        {
            foreach (BoxCollider box in go.GetComponentsInChildren<BoxCollider>(false).Where(b => b.gameObject == go && b.enabled))
            {
                if (RayHitsBox(box, eye, m_lookDir, out float distance) && distance < best)
                {
                    best = distance;
                    m_hovering = go;
                }
            }
        }
    }

    private static bool RayHitsBox(BoxCollider box, Vector3 origin, Vector3 direction, out float distance)
    {
        Transform t = box.transform;
        Vector3 o = t.InverseTransformPoint(origin);
        Vector3 d = t.InverseTransformPoint(origin + direction.normalized) - o;
        Vector3 min = box.center - box.size * 0.5f, max = box.center + box.size * 0.5f;
        float near = 0f, far = float.MaxValue;
        float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(ds[i]) < 1e-8f)
            {
                if (os[i] < mins[i] || os[i] > maxs[i]) { distance = 0f; return false; }
                continue;
            }
            float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
        }
        distance = near;
        return near <= far;
    }

    /// <summary>Reads the keyboard into controls: WASD move, Space jump, Left Shift run, right mouse block.</summary>
    protected override void FixedUpdate()
    {
        if (this == m_localPlayer)
        {
            var move = new Vector3((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f,
                (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
            SetControls(move, false, false, Input.GetKey(KeyCode.Mouse1), Input.GetKeyDown(KeyCode.Space), false, Input.GetKey(KeyCode.LeftShift), false);
        }
        if (!m_attached) base.FixedUpdate();
    }

    private void LateUpdate()
    {
        if (m_attached && m_attachPoint)
        {
            transform.position = m_attachPoint.position;
            transform.rotation = m_attachPoint.rotation;
        }
    }

    /// <summary>Controls go to the controlled doodad while riding, else they move the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool jump, bool crouch, bool run, bool autoRun)
    {
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, block);
        }
        else if (!m_attached)
        {
            Vector3 forward = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized;
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            SetMoveDir(forward * movedir.z + right * movedir.x);
            SetRun(run);
        }
        if (jump) Jump();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportMoved = false;
        m_teleportTimer = 0f;
        m_teleportFromPos = transform.position;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>
    /// After 0.5 s the player leaves any ride and moves to the target; after 1.5 s the teleport ends,
    /// and a target outside the world sends the player back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (!m_teleportMoved && m_teleportTimer >= 0.5f)
        {
            m_teleportMoved = true;
            StopDoodadControl();
            AttachStop();
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
        }
        if (m_teleportTimer >= 1.5f)
        {
            if (ZoneSystem.instance && !ZoneSystem.instance.GetGroundHeight(m_teleportTargetPos, out _)) transform.position = m_teleportFromPos;
            m_teleporting = false;
        }
    }

    public bool IsTeleporting() => m_teleporting;
}

public class MonsterAI : MonoBehaviour
{
    private Character m_character;
    private GameObject m_follow;
    private Character m_targetCreature;
    private bool m_alerted;
    private Vector3 m_patrolPoint;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_patrolPoint = transform.position;
    }

    private void FixedUpdate() => UpdateAI(Time.fixedDeltaTime);

    /// <summary>Walks to the follow target, or back to the patrol point; a ridden creature is left to its rider.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (!m_character || m_character.IsDead()) return false;
        Sadle saddle = GetComponentInChildren<Sadle>(true);
        if (saddle && saddle.HaveValidUser()) return false;
        Vector3 goal = m_follow ? m_follow.transform.position : m_patrolPoint;
        Vector3 toGoal = goal - transform.position;
        toGoal.y = 0f;
        if (toGoal.magnitude > (m_follow ? 3f : 1f))
        {
            m_character.SetLookDir(toGoal);
            m_character.SetMoveDir(toGoal.normalized);
        }
        else
        {
            StopMoving();
        }
        return true;
    }

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }
    public void ResetPatrolPoint() => m_patrolPoint = transform.position;
    public Vector3 GetPatrolPoint() => m_patrolPoint;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alerted) => m_alerted = alerted;
    public Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character target) => m_targetCreature = target;
}

public class Tameable : MonoBehaviour, Interactable
{
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;
    public EffectList m_sootheEffect = new EffectList();
    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        SetSaddle(HaveSaddle());
    }

    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void Tame() { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, true); }
    public void SetText(string name) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, name); }
    public bool HaveSaddle() => m_saddle && m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddle);
    public string GetHoverName() => m_character ? m_character.GetHoverName() : name;

    /// <summary>A saddle item puts the saddle on a tamed creature that has none.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !m_saddleItem || !IsTamed() || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (!HaveSaddle()) m_nview.InvokeRPC("AddSaddle");
        return true;
    }

    private void RPC_AddSaddle(long sender)
    {
        if (HaveSaddle() || !m_saddle) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, true);
        m_nview.InvokeRPC("SetSaddle", true);
    }

    private void RPC_SetSaddle(long sender, bool enabled) => SetSaddle(enabled);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSaddle(bool enabled)
    {
        if (m_saddle) m_saddle.gameObject.SetActive(enabled);
    }

    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, false);
        m_nview.InvokeRPC("SetSaddle", false);
        SpawnSaddle(userPoint - transform.position);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSaddle(Vector3 flyDirection)
    {
        GameObject item = Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
        Rigidbody body = item.GetComponent<Rigidbody>();
        if (body) body.AddForce((Vector3.up + flyDirection.normalized) * m_dropItemVel, ForceMode.VelocityChange);
    }

    /// <summary>Toggles whether the creature follows the commanding player.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (!m_monsterAI) return;
        m_monsterAI.SetFollowTarget(m_monsterAI.GetFollowTarget() == user.gameObject ? null : user.gameObject);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt || !IsTamed()) return false;
        Command(user);
        return true;
    }
}

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    private enum Speed { Stop, Walk, Run }
    public const float UseDistance = 3f;
    public string m_hoverText = "$hud_saddle";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 1.5f);
    public float m_maxStamina = 100f, m_runStaminaDrain = 10f, m_staminaRegen = 2f, m_staminaRegenDelay = 2f;
    private Character m_character;
    private ZNetView m_nview;
    private Player m_rider;
    private Speed m_speed;
    private float m_stamina = -1f;
    private float m_staminaRegenTimer;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = GetComponentInParent<ZNetView>();
        if (m_stamina < 0f) m_stamina = m_maxStamina;
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
    }

    public Character GetCharacter() => m_character;
    public bool HaveValidUser() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_user) != 0L;
    public bool IsValid() => this;
    public string GetHoverText() => "[E] " + GetHoverName();
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_hoverText) : m_hoverText;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool repeat, bool alternate)
    {
        Player player = character as Player;
        if (repeat || !player || player.IsAttached() || !m_nview || !m_nview.IsValid() || !InUseDistance(character)) return false;
        m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
        return true;
    }

    /// <summary>Grants control when nobody else rides: the player is attached and steers this saddle.</summary>
    private void RPC_RequestControl(long sender, long userID)
    {
        long current = m_nview.GetZDO().GetLong(ZDOVars.s_user);
        Player player = Player.s_players.FirstOrDefault(p => p && p.GetZDOID().UserID == userID);
        if ((current != 0L && current != userID) || !player) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, userID);
        m_rider = player;
        m_speed = Speed.Stop;
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint ? m_attachPoint : transform, m_detachOffset);
    }

    private void RPC_ReleaseControl(long sender, long userID)
    {
        if (m_nview.GetZDO().GetLong(ZDOVars.s_user) != userID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        m_rider = null;
        if (m_character) m_character.SetMoveDir(Vector3.zero);
    }

    public void OnUseStop(Player player)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetZDOID().UserID);
        if (player.GetDoodadController() == (IDoodadController)this) player.StopDoodadControl();
        player.AttachStop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, (m_attachPoint ? m_attachPoint : transform).position) < UseDistance;

    /// <summary>
    /// Forward input sets walk (run with run held), back input stops; the mount keeps that pace with no
    /// input, turns toward the look direction and halts while blocking.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (!m_character) return false;
        if (moveDir.z > 0.1f || autoRun) m_speed = run || autoRun ? Speed.Run : Speed.Walk;
        else if (moveDir.z < -0.1f) m_speed = Speed.Stop;
        m_character.SetLookDir(new Vector3(lookDir.x, 0f, lookDir.z));
        bool moving = !block && m_speed != Speed.Stop;
        m_character.SetRun(moving && m_speed == Speed.Run && m_stamina > 0f);
        m_character.SetMoveDir(moving ? m_character.transform.forward : Vector3.zero);
        return true;
    }

    private void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) UpdateStamina(Time.fixedDeltaTime);
    }

    /// <summary>Running drains stamina and restarts the regen delay; once the delay is over, stamina regenerates.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_character && m_character.IsRunning())
        {
            SetStamina(Mathf.Max(0f, m_stamina - m_runStaminaDrain * dt));
            m_staminaRegenTimer = m_staminaRegenDelay;
        }
        else if (m_staminaRegenTimer <= 0f)
        {
            SetStamina(Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt));
        }
    }

    private void SetStamina(float stamina) => m_stamina = stamina;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetRiderSkill() => m_rider ? m_rider.GetSkillFactor(Skills.SkillType.Riding) : 0f;
}
