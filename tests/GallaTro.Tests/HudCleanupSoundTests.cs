/*
 * These tests check the HUD's toast banner and relic badges, the cleanup done by game hooks and by
 * leaving a room, and the generated sound clips. They drive the mod by calling its RPC handlers
 * directly through NetworkingManager.RPC and read the HUD back from its child objects by name.
 * Stats() flattens a player's gun and character numbers into one string. Comparing it with the
 * value taken beforehand shows whether every relic and blessing effect was undone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GallaTro.Assets;
using GallaTro.Config;
using GallaTro.Core;
using GallaTro.UI;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GallaTro.Tests
{
    public class HudCleanupSoundTests : PluginTest
    {
        private static GameObject Banner => Find(GallaTroHud.Instance.gameObject, "ToastBanner");
        private static string Title => Find(Banner, "Title").GetComponent<Text>().text;
        private static string Sub => Find(Banner, "Sub").GetComponent<Text>().text;
        private static float Alpha => Banner.GetComponent<CanvasGroup>().alpha;

        /// <summary>The badges a player sees: label, detail and the fill bar's right anchor.</summary>
        private static List<(string label, string detail, float fill)> Badges()
        {
            var slots = Find(GallaTroHud.Instance.gameObject, "ActiveBadges").transform;
            var result = new List<(string, string, float)>();
            for (int i = 0; i < slots.childCount; i++)
            {
                var s = slots.GetChild(i).gameObject;
                // Unused badge slots stay in the hierarchy but are inactive. Skipping them leaves
                // only the shown badges, in slot order.
                if (!s.activeInHierarchy) continue;
                // The fill bar's anchorMax.x is its filled fraction, for example 0.75 with three
                // of four charges left.
                result.Add((Find(s, "Label").GetComponent<Text>().text, Find(s, "Sub").GetComponent<Text>().text,
                    ((RectTransform)Find(s, "FillBar").transform).anchorMax.x));
            }
            return result;
        }

        /// <summary>
        /// Claims a relic without any drop or orb. The first argument is 900 plus the player id,
        /// and the last is the player id.
        /// </summary>
        private static void Claim(RelicType relic, int playerId)
            => NetworkingManager.RPC(typeof(GallaTroManager), "RPC_ClaimRelicOrb", 900 + playerId, (int)relic, playerId);

        private static void Bless(ShrineType shrine, int playerId)
            => NetworkingManager.RPC(typeof(GallaTroManager), "RPC_ActivateShrine", 800 + playerId, (int)shrine, playerId);

        /// <summary>
        /// Counts only root objects, so parts nested under a drop do not add to the count.
        /// </summary>
        private static int Count(string prefix)
            => Object.FindObjectsOfType<Transform>().Count(t => t.parent == null && t.name.StartsWith(prefix));

        private static string Stats(Player p)
        {
            var g = p.data.weaponHandler.gun;
            // Values print to three decimals, so undoing an effect must restore each number to
            // that precision for two strings to match.
            return $"{g.attackSpeed:0.###} {g.projectileSpeed:0.###} {g.damage:0.###} {g.reflects} {g.numberOfProjectiles} {g.dmgMOnBounce:0.###} " +
                $"{p.data.stats.movementSpeed:0.###} {p.data.stats.lifeSteal:0.###} {p.data.jumps} {p.data.block.cdMultiplier:0.###} {p.GetComponent<Gravity>().gravityForce:0.###}";
        }

        [Fact]
        public void ToastFadesInAndOutOnUnscaledTimeAndTheNewestWins()
        {
            Arena();
            AddPlayer(0, 0, new Vector2(-6f, -6f));
            AddPlayer(1, 1, new Vector2(6f, -6f));
            Claim(RelicType.OverdriveCore, 0);
            Assert.Equal("P1 CLAIMED OVERDRIVE CORE!", Title);
            Assert.Equal(GallaTroCatalog.GetRelic(RelicType.OverdriveCore).Description, Sub);

            // With game time frozen, the banner still animates while the relic's timer stands
            // still.
            Time.timeScale = 0f;
            try
            {
                Frame.Step(0.08f);
                // At 0.08 s, alpha is 0.5 and the banner sits at y −78 on its way in.
                Assert.Equal(0.5f, Alpha, 3);
                Assert.Equal(-78f, ((RectTransform)Banner.transform).anchoredPosition.y, 2);
                Frame.Step(0.1f);
                Frame.Run(1.5f);
                Assert.Equal(1f, Alpha);
                // The game's clock stood still: the relic's own timer did not move.
                Assert.Equal("8.0s remaining", Badges().Single().detail);

                // A new toast replaces the shown one at once and restarts the fade-in.
                Bless(ShrineType.Rebirth, 1);
                Assert.Equal("P2 INVOKED SHRINE OF REBIRTH!", Title);
                Assert.Equal(GallaTroCatalog.GetShrine(ShrineType.Rebirth).Description, Sub);
                Frame.Step(0.08f);
                Assert.Equal(0.5f, Alpha, 3);
                Frame.Step(2.52f);
                // At 2.6 s, alpha is 0.2 / 0.35 ≈ 0.571, which is 0.15 s into a 0.35 s fade-out.
                // It reaches 0 by 2.85 s and stays there.
                Assert.Equal(0.2f / 0.35f, Alpha, 3);
                Frame.Step(0.25f);
                Assert.Equal(0f, Alpha);
                Frame.Step();
                Assert.Equal(0f, Alpha);
            }
            finally
            {
                // The time scale is restored even if an assertion fails, so later tests don't run
                // frozen.
                Time.timeScale = 1f;
            }
        }

        [Fact]
        public void BadgesShowUpToFourPlayersRelicsAndBlessingsAndGoWithThem()
        {
            Arena();
            var players = Enumerable.Range(0, 5).Select(i => AddPlayer(i, i % 2, new Vector2(-20f + i * 10f, -6f))).ToArray();
            var view = players[0].gameObject.AddComponent<PhotonView>();
            // A Photon owner with a nickname makes player 0's badge show that name instead of P1.
            view.Owner = new Photon.Realtime.Player { NickName = "Ann" };
            players[0].data.view = view;

            Claim(RelicType.ChainLightning, 0);
            Bless(ShrineType.Blood, 1);
            Claim(RelicType.OverdriveCore, 2);
            Bless(ShrineType.Rebirth, 3);
            Claim(RelicType.JuggernautAegis, 4);
            Frame.Step();
            // Five players have effects but only four badges appear, taken in claim order.
            var b = Badges();
            Assert.Equal(4, b.Count);
            Assert.Equal(("Ann • ARC COIL", "4 / 4 charges", 1f), b[0]);
            Assert.Equal(("P2 • BLOOD PACT", "+85% DMG & +40% Lifesteal", 1f), b[1]);
            Assert.Equal("P3 • OVERDRIVE", b[2].label);
            Assert.Equal("8.0s remaining", b[2].detail);
            Assert.Equal(1f, b[2].fill, 2);
            Assert.Equal(("P4 • PHOENIX", "Phoenix Second-Wind Ready", 1f), b[3]);

            // One shot spends a charge: the badge shows 3 / 4 with a 0.75 fill.
            Fire(players[0]);
            Frame.Step();
            Assert.Equal(("Ann • ARC COIL", "3 / 4 charges", 0.75f), Badges()[0]);

            // Overdrive runs out: its badge goes and the fifth player's relic takes the free slot.
            Frame.Run(8f);
            b = Badges();
            Assert.Equal(new[] { "Ann • ARC COIL", "P2 • BLOOD PACT", "P4 • PHOENIX", "P5 • JUGGERNAUT" }, b.Select(x => x.label));
            // The juggernaut badge starts with a 120 HP shield and a full bar.
            Assert.StartsWith("Shield 120 HP (", b[3].detail);
            Assert.Equal(1f, b[3].fill);

            // 30 damage takes the shield from 120 to 90, a fill of 0.75.
            players[4].data.healthHandler.CallTakeDamage(new Vector2(30f, 0f), players[4].transform.position);
            // A dead player's badge goes, and so does the coil's once its last charge is spent.
            players[1].data.dead = true;
            // Three more shots spend the coil's last three charges.
            for (int i = 0; i < 3; i++) Fire(players[0]);
            Frame.Step();
            b = Badges();
            Assert.Equal(new[] { "P4 • PHOENIX", "P5 • JUGGERNAUT" }, b.Select(x => x.label));
            Assert.StartsWith("Shield 90 HP (", b[1].detail);
            Assert.Equal(0.75f, b[1].fill, 3);
            // Within one more second the juggernaut badge goes as well, leaving only the phoenix.
            Frame.Run(1f);
            Assert.Equal(new[] { "P4 • PHOENIX" }, Badges().Select(x => x.label));
        }

        [Fact]
        public void PointAndRoundEndClearEveryDropAndUndoRelicsAndBlessingsButKeepTheHud()
        {
            Arena();
            var p0 = AddPlayer(0, 0, new Vector2(-24f, 12f));
            var p1 = AddPlayer(1, 1, new Vector2(24f, 12f));
            Random.InitState(8);
            string before0 = Stats(p0), before1 = Stats(p1);

            // The same scenario runs for point end and then for round end. The second pass starts
            // from the arena the first one left behind.
            foreach (string hook in new[] { GameModeHooks.HookPointEnd, GameModeHooks.HookRoundEnd })
            {
                GameModeManager.TriggerHook(GameModeHooks.HookPointStart);
                Input.Press(KeyCode.F7);
                Frame.Step();
                Input.Press(KeyCode.F9);
                Frame.Run(2.5f);
                Input.Press(KeyCode.F7);
                Frame.Step();
                var crate = Object.FindObjectsOfType<Transform>().First(t => t.name.StartsWith("SV_Crate_"));
                // Shatters the first crate through its handler, using the id parsed from its name;
                // "SV_Crate_" is 9 characters. This leaves a beacon, a shrine and an orb side by
                // side.
                NetworkingManager.RPC(typeof(GallaTroManager), "RPC_CrateShattered", int.Parse(crate.name.Substring(9)), 0);
                Frame.Step();
                Assert.True(Count("SV_DropBeacon_") > 0 && Count("SV_Shrine_") > 0 && Count("SV_RelicOrb_") > 0, hook);

                // Three relics for player 0, and a drone relic plus two blessings for player 1,
                // change both stat strings.
                Claim(RelicType.OverdriveCore, 0);
                Claim(RelicType.RicochetFrenzy, 0);
                Claim(RelicType.JuggernautAegis, 0);
                Claim(RelicType.WingmanDrone, 1);
                Bless(ShrineType.Blood, 1);
                Bless(ShrineType.Chaos, 1);
                Frame.Step();
                Assert.NotEqual(before0, Stats(p0));
                Assert.NotEqual(before1, Stats(p1));
                // Only two badges show, though six effects were applied.
                Assert.Equal(2, Badges().Count);
                Assert.Equal(1, Count("SV_WingmanDrone"));

                // The hook plus one frame removes every drop and drone, restores both stat strings
                // exactly, and empties the badges.
                GameModeManager.TriggerHook(hook);
                Frame.Step();
                Assert.Equal(0, Count("SV_DropBeacon_") + Count("SV_Crate_") + Count("SV_RelicOrb_") + Count("SV_Shrine_") + Count("SV_WingmanDrone"));
                Assert.Equal(before0, Stats(p0));
                Assert.Equal(before1, Stats(p1));
                Assert.Empty(Badges());
                // The toast is left alone: the last one, for Chaos, is still fully shown 0.2 s
                // later.
                Frame.Run(0.2f);
                Assert.Equal("P2 INVOKED SHRINE OF CHAOS!", Title);
                Assert.Equal(1f, Alpha);

                // No more drops until the next point: neither the schedule nor the hotkeys.
                Input.Press(KeyCode.F7);
                Frame.Run(12f);
                Assert.Equal(0, Count("SV_DropBeacon_") + Count("SV_Crate_") + Count("SV_Shrine_"));
            }
        }

        [Fact]
        public void GameStartAndEndAlsoClearTheHudAndTheQueuedBonusPicks()
        {
            Arena();
            AddPlayer(0, 0, new Vector2(-6f, -6f));
            // A Greed blessing queues a bonus pick, which pick end hands to player 0.
            Bless(ShrineType.Greed, 0);
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            Assert.Equal(new[] { 0 }, CardChoice.instance.picks);

            foreach (string hook in new[] { GameModeHooks.HookGameStart, GameModeHooks.HookGameEnd })
            {
                Bless(ShrineType.Greed, 0);
                Claim(RelicType.OverdriveCore, 0);
                Frame.Step();
                // The hook name serves as the failure message, so a failure shows which pass
                // broke.
                Assert.True(Alpha > 0f && Badges().Count == 1, hook);

                // Game start and game end hide the toast and badges at once, without waiting for a
                // frame.
                GameModeManager.TriggerHook(hook);
                Assert.Equal(0f, Alpha);
                Assert.Empty(Badges());
                Frame.Step();
                Assert.Empty(Badges());
                GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
                Assert.Single(CardChoice.instance.picks);
            }
        }

        [Fact]
        public void LeavingARoomClearsEverythingAndMakesTheLocalSettingsActive()
        {
            Arena();
            var p0 = AddPlayer(0, 0, new Vector2(-6f, -6f));
            string before = Stats(p0);
            PhotonNetwork.InRoom = true;
            // In a room, config synced from the host replaces the active values, for example a
            // drop interval of 30.
            NetworkingManager.RPC(typeof(GallaTroConfig), "RPC_SyncConfig", true, 9f, 30f, 6, 400f, 80f, 0f, 5f, false, true, 1, 1);
            // The spawn RPC with id 41 creates beacon SV_DropBeacon_41.
            NetworkingManager.RPC(typeof(GallaTroManager), "RPC_SpawnDrop", 41, (int)DropKind.TacticalCrate, 0, 5f, -7f, 20f, 400f);
            Bless(ShrineType.Greed, 0);
            Claim(RelicType.OverdriveCore, 0);
            Frame.Step();
            Assert.Equal(1, Count("SV_DropBeacon_41"));
            Assert.Equal(30f, GallaTroConfig.DropInterval);

            // Leaving hides the HUD and undoes effects at once, and puts the local values back:
            // interval 10.5, crate HP 120, block slam on and the drone relic enabled.
            Unbound.LeaveRoom();
            Assert.Equal(0f, Alpha);
            Assert.Empty(Badges());
            Assert.Equal(before, Stats(p0));
            Assert.Equal(10.5f, GallaTroConfig.DropInterval);
            Assert.Equal(120f, GallaTroConfig.BaseCrateHp);
            Assert.True(GallaTroConfig.AllowBlockSlam && GallaTroConfig.IsRelicEnabled(RelicType.WingmanDrone));
            // The beacon is gone a frame later.
            Frame.Step();
            Assert.Equal(0, Count("SV_DropBeacon_"));
            // The queued Greed pick is dropped as well, so pick end hands out nothing.
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            Assert.Empty(CardChoice.instance.picks);
        }

        [Fact]
        public void ClipsAreBuiltOnceAndPlayThroughOneSourceAtTheSfxVolume()
        {
            // Expected length in seconds for each public static clip on ProceduralAudio. The key
            // set must match the property names exactly, so a new clip needs an entry here.
            var durations = new Dictionary<string, float>
            {
                ["DropBeacon"] = 0.34f, ["CrateLand"] = 0.26f, ["CrateHit"] = 0.11f, ["CrateShatter"] = 0.38f,
                ["RelicPickup"] = 0.38f, ["LegendaryPickup"] = 0.492f, ["ShrineTick"] = 0.09f, ["ShrineComplete"] = 0.65f,
                ["OrbitalCharge"] = 0.85f, ["OrbitalBlast"] = 0.70f, ["SingularityPulse"] = 0.45f, ["ReflectDing"] = 0.16f,
                ["BlinkWarp"] = 0.22f, ["ThunderCrack"] = 0.32f, ["DroneZap"] = 0.11f,
            };
            var props = typeof(ProceduralAudio).GetProperties(BindingFlags.Public | BindingFlags.Static);
            Assert.Equal(durations.Keys.OrderBy(k => k), props.Select(p => p.Name).OrderBy(k => k));
            var clips = props.ToDictionary(p => p.Name, p => (AudioClip)p.GetValue(null));
            foreach (var (name, clip) in clips)
            {
                // Each clip is 22050 Hz mono, matches its length to the millisecond, is not
                // silent, and keeps every sample within −1..1.
                Assert.Equal(22050, clip.frequency);
                Assert.Equal(1, clip.channels);
                Assert.Equal(durations[name], clip.length, 3);
                var data = new float[clip.samples];
                clip.GetData(data, 0);
                Assert.True(data.Any(v => v != 0f) && data.All(v => v >= -1f && v <= 1f), name);
            }
            // Building again keeps the very same clip instances.
            ProceduralAudio.EnsureBuilt();
            Assert.All(props, p => Assert.Same(clips[p.Name], p.GetValue(null)));

            Arena();
            AddPlayer(0, 0, new Vector2(-6f, -6f));
            Claim(RelicType.OverdriveCore, 0);
            Claim(RelicType.OrbitalLaser, 0);
            // The third argument becomes the pitch, clamped to 0.5..2. Volume is multiplied by
            // 0.65 and capped at 1: 0.5 gives 0.325, 5 gives 1, and a relic pickup's 0.85 gives
            // 0.5525.
            ProceduralAudio.Play(ProceduralAudio.CrateHit, 0.5f, 3f);
            ProceduralAudio.Play(ProceduralAudio.CrateHit, 5f, 0.1f);
            // Every sound goes through a single AudioSource.
            var source = Assert.Single(Object.FindObjectsOfType<AudioSource>());
            Assert.Equal(new[]
            {
                (clips["RelicPickup"], 0.65f * 0.85f, 1f), (clips["LegendaryPickup"], 0.65f * 0.85f, 1f),
                (clips["CrateHit"], 0.65f * 0.5f, 2f), (clips["CrateHit"], 1f, 0.5f),
            }, source.played.Skip(source.played.Count - 5).Where(e => e.clip != clips["OrbitalCharge"]));

            // At SFX volume 0 nothing is played at all, not even at zero volume.
            GallaTroConfig.SfxVolumeEntry.Value = 0f;
            GallaTroConfig.LoadLocalIntoActive();
            int played = source.played.Count;
            Claim(RelicType.RicochetFrenzy, 0);
            ProceduralAudio.Play(ProceduralAudio.CrateHit, 5f);
            Assert.Equal(played, source.played.Count);
        }
    }
}
