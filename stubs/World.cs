// Stand-in for the game's content and scene, for the host example and the tests: the prefabs that
// ZNetScene holds (the grappling hook item's projectile and hook, and vfx_HitSparks), a ground box, the
// HUD with its crosshair, the camera, the local player and anchor boxes. Plain values.
using UnityEngine;
using UnityEngine.UI;

public static class World
{
    public const string HookName = "$item_graplinghook";
    private static GameObject s_sparks, s_projectile, s_hook;
    public static ItemDrop.SharedData HookItem { get; private set; }

    /// <summary>Loads the scene: the prefab list, the ground, the HUD and the camera. Prefabs are made once and kept.</summary>
    public static void Load()
    {
        if (!s_hook) MakePrefabs();
        ZNetScene.instance = new GameObject("_NetScene").AddComponent<ZNetScene>();
        ZNetScene.instance.m_prefabs.AddRange(new[] { s_sparks, s_projectile, s_hook });
        Box(new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400)).name = "Ground";
        Hud.instance = new GameObject("Hud").AddComponent<Hud>();
        Hud.instance.m_crosshair = new GameObject("Crosshair", typeof(RectTransform)).AddComponent<Image>();
        Hud.instance.m_crosshair.transform.SetParent(Hud.instance.transform, false);
        GameCamera.instance = new GameObject("Camera").AddComponent<GameCamera>();
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        return prefab;
    }

    private static void MakePrefabs()
    {
        s_sparks = Prefab("vfx_HitSparks");
        s_hook = Prefab("GrapplingHook_point");
        s_hook.AddComponent<ZNetView>();
        s_hook.AddComponent<LineRenderer>();
        s_hook.AddComponent<Animator>();
        HookItem = new ItemDrop.SharedData { m_name = HookName };
        s_hook.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_shared = HookItem };
        GrapplingPoint point = s_hook.AddComponent<GrapplingPoint>();
        point.Method = GrapplingPoint.GrapplingMethod.Rope;
        point.m_se = new SE_Stats { name = "SE_Grappling", m_maxMaxFallSpeed = 5 };
        point.m_maxLength = 40; point.m_closeBreakDist = 1.5f; point.m_ttlSE = 1;
        s_projectile = Prefab("GrapplingHook_projectile");
        Projectile projectile = s_projectile.AddComponent<Projectile>();
        projectile.m_spawnOnHit = s_hook;
        projectile.m_ttl = 2; projectile.m_gravity = 5; projectile.m_drag = 0.002f;
        HookItem.m_attack = new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackProjectile = s_projectile, m_requiresReload = true,
            m_attackOriginJoint = "AttackOrigin", m_attackStamina = 10, m_projectileVel = 60
        };
    }

    /// <summary>A static box collider, such as the ground or an anchor.</summary>
    public static GameObject Box(Vector3 position, Vector3 size)
    {
        var box = new GameObject("Anchor");
        box.transform.position = position;
        box.AddComponent<Collider>().size = size;
        return box;
    }

    /// <summary>The local player standing at the position, carrying the hook in hand, loaded.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        go.AddComponent<Collider>().size = new Vector3(0.6f, 1.8f, 0.6f);
        go.GetComponent<Collider>().center = new Vector3(0, 0.9f, 0);
        Player player = go.AddComponent<Player>();
        player.m_body = go.AddComponent<Rigidbody>();
        player.m_nview = go.AddComponent<ZNetView>();
        player.m_zanim = go.AddComponent<ZSyncAnimation>();
        player.m_animEvent = go.AddComponent<CharacterAnimEvent>();
        player.m_visEquipment = go.AddComponent<VisEquipment>();
        player.m_seman = new SEMan(player);
        player.m_visual = new GameObject("Visual");
        player.m_visual.transform.SetParent(go.transform, false);
        var origin = new GameObject("AttackOrigin");
        origin.transform.SetParent(player.m_visual.transform, false);
        origin.transform.localPosition = new Vector3(0, 1.5f, 0.3f);
        var hook = new ItemDrop.ItemData { m_shared = HookItem };
        player.m_inventory.m_inventory.Add(hook);
        player.m_rightItem = player.m_weaponLoaded = hook;
        Player.m_localPlayer = player;
        return player;
    }
}
