// The host's part shared by the example and the tests: loads the plugin as the mod loader does
// and builds a small arena with the game's managers and players.
using BepInEx;
using GallaTro;
using UnityEngine;

public static class HostArena
{
    /// <summary>The mod loader: a GameObject kept across scene clears, the plugin added, a frame.</summary>
    public static GallaTroPlugin LoadPlugin(string configDir)
    {
        Paths.ConfigPath = configDir;
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        var plugin = loader.AddComponent<GallaTroPlugin>();
        Frame.Step();
        return plugin;
    }

    /// <summary>A camera with orthographic size 18 at the origin, a floor at y = -8 and the game's managers with a battle on.</summary>
    public static void Build()
    {
        var cam = new GameObject("MainCamera");
        cam.transform.position = new Vector3(0f, 0f, -10f);
        cam.AddComponent<MainCam>().cam = cam.AddComponent<Camera>();
        MainCam.instance.cam.orthographicSize = 18f;
        Wall("Floor", new Vector2(0f, -8f), new Vector2(60f, 2f));
        new GameObject("PlayerManager").AddComponent<PlayerManager>();
        new GameObject("GameManager").AddComponent<GameManager>().battleOngoing = true;
        new GameObject("CardChoice").AddComponent<CardChoice>();
        new GameObject("CardChoiceVisuals").AddComponent<CardChoiceVisuals>();
    }

    public static BoxCollider2D Wall(string name, Vector2 center, Vector2 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider2D>();
        box.size = size;
        return box;
    }

    /// <summary>A living player with the game's components, standing at pos.</summary>
    public static Player AddPlayer(int id, int team, Vector2 pos)
    {
        var go = new GameObject("Player" + id);
        go.transform.position = pos;
        go.AddComponent<CircleCollider2D>();
        var p = go.AddComponent<Player>();
        p.playerID = id;
        p.teamID = team;
        var d = p.data = go.AddComponent<CharacterData>();
        d.player = p;
        d.healthHandler = go.AddComponent<HealthHandler>();
        d.playerVel = go.AddComponent<PlayerVelocity>();
        d.stats = go.AddComponent<CharacterStatModifiers>();
        d.block = go.AddComponent<Block>();
        d.stunHandler = go.AddComponent<StunHandler>();
        go.AddComponent<Gravity>();
        var gunGo = new GameObject("Gun");
        gunGo.transform.SetParent(go.transform, false);
        var gun = gunGo.AddComponent<Gun>();
        gun.player = p;
        gunGo.AddComponent<GunAmmo>();
        d.weaponHandler = go.AddComponent<WeaponHandler>();
        d.weaponHandler.gun = gun;
        PlayerManager.instance.players.Add(p);
        return p;
    }

    /// <summary>The player fires: a bullet goes through the game's BulletInit.</summary>
    public static ProjectileHit Fire(Player p)
    {
        var bullet = new GameObject("Bullet");
        bullet.transform.position = p.transform.position;
        var hit = bullet.AddComponent<ProjectileHit>();
        bullet.AddComponent<MoveTransform>();
        p.data.weaponHandler.gun.BulletInit(bullet);
        return hit;
    }
}
