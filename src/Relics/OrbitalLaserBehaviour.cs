/*
 * Runs a strike in two phases. In the telegraph phase, a shrinking reticle and a warning line
 * follow a chosen target. In the firing phase, a beam column drifts toward the target and damages
 * enemies near its x position at fixed intervals. Init must run first to record owner, team,
 * target and start x, and it builds every sprite up front with the beam hidden. Update drives both
 * phases from one elapsed timer, and StartFiring flips the flag, resets that timer and swaps the
 * telegraph sprites for the beam. ApplyBeamDamage acts only on the host or offline, and the object
 * destroys itself when the firing time is over.
 */
using GallaTro.Assets;
using GallaTro.Compat;
using UnityEngine;

namespace GallaTro.Relics
{
    /// <summary>
    /// Orbital Laser lifecycle: targeting reticle on the threat with
    /// a downward warning line, then a pulsing beam that tracks the target
    /// and damages anyone caught in it. Every visual & audio element comes from
    /// the procedural generator — no loaded textures.
    /// </summary>
    internal class OrbitalLaserBehaviour : MonoBehaviour
    {
        private Player _owner;
        private int _ownerTeam;
        private Player _trackedTarget;
        /// <summary>
        /// World x of the beam, the only coordinate the damage check uses.
        /// </summary>
        private float _beamX;
        /// <summary>
        /// Counts telegraph time first; StartFiring resets it to 0 so it then counts firing time.
        /// </summary>
        private float _elapsed;
        private bool _firing;
        /// <summary>
        /// Accumulators that trigger damage every 0.14 s and sparks every 0.09 s while the beam is
        /// on.
        /// </summary>
        private float _damageTick;
        private float _sparkTick;

        private const float TelegraphTime = 1.15f;
        private const float FireTime = 2.25f;
        private const float BeamHalfWidth = 1.45f;
        private const float SweepSpeed = 3.2f; // world units / sec tracking

        private SpriteRenderer _reticleSr;
        private SpriteRenderer _warningLineSr;
        private SpriteRenderer _outerBeamSr;
        private SpriteRenderer _coreBeamSr;
        private readonly Color _gold = new Color(1f, 0.82f, 0.18f);
        private readonly Color _coreWhite = new Color(1f, 0.97f, 0.85f);

        public void Init(Player owner, Vector2 initialPos, Player trackedTarget)
        {
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();
            _owner = owner;
            _ownerTeam = owner != null ? RoundsCompat.GetTeamId(owner) : -1;
            _trackedTarget = trackedTarget;
            _beamX = initialPos.x;

            gameObject.name = "SV_OrbitalLaser";
            transform.position = new Vector3(_beamX, initialPos.y, -1.2f);

            BuildVisuals();

            // Synthesize the long charge-up warble alongside the visuals.
            ProceduralAudio.Play(ProceduralAudio.OrbitalCharge, 0.85f, 1.0f);
        }

