/*
 * Plays the crate relics and the game patches. Claim here calls the host's RPC_ClaimRelicOrb
 * directly with orb id 1, rather than spawning an orb. Each test builds the arena and players,
 * grants the relic, then fires, blocks, lands or damages through the game's own methods and checks
 * stats, health, positions and messages. Some effects follow RPCA_DoBlock, TouchGround or
 * CallTakeDamage at once, while timed ones advance with Frame.Run. The last test switches to a
 * client in a room, where crate damage becomes a request to the host.
 */
using System.Collections.Generic;
using System.Linq;
using GallaTro.Config;
using GallaTro.Core;
using GallaTro.Relics;
using GallaTro.World;
using Photon.Pun;
using UnboundLib.Networking;
using UnityEngine;
using Xunit;

namespace GallaTro.Tests
{
    /// <summary>Overdrive Core to Juggernaut Plate and the four game patches, from the claim the host sends.</summary>
    public class RelicTests : PluginTest
    {
        /// <summary>The host's claim of an orb holding relic for player p.</summary>
        private static void Claim(Player p, RelicType relic)
            => NetworkingManager.RPC(typeof(GallaTroManager), "RPC_ClaimRelicOrb", 1, (int)relic, p.playerID);

        /// <summary>
        /// The damage points down with the given size. lethal is passed through, so a false value
        /// lets the patched damage path leave the player at 0 without dying.
        /// </summary>
        private static void Hit(Player p, float amount, bool lethal = true)
            => p.data.healthHandler.CallTakeDamage(Vector2.down * amount, p.transform.position, null, null, lethal);

        private static List<GameObject> Named(string name)
            => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name).ToList();

        [Fact]
        public void OrbClaimedGrantsOverdriveOnceAndUndoesItAfterEightSeconds()
        {
            Arena();
            var p = AddPlayer(0, 0, new Vector2(0f, -6f));
            var gun = p.data.weaponHandler.gun;
            var ammo = gun.GetComponent<GunAmmo>();
            ammo.currentAmmo = 0;
            // The orb appears 0.5 above the player, who claims it on the next step and sends
            // RPC_ClaimRelicOrb.
            GallaTroManager.Instance.SpawnRelicOrbFromCrate(5, RelicType.OverdriveCore, new Vector2(0f, -5.5f), 0);
            Frame.Step();
            Assert.Equal("RPC_ClaimRelicOrb", NetworkingManager.Sent.Last().method);

            // Attack speed is scaled by 0.45, projectile speed set to 1.32 and move speed to 1.45,
            // and ammo refilled to 3.
            Assert.Equal(0.3f * 0.45f, gun.attackSpeed, 4);
            Assert.Equal(1.32f, gun.projectileSpeed, 4);
            Assert.Equal(1.45f, p.data.stats.movementSpeed, 4);
            Assert.Equal(3, ammo.currentAmmo);

            Frame.Run(4f);
            // A second grant at 4 s does not multiply the values again.
            Claim(p, RelicType.OverdriveCore);
            Assert.Equal(0.3f * 0.45f, gun.attackSpeed, 4);
            Assert.Equal(1.32f, gun.projectileSpeed, 4);
            Assert.Equal(1.45f, p.data.stats.movementSpeed, 4);

            // 7.9 s after the second grant the bonus holds; by 8.1 s every stat is back to its
            // base value.
            Frame.Run(7.9f);
            Assert.Equal(1.32f, gun.projectileSpeed, 4);
            Frame.Run(0.2f);
            Assert.Equal(0.3f, gun.attackSpeed, 4);
            Assert.Equal(1f, gun.projectileSpeed, 4);
            Assert.Equal(1f, p.data.stats.movementSpeed, 4);
        }

