/*
 * Runs two timed arena effects and the short-lived visuals they share. SingularityBehaviour is set
 * up once through Init and then, every frame, bends nearby shots, pulls living players toward its
 * center, ticks damage on opponents near the core, and finally implodes, dealing falloff damage
 * and knockback before destroying itself. WingmanDroneBehaviour follows its owner along a bobbing
 * orbit, picks the nearest opponent it can see, and on a cooldown fires DronePlasmaBolt objects
 * that move by raycast steps. VisualBurstEffects builds throwaway GameObjects, each driven by a
 * small runner component that animates it and destroys it when its timer runs out. Damage and
 * forces are applied only where RoundsCompat.IsHostOrOffline is true, while sounds and visuals
 * play on every client.
 */
using System.Collections.Generic;
using GallaTro.Assets;
using GallaTro.Compat;
using UnityEngine;

namespace GallaTro.Relics
{
    /// <summary>
    /// Must receive Init right after being added: Update divides by _duration, and until Init runs
    /// that field is still zero.
    /// </summary>
    internal class SingularityBehaviour : MonoBehaviour
    {
        private Player              _owner;
        /// <summary>
        /// Team id captured once at Init; -1 when there is no owner, and then every owner-team
        /// check is skipped because _owner is null.
        /// </summary>
        private int                 _ownerTeam;
        private float               _duration;
        private float               _elapsed;
        /// <summary>
        /// _damageTick and _pulseTick are independent accumulators, reset to zero when they reach
        /// 0.25 s and 0.85 s respectively.
        /// </summary>
        private float               _damageTick;
        private float               _pulseTick;
        /// <summary>
        /// PullRadius bounds both bullet bending and player pulling; the core damage and the
        /// implosion use their own literal distances of 2.5 and 6.8.
        /// </summary>
        private const float         PullRadius = 11.5f;
        private const float         CoreRadius = 2.0f;

        private readonly Color      _voidPurple = new Color(0.68f, 0.22f, 1.0f);
        private SpriteRenderer      _voidCoreSr;
        private SpriteRenderer      _accretionSr;
        private SpriteRenderer      _outerGlowSr;

        /// <summary>
        /// Builds the sprite and audio caches before first use, records the owner, places the well
        /// at z = -1 so it draws in front of the arena, creates the child sprites and plays an
        /// opening pulse and shockwave.
        /// </summary>
        public void Init(Player owner, Vector2 position, float duration)
        {
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();
            _owner      = owner;
            _ownerTeam  = owner != null ? RoundsCompat.GetTeamId(owner) : -1;
            // The lifetime is clamped to at least 2 s, so a zero or negative duration still gives
            // a short-lived well and a nonzero divisor in Update.
            _duration   = Mathf.Max(2f, duration);

            gameObject.name = "SV_Singularity";
            transform.position = new Vector3(position.x, position.y, -1f);
            BuildVisuals();

            ProceduralAudio.Play(ProceduralAudio.SingularityPulse, 0.85f, 1.0f);
            VisualBurstEffects.SpawnShockwave(transform.position, _voidPurple, 3.2f, 0.4f, 0.35f);
        }

        /// <summary>
        /// Three child sprites are stacked by sortingOrder (glow 116, ring 120, dark core 122), so
        /// the dark core always covers the ring and the ring covers the glow. They are children, so
        /// the pulsing scale in Update scales all three together.
        /// </summary>
        private void BuildVisuals()
        {
            // Outer glow
            GameObject outerGo = new GameObject("OuterGlow");
            outerGo.transform.SetParent(transform, false);
            outerGo.transform.localScale = Vector3.one * 7.2f;
            _outerGlowSr = outerGo.AddComponent<SpriteRenderer>();
            _outerGlowSr.sprite = ProceduralSprites.SoftGlow;
            _outerGlowSr.color = new Color(_voidPurple.r, _voidPurple.g, _voidPurple.b, 0.42f);
            _outerGlowSr.sortingOrder = 116;

            // Accretion ring
            GameObject ringGo = new GameObject("AccretionRing");
            ringGo.transform.SetParent(transform, false);
            ringGo.transform.localScale = Vector3.one * 3.1f;
            _accretionSr = ringGo.AddComponent<SpriteRenderer>();
            _accretionSr.sprite = ProceduralSprites.Ring;
            _accretionSr.color = new Color(0.88f, 0.52f, 1.0f, 0.95f);
            _accretionSr.sortingOrder = 120;

            // Event horizon / void center
            GameObject coreGo = new GameObject("EventHorizon");
            coreGo.transform.SetParent(transform, false);
            coreGo.transform.localScale = Vector3.one * 1.45f;
            _voidCoreSr = coreGo.AddComponent<SpriteRenderer>();
            _voidCoreSr.sprite = ProceduralSprites.CrispCircle;
            _voidCoreSr.color = new Color(0.04f, 0.02f, 0.08f, 0.98f);
            _voidCoreSr.sortingOrder = 122;
        }

