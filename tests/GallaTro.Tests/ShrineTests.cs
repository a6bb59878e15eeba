/*
 * Drives shrines through the host's manager and frame stepping. A dropped shrine lands after about
 * 2.3 seconds, its progress arc fills while living players of one team stand in the ring, and on
 * capture the host sends RPC_ActivateShrine, plays the completion sound and removes the shrine.
 * The constructor builds a seeded arena and plays one tick so an AudioSource exists to find, then
 * clears its log so Count sees only the test's own sounds. OnlyShrine narrows the enabled shrines
 * so DropShrine yields a known type, while Activate calls the host's activation directly to test
 * each blessing without a capture.
 */
using System.Linq;
using GallaTro.Assets;
using GallaTro.Config;
using GallaTro.Core;
using GallaTro.Relics;
using GallaTro.World;
using Photon.Pun;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using Xunit;

namespace GallaTro.Tests
{
    /// <summary>
    /// Shrines dropped as the host drops them, captured by players standing in the
    /// ring over frames, and the five blessings they grant.
    /// </summary>
    public class ShrineTests : PluginTest
    {
        /// <summary>
        /// The one source whose played log Count reads; found after the first Play creates it.
        /// </summary>
        private readonly AudioSource _audio;

        public ShrineTests()
        {
            Arena();
            UnityEngine.Random.InitState(6);
            ProceduralAudio.Play(ProceduralAudio.ShrineTick);
            _audio = UnityEngine.Object.FindObjectOfType<AudioSource>();
            // Cleared so the tick played just to create the source is not counted.
            _audio.played.Clear();
        }

        private int Count(AudioClip clip) => _audio.played.Count(p => p.clip == clip);

        /// <summary>Only this shrine may drop.</summary>
        private static void OnlyShrine(ShrineType type)
        {
            // Turns every shrine entry off except the chosen one, and the reload then rebuilds the
            // active mask from the entries.
            for (int i = 0; i < GallaTroConfig.ShrineEnabledEntries.Length; i++)
                GallaTroConfig.ShrineEnabledEntries[i].Value = i == (int)type;
            GallaTroConfig.LoadLocalIntoActive();
        }

        /// <summary>The host drops a shrine of this type through the manager and lets it land.</summary>
        private static AncientShrineBehaviour DropShrine(ShrineType type)
        {
            OnlyShrine(type);
            GallaTroManager.Instance.HostTriggerSpecificDrop(DropKind.AncientShrine);
            // 2.3 seconds covers the fall, so the shrine is in place before anyone stands in it.
            Frame.Run(2.3f);
            var shrine = Assert.Single(UnityEngine.Object.FindObjectsOfType<AncientShrineBehaviour>());
            Assert.Equal(type, shrine.Type);
            return shrine;
        }

        /// <summary>The player stands in a freshly dropped shrine's ring until it is captured.</summary>
        private static void Capture(ShrineType type, Player p)
        {
            var shrine = DropShrine(type);
            Stand(p, shrine);
            // A tenth of a second past the capture time gives the bar room to finish. The null
            // check afterwards uses Unity's equality, which treats a destroyed object as null.
            Frame.Run(GallaTroConfig.ShrineCaptureTime + 0.1f);
            Assert.True(shrine == null);
        }

        private static void Stand(Player p, AncientShrineBehaviour shrine, float dx = 0f)
            => p.transform.position = shrine.transform.position + new Vector3(dx, 0f, 0f);

        /// <summary>
        /// A point well outside any shrine's ring, so the player stops counting toward capture.
        /// </summary>
        private static void Leave(Player p) => p.transform.position = new Vector3(25f, 10f, 0f);

        /// <summary>The bar's fill in 48ths, as the progress arc draws it.</summary>
        private static int Bar(AncientShrineBehaviour shrine)
            => Find(shrine.gameObject, "ProgressArc").GetComponent<LineRenderer>().positionCount;