        [Fact]
        public void ChainLightningArcsFourShotsToThreeEnemiesInRange()
        {
            Arena();
            var owner = AddPlayer(0, 0, new Vector2(-10f, -6f));
            // List order: a teammate and an enemy out of range come first, the fourth enemy in range last.
            var mate = AddPlayer(1, 0, new Vector2(11f, -6f));
            // Distances from the struck enemy at x 10: 6.3, 0, 4, 6 and 6.1. The test expects 6.1
            // to be in reach and 6.3 not.
            var e = new[]
            {
                AddPlayer(2, 1, new Vector2(16.3f, -6f)), AddPlayer(3, 1, new Vector2(10f, -6f)),
                AddPlayer(4, 1, new Vector2(14f, -6f)), AddPlayer(5, 1, new Vector2(16f, -6f)),
                AddPlayer(6, 1, new Vector2(16.1f, -6f)),
            };
            // 500 health keeps the struck enemy alive through five strikes.
            e[1].data.health = e[1].data.maxHealth = 500f;
            Claim(owner, RelicType.ChainLightning);

            for (int shot = 0; shot < 5; shot++)
                Strike(Fire(owner), e[1].GetComponent<Collider2D>(), new Vector2(10f, -6f));

            // Four of the five shots arc. Each deals 18 to the struck enemy and the two nearest in
            // range. The enemy at 6.1 is spared, since only three are hit. The enemy at 6.3 and
            // the teammate are untouched.
            Assert.Equal(100f, e[0].data.health);
            Assert.Equal(500f - 4 * 18f, e[1].data.health, 3);
            Assert.Equal(100f - 4 * 18f, e[2].data.health, 3);
            Assert.Equal(100f - 4 * 18f, e[3].data.health, 3);
            Assert.Equal(100f, e[4].data.health);
            Assert.Equal(100f, mate.data.health);
            Assert.Equal(0.35f, e[2].data.stunHandler.stunTime, 4);
        }

        [Fact]
        public void ClusterBombBurstsTwoShotsIntoBouncingBombletsThatSpareTeammates()
        {
            Arena();
            // A fixed seed makes the bomblets' scatter the same on every run.
            UnityEngine.Random.InitState(7);
            // Owner and far enemy start high in opposite corners, out of reach of the floor
            // blasts.
            var owner = AddPlayer(0, 0, new Vector2(-28f, 10f));
            var far = AddPlayer(1, 1, new Vector2(28f, 10f));
            Claim(owner, RelicType.ClusterBomb);

            Strike(Fire(owner), Named("Floor")[0].GetComponent<BoxCollider2D>(), new Vector2(0f, -7f));
            var bomblets = Named("SV_ClusterBomblet").Select(g => g.transform).ToList();
            // A shot on the floor bursts into six bomblets.
            Assert.Equal(6, bomblets.Count);
            // A bounce: after falling, a bomblet rises again well above its lowest point.
            bool bounced = false;
            // last holds each bomblet's previous height and low its lowest point while falling.
            // Rising more than 0.5 above that lowest point counts as a bounce.
            var last = bomblets.ToDictionary(t => t, t => t.position.y);
            var low = bomblets.ToDictionary(t => t, t => float.MaxValue);
            for (int f = 0; f < 110; f++)
            {
                Frame.Step();
                // Destroyed Unity objects compare equal to null, so bomblets that have already
                // blown are skipped.
                foreach (var t in bomblets.Where(t => t.gameObject != null))
                {
                    float y = t.position.y;
                    // The floor's top is at −7; no bomblet may go below it.
                    Assert.True(y >= -7f, "a bomblet fell through the floor");
                    if (y < last[t]) low[t] = Mathf.Min(low[t], y);
                    else if (y > low[t] + 0.5f) bounced = true;
                    last[t] = y;
                }
            }
            Assert.True(bounced);
            // After 110 steps every bomblet has blown.
            Assert.Empty(Named("SV_ClusterBomblet"));
            Assert.Equal(100f, far.data.health);

            // A shot on an enemy: the bomblets start inside it and blow at once, 0.35 above the hit.
            var struck = AddPlayer(2, 1, new Vector2(0f, -6f));
            struck.data.health = struck.data.maxHealth = 500f;
            var near = AddPlayer(3, 1, new Vector2(3f, -5.65f));
            var beyond = AddPlayer(4, 1, new Vector2(3.2f, -5.65f));
            var mate = AddPlayer(5, 0, new Vector2(-1f, -5.65f));
            Strike(Fire(owner), struck.GetComponent<Collider2D>(), new Vector2(0f, -6f));
            Frame.Step();
            Assert.Empty(Named("SV_ClusterBomblet"));
            // Six bomblets blow on the struck enemy, so it loses more than 6 × 18.
            Assert.True(struck.data.health < 500f - 6 * 18f);
            // The blast centre is (0, −5.65): near is 3.0 from it and hit, beyond is 3.2 away and
            // spared, and the teammate is spared.
            Assert.True(near.data.health < 100f - 6 * 8f);
            Assert.Equal(100f, beyond.data.health);
            Assert.Equal(100f, mate.data.health);

            // A hit with no collider produces no bomblets.
            Strike(Fire(owner), null, new Vector2(0f, -7f));
            Assert.Empty(Named("SV_ClusterBomblet"));
        }