        /// <summary>
        /// The per-frame order is: animate, apply bullet and player forces, then the timed pulse,
        /// the timed damage and finally the collapse check. Forces run every frame scaled by dt,
        /// while damage runs on a fixed 0.25 s tick so it does not depend on frame rate.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            _elapsed += dt;
            // Normalized lifetime from 0 to 1. It only drives the grow-in; the collapse itself
            // tests _elapsed directly.
            float progress = Mathf.Clamp01(_elapsed / _duration);

            // The scale wobbles by ±10 % at 8 rad/s. During the first 8 % of the lifetime it ramps
            // up from zero; with a 10 s duration, at 0.4 s progress is 0.04, so the pulse is
            // halved.
            float pulse = 1f + 0.10f * Mathf.Sin(_elapsed * 8f);
            if (progress < 0.08f)
                pulse *= progress / 0.08f;
            transform.localScale = Vector3.one * pulse;

            if (_accretionSr != null)
                _accretionSr.transform.Rotate(0f, 0f, -260f * dt);

            CurveNearbyBullets(dt);
            PullNearbyPlayers(dt);

            _pulseTick += dt;
            if (_pulseTick >= 0.85f)
            {
                _pulseTick = 0f;
                VisualBurstEffects.SpawnShockwave(transform.position, _voidPurple, 4.8f, 0.5f, 0.42f);
                ProceduralAudio.Play(ProceduralAudio.SingularityPulse, 0.42f, 1.15f);
            }

            _damageTick += dt;
            if (_damageTick >= 0.25f)
            {
                _damageTick = 0f;
                DamageCoreEnemies();
            }

            // Once the lifetime is reached, the collapse runs and queues the object for
            // destruction, which ends this Update loop.
            if (_elapsed >= _duration)
                CollapseImplosion();
        }

        /// <summary>
        /// Scans every MoveTransform in the scene each frame and adds acceleration toward the
        /// center plus a sideways component, so shots spiral rather than fall straight in.
        /// Distances use only x and y.
        /// </summary>
        private void CurveNearbyBullets(float dt)
        {
            // Curve toward singularity — much stronger near the core.
            MoveTransform[] bullets = FindObjectsOfType<MoveTransform>();
            Vector3 center = transform.position;
            for (int i = 0; i < bullets.Length; i++)
            {
                MoveTransform mt = bullets[i];
                if (mt == null) continue;
                Vector3 toCenter = center - mt.transform.position;
                toCenter.z = 0f;
                float dist = toCenter.magnitude;
                // Shots closer than 0.4 are left alone, which also avoids dividing by a near-zero
                // distance, and shots beyond PullRadius are unaffected.
                if (dist < 0.4f || dist > PullRadius) continue;

                // Pull strength falls linearly from 58 at the center to 12 at the edge; at 5.75
                // units (half of 11.5) it is 35.
                float strength = Mathf.Lerp(58f, 12f, dist / PullRadius);
                Vector3 inward = toCenter / dist;
                // The tangent is the inward vector rotated 90 degrees counterclockwise at 38 %
                // strength (13.3 for a strength of 35). This is what makes shots orbit instead of
                // collapsing directly.
                Vector3 tangent = new Vector3(-inward.y, inward.x, 0f) * (strength * 0.38f);
                mt.velocity += (inward * strength + tangent) * dt;
            }
        }

        /// <summary>
        /// Pulls every living player toward the center by adjusting velocity through RoundsCompat,
        /// and the owner's team is pulled too, only more weakly.
        /// </summary>
        private void PullNearbyPlayers(float dt)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            Vector2 center = transform.position;
            List<Player> players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (!RoundsCompat.IsPlayerAlive(p)) continue;
                // With no owner, nobody counts as a teammate, so every player receives the full
                // pull.
                bool isOwner = _owner != null && RoundsCompat.GetTeamId(p) == _ownerTeam;
                Vector2 delta = center - (Vector2)p.transform.position;
                float dist = delta.magnitude;
                // Players inside 0.35 are skipped, so someone sitting on the center is not
                // jittered by a direction that flips every frame.
                if (dist < 0.35f || dist > PullRadius) continue;