        /// <summary>
        /// Counts every activation the host has sent, to show a capture fires once.
        /// </summary>
        private static int Activations => NetworkingManager.Sent.Count(s => s.method == "RPC_ActivateShrine");

        private static void Activate(ShrineType type, Player p)
            => GallaTroManager.Instance.HostActivateShrine(0, type, p.playerID);

        private static PlayerRelicController Ctrl(Player p) => p.GetComponent<PlayerRelicController>();

        private static void Health(Player p, float health, float max = 100f)
        {
            // Max is set first so the health value is read against the intended maximum.
            p.data.maxHealth = max;
            p.data.health = health;
        }

        // ---- Capture ----

        [Fact]
        public void SandboxF9ShrineCapturedByOneTeamActivatesOnceCollapsesAndIsRemoved()
        {
            // A GM_Test object marks the game as the sandbox, where F9 forces a shrine drop even
            // with ShrineChance at 0 and room for only one drop.
            new GameObject("Sandbox").AddComponent<GM_Test>();
            GallaTroConfig.MaxActiveDropsEntry.Value = 1;
            GallaTroConfig.ShrineChanceEntry.Value = 0f;
            GallaTroConfig.ShrineCaptureTimeEntry.Value = 4f;
            OnlyShrine(ShrineType.Rebirth);
            Input.Press(KeyCode.F9);
            Frame.Step();
            var spawn = Assert.Single(NetworkingManager.Sent, s => s.method == "RPC_SpawnDrop");
            Assert.Equal((int)DropKind.AncientShrine, (int)spawn.args[1]);
            Frame.Run(2.3f);
            var shrine = Assert.Single(UnityEngine.Object.FindObjectsOfType<AncientShrineBehaviour>());
            var p = AddPlayer(3, 1, new Vector2(20f, 0f));
            Health(p, 40f);
            // 2.7 units off centre is still inside the ring.
            Stand(p, shrine, 2.7f);

            Frame.Run(3.9f);
            // 3.9 of the 4 seconds gives 3.9 / 4 × 48 = 46.8 of 48 steps, and the check allows for
            // frame timing.
            Assert.InRange(Bar(shrine), 45, 47);
            Assert.Equal(0, Activations);
            Frame.Run(0.15f);
            var act = Assert.Single(NetworkingManager.Sent, s => s.method == "RPC_ActivateShrine");
            // The activation carries the spawn's drop id, the shrine type and the capturing
            // player's id 3.
            Assert.Equal(new object[] { spawn.args[0], (int)ShrineType.Rebirth, 3 }, act.args);
            Assert.True(shrine == null);
            Assert.Equal(1, Count(ProceduralAudio.ShrineComplete));
            // The collapse breaks the shrine into at least 18 shard sprites.
            Assert.True(UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Count(s => s.name == "SV_Shard") >= 18);
            // Rebirth heals 45 percent of max on activation: 40 + 45 = 85.
            Assert.Equal(85f, p.data.health, 3);
            Frame.Run(1f);
            // A second of further frames sends no repeat activation.
            Assert.Equal(1, Activations);
        }