        [Fact]
        public void VampiricTetherDrainsTheNearestEnemyInRangeForEightSeconds()
        {
            Arena();
            var owner = AddPlayer(0, 0, new Vector2(0f, -6f));
            // Health 10 out of 1000 leaves room to see the healing.
            owner.data.health = 10f;
            owner.data.maxHealth = 1000f;
            var mate = AddPlayer(1, 0, new Vector2(1f, -6f));
            // The enemy 10.6 away is out of range and never drained; the teammate is ignored.
            var far = AddPlayer(2, 1, new Vector2(-10.6f, -6f));
            Claim(owner, RelicType.VampiricTether);
            Frame.Run(0.5f);
            Assert.Equal(100f, far.data.health);

            // Two enemies added mid-tether; the nearest, at 8, becomes the target.
            var second = AddPlayer(3, 1, new Vector2(10f, -6f));
            var nearest = AddPlayer(4, 1, new Vector2(8f, -6f));
            foreach (var p in new[] { second, nearest }) p.data.health = p.data.maxHealth = 1000f;
            Frame.Run(0.2f);
            Assert.Equal(1000f, nearest.data.health);
            Frame.Run(0.1f);
            // The first tick lands between 0.7 and 0.8 s: 4.5 is drained and the owner heals 4.5 ×
            // 1.25 = 5.625.
            Assert.Equal(1000f - 4.5f, nearest.data.health, 3);
            Assert.Equal(10f + 5.625f, owner.data.health, 3);

            Frame.Run(7.3f);
            float drained = 1000f - nearest.data.health;
            // By 8.1 s more than 25 ticks have landed, and the healing is always 1.25 times the
            // drain. The second enemy is never drained.
            Assert.True(drained > 25 * 4.5f);
            Assert.Equal(drained * 1.25f, owner.data.health - 10f, 2);
            Assert.Equal(1000f, second.data.health);
            Assert.Equal(100f, far.data.health);
            Assert.Equal(100f, mate.data.health);
            Frame.Run(1f);
            // One more second changes nothing, so the tether has ended.
            Assert.Equal(1000f - drained, nearest.data.health, 3);
        }