                // Strength runs from 26 at the center to 6 at the edge; at 5.75 units it is 16 for
                // opponents and 4 for the owner's team (×0.25).
                float strength = Mathf.Lerp(26f, 6f, dist / PullRadius) * (isOwner ? 0.25f : 1f);
                Vector2 vel = RoundsCompat.GetPlayerVelocity(p);
                vel += delta.normalized * (strength * dt);
                RoundsCompat.SetPlayerVelocity(p, vel);
            }
        }

        /// <summary>
        /// Called every 0.25 s. It damages each living opponent within 2.5 units with a vector
        /// pointing toward the center.
        /// </summary>
        private void DamageCoreEnemies()
        {
            // Only the host or an offline game applies damage; other clients run the visuals
            // alone.
            if (!RoundsCompat.IsHostOrOffline()) return;
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;

            List<Player> players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (!RoundsCompat.IsPlayerAlive(p)) continue;
                if (_owner != null && RoundsCompat.GetTeamId(p) == _ownerTeam) continue;
                if (Vector2.Distance(transform.position, p.transform.position) > 2.5f) continue;

                Vector2 dir = ((Vector2)transform.position - (Vector2)p.transform.position).normalized;
                // When a player sits exactly on the center, the normalized direction is zero, so a
                // fixed upward direction keeps the damage vector nonzero.
                if (dir.sqrMagnitude < 0.01f) dir = Vector2.up;

                RoundsCompat.DealDamage(
                    p.data.healthHandler,
                    dir * 10f,
                    p.transform.position,
                    gameObject,
                    _owner,
                    true,
                    false);
            }
        }

        /// <summary>
        /// Final burst: sound, an expanding shockwave (radius 0.5 to 7.5) and 16 shards play
        /// everywhere, damage and knockback only on the host or offline, then the well destroys
        /// itself.
        /// </summary>
        private void CollapseImplosion()
        {
            ProceduralAudio.Play(ProceduralAudio.CrateShatter, 0.9f, 0.65f);
            VisualBurstEffects.SpawnShockwave(
                transform.position,
                new Color(0.9f, 0.55f, 1f),
                0.5f,
                7.5f,
                0.42f);
            VisualBurstEffects.SpawnShards(transform.position, _voidPurple, 16, 11f);

            if (RoundsCompat.IsHostOrOffline() && PlayerManager.instance != null && PlayerManager.instance.players != null)
            {
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (!RoundsCompat.IsPlayerAlive(p)) continue;
                    if (_owner != null && RoundsCompat.GetTeamId(p) == _ownerTeam) continue;

                    Vector2 away = (Vector2)p.transform.position - (Vector2)transform.position;
                    float dist = away.magnitude;
                    // Opponents farther than 6.8 units are untouched by the implosion.
                    if (dist > 6.8f) continue;

                    // Players within 0.05 of the center fall back to an upward direction, which
                    // avoids dividing by a near-zero length.
                    Vector2 dir = dist > 0.05f ? away / dist : Vector2.up;
                    // Damage falls from 26 at the center to 8 at 6.8 units; at 3.4 units it is 17.
                    // It points away from the center, unlike the core ticks.
                    float dmg = Mathf.Lerp(26f, 8f, dist / 6.8f);
                    RoundsCompat.DealDamage(
                        p.data.healthHandler,
                        dir * dmg,
                        p.transform.position,
                        gameObject,
                        _owner,
                        true,
                        false);
                    // The outward impulse of 24 is the same at every distance, unlike the damage.
                    RoundsCompat.AddPlayerForce(p, dir * 24f, ForceMode2D.Impulse);
                }
            }

            Destroy(gameObject);
        }
    }

    // -------------------------------------------------------------------------
    // Visual burst helpers for any relic
    // -------------------------------------------------------------------------
    internal static class VisualBurstEffects
    {
        /// <summary>
        /// Makes a ring sprite that the ShockwaveRunner grows from startRadius to endRadius while
        /// fading it out. The caller picks both radii, so passing a smaller endRadius makes the
        /// ring shrink instead.
        /// </summary>
        public static void SpawnShockwave(
            Vector3 position,
            Color color,
            float startRadius,
            float endRadius,
            float duration = 0.35f)
        {
            ProceduralSprites.EnsureBuilt();
            GameObject ring = new GameObject("SV_Shockwave");
            // Each helper uses a fixed z from -1.4 to -1.8 and a sortingOrder from 138 to 150,
            // which layers flashes, rings, shards, sparks and bolts over the arena.
            ring.transform.position = new Vector3(position.x, position.y, -1.5f);
            SpriteRenderer sr = ring.AddComponent<SpriteRenderer>();
            sr.sprite = ProceduralSprites.Ring;
            sr.color = color;
            sr.sortingOrder = 140;
            ShockwaveRunner runner = ring.AddComponent<ShockwaveRunner>();
            runner.Init(sr, color, startRadius, endRadius, duration);
        }

        /// <summary>
        /// Reuses ShockwaveRunner with the soft glow sprite, scaling from 0.4× to 1.4× the given
        /// radius; a radius of 2 runs from 0.8 to 2.8.
        /// </summary>
        public static void SpawnFlash(Vector3 position, Color color, float radius, float duration = 0.28f)
        {
            ProceduralSprites.EnsureBuilt();
            GameObject flash = new GameObject("SV_Flash");
            flash.transform.position = new Vector3(position.x, position.y, -1.4f);
            SpriteRenderer sr = flash.AddComponent<SpriteRenderer>();
            sr.sprite = ProceduralSprites.SoftGlow;
            sr.color = color;
            sr.sortingOrder = 138;
            ShockwaveRunner runner = flash.AddComponent<ShockwaveRunner>();
            runner.Init(sr, color, radius * 0.4f, radius * 1.4f, duration);
        }

        /// <summary>
        /// Scatters count shards evenly around a circle with random jitter, speed, tint, life and
        /// size; each shard then falls under ShardRunner gravity.
        /// </summary>
        public static void SpawnShards(Vector3 position, Color color, int count = 10, float speed = 7f)
        {
            ProceduralSprites.EnsureBuilt();
            for (int i = 0; i < count; i++)
            {
                GameObject shard = new GameObject("SV_Shard");
                shard.transform.position = new Vector3(position.x, position.y, -1.6f);
                SpriteRenderer sr = shard.AddComponent<SpriteRenderer>();
                sr.sprite = ProceduralSprites.Shard;
                // Each shard is blended up to 35 % toward white so the burst is not a single flat
                // color.
                sr.color = Color.Lerp(color, Color.white, Random.Range(0f, 0.35f));
                sr.sortingOrder = 145;

                // Base angles are evenly spaced (16 shards gives 22.5 degrees apart), each nudged
                // by up to ±0.28 rad. A count of zero spawns nothing, so the division is never
                // reached.
                float angle = i * Mathf.PI * 2f / count + Random.Range(-0.28f, 0.28f);
                float sp = speed * Random.Range(0.55f, 1.35f);
                // The extra +1.5 on y gives every shard an initial upward lift before gravity
                // pulls it down.
                Vector2 vel = new Vector2(Mathf.Cos(angle) * sp, Mathf.Sin(angle) * sp + 1.5f);
                ShardRunner runner = shard.AddComponent<ShardRunner>();
                runner.Init(sr, vel, Random.Range(0.32f, 0.62f), Random.Range(0.6f, 1.3f));
            }
        }

        /// <summary>
        /// Draws a jagged line from one point to another with segments + 1 points, then fades and
        /// thins it over duration through LineFadeRunner.
        /// </summary>
        public static void SpawnLightningBolt(
            Vector3 from,
            Vector3 to,
            Color color,
            float width = 0.14f,
            float duration = 0.22f,
            int segments = 8)
        {
            ProceduralSprites.EnsureBuilt();
            GameObject go = new GameObject("SV_Lightning");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.material = ProceduralSprites.LineMaterial;
            lr.useWorldSpace = true;
            lr.positionCount = segments + 1;
            lr.startWidth = width;
            lr.endWidth = width * 0.65f;
            lr.startColor = Color.Lerp(color, Color.white, 0.35f);
            lr.endColor = color;
            lr.sortingOrder = 150;

            Vector3 dir = to - from;
            Vector3 perp = new Vector3(-dir.y, dir.x, 0f).normalized;
            // The sideways jitter is 12 % of the bolt length, clamped to 0.12 to 0.75; a bolt 3
            // units long gets ±0.36, while one 10 units long is capped at ±0.75.
            float jitter = Mathf.Clamp(dir.magnitude * 0.12f, 0.12f, 0.75f);
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                Vector3 p = Vector3.Lerp(from, to, t);
                // Only the inner points are displaced, so the bolt always starts and ends exactly
                // on its two endpoints.
                if (i > 0 && i < segments)
                    p += perp * Random.Range(-jitter, jitter);
                p.z = -1.8f;
                lr.SetPosition(i, p);
            }

            LineFadeRunner runner = go.AddComponent<LineFadeRunner>();
            runner.Init(lr, color, width, duration);
        }

        /// <summary>
        /// Sprays short-lived sparks within ±0.95 rad of the surface normal, so they bounce off the
        /// hit surface rather than scattering in all directions.
        /// </summary>
        public static void SpawnImpactSparks(Vector3 position, Vector2 normal, Color color, int count = 5)
        {
            ProceduralSprites.EnsureBuilt();
            float baseAng = Mathf.Atan2(normal.y, normal.x);
            for (int i = 0; i < count; i++)
            {
                GameObject spark = new GameObject("SV_Spark");
                spark.transform.position = new Vector3(position.x, position.y, -1.6f);
                SpriteRenderer sr = spark.AddComponent<SpriteRenderer>();
                sr.sprite = ProceduralSprites.Shard;
                sr.color = Color.Lerp(color, Color.white, 0.4f);
                sr.sortingOrder = 146;

                float a = baseAng + Random.Range(-0.95f, 0.95f);
                float sp = Random.Range(3.5f, 8.5f);
                Vector2 vel = new Vector2(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp);
                ShardRunner runner = spark.AddComponent<ShardRunner>();
                runner.Init(sr, vel, Random.Range(0.16f, 0.3f), Random.Range(0.45f, 0.85f));
            }
        }

        /// <summary>
        /// Animates scale and alpha for the shockwave and flash helpers, then destroys its
        /// GameObject once the duration has passed.
        /// </summary>
        private class ShockwaveRunner : MonoBehaviour
        {
            private SpriteRenderer _sr;
            private Color _color;
            private float _startScale;
            private float _endScale;
            private float _duration;
            private float _elapsed;

            public void Init(SpriteRenderer sr, Color color, float startR, float endR, float dur)
            {
                _sr = sr;
                _color = color;
                // Radii are doubled into a uniform scale, so the sprite's scale is twice the
                // radius that was passed in.
                _startScale = startR * 2f;
                _endScale = endR * 2f;
                // The duration is clamped to at least 0.05 s so the division in Update always has
                // a positive divisor.
                _duration = Mathf.Max(0.05f, dur);
                transform.localScale = Vector3.one * _startScale;
            }

            private void Update()
            {
                _elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(_elapsed / _duration);
                // The ease-out curve 1 - (1 - t)² front-loads the growth; at t = 0.5 the ring has
                // already covered 75 % of its scale change, while alpha fades linearly with t.
                float eased = 1f - (1f - t) * (1f - t);
                float scale = Mathf.Lerp(_startScale, _endScale, eased);
                transform.localScale = Vector3.one * scale;

                if (_sr != null)
                {
                    Color c = _color;
                    c.a = _color.a * (1f - t);
                    _sr.color = c;
                }

                if (t >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Moves a sprite with its own simple ballistic physics (no Rigidbody), spins it at a
        /// random rate and fades it over its life.
        /// </summary>
        private class ShardRunner : MonoBehaviour
        {
            private SpriteRenderer _sr;
            private Color _baseColor;
            private Vector2 _vel;
            private float _life;
            private float _elapsed;
            private float _rotSpeed;

            public void Init(SpriteRenderer sr, Vector2 velocity, float life, float scale)
            {
                _sr = sr;
                _baseColor = sr.color;
                _vel = velocity;
                _life = Mathf.Max(0.08f, life);
                _rotSpeed = Random.Range(-420f, 420f);
                transform.localScale = Vector3.one * scale;
                transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            }

            private void Update()
            {
                float dt = Time.deltaTime;
                _elapsed += dt;
                // Gravity of 14 units/s² is applied first, then drag removes about 1.5 × dt of the
                // velocity each frame.
                _vel.y -= 14f * dt;
                _vel *= (1f - 1.5f * dt);

                Vector3 p = transform.position;
                p.x += _vel.x * dt;
                p.y += _vel.y * dt;
                transform.position = p;
                transform.Rotate(0f, 0f, _rotSpeed * dt);

                float t = Mathf.Clamp01(_elapsed / _life);
                if (_sr != null)
                {
                    Color c = _baseColor;
                    // The alpha 1 - t² stays high early and drops fast late; at half life the
                    // alpha is still 0.75.
                    c.a = 1f - t * t;
                    _sr.color = c;
                }

                if (t >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Fades a lightning line to transparent while both ends shrink to half their width,
        /// keeping the head blended 40 % toward white.
        /// </summary>
        private class LineFadeRunner : MonoBehaviour
        {
            private LineRenderer _lr;
            private Color _color;
            private float _width;
            private float _duration;
            private float _elapsed;

            public void Init(LineRenderer lr, Color color, float width, float duration)
            {
                _lr = lr;
                _color = color;
                _width = width;
                _duration = Mathf.Max(0.05f, duration);
            }

            private void Update()
            {
                _elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(_elapsed / _duration);
                if (_lr != null)
                {
                    float a = 1f - t;
                    Color c2 = new Color(_color.r, _color.g, _color.b, a);
                    _lr.startColor = Color.Lerp(c2, new Color(1f, 1f, 1f, a), 0.4f);
                    _lr.endColor = c2;
                    // The widths go from full to half over the duration; the end width keeps the
                    // same 0.65 taper that SpawnLightningBolt used.
                    _lr.startWidth = _width * (1f - 0.5f * t);
                    _lr.endWidth = _width * 0.65f * (1f - 0.5f * t);
                }
                if (t >= 1f) Destroy(gameObject);
            }
        }
    }

    // -------------------------------------------------------------------------
    // Wingman Drone — orbiting helper with a fast plasma pea-shooter, fancy VFX
    // -------------------------------------------------------------------------
    internal class WingmanDroneBehaviour : MonoBehaviour
    {
        private Player              _owner;
        private int                 _ownerTeam;
        private float               _duration;
        private float               _elapsed;
        /// <summary>
        /// The fire cooldown starts at zero, so the drone fires in the first frame it has a target.
        /// It only counts down while a target exists.
        /// </summary>
        private float               _fireCooldown;
        private float               _orbitAngle;

        /// <summary>
        /// The fire interval is 0.58 s, about 1.7 shots per second. Targets must be closer than 22
        /// units.
        /// </summary>
        private const float         FireInterval  = 0.58f;
        private const float         DetectRange   = 22f;
        private readonly Color      _cyan = new Color(0.18f, 0.96f, 0.96f);

        private SpriteRenderer     _droneSr;
        private LineRenderer       _sightLr;

        /// <summary>
        /// Spawns the drone 2.2 units above its owner and builds the chassis sprite, a glow halo
        /// and a hidden laser-sight line. The drone lives at least 3 s.
        /// </summary>
        public void Init(Player owner, float duration)
        {
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();
            _owner = owner;
            _ownerTeam = RoundsCompat.GetTeamId(owner);
            _duration = Mathf.Max(3f, duration);

            gameObject.name = "SV_WingmanDrone";
            transform.position = owner.transform.position + new Vector3(0f, 2.2f, -1f);

            GameObject chassis = new GameObject("Chassis");
            chassis.transform.SetParent(transform, false);
            chassis.transform.localScale = Vector3.one * 0.95f;
            _droneSr = chassis.AddComponent<SpriteRenderer>();
            _droneSr.sprite = ProceduralSprites.WingmanDrone;
            _droneSr.sortingOrder = 132;

            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localScale = Vector3.one * 1.8f;
            SpriteRenderer glowSr = glow.AddComponent<SpriteRenderer>();
            glowSr.sprite = ProceduralSprites.SoftGlow;
            glowSr.color = new Color(_cyan.r, _cyan.g, _cyan.b, 0.35f);
            glowSr.sortingOrder = 131;

            GameObject sightGo = new GameObject("LaserSight");
            sightGo.transform.SetParent(transform, false);
            _sightLr = sightGo.AddComponent<LineRenderer>();
            _sightLr.material = ProceduralSprites.LineMaterial;
            _sightLr.useWorldSpace = true;
            _sightLr.positionCount = 2;
            _sightLr.startWidth = 0.045f;
            _sightLr.endWidth = 0.025f;
            _sightLr.startColor = new Color(_cyan.r, _cyan.g, _cyan.b, 0.45f);
            _sightLr.endColor = new Color(_cyan.r, _cyan.g, _cyan.b, 0.10f);
            _sightLr.sortingOrder = 129;
            // The sight line stays hidden until Update finds a target.
            _sightLr.enabled = false;

            VisualBurstEffects.SpawnShockwave(transform.position, _cyan, 0.25f, 1.8f, 0.25f);
        }

        /// <summary>
        /// Each frame: vanish if the owner is gone or dead, ease toward the orbit point, then aim,
        /// show the sight and fire at the best target, or hide the sight and level out. The
        /// lifetime check comes last.
        /// </summary>
        private void Update()
        {
            if (_owner == null || !RoundsCompat.IsPlayerAlive(_owner))
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            _elapsed += dt;
            _orbitAngle += dt * 2.1f;

            // The orbit point circles the owner horizontally at radius 1.75 (2.1 rad/s, a full
            // loop in about 3 s) while bobbing vertically around 2.05 ± 0.35 at 1.7× that
            // frequency, so the path traces a figure rather than a plain circle.
            Vector3 orbit = _owner.transform.position + new Vector3(
                Mathf.Cos(_orbitAngle) * 1.75f,
                2.05f + Mathf.Sin(_orbitAngle * 1.7f) * 0.35f,
                -1f);
            // Easing with a clamped factor of dt × 8.5 makes the drone trail behind the orbit
            // point instead of snapping to it; at 60 fps it covers about 14 % of the remaining gap
            // each frame.
            transform.position = Vector3.Lerp(transform.position, orbit, Mathf.Clamp01(dt * 8.5f));

            Player target = FindBestTarget();
            if (target != null)
            {
                Vector3 toTarget = target.transform.position - transform.position;
                toTarget.z = 0f;
                float angle = Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg;
                // The drone's rotation is set so its local x axis points straight at the target.
                transform.rotation = Quaternion.Euler(0f, 0f, angle);

                if (_sightLr != null)
                {
                    _sightLr.enabled = true;
                    _sightLr.SetPosition(0, new Vector3(transform.position.x, transform.position.y, -1f));
                    _sightLr.SetPosition(1, new Vector3(target.transform.position.x, target.transform.position.y, -1f));
                }

                _fireCooldown -= dt;
                if (_fireCooldown <= 0f)
                {
                    _fireCooldown = FireInterval;
                    FirePlasmaBolt(toTarget.normalized);
                }
            }
            else
            {
                if (_sightLr != null) _sightLr.enabled = false;
                // With no target, the drone eases back to zero rotation.
                transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.identity, dt * 6f);
            }

            // On expiry the drone scatters 8 cyan shards and removes itself.
            if (_elapsed >= _duration)
            {
                VisualBurstEffects.SpawnShards(transform.position, _cyan, 8, 5f);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Returns the nearest living opponent within DetectRange that has a clear line of sight,
        /// or null if there is none.
        /// </summary>
        private Player FindBestTarget()
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null)
                return null;

            Player best = null;
            // Seeding bestDist with DetectRange makes the range limit and the nearest-so-far
            // comparison the same test.
            float bestDist = DetectRange;
            List<Player> players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (!RoundsCompat.IsPlayerAlive(p)) continue;
                if (RoundsCompat.GetTeamId(p) == _ownerTeam) continue;

                Vector2 toP = (Vector2)p.transform.position - (Vector2)transform.position;
                float d = toP.magnitude;
                if (d >= bestDist) continue;

                bool blocked = false;
                // The ray stops 0.5 short of the target, so the target's own body near its center
                // is never counted as an obstruction.
                RaycastHit2D[] hits = Physics2D.RaycastAll(transform.position, toP / d, d - 0.5f);
                for (int h = 0; h < hits.Length; h++)
                {
                    Collider2D col = hits[h].collider;
                    // Triggers, any player's colliders and objects whose names start with "SV_"
                    // (this file's own effects) never block sight; any other solid collider does.
                    if (col == null || col.isTrigger) continue;
                    if (col.GetComponentInParent<Player>() != null) continue;
                    if (col.gameObject.name.StartsWith("SV_")) continue;
                    blocked = true;
                    break;
                }

                if (blocked) continue;
                bestDist = d;
                best = p;
            }

            return best;
        }

        /// <summary>
        /// Plays a slightly pitch-varied zap and spawns a bolt 0.65 units ahead of the drone along
        /// the aim direction, moving at 29 units per second.
        /// </summary>
        private void FirePlasmaBolt(Vector2 dir)
        {
            ProceduralAudio.Play(ProceduralAudio.DroneZap, 0.52f, Random.Range(0.95f, 1.15f));

            Vector3 spawn = new Vector3(
                transform.position.x + dir.x * 0.65f,
                transform.position.y + dir.y * 0.65f,
                -1.2f);

            GameObject boltGo = new GameObject("SV_DroneBolt");
            boltGo.transform.position = spawn;
            DronePlasmaBolt bolt = boltGo.AddComponent<DronePlasmaBolt>();
            bolt.Init(_owner, _ownerTeam, dir * 29f, _cyan);
        }

        // ---------------------------------------------------------------------
        // Fast directional plasma bolt
        // ---------------------------------------------------------------------
        private class DronePlasmaBolt : MonoBehaviour
        {
            private Player  _owner;
            private int     _ownerTeam;
            private Vector2 _vel;
            private Color   _color;
            /// <summary>
            /// With a life of 1.4 s at 29 units/s, a bolt can travel at most about 40.6 units
            /// before expiring.
            /// </summary>
            private float   _life = 1.4f;

            /// <summary>
            /// Creates the bolt sprite, stretches it 1.1 by 0.55, and rotates it to face its
            /// velocity. Team and owner are passed in rather than read from the drone, so the bolt
            /// keeps working after the drone is destroyed.
            /// </summary>
            public void Init(Player owner, int team, Vector2 velocity, Color color)
            {
                _owner     = owner;
                _ownerTeam = team;
                _vel       = velocity;
                _color     = color;

                SpriteRenderer sr = gameObject.AddComponent<SpriteRenderer>();
                sr.sprite = ProceduralSprites.Shard;
                sr.color  = Color.Lerp(color, Color.white, 0.3f);
                sr.sortingOrder = 140;
                transform.localScale = new Vector3(1.1f, 0.55f, 1f);
                transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg);
            }

            /// <summary>
            /// Moves by swept raycasts: each frame it casts along this frame's step before moving,
            /// so a fast bolt cannot pass through a thin collider between frames.
            /// </summary>
            private void Update()
            {
                float dt = Time.deltaTime;
                _life -= dt;
                if (_life <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }

                Vector2 from = transform.position;
                Vector2 step = _vel * dt;
                float dist = step.magnitude;
                if (dist > 0.001f)
                {
                    // The cast reaches 0.15 past the step as a small lookahead, so contact
                    // registers slightly before overlap.
                    RaycastHit2D[] hits = Physics2D.RaycastAll(from, step / dist, dist + 0.15f);
                    for (int i = 0; i < hits.Length; i++)
                    {
                        Collider2D col = hits[i].collider;
                        // Trigger colliders are ignored entirely.
                        if (col == null || col.isTrigger) continue;
                        Player hitP = col.GetComponentInParent<Player>();
                        if (hitP != null)
                        {
                            // Hitting a teammate's collider falls through to the continue below,
                            // so the bolt passes through allies.
                            if (RoundsCompat.GetTeamId(hitP) != _ownerTeam)
                            {
                                // Damage (a vector of length 14 along the flight direction) and a
                                // knockback impulse of 6 are applied only on the host or offline;
                                // the impact sparks and the bolt's removal happen on every client.
                                if (RoundsCompat.IsHostOrOffline())
                                {
                                    RoundsCompat.DealDamage(
                                        hitP.data.healthHandler,
                                        _vel.normalized * 14f,
                                        hits[i].point,
                                        gameObject,
                                        _owner,
                                        true,
                                        false);
                                    RoundsCompat.AddPlayerForce(hitP, _vel.normalized * 6f, ForceMode2D.Impulse);
                                }
                                VisualBurstEffects.SpawnImpactSparks(hits[i].point, hits[i].normal, _color, 5);
                                Destroy(gameObject);
                                return;
                            }
                            continue;
                        }

                        // Other effects named with the "SV_" prefix are passed through; any other
                        // solid collider stops the bolt with 4 sparks.
                        if (col.gameObject.name.StartsWith("SV_")) continue;
                        VisualBurstEffects.SpawnImpactSparks(hits[i].point, hits[i].normal, _color, 4);
                        Destroy(gameObject);
                        return;
                    }
                }

                // The bolt only advances when no hit ended it this frame, and z is reset to -1.2
                // to keep its draw layer.
                transform.position = new Vector3(from.x + step.x, from.y + step.y, -1.2f);
            }
        }
    }
}