        [Fact]
        public void TwoTeamsFreezeTheBarANewTeamDrainsItFirstAndAnEmptyRingDrains()
        {
            var shrine = DropShrine(ShrineType.Rebirth);
            var a = AddPlayer(0, 0, new Vector2(20f, 0f));
            var mate = AddPlayer(1, 0, new Vector2(20f, 2f));
            var b = AddPlayer(2, 1, new Vector2(-20f, 0f));
            var deadB = AddPlayer(3, 1, new Vector2(-20f, 2f));
            deadB.data.dead = true;
            // Both living teammates stand in the ring while a dead enemy stands in it too; the
            // dead player does not contest.
            Stand(a, shrine); Stand(mate, shrine, -1f); Stand(deadB, shrine, 1f);
            Frame.Run(1.1f);
            // Half the arc, 24 of 48 steps.
            Assert.Equal(24, Bar(shrine));

            Leave(a); Leave(mate);
            Frame.Run(1f);
            // An empty ring drains, from 24 to 12 in one second.
            Assert.Equal(12, Bar(shrine));

            Stand(a, shrine, 1f); Stand(b, shrine, -1f);
            Frame.Run(1f);
            // With one living player from each team the bar holds at 12.
            Assert.Equal(12, Bar(shrine));

            Leave(a);
            Frame.Run(0.3f);
            // Team 1 alone must first drain team 0's 12 steps to zero before its own fill shows,
            // so 0.3 seconds later only a few steps are back.
            Assert.InRange(Bar(shrine), 2, 4);
            Frame.Run(2f);
            Assert.Equal(0, Activations);
            Frame.Run(0.2f);
            var act = Assert.Single(NetworkingManager.Sent, s => s.method == "RPC_ActivateShrine");
            // The capture goes to player 2, the team that held the ring last.
            Assert.Equal(2, act.args[2]);
            Assert.True(shrine == null);
        }

        [Fact]
        public void AClientFillsTheBarButNeverActivatesTheShrine()
        {
            var shrine = DropShrine(ShrineType.Blood);
            var p = AddPlayer(0, 0, new Vector2(20f, 0f));
            PhotonNetwork.InRoom = true;
            Stand(p, shrine);
            Frame.Run(3f);
            // The client's frames fill the arc to 48, but only the master client sends the
            // activation, so nothing is sent, the shrine stays and health is unchanged.
            Assert.Equal(48, Bar(shrine));
            Assert.Equal(0, Activations);
            Assert.True(shrine != null);
            Assert.Equal(100f, p.data.health);

            PhotonNetwork.IsMasterClient = true;
            Frame.Step();
            // Once this machine is master, the next frame sees the full bar and activates.
            Assert.Equal(1, Activations);
        }

        // ---- Greed ----

        [Fact]
        public void GreedHealsAndRunsAQueuedBonusPickAtPickEnd()
        {
            var p = AddPlayer(2, 0, new Vector2(20f, 0f));
            Health(p, 50f);
            Capture(ShrineType.Greed, p);
            // Greed heals 20: 50 becomes 70.
            Assert.Equal(70f, p.data.health, 3);
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            GameModeManager.TriggerHook(GameModeHooks.HookRoundEnd);
            // Point end and round end do not run the queued pick.
            Assert.Empty(CardChoice.instance.picks);

            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            // The first pick end runs one bonus pick for player 2, which shows the card choice for
            // that player and then hides it.
            Assert.Equal(new[] { 2 }, CardChoice.instance.picks);
            Assert.Equal(2, CardChoiceVisuals.instance.shownFor);
            Assert.False(CardChoiceVisuals.instance.isShowing);
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            // The queue is spent, so a second pick end adds nothing.
            Assert.Single(CardChoice.instance.picks);
        }

        [Fact]
        public void GreedQueuesAtMostThreePicksAndDropsThemWhenGreedOrTheModIsOff()
        {
            var p = AddPlayer(0, 0, Vector2.zero);
            var q = AddPlayer(1, 1, new Vector2(5f, 0f));
            // Four activations by one player queue only three picks.
            for (int i = 0; i < 4; i++) Activate(ShrineType.Greed, p);
            Activate(ShrineType.Greed, q);
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            // The picks run in queue order at one pick end: three for player 0, then one for
            // player 1.
            Assert.Equal(new[] { 0, 0, 0, 1 }, CardChoice.instance.picks);

            CardChoice.instance.picks.Clear();
            Activate(ShrineType.Greed, p);
            GallaTroConfig.EnableBonusPickShrineEntry.Value = false;
            GallaTroConfig.LoadLocalIntoActive();
            // With the toggle off at pick end, the queued pick is dropped rather than kept, so
            // turning it back on finds nothing to run.
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            GallaTroConfig.EnableBonusPickShrineEntry.Value = true;
            GallaTroConfig.LoadLocalIntoActive();
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            Assert.Empty(CardChoice.instance.picks);

            Activate(ShrineType.Greed, p);
            GallaTroConfig.EnabledEntry.Value = false;
            GallaTroConfig.LoadLocalIntoActive();
            // Disabling the whole mod at pick end drops the queue the same way.
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            GallaTroConfig.EnabledEntry.Value = true;
            GallaTroConfig.LoadLocalIntoActive();
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            Assert.Empty(CardChoice.instance.picks);
        }

