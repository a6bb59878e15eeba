/*
 * Checks what loading the plugin leaves behind: 29 config keys, patches on four game methods, the
 * HUD and manager singletons, procedural assets and the settings menu. It ends by running the
 * handshake, which must send exactly one config-sync message.
 */
using System.IO;
using System.Linq;
using GallaTro.Assets;
using GallaTro.Config;
using GallaTro.Core;
using GallaTro.UI;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using Xunit;

namespace GallaTro.Tests
{
    public class PluginStartTests : PluginTest
    {
        [Fact]
        public void StartBindsSettingsPatchesGameBuildsAssetsAndRegistersHooks()
        {
            // Every line with " = " in the config file is one key: 12 general settings, 12 relic
            // toggles and 5 shrine toggles.
            string[] keys = File.ReadAllLines(ConfigFile).Where(l => l.Contains(" = ")).Select(l => l.Split(" = ")[0]).ToArray();
            Assert.Equal(12 + 12 + 5, keys.Length);
            // A relic toggle key is "Enable_" followed by a RelicType name; shrine keys use
            // ShrineType names.
            Assert.Equal(12, keys.Count(k => k.StartsWith("Enable_") && System.Enum.TryParse<RelicType>(k.Substring(7), out _)));
            Assert.Equal(5, keys.Count(k => k.StartsWith("Enable_") && System.Enum.TryParse<ShrineType>(k.Substring(7), out _)));

            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("HealthHandler.DoDamage", patched);
            Assert.Contains("Block.RPCA_DoBlock", patched);
            Assert.Contains("Gun.BulletInit", patched);
            Assert.Contains("CharacterData.TouchGround", patched);

            Assert.NotNull(GallaTroHud.Instance);
            Assert.NotNull(GallaTroManager.Instance);
            Assert.NotNull(ProceduralSprites.Shard);
            Assert.NotNull(ProceduralAudio.DroneZap);
            Assert.NotNull(Find(Find(Unbound.ModOptions, "GallaTro Menu"), "GALLATRO SETTINGS"));

            Unbound.RunHandshake();
            var sent = Assert.Single(NetworkingManager.Sent);
            Assert.Equal("RPC_SyncConfig", sent.method);
            // The single RPC_SyncConfig message carries the active drop interval as argument 2.
            Assert.Equal(GallaTroConfig.DropInterval, (float)sent.args[2]);
        }
    }
}