        private void BuildVisuals()
        {
            // Reticle marker over the target.
            var reticleObj = new GameObject("Reticle");
            reticleObj.transform.SetParent(transform, false);
            // Update overwrites this scale on every telegraph frame, shrinking it from 2.8 to
            // 1.35.
            reticleObj.transform.localScale = Vector3.one * 2.4f;
            _reticleSr = reticleObj.AddComponent<SpriteRenderer>();
            _reticleSr.sprite = ProceduralSprites.Reticle;
            _reticleSr.color = _gold;
            _reticleSr.sortingOrder = 140;

            // Downward warning line.
            var lineObj = new GameObject("WarningLine");
            lineObj.transform.SetParent(transform, false);
            lineObj.transform.localScale = new Vector3(0.24f, 64f, 1f);
            _warningLineSr = lineObj.AddComponent<SpriteRenderer>();
            _warningLineSr.sprite = ProceduralSprites.WhiteSquare;
            _warningLineSr.color = new Color(1f, 0.32f, 0.14f, 0.45f);
            _warningLineSr.sortingOrder = 134;

            // Outer glow column.
            var outerObj = new GameObject("OuterBeam");
            outerObj.transform.SetParent(transform, false);
            outerObj.transform.localScale = new Vector3(2.9f, 68f, 1f);
            _outerBeamSr = outerObj.AddComponent<SpriteRenderer>();
            _outerBeamSr.sprite = ProceduralSprites.WhiteSquare;
            _outerBeamSr.color = new Color(_gold.r, _gold.g, _gold.b, 0.82f);
            _outerBeamSr.sortingOrder = 136;
            // Beam sprites start hidden; StartFiring enables them and hides the telegraph sprites.
            _outerBeamSr.enabled = false;

            // Hot white core column.
            var coreObj = new GameObject("CoreBeam");
            coreObj.transform.SetParent(transform, false);
            coreObj.transform.localScale = new Vector3(BeamHalfWidth * 0.9f, 68f, 1f);
            _coreBeamSr = coreObj.AddComponent<SpriteRenderer>();
            _coreBeamSr.sprite = ProceduralSprites.WhiteSquare;
            _coreBeamSr.color = _coreWhite;
            _coreBeamSr.sortingOrder = 138;
            _coreBeamSr.enabled = false;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _elapsed += dt;

            if (!_firing)
            {
                // Telegraph progress from 0 to 1. Tracking stops at 0.65, about 0.75 s in, which
                // leaves roughly 0.4 s with the position locked before the beam fires.
                float t = Mathf.Clamp01(_elapsed / TelegraphTime);
                // Track the target until the lock-in point.
                if (t < 0.65f && RoundsCompat.IsPlayerAlive(_trackedTarget))
                {
                    // x chases the target at up to 7.5 units/s, while y snaps to the target every
                    // frame.
                    _beamX = Mathf.MoveTowards(_beamX, _trackedTarget.transform.position.x, 7.5f * dt);
                    transform.position = new Vector3(_beamX, _trackedTarget.transform.position.y, -1.2f);
                }

                if (_reticleSr != null)
                {
                    // Spin speeds up from 160 to 400 degrees/s as the reticle shrinks and shifts
                    // from gold to red.
                    _reticleSr.transform.Rotate(0f, 0f, (160f + t * 240f) * dt);
                    _reticleSr.transform.localScale = Vector3.one * Mathf.Lerp(2.8f, 1.35f, t);
                    _reticleSr.color = Color.Lerp(_gold, new Color(1f, 0.25f, 0.14f), t);
                }
                if (_warningLineSr != null)
                {
                    // The warning line flickers at 26 rad/s; as t reaches 1 its peak alpha grows
                    // from 0.35 to 0.85 and its width from 0.18 to 0.65.
                    float flick = 0.45f + 0.55f * Mathf.Sin(_elapsed * 26f);
                    _warningLineSr.color = new Color(1f, 0.35f, 0.14f, flick * (0.35f + 0.5f * t));
                    _warningLineSr.transform.localScale = new Vector3(Mathf.Lerp(0.18f, 0.65f, t), 64f, 1f);
                }

                // Firing begins on the first frame at or past 1.15 s; later frames take the else
                // branch.
                if (_elapsed >= TelegraphTime)
                {
                    StartFiring();
                }
            }
            else
            {
                float t = Mathf.Clamp01(_elapsed / FireTime);
                // The beam sweeps toward the target while firing.
                if (RoundsCompat.IsPlayerAlive(_trackedTarget))
                {
                    // While firing, the beam moves only in x and at the slower sweep speed, so a
                    // target faster than 3.2 units/s can outrun it; y stays where the telegraph
                    // last set it.
                    _beamX = Mathf.MoveTowards(_beamX, _trackedTarget.transform.position.x, SweepSpeed * dt);
                }
                transform.position = new Vector3(_beamX, transform.position.y, -1.2f);

                // Fade out near the end.
                float fade = t > 0.82f ? Mathf.Clamp01((1f - t) / 0.18f) : 1f;
                // Fade is 1 until 82% of the firing time (about 1.85 s), then falls linearly to 0;
                // at t 0.91 it is 0.5. The width pulse swings between 0.72 and 1.04.
                float pulse = 0.88f + 0.16f * Mathf.Sin(_elapsed * 55f);

                if (_outerBeamSr != null)
                {
                    _outerBeamSr.transform.localScale = new Vector3(2.9f * pulse * fade, 68f, 1f);
                    _outerBeamSr.color = new Color(_gold.r, _gold.g, _gold.b, 0.82f * fade);
                }
                if (_coreBeamSr != null)
                {
                    _coreBeamSr.transform.localScale = new Vector3(BeamHalfWidth * 0.92f * pulse * fade, 68f, 1f);
                    _coreBeamSr.color = new Color(_coreWhite.r, _coreWhite.g, _coreWhite.b, 0.95f * fade);
                }

                // Cosmetic crackle sparks riding the beam.
                _sparkTick += dt;
                // Every 0.09 s, two shards appear within 0.9 units of the beam's x and 4 units of
                // its y.
                if (_sparkTick >= 0.09f)
                {
                    _sparkTick = 0f;
                    VisualBurstEffects.SpawnShards(
                        new Vector3(_beamX + Random.Range(-0.9f, 0.9f), transform.position.y + Random.Range(-4f, 4f), -1.4f),
                        _gold, 2, 7.5f);
                }

                _damageTick += dt;
                // Up to about 16 ticks land over the 2.25 s beam; resetting to 0 drops leftover
                // time, so low frame rates give fewer ticks.
                if (_damageTick >= 0.14f)
                {
                    _damageTick = 0f;
                    ApplyBeamDamage();
                }

                if (t >= 1f)
                {
                    Destroy(gameObject);
                }
            }
        }

