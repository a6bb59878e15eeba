/*
 * Plays the legendary relics through to their end. Each test builds the arena, adds players with
 * an id, a team and a position, and gives one player a relic with Claim. It then advances
 * simulated time with Frame.Run and checks positions, velocities, health and whether the relic's
 * objects still exist. Arena must come before the players, and the players before Claim, because
 * the orb is spawned where its claimant stands. Hit, Tough, Count and Named are the shared helpers
 * every test reads its results through.
 */
using System.Linq;
using GallaTro.Core;
using GallaTro.Relics;
using UnityEngine;
using Xunit;

namespace GallaTro.Tests
{
    /// <summary>Quantum Swapper, Ricochet Frenzy and the four legendary relics: the relic reaches the player through a claimed orb, the host plays the game.</summary>
    public class LegendaryRelicTests : PluginTest
    {
        /// <summary>
        /// Static and only ever incremented, so every Claim in the class passes a fresh orb id,
        /// well above the small ids the other relic tests use.
        /// </summary>
        private static int _orbId = 9000;

        /// <summary>An orb of the relic appears on the player, who claims it in the next frame.</summary>
        private static void Claim(Player p, RelicType relic)
        {
            // The pre-increment makes the first id 9001. The orb is spawned on the player with the
            // player's own id, so one Frame.Step is enough for the claim.
            GallaTroManager.Instance.SpawnRelicOrbFromCrate(++_orbId, relic, p.transform.position, p.playerID);
            Frame.Step();
        }

        /// <summary>
        /// The damage is the length of the vector, so Hit(p, 50f) deals 50, pushing along +x, with
        /// no damaging player given.
        /// </summary>
        private static void Hit(Player p, float amount)
            => p.data.healthHandler.CallTakeDamage(new Vector2(amount, 0f), p.transform.position);

        private static Player Tough(Player p)
        {
            // Raises both to 1000, so a player can take many hits and the test can read the total
            // as 1000 minus the damage.
            p.data.maxHealth = p.data.health = 1000f;
            return p;
        }

        /// <summary>
        /// Used to check that a relic's behaviour is gone once its lifetime has run out; it returns
        /// 0 once every instance is destroyed.
        /// </summary>
        private static int Count<T>() where T : Object => Object.FindObjectsOfType<T>().Length;

