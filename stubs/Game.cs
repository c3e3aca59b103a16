// Stand-in for the game (global namespace), written from what src/ and the host example call. Its vanilla
// steps are plain: walking, jumping, a loaded hook fired by Attack, reloading, fall damage on landing, a
// projectile that spawns the hook where it hits, a hook that pulls and draws its line, and Break. The steps
// that src/Patches.cs joins are real methods, called in the game's order and kept from inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    private const float FallDamageHeight = 4, FallDamagePerMetre = 8;
    public static readonly int s_forwardSpeed = 1, s_sidewaySpeed = 2, s_turnSpeed = 3, s_onGround = 4, s_inWater = 5,
        s_flying = 6, s_encumbered = 7, s_slipping = 8, s_skating = 9, s_skatgliding = 10;
    public Rigidbody m_body;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public VisEquipment m_visEquipment;
    public GameObject m_visual;
    public SEMan m_seman;
    public Vector3 m_rootMotion, m_currentVel, m_lastPos, m_lazyPos, m_moveDir, m_lookDir = Vector3.forward;
    public float m_runSpeed = 7, m_airControl = 0.1f, m_turnSpeed = 300, m_jumpForce = 8, m_jumpForceForward = 2,
        m_jumpStaminaUsage = 10, m_jumpForceTiredFactor = 0.7f, m_lastGroundTouch, m_jumpTimer, m_health = 100, m_stamina = 100;
    private float m_maxAirAltitude, m_yaw;
    private bool m_dead;

    /// <summary>The physics tick: ground contact and landing, then the motion step, then the closing sync step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        UpdateGroundContact(dt);
        UpdateMotion(dt);
        SyncVelocity();
    }

    private void UpdateGroundContact(float dt)
    {
        float height = m_body.position.y;
        if (!m_body.m_groundContact) { m_lastGroundTouch += dt; m_maxAirAltitude = Math.Max(m_maxAirAltitude, height); return; }
        float fall = m_maxAirAltitude - height;
        if (m_lastGroundTouch > 0 && fall > FallDamageHeight)
        {
            float damage = (fall - FallDamageHeight) * FallDamagePerMetre;
            m_seman.ModifyFallDamage(damage, ref damage);
            Damage(damage);
        }
        m_lastGroundTouch = 0; m_maxAirAltitude = height;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        m_jumpTimer += dt;
        if (m_rootMotion != Vector3.zero) m_body.position += m_rootMotion;
        UpdateWalking(dt);
    }

    /// <summary>On the ground the movement buttons set the speed; in the air air control nudges it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        Vector3 velocity = m_body.linearVelocity;
        if (IsOnGround()) { velocity.x = m_moveDir.x * m_runSpeed; velocity.z = m_moveDir.z * m_runSpeed; }
        else velocity += m_moveDir * (m_runSpeed * m_airControl * dt);
        m_seman.ModifyWalkVelocity(ref velocity);
        m_body.linearVelocity = m_currentVel = velocity;
        float turn = UpdateRotation(m_turnSpeed, dt, true);
        UpdateEyeRotation();
        m_zanim.SetFloat(s_forwardSpeed, Vector3.Dot(velocity, transform.forward));
        m_zanim.SetFloat(s_turnSpeed, turn);
        m_zanim.SetBool(s_onGround, IsOnGround());
        m_lastPos = transform.position;
    }

    /// <summary>Closes the tick: the position others see follows the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncVelocity() { m_lazyPos = m_body.position; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (!IsOnGround() || m_jumpTimer < 0.2f) return;
        float force = HaveStamina(JumpStamina()) ? 1 : m_jumpForceTiredFactor;
        Vector3 velocity = m_body.linearVelocity + m_moveDir * (m_jumpForceForward * force);
        velocity.y = m_jumpForce * force;
        m_body.linearVelocity = velocity;
        ResetGroundContact(); m_lastGroundTouch = 1; m_jumpTimer = 0;
        m_zanim.SetTrigger("jump"); OnJump();
        RaiseSkill(Skills.SkillType.Jump, 1);
    }

    private float JumpStamina()
    {
        float stamina = m_jumpStaminaUsage * (1 - GetEquipmentMovementModifier() + GetEquipmentJumpStaminaModifier());
        m_seman.ModifyJumpStaminaUsage(stamina, ref stamina, true);
        return stamina * Game.m_moveStaminaRate;
    }

    /// <summary>What every jump costs.</summary>
    public void OnJump() { UseStamina(JumpStamina()); }

    /// <summary>
    /// Takes a plain amount and prints it; Valheim's Character.Damage takes a HitData.
    /// </summary>
    public void Damage(float damage)
    {
        if (m_dead || damage <= 0) return;
        m_health = Math.Max(0, m_health - damage);
        Console.WriteLine("[Game] " + gameObject.name + " takes " + damage.ToString("0.0") + " damage");
        if (m_health <= 0) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() { m_dead = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (Player.m_localPlayer == this) Player.m_localPlayer = null; }

    public float UpdateRotation(float turnSpeed, float dt, bool smooth)
    {
        if (new Vector3(m_lookDir.x, 0, m_lookDir.z).magnitude < 1e-4f) return 0;
        float target = (float)(Math.Atan2(m_lookDir.x, m_lookDir.z) * 180 / Math.PI);
        float delta = ((target - m_yaw) % 360 + 540) % 360 - 180;
        float turn = Math.Max(-turnSpeed * dt, Math.Min(turnSpeed * dt, delta));
        m_yaw += turn;
        transform.rotation = Quaternion.AngleAxis(m_yaw, Vector3.up);
        return turn / dt;
    }
    public void UpdateEyeRotation() { if (m_visual) m_visual.transform.rotation = transform.rotation; }
    public void ResetGroundContact() { m_body.m_groundContact = false; }
    /// <summary>Friction is not simulated here.</summary>
    public void UpdateBodyFriction() { }
    public bool IsOnGround() => m_lastGroundTouch < 0.1f;
    public bool IsDead() => m_dead;
    public float GetHealth() => m_health;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) { m_stamina = Math.Max(0, m_stamina - amount); }
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetAimDir(Vector3 from) => m_lookDir.normalized;
    public GameObject GetVisual() => m_visual;
    public bool TakeInput() => !m_dead;
    // This world has no water, ships, mounts, chairs to attach to, cutscenes, armour, dodging or stagger.
    public bool InWater() => false;
    public bool IsSwimming() => false;
    public bool IsAttached() => false;
    public bool IsAttachedToShip() => false;
    public bool IsRiding() => false;
    public bool IsDebugFlying() => false;
    public bool InIntro() => false;
    public bool InCutscene() => false;
    public bool IsKnockedBack() => false;
    public bool IsStaggering() => false;
    public bool InDodge() => false;
    public bool IsEncumbered() => false;
    public float GetEquipmentMovementModifier() => 0;
    public float GetEquipmentJumpStaminaModifier() => 0;
    public virtual void RaiseSkill(Skills.SkillType skill, float value) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Inventory m_inventory = new Inventory();
    public Skills m_skills = new Skills();
    public ItemDrop.ItemData m_rightItem, m_weaponLoaded;
    public float m_grappling, m_reloadTime = 2;
    public bool m_sitting;
    private float m_reloadTimer;
    private Vector3? m_teleportTarget;

    /// <summary>The frame update: teleport, input (movement, Jump, Attack), then weapon loading.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_grappling = Math.Max(0, m_grappling - Time.deltaTime);
        if (m_teleportTarget.HasValue)
        { m_body.position = m_teleportTarget.Value; m_body.linearVelocity = Vector3.zero; m_teleportTarget = null; }
        if (this == m_localPlayer && TakeInput())
        {
            Vector3 forward = new Vector3(m_lookDir.x, 0, m_lookDir.z).normalized, right = new Vector3(forward.z, 0, -forward.x);
            m_moveDir = (forward * (Button("Forward") - Button("Backward")) + right * (Button("Right") - Button("Left"))).normalized;
            if (ZInput.GetButtonDown("Jump")) Jump();
            if (ZInput.GetButtonDown("Attack")) StartAttack();
        }
        UpdateWeaponLoading(GetCurrentWeapon(), Time.deltaTime);
    }

    private static float Button(string name) => ZInput.GetButton(name) ? 1 : 0;

    private void StartAttack()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || (weapon.m_shared.m_attack.m_requiresReload && m_weaponLoaded != weapon)) return;
        Attack attack = weapon.m_shared.m_attack.Clone();
        attack.m_character = this; attack.m_body = m_body; attack.m_zanim = m_zanim; attack.m_animEvent = m_animEvent;
        attack.m_visEquipment = m_visEquipment; attack.m_weapon = weapon;
        float stamina = attack.GetAttackStamina();
        if (!HaveStamina(stamina)) { Hud.instance?.StaminaBarEmptyFlash(); return; }
        UseStamina(stamina);
        attack.FireProjectileBurst();
        if (weapon.m_shared.m_attack.m_requiresReload) ResetLoadedWeapon();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon) return;
        m_reloadTimer += dt;
        if (m_reloadTimer >= m_reloadTime) SetWeaponLoaded(weapon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportTo(Vector3 position) { m_teleportTarget = position; }

    public bool IsTeleporting() => m_teleportTarget.HasValue;
    public bool IsSitting() => m_sitting;
    public bool InPlaceMode() => false;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) { m_weaponLoaded = weapon; m_reloadTimer = 0; }
    public void ResetLoadedWeapon() { m_weaponLoaded = null; m_reloadTimer = 0; }
    public void CancelReloadAction() { m_reloadTimer = 0; }
    public override void RaiseSkill(Skills.SkillType skill, float value) { m_skills.RaiseSkill(skill, value); }
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
}

