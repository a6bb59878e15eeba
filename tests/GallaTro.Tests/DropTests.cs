/*
 * These tests check the host's supply-drop cycle against the stubbed engine: when drops are
 * scheduled, which kind is picked, crate HP, where drops land, how a beacon turns into a crate,
 * vault or shrine, how shots and blocks wear a crate down, and how the orb inside is claimed.
 * Every test reaches Arena, either directly or through StartPoint. It then moves time with
 * Frame.Run or Frame.Step and fires game-mode hooks by hand. Results are read from two places:
 * what the host broadcast, in NetworkingManager.Sent, and what exists in the scene, through
 * FindObjectsOfType. Drops() decodes RPC_SpawnDrop arguments by position, so it depends on that
 * RPC's argument order.
 */
using System.Collections.Generic;
using System.Linq;
using GallaTro.Config;
using GallaTro.Core;
using GallaTro.Relics;
using GallaTro.UI;
using GallaTro.World;
using Photon.Pun;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GallaTro.Tests
{
    public class DropTests : PluginTest
    {
        /// <summary>The arena with a new game, round 1 and a point started.</summary>
        private static void StartPoint(int seed = 7)
        {
            Arena();
            // Fixing the seed makes any pick drawn from UnityEngine.Random repeat on every run, so
            // the kinds and positions asserted below stay stable.
            UnityEngine.Random.InitState(seed);
            // The hooks fire in the order a match gives them. The point-start hook is the moment
            // the drop timings below are measured from.
            GameModeManager.TriggerHook(GameModeHooks.HookGameStart);
            GameModeManager.TriggerHook(GameModeHooks.HookRoundStart);
            GameModeManager.TriggerHook(GameModeHooks.HookPointStart);
            // Clearing the log throws away what setup broadcast, so Drops() and Sent() see only
            // what the test itself causes.
            NetworkingManager.Sent.Clear();
        }

        /// <summary>Every drop the host sent: id, kind, subtype, landing point, crate HP.</summary>
        private static List<(int id, DropKind kind, int sub, Vector2 pos, float hp)> Drops()
            => NetworkingManager.Sent.Where(s => s.method == "RPC_SpawnDrop")
                .Select(s => ((int)s.args[0], (DropKind)(int)s.args[1], (int)s.args[2],
                    new Vector2((float)s.args[3], (float)s.args[4]), (float)s.args[6])).ToList();

        /// <summary>
        /// Counts the broadcasts of one RPC since the log was last cleared.
        /// </summary>
        private static int Sent(string method) => NetworkingManager.Sent.Count(s => s.method == method);

        /// <summary>
        /// Gives the toast's headline as the HUD shows it at that moment. Tests read it right after
        /// a hotkey or claim.
        /// </summary>
        private static string Toast() => Find(GallaTroHud.Instance.gameObject, "Title").GetComponent<Text>().text;

        /// <summary>
        /// Unity's Destroy takes effect at the end of a frame, which is why checks that objects are
        /// gone come after a Frame.Step.
        /// </summary>
        private static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();

        /// <summary>
        /// Every config edit in these tests goes through here, so the changed entry is copied into
        /// the active settings before the next frame reads them.
        /// </summary>
        private static void Set(System.Action change)
        {
            change();
            GallaTroConfig.LoadLocalIntoActive();
        }

        /// <summary>F7 / F8 / F9 pressed for one frame.</summary>
        private static void Key(KeyCode key)
        {
            Input.Press(key);
            Frame.Step();
        }

        /// <summary>A crate dropped with F7 in the live battle, landed.</summary>
        private static SupplyCrateBehaviour LandedCrate(KeyCode key = KeyCode.F7)
        {
            Key(key);
            // The newest RPC_SpawnDrop is the one this key caused. Its id picks this crate out
            // from any crate that landed earlier.
            int id = Drops().Last().id;
            // A beacon still stands at 2.0 s and has become a crate by 2.2 s (see the beacon
            // test), so 2.2 s covers the telegraph and the fall.
            Frame.Run(2.2f);
            // Single throws if no crate, or more than one, carries that id.
            return All<SupplyCrateBehaviour>().Single(c => c.DropId == id);
        }

        private static Player Shooter(int id, Vector2 pos, float gunDamage = 1f)
        {
            // The gun's damage value sets how much HP each hit below removes. At 1 a hit removes
            // 55, at 0.1 it removes 12, and at 10 one shot takes a golden vault down to 15% of its
            // max.
            var p = AddPlayer(id, id, pos);
            p.data.weaponHandler.gun.damage = gunDamage;
            return p;
        }

        private static void Shoot(Player p, SupplyCrateBehaviour crate)
            => Strike(Fire(p), crate.GetComponent<BoxCollider2D>(), crate.transform.position);

        [Fact]
        public void PointStartDropsFirstAfterFirstDropDelayThenEveryDropInterval()
        {
            StartPoint();
            // There is nothing at 5.4 s and one drop by 5.6 s, so the first drop comes about 5.5 s
            // after point start.
            Frame.Run(5.4f);
            Assert.Empty(Drops());
            Frame.Run(0.2f);
            var first = Assert.Single(Drops());
            // The drop shows up first as one beacon; no crate exists yet.
            Assert.Single(All<DropBeaconBehaviour>());
            // After 15.9 s there is still one drop, and after 16.2 s there are two. The second
            // therefore comes about 10.5 s after the first (5.5 + 10.5 = 16).
            Frame.Run(10.3f);
            Assert.Single(Drops());
            Frame.Run(0.3f);
            Assert.Equal(2, Drops().Count);
            // Drop ids go up by one per drop.
            Assert.Equal(first.id + 1, Drops()[1].id);
        }

        [Fact]
        public void ScheduleWaitsForBattleAndPickStopsAtMaxDropsAndPointEnd()
        {
            StartPoint();
            // A limit of one active drop lets the schedule keep at most one landed crate or shrine
            // in the arena.
            Set(() => GallaTroConfig.MaxActiveDropsEntry.Value = 1);
            GameManager.instance.battleOngoing = false;
            Frame.Run(7f);
            GameManager.instance.battleOngoing = true;
            CardChoice.instance.IsPicking = true;
            // Neither 7 s without a battle nor 7 s during a card pick yields a drop. One appears
            // 5.6 s after picking ends, so the first-drop wait runs only while a battle is on and
            // no pick is open.
            Frame.Run(7f);
            Assert.Empty(Drops());
            CardChoice.instance.IsPicking = false;
            Frame.Run(5.6f);
            Assert.Single(Drops());
            // 22 s, two intervals' worth, adds no drop, because the landed crate or shrine fills
            // the single slot.
            Frame.Run(22f);
            Assert.Single(Drops());
            // Crates and shrines both count toward the limit, so the check merges the two kinds.
            Assert.Single(All<SupplyCrateBehaviour>().Cast<Object>().Concat(All<AncientShrineBehaviour>()));

            // Point end removes landed drops on the next frame and halts the schedule: 12 s later
            // the drop count is unchanged.
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            Frame.Step();
            Assert.Empty(All<SupplyCrateBehaviour>());
            Assert.Empty(All<AncientShrineBehaviour>());
            Frame.Run(12f);
            Assert.Single(Drops());

            // A drop comes 5.6 s after the first battle start even though a second battle start
            // fell in between. So battle start resumes drops after point end, and a repeated
            // trigger does not reset the wait.
            GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
            Frame.Run(3f);
            GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
            Frame.Run(2.6f);
            Assert.Equal(2, Drops().Count);
            // Round end halts the schedule again and clears beacons, crates and shrines alike.
            GameModeManager.TriggerHook(GameModeHooks.HookRoundEnd);
            Frame.Run(12f);
            Assert.Equal(2, Drops().Count);
            Assert.Empty(All<DropBeaconBehaviour>().Cast<Object>().Concat(All<SupplyCrateBehaviour>()).Concat(All<AncientShrineBehaviour>()));
        }

        [Fact]
        public void KindFollowsEnabledPoolsAndHpScalesWithRoundAndVault()
        {
            StartPoint();
            Set(() =>
            {
                GallaTroConfig.FirstDropDelayEntry.Value = 2f;
                foreach (var e in GallaTroConfig.RelicEnabledEntries) e.Value = false;
            });
            // With all relics off only shrines remain in the pool. Point start is fired again so
            // the new 2 s first delay applies, which puts the drop at 2.1 s.
            GameModeManager.TriggerHook(GameModeHooks.HookPointStart);
            Frame.Run(2.1f);
            Assert.Equal(DropKind.AncientShrine, Assert.Single(Drops()).kind);

            // With only legendary relics on and shrines off, the golden vault is the only kind
            // left.
            Set(() =>
            {
                for (int i = 0; i < GallaTroCatalog.Relics.Length; i++)
                    GallaTroConfig.RelicEnabledEntries[i].Value = GallaTroCatalog.Relics[i].IsLegendary;
                foreach (var e in GallaTroConfig.ShrineEnabledEntries) e.Value = false;
            });
            // Thirteen more round starts on top of the one from StartPoint make this round 14.
            for (int round = 2; round <= 14; round++) GameModeManager.TriggerHook(GameModeHooks.HookRoundStart);
            GameModeManager.TriggerHook(GameModeHooks.HookPointStart);
            NetworkingManager.Sent.Clear();
            Frame.Run(2.1f);
            var vault = Assert.Single(Drops());
            Assert.Equal(DropKind.GoldenVault, vault.kind);
            Assert.True(GallaTroCatalog.GetRelic((RelicType)vault.sub).IsLegendary);
            // Vault HP is base 120 × a round factor × 1.85. The round factor is 1.08 at round 1,
            // 1.16 at round 2, and 1.96 here at round 14.
            Assert.Equal(120f * 1.96f * 1.85f, vault.hp, 3);

            Set(() => { foreach (var e in GallaTroConfig.RelicEnabledEntries) e.Value = true; });
            // A new game restarts the round count, and two round starts make it round 2, which
            // gives the 1.16 below.
            GameModeManager.TriggerHook(GameModeHooks.HookGameStart);
            GameModeManager.TriggerHook(GameModeHooks.HookRoundStart);
            GameModeManager.TriggerHook(GameModeHooks.HookRoundStart);
            GameModeManager.TriggerHook(GameModeHooks.HookPointStart);
            NetworkingManager.Sent.Clear();
            Key(KeyCode.F7);
            var crate = Assert.Single(Drops());
            // F7 forces a tactical crate, and its relic is not legendary even with every relic
            // enabled.
            Assert.False(GallaTroCatalog.GetRelic((RelicType)crate.sub).IsLegendary);
            Assert.Equal(120f * 1.16f, crate.hp, 3);
        }
            [Fact]
        public void SandboxDropsEverySixSecondsHotkeysSpawnEachKindAndLeavingClearsTheArena()
        {
            Arena();
            UnityEngine.Random.InitState(3);
            // The interval is set to 4 s, yet the second sandbox drop comes between 5.9 and 6.1 s
            // after the first. This entry does not set the sandbox spacing.
            Set(() => GallaTroConfig.DropIntervalEntry.Value = 4f);
            // Adding GM_Test alone starts the sandbox; no game hooks are fired in this test.
            var sandbox = new GameObject("GM_Test").AddComponent<GM_Test>();
            // Steps frame by frame, up to 700 frames, and stops on the frame the first sandbox
            // drop appears, so its exact delay need not be known.
            for (int i = 0; i < 700 && Drops().Count == 0; i++) Frame.Step();
            Assert.Single(Drops());
            Frame.Run(5.9f);
            Assert.Single(Drops());
            Frame.Run(0.2f);
            Assert.Equal(2, Drops().Count);

            // In the sandbox, F7, F8 and F9 each spawn one drop: a tactical crate, a golden vault
            // and a shrine, in that order.
            Key(KeyCode.F7);
            Key(KeyCode.F8);
            Key(KeyCode.F9);
            Assert.Equal(new[] { DropKind.TacticalCrate, DropKind.GoldenVault, DropKind.AncientShrine },
                Drops().Skip(2).Select(d => d.kind));

            // F7 with hotkeys turned off and F8 while in a Photon room both add nothing. Five
            // drops are the two scheduled ones plus the three from the earlier keys.
            Set(() => GallaTroConfig.EnableSandboxHotkeysEntry.Value = false);
            Key(KeyCode.F7);
            Set(() => GallaTroConfig.EnableSandboxHotkeysEntry.Value = true);
            PhotonNetwork.InRoom = true;
            Key(KeyCode.F8);
            Assert.Equal(5, Drops().Count);
            PhotonNetwork.InRoom = false;

            // After 2.2 s every beacon has landed, leaving five crates and shrines.
            Frame.Run(2.2f);
            Assert.Equal(5, All<SupplyCrateBehaviour>().Length + All<AncientShrineBehaviour>().Length);
            // Deactivating the sandbox object counts as leaving it. Two frames later every drop is
            // gone, whether landed or still a beacon.
            sandbox.gameObject.SetActive(false);
            Frame.Step();
            Frame.Step();
            Assert.Empty(All<SupplyCrateBehaviour>());
            Assert.Empty(All<AncientShrineBehaviour>());
            Assert.Empty(All<DropBeaconBehaviour>());
        }

        [Fact]
        public void DropsLandAboveTheFloorApartThenOnOpenPointsThenAboveTheViewCentre()
        {
            StartPoint();
            AddPlayer(0, 0, new Vector2(-12f, -6f));
            AddPlayer(1, 1, new Vector2(12f, -6f));
            Key(KeyCode.F7);
            Key(KeyCode.F9);
            Key(KeyCode.F8);
            var drops = Drops();
            // Drops land just above the floor, with crates at y −6.05 and the F9 shrine at −5.65.
            // The loop then checks that every pair is at least 5 units apart.
            Assert.Equal(new[] { -6.05f, -5.65f, -6.05f }, drops.Select(d => (float)System.Math.Round(d.pos.y, 2)));
            for (int i = 0; i < 3; i++)
                for (int j = i + 1; j < 3; j++)
                    Assert.True(Vector2.Distance(drops[i].pos, drops[j].pos) >= 5f);

            // With the floor destroyed, the drop goes to an open point inside x ±16.2 and y −4.5
            // to 6.3.
            Object.Destroy(All<BoxCollider2D>().Single(c => c.name == "Floor").gameObject);
            Frame.Step();
            Key(KeyCode.F7);
            var open = Drops().Last().pos;
            Assert.InRange(open.x, -16.2f, 16.2f);
            Assert.InRange(open.y, -4.5f, 6.3f);
            // Moving the camera to x 100 moves that range to 83.8..116.2, so the box is centred on
            // the view.
            MainCam.instance.transform.position = new Vector3(100f, 0f, -10f);
            Key(KeyCode.F7);
            Assert.InRange(Drops().Last().pos.x, 83.8f, 116.2f);
            MainCam.instance.transform.position = new Vector3(0f, 0f, -10f);

            // A 200-unit wall fills the whole box and leaves no open point. The drop then falls
            // back to 1.5 above the view centre.
            Wall("Rubble", Vector2.zero, new Vector2(200f, 200f));
            Key(KeyCode.F7);
            Assert.Equal(new Vector2(0f, 1.5f), Drops().Last().pos);
        }

        [Fact]
        public void BeaconBecomesCrateVaultOrShrineUnderItsIdAfterTelegraphAndFall()
        {
            StartPoint();
            Key(KeyCode.F7);
            Assert.Equal("SUPPLY CRATE INBOUND", Toast());
            Key(KeyCode.F8);
            Assert.Equal("GOLDEN VAULT INBOUND!", Toast());
            Key(KeyCode.F9);
            // The shrine toast starts with the shrine's name, so only its ending is checked.
            Assert.EndsWith(" MANIFESTING", Toast());
            var drops = Drops();
            // Each beacon is named after its drop id.
            var beacon = All<DropBeaconBehaviour>().Single(b => b.name == "SV_DropBeacon_" + drops[0].id);
            Assert.NotNull(Find(beacon.gameObject, "LandingRing"));

            // At 2.0 s all three beacons remain and no crate has landed; by 2.2 s every beacon has
            // been replaced.
            Frame.Run(2.0f);
            Assert.Equal(3, All<DropBeaconBehaviour>().Length);
            Assert.Empty(All<SupplyCrateBehaviour>());
            Frame.Run(0.2f);
            Assert.Empty(All<DropBeaconBehaviour>());
            var crates = All<SupplyCrateBehaviour>();
            var crate = crates.Single(c => c.DropId == drops[0].id);
            Assert.False(crate.IsGolden);
            // The landed crate takes the HP sent in the spawn RPC and keeps its x.
            Assert.Equal(drops[0].hp, crate.MaxHp);
            Assert.Equal(drops[0].pos.x, crate.transform.position.x, 3);
            Assert.True(crates.Single(c => c.DropId == drops[1].id).IsGolden);
            var shrine = Assert.Single(All<AncientShrineBehaviour>());
            Assert.Equal(drops[2].id, shrine.DropId);
            // The shrine's type is the subtype sent with the drop.
            Assert.Equal((ShrineType)drops[2].sub, shrine.Type);
        }
            [Fact]
        public void ShotsWearTheCrateDownUntilItShattersIntoItsOrb()
        {
            StartPoint();
            var crate = LandedCrate();
            var shooter = Shooter(0, new Vector2(-20f, -6f));
            Shoot(shooter, crate);
            // A round-1 crate has 120 × 1.08 = 129.6 HP. One shot at damage 1 takes 55, leaving
            // 74.6, and sends one damage RPC.
            Assert.Equal(120f * 1.08f - 55f, crate.CurrentHp, 3);
            Assert.Equal(1, Sent("RPC_CrateDamaged"));
            // Three shots, 165 in total, pass 129.6, so the crate breaks on the third and the
            // shatter RPC is sent once.
            Shoot(shooter, crate);
            Shoot(shooter, crate);
            Assert.True(crate.IsBroken);
            Assert.Equal(1, Sent("RPC_CrateShattered"));
            Frame.Step();
            // The == null check uses Unity's destroyed-object test. The C# object still answers
            // ContainedRelic afterwards, and that relic is the one the single orb holds.
            Assert.True(crate == null);
            var orb = Assert.Single(All<RelicOrbBehaviour>());
            Assert.Equal(crate.ContainedRelic, orb.Relic);
        }

        [Fact]
        public void CrateDamageIsClampedCountedOncePerProjectileAndSlammedByNearBlocks()
        {
            StartPoint();
            var crate = LandedCrate();
            Vector2 at = crate.transform.position;
            var weak = Shooter(0, at + new Vector2(-3f, 0f), 0.1f);
            var strong = Shooter(1, at + new Vector2(3.6f, 0f), 10f);

            // The same projectile strikes twice but removes 12 only once.
            var shot = Fire(weak);
            Strike(shot, crate.GetComponent<BoxCollider2D>(), at);
            Strike(shot, crate.GetComponent<BoxCollider2D>(), at);
            Assert.Equal(129.6f - 12f, crate.CurrentHp, 3);
            // HitSurface called with an object that is not a fired projectile still stops that hit
            // and takes 28.
            Assert.Equal(ProjectileHitSurface.HasToStop.HasToStop, crate.HitSurface(new HitInfo { point = at }, new GameObject("Blast")));
            Assert.Equal(129.6f - 12f - 28f, crate.CurrentHp, 3);

            strong.data.block.RPCA_DoBlock(true);
            // Strong blocks 3.6 units away and HP stays at 129.6 − 40 (the same as 129.6 − 12 −
            // 28). Weak then blocks 3 units away and slams for 66.
            Assert.Equal(129.6f - 40f, crate.CurrentHp, 3);
            weak.data.block.RPCA_DoBlock(true);
            Assert.Equal(129.6f - 40f - 66f, crate.CurrentHp, 3);
            // With the block released and slam turned off, blocking again leaves HP unchanged.
            weak.data.block.RPCA_DoBlock(false);
            Set(() => GallaTroConfig.AllowBlockSlamEntry.Value = false);
            weak.data.block.RPCA_DoBlock(true);
            Assert.Equal(129.6f - 106f, crate.CurrentHp, 3);

            var big = LandedCrate(KeyCode.F8);
            Assert.True(big.IsGolden);
            Shoot(strong, big);
            // On the golden vault, a damage-10 shot leaves exactly 15% of max HP, so one hit
            // cannot empty it.
            Assert.Equal(big.MaxHp * 0.15f, big.CurrentHp, 2);
            // The same shot breaks the plain crate, which had 23.6 left. Once broken, it lets
            // projectiles pass through.
            Shoot(strong, crate);
            Assert.True(crate.IsBroken);
            Assert.Equal(ProjectileHitSurface.HasToStop.DoesNotHaveToStop, crate.HitSurface(new HitInfo(), Fire(strong).gameObject));
        }

        [Fact]
        public void ClientReportsOnlyItsOwnShotsAndBlocksToTheHost()
        {
            StartPoint();
            var crate = LandedCrate();
            Vector2 at = crate.transform.position;
            var mine = Shooter(0, at + Vector2.left);
            var theirs = Shooter(1, at + Vector2.right);
            mine.data.view = mine.gameObject.AddComponent<PhotonView>();
            theirs.data.view = theirs.gameObject.AddComponent<PhotonView>();
            // Only the first player's view counts as owned by this client.
            theirs.data.view.IsMine = false;
            // The client is in a room and is not yet master client.
            PhotonNetwork.InRoom = true;
            NetworkingManager.Sent.Clear();

            Shoot(theirs, crate);
            theirs.data.block.RPCA_DoBlock(true);
            // Another player's shot and block send nothing.
            Assert.Empty(NetworkingManager.Sent);
            Shoot(mine, crate);
            mine.data.block.RPCA_DoBlock(true);
            // The local player's shot and block each send one hit request, and the crate's HP does
            // not change on this client.
            Assert.Equal(2, Sent("RPC_ClientCrateHitRequest"));
            Assert.Equal(crate.MaxHp, crate.CurrentHp);

            // As master client, even another player's shot is applied directly, removing the usual
            // 55.
            PhotonNetwork.IsMasterClient = true;
            Shoot(theirs, crate);
            Assert.Equal(crate.MaxHp - 55f, crate.CurrentHp, 3);
        }

        [Fact]
        public void PlayerTouchingTheOrbClaimsItsRelicOnceWithABurst()
        {
            StartPoint();
            var crate = LandedCrate();
            var breaker = Shooter(0, crate.transform.position + new Vector3(1.3f, 0f, 0f), 10f);
            Shoot(breaker, crate);
            Shoot(breaker, crate);
            var orb = Assert.Single(All<RelicOrbBehaviour>());
            int shards = All<SpriteRenderer>().Count(r => r.name == "SV_Shard");

            // The breaker stands 1.3 units from where the orb appears. The next frame it claims
            // the orb: one claim RPC is sent and 10 shard sprites are added as the burst.
            Frame.Step();
            Assert.Equal(1, Sent("RPC_ClaimRelicOrb"));
            Assert.Equal(shards + 10, All<SpriteRenderer>().Count(r => r.name == "SV_Shard"));
            Assert.True(orb == null);
            Assert.Empty(All<RelicOrbBehaviour>());
            Assert.True(breaker.GetComponent<PlayerRelicController>().TryGetHudSummary(out string title, out _, out _, out _));
            // The claimed relic's short tag becomes the title of the player's HUD summary.
            Assert.Equal(GallaTroCatalog.GetRelic(crate.ContainedRelic).ShortTag, title);
            // Player id 0 shows as P1.
            Assert.StartsWith("P1 CLAIMED ", Toast());
            Frame.Run(1f);
            // A second later there is still one claim, so the orb cannot be claimed again.
            Assert.Equal(1, Sent("RPC_ClaimRelicOrb"));
        }

        [Fact]
        public void OrbWaitsForTheBreakerFirstThenGoesToAnyoneAndExpiresUnclaimed()
        {
            StartPoint();
            var first = LandedCrate();
            var second = LandedCrate();
            GameManager.instance.battleOngoing = false;
            // The breaker is far above the crate while the other player stands 0.3 above it. The
            // claims below happen with the battle flag off.
            var breaker = Shooter(0, new Vector2(first.transform.position.x, 14f), 10f);
            var other = Shooter(1, first.transform.position + new Vector3(0f, 0.3f, 0f));
            Shoot(breaker, first);
            Shoot(breaker, first);
            Frame.Run(0.3f);
            // For the first 0.3 s only the breaker may claim. By 0.4 s the nearby other player
            // (argument 2 is player id 1) has taken it, and the breaker gets no relic controller.
            Assert.Equal(0, Sent("RPC_ClaimRelicOrb"));
            Frame.Run(0.1f);
            var claim = NetworkingManager.Sent.Single(s => s.method == "RPC_ClaimRelicOrb");
            Assert.Equal(1, (int)claim.args[2]);
            Assert.Null(breaker.GetComponent<PlayerRelicController>());

            // The other player moves away too, so nobody is in reach of the second orb.
            other.transform.position = new Vector3(0f, 14f, 0f);
            Shoot(breaker, second);
            Shoot(breaker, second);
            var orb = Assert.Single(All<RelicOrbBehaviour>());
            // The orb stays unclaimed through 21.9 s and is gone by 22.1 s, with no claim sent.
            Frame.Run(21.9f);
            Assert.False(orb.Claimed);
            Assert.True(orb != null);
            Frame.Run(0.2f);
            Assert.Empty(All<RelicOrbBehaviour>());
            Assert.Equal(1, Sent("RPC_ClaimRelicOrb"));
        }
    }
}