        /// <summary>
        /// Counts exact name matches over all transforms, which is how the swap link object is seen
        /// to exist and then vanish.
        /// </summary>
        private static int Named(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

        [Fact]
        public void QuantumSwapperSwapsWithNearestEnemyAfterTheLinkThenShields()
        {
            // The foe is 11 away and the far enemy 14 away, so the foe is the nearest enemy. The
            // velocities are set so the exchange can be checked.
            Arena();
            var me = AddPlayer(0, 0, new Vector2(-6f, -6f));
            var foe = AddPlayer(1, 1, new Vector2(5f, -6f));
            var far = AddPlayer(2, 1, new Vector2(-20f, -6f));
            me.data.playerVel.velocity = new Vector2(2f, 0f);
            foe.data.playerVel.velocity = new Vector2(0f, 8f);

            Claim(me, RelicType.QuantumSwapper);
            // At 0.45 s the link is up but the swap has not happened yet; it is due between 0.45
            // and 0.55 s.
            Frame.Run(0.45f);
            Assert.Equal(-6f, me.transform.position.x);
            Assert.Equal(1, Named("SV_SwapLink"));
            Frame.Run(0.1f);
            Assert.Equal(5f, me.transform.position.x, 3);
            Assert.Equal(-6f, foe.transform.position.x, 3);
            Assert.Equal(-20f, far.transform.position.x);
            // The test expects the owner to take half the foe's velocity, (0, 8) → (0, 4), while
            // the foe takes the owner's (2, 0) unchanged.
            Assert.Equal(new Vector2(0f, 4f), me.data.playerVel.velocity);
            Assert.Equal(new Vector2(2f, 0f), foe.data.playerVel.velocity);
            Assert.Equal(0, Named("SV_SwapLink"));

            // The shield after the swap lets only 5 of the 50 through (100 → 95). After 1.5 s more
            // it is gone, and the full 10 lands (95 → 85).
            Hit(me, 50f);
            Assert.Equal(95f, me.data.health, 3);
            Frame.Run(1.5f);
            Hit(me, 10f);
            Assert.Equal(85f, me.data.health, 3);
        }

        [Fact]
        public void QuantumSwapperDoesNotSwapWhenTheEnemyDiesDuringTheLink()
        {
            Arena();
            var me = AddPlayer(0, 0, new Vector2(-6f, -6f));
            var foe = AddPlayer(1, 1, new Vector2(5f, -6f));

            Claim(me, RelicType.QuantumSwapper);
            Frame.Run(0.2f);
            // 150 against 100 health kills the foe at 0.2 s, inside the link window.
            Hit(foe, 150f);
            Assert.True(foe.data.dead);
            // The run carries past the 0.55 s mark. With the target dead, the positions stay put,
            // the link is removed and no shield follows, so 10 damage lands whole (100 → 90).
            Frame.Run(0.6f);

            Assert.Equal(-6f, me.transform.position.x);
            Assert.Equal(5f, foe.transform.position.x);
            Assert.Equal(0, Named("SV_SwapLink"));
            Hit(me, 10f);
            Assert.Equal(90f, me.data.health, 3);
        }

        [Fact]
        public void RicochetFrenzyAddsBouncesAndProjectilesUntilNineSecondsAfterTheLastGrant()
        {
            Arena();
            var me = AddPlayer(0, 0, new Vector2(0f, -6f));
            var gun = me.data.weaponHandler.gun;
            var ammo = gun.GetComponent<GunAmmo>();
            // Emptied so the claim can be seen to refill the magazine to maxAmmo.
            ammo.currentAmmo = 0;

            Claim(me, RelicType.RicochetFrenzy);
            Assert.Equal(5, gun.reflects);
            Assert.Equal(3, gun.numberOfProjectiles);
            Assert.Equal(1.3f, gun.dmgMOnBounce, 4);
            Assert.Equal(ammo.maxAmmo, ammo.currentAmmo);

            // A second claim at 4 s does not stack: 5 reflects and 3 projectiles stay as they
            // were.
            Frame.Run(4f);
            Claim(me, RelicType.RicochetFrenzy);
            Assert.Equal(5, gun.reflects);
            Assert.Equal(3, gun.numberOfProjectiles);
            // 8.8 s after the second claim is 12.8 s after the first. The bonus still holds, so
            // the second grant restarted a 9 s timer.
            Frame.Run(8.8f);
            Assert.Equal(5, gun.reflects);
            // At 9.1 s after the last grant, reflects, projectiles and the bounce multiplier are
            // back to 0, 1 and 1.
            Frame.Run(0.3f);
            Assert.Equal(0, gun.reflects);
            Assert.Equal(1, gun.numberOfProjectiles);
            Assert.Equal(1f, gun.dmgMOnBounce, 4);
        }

        [Fact]
        public void OrbitalLaserFiresAfterTheTelegraphOnEnemiesNearItsXOnly()
        {
            Arena();
            // The foe is at x 4. The teammate at 5.5 shares the owner's team. The enemy at 6.5 is
            // 2.5 from the foe in x, and the test expects it to be spared.
            var me = AddPlayer(0, 0, new Vector2(-12f, -6f));
            var foe = Tough(AddPlayer(1, 1, new Vector2(4f, -6f)));
            var mate = AddPlayer(2, 0, new Vector2(5.5f, -6f));
            var wide = AddPlayer(3, 1, new Vector2(6.5f, -6f));

            Claim(me, RelicType.OrbitalLaser);
            // No damage during the first 1.1 s telegraph; by 1.4 s the beam has struck.
            Frame.Run(1.1f);
            Assert.Equal(1000f, foe.data.health);
            Frame.Run(0.3f);
            Assert.True(foe.data.health < 1000f);

            Frame.Run(2.2f);
            Assert.Equal(0, Count<OrbitalLaserBehaviour>());
            // By 3.6 s the laser object is gone and the foe has taken 15 ticks of 11: 1000 − 165 =
            // 835.
            Assert.Equal(1000f - 15 * 11f, foe.data.health, 2);
            Assert.Equal(100f, mate.data.health);
            Assert.Equal(100f, wide.data.health);
            Assert.Equal(100f, me.data.health);
        }

        [Fact]
        public void SingularityPullsBendsShotsHurtsEnemiesAtItsCoreAndImplodes()
        {
            Arena();
            // The owner is at −3. The foe is 1 from where the hole forms and the outer enemy 4
            // from it.
            var me = AddPlayer(0, 0, new Vector2(-3f, -6f));
            var foe = Tough(AddPlayer(1, 1, new Vector2(3.8f, -6f)));
            var outer = AddPlayer(2, 1, new Vector2(6.8f, -6f));

            Claim(me, RelicType.SingularityCore);
            var hole = Object.FindObjectsOfType<SingularityBehaviour>().Single();
            // The hole appears on the claim itself, with no frame step, at x 2.8: 5.8 to the right
            // of the owner on the floor line.
            Assert.Equal(2.8f, hole.transform.position.x, 3);
            Assert.Equal(-6f, hole.transform.position.y, 3);

            var shot = Fire(foe);
            var move = shot.GetComponent<MoveTransform>();
            // The foe's shot is placed above the hole and sent right. After 0.5 s it has gained a
            // downward speed below −1, bent toward the hole at y −6.
            shot.transform.position = new Vector3(0.8f, -2f, 0f);
            move.velocity = new Vector3(10f, 0f, 0f);
            Frame.Run(0.5f);
            Assert.True(move.velocity.y < -1f);
            // Players are pulled toward x 2.8: the two enemies right of it move left and the owner
            // left of it moves right. Only the foe near the core takes damage.
            Assert.True(foe.data.playerVel.velocity.x < 0f);
            Assert.True(outer.data.playerVel.velocity.x < 0f);
            Assert.True(me.data.playerVel.velocity.x > 0f);
            Assert.True(foe.data.health < 1000f);
            Assert.Equal(100f, outer.data.health);

            // 6.3 s after the claim the hole still exists; by 6.5 s it has imploded and been
            // removed.
            Frame.Run(5.8f);
            Assert.Equal(1, Count<SingularityBehaviour>());
            Assert.Equal(100f, outer.data.health);
            Frame.Run(0.2f);
            Assert.Equal(0, Count<SingularityBehaviour>());
            // The outer enemy is 4 from the core, so the implosion deals Lerp(26, 8, 4/6.8) ≈ 26 −
            // 18·0.588 ≈ 15.4, leaving about 84.6.
            Assert.Equal(100f - Mathf.Lerp(26f, 8f, 4f / 6.8f), outer.data.health, 2);
            Assert.Equal(100f, me.data.health);
        }

        [Fact]
        public void SingularityGoesAlongTheAimAndStopsShortOfAWall()
        {
            Arena();
            var me = AddPlayer(0, 0, new Vector2(-3f, -6f));
            AddPlayer(1, 1, new Vector2(10f, -6f));
            // The ceiling spans y −2 to −1 above the owner. With the aim set up, the hole must
            // stop below it.
            Wall("Ceiling", new Vector2(-3f, -1.5f), new Vector2(4f, 1f));
            me.data.aimDirection = Vector3.up;

            Claim(me, RelicType.SingularityCore);
            var hole = Object.FindObjectsOfType<SingularityBehaviour>().Single();
            Assert.Equal(-3f, hole.transform.position.x, 3);
            // The hole sits at −2.9, 0.9 under the ceiling's underside, with x unchanged at −3.
            Assert.Equal(-2.9f, hole.transform.position.y, 3);
        }

        [Fact]
        public void AegisDomeTurnsAnEnemyShotBackAtItsShooterAsTheOwnersForSevenSeconds()
        {
            Arena();
            var me = AddPlayer(0, 0, new Vector2(0f, -6f));
            var foe = AddPlayer(1, 1, new Vector2(12f, -6f));

            Claim(me, RelicType.AegisDome);
            var dome = Object.FindObjectsOfType<AegisDomeBehaviour>().Single();
            // Moving the owner and stepping one frame shows the dome follows its owner to x 1.
            me.transform.position = new Vector3(1f, -6f, 0f);
            Frame.Step();
            Assert.Equal(1f, dome.transform.position.x);

            var shot = Fire(foe);
            var move = shot.GetComponent<MoveTransform>();
            shot.transform.position = new Vector3(2f, -3f, 0f);
            move.velocity = new Vector3(0f, -20f, 0f);
            Strike(shot, dome.GetComponent<CircleCollider2D>(), new Vector2(2f, -3f));
            // The turned shot heads from the hit point (2, −3) to the shooter at (12, −6), a
            // direction of (10, −3). Its speed rises from 20 to 28.
            Vector3 back = new Vector3(10f, -3f, 0f).normalized * 28f;
            Assert.Equal(back.x, move.velocity.x, 3);
            Assert.Equal(back.y, move.velocity.y, 3);
            Assert.Same(me, shot.ownPlayer);
            // The turned shot now belongs to the dome's owner and carries a 1.25 damage
            // multiplier.
            Assert.Equal(1.25f, shot.dealDamageMultiplierr, 4);

            // The dome still exists at 6.8 s and is gone by 7.1 s.
            Frame.Run(6.8f);
            Assert.Equal(1, Count<AegisDomeBehaviour>());
            Frame.Run(0.3f);
            Assert.Equal(0, Count<AegisDomeBehaviour>());
        }

        [Fact]
        public void AegisDomeTurnsAShotOnceAtLeastAtFourteenAndLetsTeamShotsPass()
        {
            Arena();
            var me = AddPlayer(0, 0, new Vector2(0f, -6f));
            var foe = AddPlayer(1, 1, new Vector2(12f, -6f));
            var mate = AddPlayer(2, 0, new Vector2(-12f, -6f));
            Claim(me, RelicType.AegisDome);
            Claim(foe, RelicType.AegisDome);
            Frame.Step();
            var domes = Object.FindObjectsOfType<AegisDomeBehaviour>();
            // Each dome sits on its owner, at x 0 and x 12, so splitting at x 6 tells them apart.
            var mine = domes.Single(d => d.transform.position.x < 6f).GetComponent<CircleCollider2D>();
            var theirs = domes.Single(d => d.transform.position.x > 6f).GetComponent<CircleCollider2D>();

            var slow = Fire(foe);
            var move = slow.GetComponent<MoveTransform>();
            slow.transform.position = new Vector3(3f, -6f, 0f);
            move.velocity = new Vector3(-5f, 0f, 0f);
            Strike(slow, mine, new Vector2(3f, -6f));
            // The shot from x 3 aims at the foe at 12, straight along +x. Its speed of 5 is raised
            // to 14.
            Assert.Equal(new Vector3(14f, 0f, 0f), move.velocity);
            // The foe's dome turns the shot back to the foe. Striking the owner's dome a second
            // time leaves it with the foe, so each dome turns a shot only once.
            Strike(slow, theirs, new Vector2(9f, -6f));
            Assert.Same(foe, slow.ownPlayer);
            Strike(slow, mine, new Vector2(3f, -6f));
            Assert.Same(foe, slow.ownPlayer);
            // The two turns multiply, 1.25 × 1.25 = 1.5625.
            Assert.Equal(1.25f * 1.25f, slow.dealDamageMultiplierr, 4);

            var own = Fire(mate);
            own.GetComponent<MoveTransform>().velocity = new Vector3(20f, 0f, 0f);
            // A teammate's shot passes the dome with its velocity, owner and multiplier unchanged.
            Strike(own, mine, new Vector2(-2f, -6f));
            Assert.Equal(new Vector3(20f, 0f, 0f), own.GetComponent<MoveTransform>().velocity);
            Assert.Same(mate, own.ownPlayer);
            Assert.Equal(1f, own.dealDamageMultiplierr);
        }

        [Fact]
        public void WingmanDroneShootsTheEnemyForFourteenAndLeavesAfterTwelveSeconds()
        {
            Arena();
            var me = AddPlayer(0, 0, new Vector2(0f, -6f));
            var foe = Tough(AddPlayer(1, 1, new Vector2(8f, -6f)));

            Claim(me, RelicType.WingmanDrone);
            Frame.Run(0.5f);
            // One drone shot in the first 0.5 s: 1000 → 986. The owner is untouched.
            Assert.Equal(986f, foe.data.health, 3);
            Assert.Equal(100f, me.data.health);

            // The drone still exists at 11.8 s and is gone by 12.1 s.
            Frame.Run(11.3f);
            Assert.Equal(1, Count<WingmanDroneBehaviour>());
            Frame.Run(0.3f);
            Assert.Equal(0, Count<WingmanDroneBehaviour>());
        }

        [Fact]
        public void WingmanDroneTargetsTheNearestEnemyInSightNotOneBehindAWall()
        {
            Arena();
            var me = AddPlayer(0, 0, new Vector2(0f, -6f));
            // The hidden enemy is 5 away but behind the wall, which spans y −7 to 1 at x 3. The
            // open enemy is 9 away in plain sight.
            var hidden = AddPlayer(1, 1, new Vector2(5f, -6f));
            var open = AddPlayer(2, 1, new Vector2(-9f, -6f));
            var wall = Wall("Wall", new Vector2(3f, -3f), new Vector2(1f, 8f));

            Claim(me, RelicType.WingmanDrone);
            Frame.Run(0.5f);
            Assert.Equal(86f, open.data.health, 3);
            Assert.Equal(100f, hidden.data.health);

            // Object.Destroy takes effect at the end of the frame, so the wall is gone from the
            // next step on.
            Object.Destroy(wall.gameObject);
            Frame.Run(0.8f);
            // With the wall gone, the now visible nearer enemy takes the next shot, and the open
            // one is not hit again.
            Assert.Equal(86f, hidden.data.health, 3);
            Assert.Equal(86f, open.data.health, 3);
        }

        [Fact]
        public void DomeAndDroneLeaveWhenTheirOwnerDies()
        {
            Arena();
            var me = AddPlayer(0, 0, new Vector2(0f, -6f));
            AddPlayer(1, 1, new Vector2(15f, -6f));

            Claim(me, RelicType.AegisDome);
            Claim(me, RelicType.WingmanDrone);
            Frame.Run(1f);
            Assert.Equal(1, Count<AegisDomeBehaviour>());
            Assert.Equal(1, Count<WingmanDroneBehaviour>());

            // 150 kills the owner at 100 health. One step later both the dome and the drone are
            // destroyed.
            Hit(me, 150f);
            Frame.Step();
            Assert.Equal(0, Count<AegisDomeBehaviour>());
            Assert.Equal(0, Count<WingmanDroneBehaviour>());
        }
    }
}