        private void StartFiring()
        {
            _firing = true;
            _elapsed = 0f;
            if (_reticleSr != null) _reticleSr.enabled = false;
            if (_warningLineSr != null) _warningLineSr.enabled = false;
            if (_outerBeamSr != null) _outerBeamSr.enabled = true;
            if (_coreBeamSr != null) _coreBeamSr.enabled = true;

            ProceduralAudio.Play(ProceduralAudio.OrbitalBlast, 0.95f, 1.0f);
            VisualBurstEffects.SpawnShockwave(transform.position, _gold, 0.6f, 5.2f, 0.4f);

            // Screen shake on the strike.
            try
            {
                // The empty catch around this block swallows any exception from the shake, so the
                // strike carries on.
                if (GamefeelManager.instance != null)
                {
                    GamefeelManager.GameFeel(new Vector2(0f, -18f));
                }
            }
            catch { }
        }

        private void ApplyBeamDamage()
        {
            // Clients return here; only the host or an offline game runs the damage pass.
            if (!RoundsCompat.IsHostOrOffline())
            {
                return;
            }
            if (PlayerManager.instance == null || PlayerManager.instance.players == null)
            {
                return;
            }

            var players = PlayerManager.instance.players;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (!RoundsCompat.IsPlayerAlive(p))
                {
                    continue;
                }
                if (_owner != null && RoundsCompat.GetTeamId(p) == _ownerTeam)
                {
                    continue;
                }

                // The hit test is horizontal only: any enemy within 2 units of the beam's x is
                // hit, whatever its height.
                float dx = Mathf.Abs(p.transform.position.x - _beamX);
                if (dx <= 2f)
                {
                    // The push points away from the beam centre, and a player exactly on it goes
                    // right. The damage force is (±1, 0.35) normalised and scaled to 11, and a
                    // separate impulse of (±7, 4) is added.
                    float dir = p.transform.position.x >= _beamX ? 1f : -1f;
                    Vector2 force = new Vector2(dir, 0.35f).normalized * 11f;
                    RoundsCompat.DealDamage(p.data.healthHandler, force, p.transform.position, gameObject, _owner, true, false);
                    RoundsCompat.AddPlayerForce(p, new Vector2(dir * 7f, 4f), ForceMode2D.Impulse);
                }
            }
        }
    }
}
