/*
 * Plugin entry point. Awake binds the config and applies every Harmony patch in the assembly.
 * Start then builds the cached procedural sprites and audio before it creates the HUD, the drop
 * manager and the menu. It also wires two network hooks: host settings are broadcast during the
 * handshake, and manager state is reset on leaving a room.
 */
using BepInEx;
using HarmonyLib;
using GallaTro.Assets;
using GallaTro.Compat;
using GallaTro.Config;
using GallaTro.Core;
using GallaTro.UI;
using UnboundLib;
using UnityEngine;

namespace GallaTro
{
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(ModId, ModName, ModVersion)]
    [BepInProcess("Rounds.exe")]
    public class GallaTroPlugin : BaseUnityPlugin
    {
        public const string ModId = "com.sellefen.gallatro";
        public const string ModName = "GallaTro";
        public const string ModVersion = "1.0.0";

        internal static GallaTroPlugin Instance { get; private set; }

        private HarmonyLib.Harmony _harmony;

        private void Awake()
        {
            Instance = this;

            RoundsCompat.EnsureInitialized();
            GallaTroConfig.Bind(Config);

            _harmony = new HarmonyLib.Harmony(ModId);
            _harmony.PatchAll(typeof(GallaTroPlugin).Assembly);

            Logger.LogInfo($"{ModName} v{ModVersion} initialized.");
        }

        private void Start()
        {
            // Pre-build cached assets before the HUD and manager are created.
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();

            GallaTroHud.EnsureCreated();
            GallaTroManager.EnsureCreated();
            GallaTroMenu.Register();

            // UnboundLib runs this callback during its handshake, so the host's current settings
            // are sent then.
            Unbound.RegisterHandshake(ModId, () => GallaTroConfig.BroadcastHostSettings());
            // The null check covers leaving a room before the manager exists or after it is gone.
            Unbound.OnLeftRoom += () => { if (GallaTroManager.Instance != null) GallaTroManager.Instance.OnLeftRoomReset(); };
        }
    }
}