public sealed class Skills
{
    public enum SkillType { Jump = 100 }
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0;
    public float GetSkillFactor(SkillType skill) => GetLevel(skill) / 100;
    /// <summary>
    /// Adds the value straight to the level, capped at 100; Valheim's skills gather experience
    /// toward each next level.
    /// </summary>
    public void RaiseSkill(SkillType skill, float value) { m_levels[skill] = Math.Min(100, GetLevel(skill) + value); }
}

public sealed class GrapplingPoint : MonoBehaviour
{
    public enum GrapplingMethod { Rope, Pull }
    private const float PullSpeed = 12, BreakSeconds = 0.5f;
    public static GrapplingPoint m_localGrappler;
    public GrapplingMethod Method;
    public Character m_character;
    public ZNetView m_nview;
    public LineRenderer m_lineRenderer;
    public Animator m_anim;
    public SE_Stats m_se;
    public ItemDrop m_equipCheck;
    public Transform m_attachPoint;
    public bool m_secondary;
    public float m_maxLength, m_closeBreakDist, m_ttlSE, m_time, m_lastDist, m_breakingTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_lineRenderer = GetComponent<LineRenderer>();
        m_anim = GetComponent<Animator>(); m_equipCheck = GetComponent<ItemDrop>();
        if (m_se) m_se = Instantiate(m_se);
    }

    /// <summary>Attaches the hook for its shooter, whose earlier hook breaks.</summary>
    public void Setup(Character owner)
    {
        if (owner == Player.m_localPlayer && m_localGrappler) m_localGrappler.Break(false);
        m_character = owner; m_attachPoint = transform;
        if (m_se) { m_se.m_ttl = 0; owner.m_seman.AddStatusEffect(m_se); }
        if (owner == Player.m_localPlayer) m_localGrappler = this;
    }

    /// <summary>The vanilla frame update: draws the line and pulls the shooter, breaking when too far or too close.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_character) { Break(false); return; }
        UpdateLinePosition();
        Vector3 offset = transform.position - m_character.m_body.position;
        float distance = m_lastDist = offset.magnitude;
        m_time += Time.deltaTime;
        m_breakingTime = distance > m_maxLength ? m_breakingTime + Time.deltaTime : 0;
        if (m_breakingTime > BreakSeconds || distance < m_closeBreakDist) { Break(false); return; }
        if (m_anim) m_anim.SetBool("grappling", true);
        if (m_character is Player player) player.m_grappling = 0.2f;
        m_character.m_body.linearVelocity = offset / distance * PullSpeed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(bool released)
    {
        if (m_se) { m_se.ResetTime(); m_se.m_ttl = m_ttlSE; }
        m_lineRenderer.enabled = false;
        Destroy(gameObject);
    }

    private void OnDestroy() { if (m_localGrappler == this) m_localGrappler = null; }

    public void UpdateLinePosition()
    {
        if (!m_character) return;
        m_lineRenderer.SetPosition(0, m_character.m_body.position + Vector3.up);
        m_lineRenderer.SetPosition(1, transform.position);
    }

    public bool CanAttach(GameObject target) => target && target.GetComponent<Character>() == null;
}