        [Fact]
        public void PhaseBlinkWarpsThreeBlocksAlongTheAimShortOfWallsAndHitsEnemiesNearby()
        {
            Arena();
            var p = AddPlayer(0, 0, new Vector2(0f, -6f));
            var hit = AddPlayer(1, 1, new Vector2(10f, -6f));
            var spared = AddPlayer(2, 1, new Vector2(7.5f, -1.9f));
            var mate = AddPlayer(3, 0, new Vector2(8f, -5f));
            Wall("Wall", new Vector2(12f, -6f), new Vector2(1f, 4f));
            Claim(p, RelicType.PhaseBlink);
            // A dead player's block does not blink.
            p.data.dead = true;
            p.data.block.RPCA_DoBlock(true);
            Assert.Equal(0f, p.transform.position.x);
            p.data.dead = false;

            p.data.block.RPCA_DoBlock(true);
            // The blink moves 7.5 along the default aim, from x 0 to 7.5, and leaves a velocity of
            // (6, 0).
            Assert.Equal(new Vector2(7.5f, -6f), (Vector2)p.transform.position);
            Assert.Equal(new Vector2(6f, 0f), p.data.playerVel.velocity);
            // The enemy 2.5 from the landing point takes 12 and is thrown at 18 in x. The enemy
            // 4.1 above and the teammate are spared.
            Assert.Equal(100f - 12f, hit.data.health, 3);
            Assert.Equal(18f, hit.data.playerVel.velocity.x, 3);
            Assert.Equal(100f, spared.data.health);
            Assert.Equal(100f, mate.data.health);

            // RPCA_DoBlock(false) does not blink.
            p.data.block.RPCA_DoBlock(false);
            Assert.Equal(7.5f, p.transform.position.x, 4);
            p.data.block.RPCA_DoBlock(true);
            // The wall's face is at x 11.5, and the blink stops 0.85 short, at 10.65.
            Assert.Equal(11.5f - 0.85f, p.transform.position.x, 4);
            p.data.aimDirection = Vector3.up;
            p.data.block.RPCA_DoBlock(true);
            // Aimed up, the blink moves 7.5, from y −6 to 1.5; the test expects a further upward
            // blink to leave y at 1.5.
            Assert.Equal(-6f + 7.5f, p.transform.position.y, 4);
            p.data.block.RPCA_DoBlock(true);
            Assert.Equal(1.5f, p.transform.position.y, 4);
        }

        [Fact]
        public void JuggernautShieldsJumpsAndSlamsOnLandingUntilNineSeconds()
        {
            Arena();
            var p = AddPlayer(0, 0, new Vector2(0f, -6f));
            var near = AddPlayer(1, 1, new Vector2(4.2f, -6f));
            var away = AddPlayer(2, 1, new Vector2(4.4f, -6f));
            Claim(p, RelicType.JuggernautAegis);
            // The relic raises the jump count to 2, and current jumps to match.
            Assert.Equal(2, p.data.jumps);
            Assert.Equal(2, p.data.currentJumps);

            p.data.TouchGround();
            // Landing slams: the enemy 4.2 away takes 14 and the one 4.4 away is spared.
            Assert.Equal(100f - 14f, near.data.health, 3);
            Assert.Equal(100f, away.data.health);
            // A landing right after the last one does not slam again; after 0.8 s the next landing
            // does.
            p.data.TouchGround();
            Assert.Equal(100f - 14f, near.data.health, 3);
            Frame.Run(0.8f);
            p.data.TouchGround();
            Assert.Equal(100f - 28f, near.data.health, 3);

            Hit(p, 100f);
            // The first hit of 100 is absorbed whole; the next 50 lands as 30 (100 → 70).
            Assert.Equal(100f, p.data.health);
            Hit(p, 50f);
            Assert.Equal(70f, p.data.health, 3);

            Claim(p, RelicType.JuggernautAegis);
            Assert.Equal(2, p.data.jumps);
            Frame.Run(9.1f);
            // At 9.1 s after the second grant the jumps are back to 1, landings no longer slam,
            // and 10 lands in full (70 → 60).
            Assert.Equal(1, p.data.jumps);
            Frame.Run(1f);
            p.data.TouchGround();
            Assert.Equal(100f - 28f, near.data.health, 3);
            Hit(p, 10f);
            Assert.Equal(60f, p.data.health, 3);
        }

