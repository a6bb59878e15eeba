/*
 * Builds a gold shield that rides on its owner and, acting as a hit surface, turns enemy rounds
 * back toward whoever fired them. Init must run first: it caches the owner's id and team, adds a
 * trigger circle collider and a spinning sprite, and fixes the lifetime. HitSurface then handles
 * each round that touches the dome. It skips own-team and already-turned rounds, redirects the
 * rest, hands them to the owner and arms a flash timer. Update reads that timer, keeps the dome on
 * the owner, and removes it when the owner dies or the lifetime ends.
 */
using System.Collections.Generic;
using GallaTro.Assets;
using GallaTro.Compat;
using UnityEngine;

namespace GallaTro.Relics
{
    /// <summary>
    /// A bubble of liquid gold centred on its owner. It is an actual
    /// ProjectileHitSurface — the game's own engine hands it every foreign
    /// round on contact. On every reflection the dome sends the round back
    /// toward its shooter and takes over its ownership.
    /// </summary>
    internal class AegisDomeBehaviour : ProjectileHitSurface
    {
        /// <summary>
        /// Instance ids of rounds already turned, so a round that keeps touching the dome is
        /// handled only once; once the set passes 128 entries it is emptied.
        /// </summary>
        private readonly HashSet<int> _reflectedIds = new HashSet<int>();
        private readonly Color _gold = new Color(1f, 0.90f, 0.36f);

        private Player _owner;
        private int _ownerId;
        private int _ownerTeam;
        private float _duration;
        private float _elapsed;
        /// <summary>
        /// Set to 0.22 on each reflection and counted down in Update to produce a short white
        /// flash.
        /// </summary>
        private float _pulseFlash;
        private SpriteRenderer _domeSr;

        private const float DomeRadius = 3.25f;

        public void Init(Player owner, float duration)
        {
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();

            _owner = owner;
            _ownerId = RoundsCompat.GetPlayerId(owner);
            _ownerTeam = RoundsCompat.GetTeamId(owner);
            // Lifetime has a floor of 2 s, so a request of 0.5 gives 2.
            _duration = Mathf.Max(2f, duration);

            gameObject.name = "SV_AegisDome";
            gameObject.layer = 0;

            // The hit surface body.
            var col = gameObject.AddComponent<CircleCollider2D>();
            col.radius = DomeRadius;
            col.isTrigger = true;

            // Drawn, hexagon-textured shield.
            var sprObj = new GameObject("DomeSprite");
            sprObj.transform.SetParent(transform, false);
            sprObj.transform.localScale = Vector3.one * 6.5f;
            _domeSr = sprObj.AddComponent<SpriteRenderer>();
            _domeSr.sprite = ProceduralSprites.HexDome;
            _domeSr.color = new Color(_gold.r, _gold.g, _gold.b, 0.78f);
            _domeSr.sortingOrder = 130;

            VisualBurstEffects.SpawnShockwave(owner.transform.position, _gold, 0.6f, DomeRadius, 0.28f);
        }