public sealed class Projectile : MonoBehaviour
{
    private readonly RaycastHit[] m_hits = new RaycastHit[8];
    public Character m_owner;
    public GameObject m_spawnOnHit;
    public float m_ttl, m_gravity, m_drag;
    public Vector3 m_vel;
    private float m_age;

    /// <summary>Flight: gravity and drag, then one ray along the step; the first hit ends it.</summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_age > m_ttl) { Destroy(gameObject); return; }
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * (m_vel.magnitude * m_drag * dt);
        Vector3 step = m_vel * dt;
        int count = Physics.RaycastNonAlloc(transform.position, step.normalized, m_hits, step.magnitude, ~0);
        RaycastHit? nearest = null;
        for (int i = 0; i < count; i++)
            if (m_hits[i].collider.GetComponentInParent<Character>() != m_owner && (!nearest.HasValue || m_hits[i].distance < nearest.Value.distance))
                nearest = m_hits[i];
        if (nearest.HasValue) OnHit(nearest.Value.collider, nearest.Value.point);
        else transform.position += step;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject target = FindHitObject(collider);
        GrapplingPoint hook = m_spawnOnHit ? m_spawnOnHit.GetComponent<GrapplingPoint>() : null;
        if (hook && hook.CanAttach(target) && m_owner)
            Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity).GetComponent<GrapplingPoint>().Setup(m_owner);
        Destroy(gameObject);
    }

    public static GameObject FindHitObject(Collider collider) => collider ? collider.gameObject : null;
}

