// Plays the game's part for the tests: loads the plugin once per run as the mod loader does, with
// its config file in a temporary folder, and gives every test a cleared scene, default settings
// and a small arena to build on.
using System;
using System.IO;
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
            if (_plugin == null) _plugin = HostArena.LoadPlugin(ConfigDir);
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
        protected static void Arena() => HostArena.Build();
        protected static BoxCollider2D Wall(string name, Vector2 center, Vector2 size) => HostArena.Wall(name, center, size);
        protected static Player AddPlayer(int id, int team, Vector2 pos) => HostArena.AddPlayer(id, team, pos);
        protected static ProjectileHit Fire(Player p) => HostArena.Fire(p);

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

        /// <summary>The bullet strikes the collider at point.</summary>
        protected static void Strike(ProjectileHit bullet, Collider2D target, Vector2 point)
            => bullet.Hit(new HitInfo { collider = target, point = point, normal = Vector2.up });
    }
}
