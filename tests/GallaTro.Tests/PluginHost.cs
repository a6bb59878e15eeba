// Plays the game's part for the tests: loads the plugin once per run as the mod loader does, with
// its config file in a temporary folder, and gives every test a cleared scene, default settings
// and a small arena to build on.
using System;
using System.IO;
using BepInEx;
using GallaTro;
using GallaTro.Config;
using Photon.Pun;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GallaTro.Tests
{
    public abstract class PluginTest
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "gallatro-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigFile => Path.Combine(ConfigDir, GallaTroPlugin.ModId + ".cfg");
        private static GallaTroPlugin _plugin;

        protected PluginTest()
        {
            if (_plugin == null)
            {
                Paths.ConfigPath = ConfigDir;
                var loader = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(loader);
                _plugin = loader.AddComponent<GallaTroPlugin>();
                Frame.Step();
            }
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.InRoom = false;
            PhotonNetwork.IsMasterClient = false;
            Frame.ClearScene();
            GallaTroConfig.ApplyPreset("Balanced");
            GallaTroConfig.EnableSandboxHotkeysEntry.Value = true;
            GallaTroConfig.SfxVolumeEntry.Value = 65f;
            foreach (var e in GallaTroConfig.RelicEnabledEntries) e.Value = true;
            foreach (var e in GallaTroConfig.ShrineEnabledEntries) e.Value = true;
            GallaTroConfig.LoadLocalIntoActive();
            GameModeManager.TriggerHook(GameModeHooks.HookGameEnd);
            Frame.Step();
            NetworkingManager.Sent.Clear();
        }

        /// <summary>The arena: a camera, a floor at y = -8, the game's managers with a battle on.</summary>
        protected static void Arena()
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

        protected static BoxCollider2D Wall(string name, Vector2 center, Vector2 size)
        {
            var go = new GameObject(name);
            go.transform.position = center;
            var box = go.AddComponent<BoxCollider2D>();
            box.size = size;
            return box;
        }

        /// <summary>A living player with the game's components, standing at pos.</summary>
        protected static Player AddPlayer(int id, int team, Vector2 pos)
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

        /// <summary>The object named name under parent, at any depth.</summary>
        protected static GameObject Find(GameObject parent, string name)
        {
            for (int i = 0; i < parent.transform.childCount; i++)
            {
                var child = parent.transform.GetChild(i).gameObject;
                if (child.name == name) return child;
                var found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The player fires: a bullet goes through the game's BulletInit.</summary>
        protected static ProjectileHit Fire(Player p)
        {
            var bullet = new GameObject("Bullet");
            bullet.transform.position = p.transform.position;
            var hit = bullet.AddComponent<ProjectileHit>();
            bullet.AddComponent<MoveTransform>();
            p.data.weaponHandler.gun.BulletInit(bullet);
            return hit;
        }

        /// <summary>The bullet strikes the collider at point.</summary>
        protected static void Strike(ProjectileHit bullet, Collider2D target, Vector2 point)
            => bullet.Hit(new HitInfo { collider = target, point = point, normal = Vector2.up });
    }
}