public sealed class Attack
{
    public enum AttackType { Horizontal, Projectile }
    public AttackType m_attackType;
    public GameObject m_attackProjectile;
    public bool m_requiresReload, m_perBurstResourceUsage;
    public string m_attackOriginJoint = "";
    public float m_attackStamina, m_attackHeight, m_attackRange, m_attackOffset, m_launchAngle, m_projectileVel, m_attackDrawPercentage;
    public Character m_character;
    public BaseAI m_baseAI;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    /// <summary>Launches the projectile from the attack origin along the character's aim.</summary>
    public void FireProjectileBurst()
    {
        Transform body = m_character.transform;
        Transform joint = m_attackOriginJoint.Length > 0 && m_character.GetVisual()
            ? Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint) : null;
        if (!joint) joint = body;
        Vector3 position = joint.position + body.up * m_attackHeight + body.forward * m_attackRange + body.right * m_attackOffset;
        Vector3 direction = m_character.GetAimDir(position);
        if (m_launchAngle != 0) direction = Quaternion.AngleAxis(m_launchAngle, Vector3.Cross(Vector3.up, direction)) * direction;
        Projectile projectile = Object.Instantiate(m_attackProjectile, position, Quaternion.identity).GetComponent<Projectile>();
        projectile.m_owner = m_character; projectile.m_vel = direction * m_projectileVel;
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData;
    public sealed class ItemData { public SharedData m_shared; }
    public sealed class SharedData { public string m_name; public Attack m_attack; }
}

public sealed class Inventory { public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>(); }

/// <summary>
/// Derives straight from Object; Valheim's SE_Stats derives from StatusEffect, a ScriptableObject.
/// </summary>
public sealed class SE_Stats : Object
{
    public float m_ttl, m_time, m_maxMaxFallSpeed;
    public void ResetTime() { m_time = 0; }
}