        [Fact]
        public void GreedInTheSandboxGrantsALegendaryRelicInsteadOfAPick()
        {
            new GameObject("Sandbox").AddComponent<GM_Test>();
            var p = AddPlayer(0, 0, Vector2.zero);
            Health(p, 50f);
            Activate(ShrineType.Greed, p);
            Assert.Equal(70f, p.data.health, 3);
            // In the sandbox the reward is a relic, whose HUD title matches a catalog entry's
            // short tag.
            Assert.True(Ctrl(p).TryGetHudSummary(out string title, out _, out _, out _));
            Assert.True(GallaTroCatalog.Relics.Single(r => r.ShortTag == title).IsLegendary);
            GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
            // No card pick is queued in this case.
            Assert.Empty(CardChoice.instance.picks);
        }

        // ---- Blood ----

        [Fact]
        public void BloodCostsHealthBoostsDamageAndLifestealUntilPointEnd()
        {
            var p = AddPlayer(0, 0, new Vector2(20f, 0f));
            Capture(ShrineType.Blood, p);
            // Blood costs 30 percent of current health: 100 becomes 70.
            Assert.Equal(70f, p.data.health, 3);
            Assert.Equal(1.85f, p.data.weaponHandler.gun.damage, 4);
            // The gun's damage multiplier of 1.85 scales a fired bullet's 55 base damage.
            Assert.Equal(55f * 1.85f, Fire(p).damage, 3);
            Assert.Equal(0.40f, p.data.stats.lifeSteal, 4);

            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            // Point end restores the damage multiplier and lifesteal but not the health that was
            // paid.
            Assert.Equal(1f, p.data.weaponHandler.gun.damage, 4);
            Assert.Equal(0f, p.data.stats.lifeSteal, 4);
            Assert.Equal(70f, p.data.health, 3);
        }

        [Fact]
        public void BloodNeverLeavesLessThan15AndARepeatCostsHealthWithoutStacking()
        {
            var p = AddPlayer(0, 0, Vector2.zero);
            Health(p, 20f);
            Activate(ShrineType.Blood, p);
            // 30 percent of 20 would leave 14, so the cost stops at a floor of 15.
            Assert.Equal(15f, p.data.health, 3);
            Health(p, 80f);
            Activate(ShrineType.Blood, p);
            // A repeat still costs 30 percent of 80, giving 56, but damage and lifesteal stay at
            // one blessing's values.
            Assert.Equal(56f, p.data.health, 3);
            Assert.Equal(1.85f, p.data.weaponHandler.gun.damage, 4);
            Assert.Equal(0.40f, p.data.stats.lifeSteal, 4);
        }

        // ---- Rebirth ----