        [Fact]
        public void DamagePatchRunsHitsThroughShieldThenPhoenix()
        {
            Arena();
            var p = AddPlayer(0, 0, new Vector2(0f, -6f));
            var enemy = AddPlayer(1, 1, new Vector2(5f, -6f));
            // The Rebirth shrine is granted to player 0, so the player holds both the Juggernaut
            // shield and the phoenix.
            NetworkingManager.RPC(typeof(GallaTroManager), "RPC_ActivateShrine", 9, (int)ShrineType.Rebirth, 0);
            Claim(p, RelicType.JuggernautAegis);
            p.data.health = 30f;

            // A non-lethal 150 leaves health at 0 without death and keeps the phoenix unspent.
            Hit(p, 150f, lethal: false);
            Assert.Equal(0f, p.data.health, 3);
            Assert.False(p.data.dead);
            var ctrl = p.GetComponent<PlayerRelicController>();
            Assert.True(ctrl.HasRebirthPhoenix);

            // The lethal 50 spends the phoenix instead of killing: health becomes 42 and the enemy
            // is thrown at 24 in x. The next lethal hit kills.
            Hit(p, 50f);
            Assert.Equal(42f, p.data.health, 3);
            Assert.False(p.data.dead);
            Assert.False(ctrl.HasRebirthPhoenix);
            Assert.Equal(24f, enemy.data.playerVel.velocity.x, 3);
            Hit(p, 50f);
            Assert.True(p.data.dead);
        }

        [Fact]
        public void BlockPatchSlamsCratesOnAFirstBlockOnly()
        {
            Arena();
            var p = AddPlayer(0, 0, new Vector2(0f, -6f));
            GallaTroManager.Instance.MaterializeDrop(3, DropKind.TacticalCrate, (int)RelicType.OverdriveCore, new Vector2(3f, -6f), 120f);
            // One crate is 3 from the player and the other 3.5 away.
            GallaTroManager.Instance.MaterializeDrop(4, DropKind.TacticalCrate, (int)RelicType.OverdriveCore, new Vector2(-3.5f, -6f), 120f);
            var crates = Object.FindObjectsOfType<SupplyCrateBehaviour>();

            p.data.block.RPCA_DoBlock(false);
            Assert.All(crates, c => Assert.Equal(120f, c.CurrentHp));
            // Only a true block slams. The crate 3 away loses 55 % of 120 (to 54); the crate at
            // 3.5 is spared.
            p.data.block.RPCA_DoBlock(true);
            Assert.Equal(120f - 120f * 0.55f, crates.Single(c => c.DropId == 3).CurrentHp, 3);
            Assert.Equal(120f, crates.Single(c => c.DropId == 4).CurrentHp);

            // With slam damage off, a block leaves the crate as it was.
            GallaTroConfig.AllowBlockSlamEntry.Value = false;
            GallaTroConfig.LoadLocalIntoActive();
            p.data.block.RPCA_DoBlock(true);
            Assert.Equal(120f - 120f * 0.55f, crates.Single(c => c.DropId == 3).CurrentHp, 3);

            // A client reports its own player's slam to the host and leaves the HP to the host.
            GallaTroConfig.AllowBlockSlamEntry.Value = true;
            GallaTroConfig.LoadLocalIntoActive();
            PhotonNetwork.InRoom = true;
            p.data.view = p.gameObject.AddComponent<PhotonView>();
            NetworkingManager.Sent.Clear();
            p.data.block.RPCA_DoBlock(true);
            var sent = Assert.Single(NetworkingManager.Sent);
            // The client sends one RPC_ClientCrateHitRequest for crate 3 and leaves its HP
            // unchanged.
            Assert.Equal(("RPC_ClientCrateHitRequest", 3), (sent.method, (int)sent.args[0]));
            Assert.Equal(120f - 120f * 0.55f, crates.Single(c => c.DropId == 3).CurrentHp, 3);
            // A player the client does not own sends no request.
            p.data.view.IsMine = false;
            p.data.block.RPCA_DoBlock(true);
            Assert.Single(NetworkingManager.Sent);
        }
    }
}