        /// <summary>
        /// Every path returns DoesNotHaveToStop, so the surface never absorbs a round and reflected
        /// ones keep flying.
        /// </summary>
        public override HasToStop HitSurface(HitInfo hit, GameObject projectile)
        {
            if (projectile == null || _owner == null || !RoundsCompat.IsPlayerAlive(_owner))
            {
                return HasToStop.DoesNotHaveToStop;
            }

            var ph = projectile.GetComponent<ProjectileHit>();
            if (ph == null)
            {
                return HasToStop.DoesNotHaveToStop;
            }

            // Our own team passes through untouched.
            if (ph.ownPlayer != null && RoundsCompat.GetTeamId(ph.ownPlayer) == _ownerTeam)
            {
                return HasToStop.DoesNotHaveToStop;
            }

            int id = projectile.GetInstanceID();
            // Add returns false for an id already in the set, which lets repeat contacts pass
            // through unchanged.
            if (!_reflectedIds.Add(id))
            {
                return HasToStop.DoesNotHaveToStop;
            }
            if (_reflectedIds.Count > 128)
            {
                _reflectedIds.Clear(); // bounded memory
            }

            // 1) Reverse travel with a kicker so it clears the hull.
            var move = projectile.GetComponent<MoveTransform>();
            if (move != null)
            {
                Vector3 v = move.velocity;
                // Returning speed is 1.4 times the incoming speed with a floor of 14: a round at
                // 20 comes back at 28, and one at 5 comes back at 14.
                float speed = Mathf.Max(14f, v.magnitude * 1.4f);
                Vector3 outward;
                // Aims at the shooter's current position. It falls back to straight reversal when
                // the shooter is dead or missing, or within 0.1 units (squared length under 0.01).
                if (ph.ownPlayer != null && RoundsCompat.IsPlayerAlive(ph.ownPlayer))
                {
                    outward = ph.ownPlayer.transform.position - projectile.transform.position;
                    outward.z = 0f;
                    if (outward.sqrMagnitude < 0.01f)
                    {
                        outward = -v;
                    }
                }
                else
                {
                    outward = -v;
                }
                outward = outward.normalized;
                move.velocity = outward * speed;
                // The 0.45-unit nudge along the new heading moves the round off the contact point.
                projectile.transform.position += outward * 0.45f;
                projectile.transform.forward = outward;
            }

            // 2) Re-attribute ownership.
            ph.ownPlayer = _owner;
            ph.projectileColor = _gold;
            ph.sinceReflect = 0f;
            // The multiplier compounds by 1.25 on every reflection, so a round turned twice
            // carries 1.5625 times its earlier multiplier.
            ph.dealDamageMultiplierr *= 1.25f;
            var ray = projectile.GetComponent<RayCastTrail>();
            if (ray != null)
            {
                ray.teamID = _ownerId;
                ray.MoveRay();
            }
            var spawned = projectile.GetComponent<SpawnedAttack>();
            if (spawned != null)
            {
                spawned.spawner = _owner;
            }

            // 3) Juice.
            _pulseFlash = 0.22f;
            ProceduralAudio.Play(ProceduralAudio.ReflectDing, 0.78f, Random.Range(0.95f, 1.18f));
            Vector3 sparkAt = hit != null ? (Vector3)hit.point : projectile.transform.position;
            VisualBurstEffects.SpawnImpactSparks(sparkAt, (sparkAt - transform.position).normalized, _gold, 6);

            return HasToStop.DoesNotHaveToStop;
        }

        private void Update()
        {
            // Owner death ends the dome at once, without the closing shockwave.
            if (_owner == null || !RoundsCompat.IsPlayerAlive(_owner))
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            _elapsed += dt;

            // Stay centred on the owner.
            transform.position = new Vector3(_owner.transform.position.x, _owner.transform.position.y, -0.8f);

            if (_domeSr != null)
            {
                _domeSr.transform.Rotate(0f, 0f, 24f * dt);
                // During the final 1.2 s, alpha is scaled by a value pulsing between 0.45 and 1;
                // before that the scale stays at 1.
                float flicker = _elapsed > _duration - 1.2f ? 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(_elapsed * 16f)) : 1f;
                // Flash starts at 0.40 and falls with the timer: with 0.11 s left it gives a 0.20
                // blend toward white and an alpha of 0.72 + 0.2 × 0.28 = 0.776.
                float flash = _pulseFlash > 0f ? _pulseFlash / 0.22f * 0.40f : 0f;
                if (_pulseFlash > 0f) _pulseFlash -= dt;
                var c = Color.Lerp(_gold, Color.white, flash);
                c.a = Mathf.Clamp01((0.72f + flash * 0.28f) * flicker);
                _domeSr.color = c;
            }

            if (_elapsed >= _duration)
            {
                VisualBurstEffects.SpawnShockwave(transform.position, _gold, DomeRadius, DomeRadius * 1.25f, 0.22f);
                Destroy(gameObject);
            }
        }
    }
}