        [Fact]
        public void RebirthHealsThenTurnsALethalHitInto42PercentAndPushesNearEnemies()
        {
            var p = AddPlayer(0, 0, new Vector2(20f, 0f));
            Health(p, 40f);
            Capture(ShrineType.Rebirth, p);
            Assert.Equal(85f, p.data.health, 3);
            var near = AddPlayer(1, 1, (Vector2)p.transform.position + new Vector2(6f, 0f));
            var far = AddPlayer(2, 1, (Vector2)p.transform.position + new Vector2(-7f, 0f));
            var mate = AddPlayer(3, 0, (Vector2)p.transform.position + new Vector2(0f, 2f));

            p.data.healthHandler.CallTakeDamage(new Vector2(0f, -90f), p.transform.position);
            Assert.False(p.data.dead);
            // An 85-point player takes a 90-point lethal hit and survives at 42 percent of max,
            // which is 42.
            Assert.Equal(42f, p.data.health, 3);
            // The enemy 6 units away is pushed outward, while the one at 7 units and the teammate
            // are not moved.
            Assert.True(near.data.playerVel.velocity.x > 20f);
            Assert.Equal(Vector2.zero, far.data.playerVel.velocity);
            Assert.Equal(Vector2.zero, mate.data.playerVel.velocity);

            p.data.healthHandler.CallTakeDamage(new Vector2(0f, -90f), p.transform.position);
            // The phoenix is used up, so the next lethal hit kills.
            Assert.True(p.data.dead);
        }

        [Fact]
        public void RebirthIsKeptThroughHitsThatLeaveMoreThanHalfAPointAndRestoresAtLeast20()
        {
            var p = AddPlayer(0, 0, Vector2.zero);
            Health(p, 10f, 40f);
            Activate(ShrineType.Rebirth, p);
            // The heal is 45 percent of max 40, which is 18, so health goes from 10 to 28.
            Assert.Equal(28f, p.data.health, 3);
            p.data.healthHandler.CallTakeDamage(new Vector2(27.25f, 0f), Vector2.zero);
            // A hit leaving 0.75, more than half a point, does not spend the phoenix.
            Assert.Equal(0.75f, p.data.health);
            p.data.healthHandler.CallTakeDamage(new Vector2(0.75f, 0f), Vector2.zero, lethal: false);
            Assert.Equal(0f, p.data.health);
            // A non-lethal hit can reach 0 without death or spending the phoenix.
            Assert.False(p.data.dead);
            Assert.True(Ctrl(p).HasRebirthPhoenix);
            p.data.health = 0.75f;
            p.data.healthHandler.CallTakeDamage(new Vector2(0.25f, 0f), Vector2.zero);
            // Falling to 0.5 spends it; 42 percent of 40 is 16.8, so the floor of 20 applies.
            Assert.Equal(20f, p.data.health, 3);
            Assert.False(Ctrl(p).HasRebirthPhoenix);
        }

        // ---- Chaos ----

        [Fact]
        public void ChaosLowersGravityAndAddsBouncesForAllAndBoostsTheActivatorFor9Seconds()
        {
            var p = AddPlayer(0, 0, new Vector2(20f, 0f));
            var mate = AddPlayer(1, 0, new Vector2(20f, 6f));
            var enemy = AddPlayer(2, 1, new Vector2(-20f, 6f));
            var dead = AddPlayer(3, 1, new Vector2(-20f, 0f));
            dead.data.dead = true;
            Capture(ShrineType.Chaos, p);

            foreach (var x in new[] { p, mate, enemy })
            {
                // Every living player, enemies included, gets low gravity and three bounces.
                Assert.Equal(0.42f, x.GetComponent<Gravity>().gravityForce, 4);
                Assert.Equal(3, x.data.weaponHandler.gun.reflects);
            }
            // Only the activator gets faster movement and a shorter block cooldown.
            Assert.Equal(1.35f, p.data.stats.movementSpeed, 4);
            Assert.Equal(0.55f, p.data.block.cdMultiplier, 4);
            foreach (var x in new[] { mate, enemy })
            {
                Assert.Equal(1f, x.data.stats.movementSpeed, 4);
                Assert.Equal(1f, x.data.block.cdMultiplier, 4);
            }
            // The dead player is left unchanged.
            Assert.Equal(1f, dead.GetComponent<Gravity>().gravityForce);
            Assert.Equal(0, dead.data.weaponHandler.gun.reflects);

            Frame.Run(8.7f);
            // 8.7 seconds after capture the effect is still on.
            Assert.Equal(0.42f, enemy.GetComponent<Gravity>().gravityForce, 4);
            Frame.Run(0.3f);
            // By 9 seconds every change is undone for all three players.
            foreach (var x in new[] { p, mate, enemy })
            {
                Assert.Equal(1f, x.GetComponent<Gravity>().gravityForce, 4);
                Assert.Equal(0, x.data.weaponHandler.gun.reflects);
                Assert.Equal(1f, x.data.stats.movementSpeed, 4);
                Assert.Equal(1f, x.data.block.cdMultiplier, 4);
            }
        }