public sealed class SEMan
{
    private readonly List<SE_Stats> m_statusEffects = new List<SE_Stats>();
    public Character m_character;
    public SEMan(Character character) { m_character = character; }
    public void AddStatusEffect(SE_Stats effect) { if (!m_statusEffects.Contains(effect)) m_statusEffects.Add(effect); }
    /// <summary>Ages the effects; one with a ttl ends when it runs out.</summary>
    public void Update(float dt)
    {
        foreach (SE_Stats effect in m_statusEffects) effect.m_time += dt;
        m_statusEffects.RemoveAll(effect => !effect || (effect.m_ttl > 0 && effect.m_time >= effect.m_ttl));
    }
    /// <summary>An effect's fall cap, above zero, limits the falling speed.</summary>
    public void ModifyWalkVelocity(ref Vector3 velocity)
    {
        foreach (SE_Stats effect in m_statusEffects)
            if (effect.m_maxMaxFallSpeed > 0 && velocity.y < -effect.m_maxMaxFallSpeed) velocity.y = -effect.m_maxMaxFallSpeed;
    }
    // No effect in this world changes jumps or fall damage; the limits still hold.
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero)
    { if (minZero && staminaUse < 0) staminaUse = 0; }
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage) { damage = Math.Max(0, damage); }
}

public sealed class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public sealed class EffectData { public GameObject m_prefab; public bool m_enabled; }
    public List<GameObject> Create(Vector3 position, Quaternion rotation)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab)
            {
                created.Add(Object.Instantiate(effect.m_prefab, position, rotation));
                Console.WriteLine("[Game] effect " + effect.m_prefab.name + " at " + position);
            }
        return created;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    public bool m_owner = true;
    /// <summary>
    /// True while the component exists; Valheim's IsValid checks the view's ZDO.
    /// </summary>
    public bool IsValid() => this;
    public bool IsOwner() => m_owner;
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab && prefab.name == name);
    /// <summary>
    /// A plain local destroy; Valheim's ZNetScene.Destroy also removes the object's network data.
    /// </summary>
    public void Destroy(GameObject go) { Object.Destroy(go); }
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_tempFov;
    public void ResetTempFOV() { m_tempFov = 0; }
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public Image m_crosshair;
    public int m_staminaFlashes;

    private void Update() { UpdateCrosshair(Player.m_localPlayer, 0); }

    /// <summary>The crosshair shows while the local player lives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    { if (m_crosshair) m_crosshair.color = new Color(1, 1, 1, player && !player.IsDead() ? 1 : 0); }

    public void StaminaBarEmptyFlash() { m_staminaFlashes++; Console.WriteLine("[Hud] stamina bar flashes"); }
}

public sealed class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    public string m_trigger;
    public void SetTrigger(string name) { m_trigger = name; }
    public void SetFloat(int hash, float value) { m_floats[hash] = value; }
    public void SetBool(int hash, bool value) { m_bools[hash] = value; }
}

public sealed class CharacterAnimEvent : MonoBehaviour { }
public sealed class VisEquipment : MonoBehaviour { }
public sealed class BaseAI : MonoBehaviour { }

public static class Game { public static float m_moveStaminaRate = 1; }

/// <summary>Buttons and keys as the host sets them: held from the next frame on; a press is down for one frame.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, (int from, int to)> s_buttons = new Dictionary<string, (int, int)>();
    public static void Hold(string name) { s_buttons[name] = (Time.frameCount + 1, int.MaxValue); }
    public static void Release(string name) { if (s_buttons.TryGetValue(name, out var b)) s_buttons[name] = (b.from, Time.frameCount); }
    public static void Press(string name) { s_buttons[name] = (Time.frameCount + 1, Time.frameCount + 1); }
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var b) && b.from <= Time.frameCount && Time.frameCount <= b.to;
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var b) && b.from == Time.frameCount;
    public static bool GetKeyDown(KeyCode key) => GetButtonDown(key.ToString());
    /// <summary>There is no gamepad here.</summary>
    public static Vector2 GetJoyLeftStick() => Vector2.zero;
}

public static class Utils
{
    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent.m_children)
        {
            if (child.gameObject.name == name) return child;
            Transform found = FindChild(child, name);
            if (found) return found;
        }
        return null;
    }
}