        // ---- Tempest ----

        [Fact]
        public void TempestStrikesTheNearestEnemyFiveTimesAfterATelegraphSparingTeammates()
        {
            var p = AddPlayer(0, 0, new Vector2(20f, 0f));
            var enemy = AddPlayer(1, 1, new Vector2(-20f, 0f));
            var mate = AddPlayer(2, 0, new Vector2(-21f, 0f));
            var farEnemy = AddPlayer(3, 1, new Vector2(-25f, 0f));
            Health(enemy, 200f, 200f);
            var shrine = DropShrine(ShrineType.Tempest);
            Stand(p, shrine);
            // The enemy 8 units from the activator is the nearest enemy. The teammate at 9 units
            // is not a target, and the enemy at 12 units is farther.
            enemy.transform.position = shrine.transform.position + new Vector3(-8f, 0f, 0f);
            mate.transform.position = shrine.transform.position + new Vector3(-9f, 0f, 0f);
            farEnemy.transform.position = shrine.transform.position + new Vector3(12f, 0f, 0f);
            // 0.02 seconds past the capture time is enough for the activation.
            Frame.Run(GallaTroConfig.ShrineCaptureTime + 0.02f);
            Assert.Equal(1, Activations);

            Frame.Run(0.6f);
            // 0.6 seconds in, the strike is still telegraphed and has done no damage.
            Assert.Equal(200f, enemy.data.health);
            Frame.Run(0.1f);
            // By 0.7 seconds the first strike deals 24 and stuns for 0.45 seconds, and it hits no
            // one else.
            Assert.Equal(176f, enemy.data.health, 3);
            Assert.Equal(0.45f, enemy.data.stunHandler.stunTime, 4);
            Assert.Equal(100f, mate.data.health);
            Assert.Equal(100f, farEnemy.data.health);
            Assert.Equal(1, Count(ProceduralAudio.ThunderCrack));

            Frame.Run(6f);
            // Five strikes of 24 take the enemy from 200 to 80, while the farther enemy is never
            // chosen.
            Assert.Equal(80f, enemy.data.health, 3);
            Assert.Equal(100f, farEnemy.data.health);
            Assert.Equal(5, Count(ProceduralAudio.ThunderCrack));
        }

        [Fact]
        public void TempestLandsOnTheSpotNotTheTargetAndStopsWhenNoEnemyIsLeft()
        {
            var p = AddPlayer(0, 0, Vector2.zero);
            var target = AddPlayer(1, 1, new Vector2(6f, 0f));
            var bystander = AddPlayer(2, 1, new Vector2(9f, 0f));
            Activate(ShrineType.Tempest, p);
            // The target moves away after the strike is aimed.
            target.transform.position = new Vector3(-20f, 0f, 0f);
            Frame.Run(0.7f);
            Assert.Equal(100f, target.data.health);
            // The strike hits the spot aimed at, sparing the target and hitting the bystander
            // there.
            Assert.Equal(76f, bystander.data.health, 3);

            target.data.dead = true;
            bystander.data.dead = true;
            // With no living enemy left, no further strikes fall, so there is only one thunder
            // crack.
            Frame.Run(5f);
            Assert.Equal(76f, bystander.data.health, 3);
            Assert.Equal(1, Count(ProceduralAudio.ThunderCrack));
        }
    }
}
