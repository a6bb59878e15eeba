/*
 * Runs a floating supply crate or golden vault that projectiles can damage and break. Init sets
 * the crate's identity, health and collider, then builds its sprites and world-space health bar.
 * HitSurface counts each projectile once and sends the damage to GallaTroManager: the host applies
 * it directly, and a client reports only hits from projectiles it controls. Health changes only
 * through ApplySyncedDamage, which also drives the hit feedback and the bar. Shatter ends the
 * crate: it plays effects, asks the manager for the relic orb and destroys the object, while
 * Update animates bobbing, wobble, flash and glow until then.
 */
using System.Collections.Generic;
using UnityEngine;
using GallaTro.Assets;
using GallaTro.Compat;
using GallaTro.Core;
using GallaTro.Relics;

namespace GallaTro.World
{
    /// <summary>
    /// Interactable ground crate / golden vault.
    /// Projectiles damage it through HitSurface; shatter spawns a floating orb.
    /// </summary>
    internal class SupplyCrateBehaviour : ProjectileHitSurface
    {
        /// <summary>
        /// Instance IDs of projectiles already counted, so one projectile that touches the crate
        /// several times deals damage once; once the set holds more than 128 entries it is emptied.
        /// </summary>
        private readonly HashSet<int> _processedProjectiles = new HashSet<int>();
        private Color _accentColor;
        private SpriteRenderer _bodySr;
        private SpriteRenderer _glowSr;
        private SpriteRenderer _hpFillSr;
        private Transform _hpBarRoot;
        private Transform _visualRoot;
        /// <summary>
        /// Resting position that the bob in Update oscillates around; the crate never moves away
        /// from it.
        /// </summary>
        private Vector3 _basePos;
        private Vector3 _baseScale;
        /// <summary>
        /// Countdown timers set by ApplySyncedDamage (0.18 s and 0.11 s) and run down in Update to
        /// drive the wobble and the white flash.
        /// </summary>
        private float _wobbleTimer;
        private float _flashTimer;
        private float _bobPhase;

        public int DropId { get; private set; }
        public bool IsGolden { get; private set; }
        public RelicType ContainedRelic { get; private set; }
        public float MaxHp { get; private set; }
        public float CurrentHp { get; private set; }
        public bool IsBroken { get; private set; }

        /// <summary>
        /// Must run once before the crate is used, since BuildVisuals and every later method read
        /// the values set here; maxHp below 20 is raised to 20, so MaxHp is never zero when used as
        /// a divisor.
        /// </summary>
        public void Init(int dropId, bool isGolden, RelicType relic, Vector2 position, float maxHp)
        {
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();

            DropId = dropId;
            IsGolden = isGolden;
            ContainedRelic = relic;
            MaxHp = Mathf.Max(20f, maxHp);
            CurrentHp = MaxHp;
            _accentColor = isGolden
                ? new Color(1f, 0.84f, 0.22f)
                : new Color(0.26f, 0.88f, 1f);

            name = "SV_Crate_" + dropId;
            gameObject.layer = LayerMask.NameToLayer("Default");
            // Z of -0.5 places the crate in front of objects at z 0; the random bob phase keeps
            // several crates from bobbing in step.
            _basePos = new Vector3(position.x, position.y, -0.5f);
            transform.position = _basePos;
            _bobPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);

            // Solid collider so projectiles really hit something to damage
            var col = gameObject.AddComponent<BoxCollider2D>();
            // A solid (non-trigger) collider, slightly larger for golden vaults, is what lets
            // projectiles register a hit and reach HitSurface.
            col.size = isGolden ? new Vector2(1.75f, 1.75f) : new Vector2(1.48f, 1.48f);
            col.isTrigger = false;

            BuildVisuals();
        }

        /// <summary>
        /// Glow, body and health bar are children, with sorting orders stacked 118 (glow), 122
        /// (body), 128 (bar background), 129 (bar fill) so each draws over the one before.
        /// </summary>
        private void BuildVisuals()
        {
            _visualRoot = new GameObject("Visual").transform;
            _visualRoot.SetParent(transform, false);
            // Wobble and squash are applied to this root, and Update always returns it to
            // _baseScale, so golden vaults stay 18% larger.
            _baseScale = IsGolden ? Vector3.one * 1.18f : Vector3.one;
            _visualRoot.localScale = _baseScale;

            // Glow aura
            var glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(_visualRoot, false);
            glowGo.transform.localPosition = new Vector3(0f, 0f, 0.1f);
            glowGo.transform.localScale = Vector3.one * (IsGolden ? 3.2f : 2.5f);
            _glowSr = glowGo.AddComponent<SpriteRenderer>();
            _glowSr.sprite = ProceduralSprites.SoftGlow;
            _glowSr.color = new Color(_accentColor.r, _accentColor.g, _accentColor.b, IsGolden ? 0.45f : 0.3f);
            _glowSr.sortingOrder = 118;

            // Main body
            var bodyGo = new GameObject("Body");
            bodyGo.transform.SetParent(_visualRoot, false);
            _bodySr = bodyGo.AddComponent<SpriteRenderer>();
            _bodySr.sprite = IsGolden ? ProceduralSprites.GoldenVault : ProceduralSprites.TacticalCrate;
            _bodySr.color = Color.white;
            _bodySr.sortingOrder = 122;

            // World-space HP bar above the crate
            _hpBarRoot = new GameObject("HpBar").transform;
            // The bar is parented to the crate itself rather than to _visualRoot, so it bobs with
            // the crate but does not squash or rotate with the wobble.
            _hpBarRoot.SetParent(transform, false);
            _hpBarRoot.localPosition = new Vector3(0f, IsGolden ? 1.28f : 1.08f, -0.2f);

            var hpBg = new GameObject("Bg");
            hpBg.transform.SetParent(_hpBarRoot, false);
            hpBg.transform.localScale = new Vector3(1.56f, 0.22f, 1f);
            var bgSr = hpBg.AddComponent<SpriteRenderer>();
            bgSr.sprite = ProceduralSprites.WhiteSquare;
            bgSr.color = new Color(0.05f, 0.07f, 0.11f, 0.88f);
            bgSr.sortingOrder = 128;

            var hpFill = new GameObject("Fill");
            hpFill.transform.SetParent(_hpBarRoot, false);
            hpFill.transform.localPosition = new Vector3(0f, 0f, -0.05f);
            hpFill.transform.localScale = new Vector3(1.48f, 0.14f, 1f);
            _hpFillSr = hpFill.AddComponent<SpriteRenderer>();
            _hpFillSr.sprite = ProceduralSprites.WhiteSquare;
            _hpFillSr.color = _accentColor;
            _hpFillSr.sortingOrder = 129;
        }

        /// <summary>
        /// Every hit stops the projectile except on a broken crate or a null projectile, which pass
        /// through; a repeated hit by the same projectile also stops it but deals no damage.
        /// </summary>
        public override HasToStop HitSurface(HitInfo hit, GameObject projectile)
        {
            if (IsBroken || projectile == null)
                return HasToStop.DoesNotHaveToStop;

            // Unique per projectile so shotguns / explosions / asteroids all count, each only once
            int projId = projectile.GetInstanceID();
            if (!_processedProjectiles.Add(projId))
                return HasToStop.HasToStop;
            if (_processedProjectiles.Count > 128)
                _processedProjectiles.Clear();

            float dmg = 28f;
            int ownerId = -1;
            Color projColor = _accentColor;

            var hitStats = projectile.GetComponent<ProjectileHit>();
            if (hitStats != null)
            {
                // Damage is the projectile's damage times its multiplier, clamped between 12 and
                // 85% of MaxHp, so no single shot breaks a crate; with MaxHp 100, a 200-damage
                // shot deals 85 and a 5-damage shot deals 12. Projectiles without ProjectileHit
                // use the default of 28.
                dmg = Mathf.Clamp(hitStats.damage * hitStats.dealDamageMultiplierr, 12f, MaxHp * 0.85f);
                if (hitStats.ownPlayer != null)
                    ownerId = RoundsCompat.GetPlayerId(hitStats.ownPlayer);

                // A nearly transparent projectile color would make invisible sparks, so the
                // crate's accent color is kept in that case.
                if (hitStats.projectileColor.a > 0.05f)
                    projColor = hitStats.projectileColor;
            }

            Vector2 p = hit != null ? hit.point : (Vector2)transform.position;
            Vector2 n = hit != null ? hit.normal : Vector2.up;

            // Sparks spawn locally on every machine that sees the hit, before any network step, so
            // feedback is immediate even on clients.
            VisualBurstEffects.SpawnImpactSparks(p, n, projColor, 5);

            // Only the host or an offline game applies damage; on a client only the player who
            // owns the projectile reports, so one shot is not reported once by every client.
            if (RoundsCompat.IsHostOrOffline())
            {
                GallaTroManager.Instance?.HostApplyCrateDamage(DropId, dmg, ownerId, p);
            }
            else if (hitStats != null && hitStats.ownPlayer != null && RoundsCompat.IsLocalControl(hitStats.ownPlayer))
            {
                GallaTroManager.Instance?.ClientReportCrateHit(DropId, dmg, ownerId, p);
            }

            return HasToStop.HasToStop;
        }

        /// <summary>
        /// Sets health to the synced value, clamped to 0..MaxHp; it does not shatter the crate at
        /// zero, which is left to a separate Shatter call.
        /// </summary>
        public void ApplySyncedDamage(float newHp, Vector2 hitPos)
        {
            if (IsBroken) return;

            CurrentHp = Mathf.Clamp(newHp, 0f, MaxHp);
            _wobbleTimer = 0.18f;
            _flashTimer = 0.11f;

            float ratio = CurrentHp / MaxHp;
            // Pitch rises as health falls: at full health ratio 1 gives pitch 0.88, at half health
            // 1.18, and at zero 1.48.
            ProceduralAudio.Play(ProceduralAudio.CrateHit, 0.72f, Mathf.Lerp(1.48f, 0.88f, ratio));
            VisualBurstEffects.SpawnImpactSparks(hitPos, Vector2.up, _accentColor, 4);

            UpdateHpBar();
        }

        /// <summary>
        /// IsBroken is set first so a second call, or a hit arriving before the object is
        /// destroyed, does nothing and no second orb is spawned.
        /// </summary>
        public void Shatter(int breakerPlayerId)
        {
            if (IsBroken) return;
            IsBroken = true;

            ProceduralAudio.Play(ProceduralAudio.CrateShatter, IsGolden ? 0.95f : 0.82f, IsGolden ? 0.9f : 1.05f);
            VisualBurstEffects.SpawnShockwave(transform.position, _accentColor, 0.4f, IsGolden ? 4.2f : 3.0f, 0.35f);
            VisualBurstEffects.SpawnShards(transform.position, _accentColor, IsGolden ? 16 : 11, IsGolden ? 9f : 7f);

            // Nice screenshake for everyone
            try
            {
                // Screen shake pushes in a random direction, stronger for golden vaults; any
                // exception from it is swallowed so the orb is still spawned and the crate still
                // destroyed.
                if (GamefeelManager.instance != null)
                    GamefeelManager.GameFeel(UnityEngine.Random.insideUnitCircle.normalized * (IsGolden ? 11f : 7f));
            }
            catch { /* ignore */ }

            GallaTroManager.Instance?.SpawnRelicOrbFromCrate(DropId, ContainedRelic, transform.position, breakerPlayerId);

            Destroy(gameObject);
        }

        /// <summary>
        /// The fill keeps its left edge fixed at -0.74: width is 1.48 times the health ratio and it
        /// is shifted left by half the missing width. At half health w is 0.74 and x is -0.37, so
        /// the left edge is at -0.74. The width never drops below 0.001, and the color moves from
        /// red toward the accent as health rises.
        /// </summary>
        private void UpdateHpBar()
        {
            if (_hpFillSr == null) return;
            float r = Mathf.Clamp01(CurrentHp / MaxHp);
            float fullW = 1.48f;
            float w = fullW * r;
            _hpFillSr.transform.localScale = new Vector3(Mathf.Max(0.001f, w), 0.14f, 1f);
            _hpFillSr.transform.localPosition = new Vector3((w - fullW) * 0.5f, 0f, -0.05f);
            _hpFillSr.color = Color.Lerp(new Color(1f, 0.25f, 0.2f), _accentColor, r);
        }

        private void Update()
        {
            if (IsBroken) return;

            // Gentle float bob
            float bob = Mathf.Sin(Time.time * 2.6f + _bobPhase) * 0.06f;
            // Bobs 0.06 units above and below the resting position.
            transform.position = _basePos + new Vector3(0f, bob, 0f);

            // Hit wobble animation
            if (_visualRoot != null)
            {
                if (_wobbleTimer > 0f)
                {
                    _wobbleTimer -= Time.deltaTime;
                    // t falls from 1 to 0 over 0.18 s, and both squash and tilt are scaled by t,
                    // so the wobble fades out smoothly before resetting to the base scale.
                    float t = Mathf.Clamp01(_wobbleTimer / 0.18f);
                    float squash = Mathf.Sin(t * Mathf.PI * 3f) * 0.18f * t;
                    _visualRoot.localScale = new Vector3(
                        _baseScale.x * (1f + squash),
                        _baseScale.y * (1f - squash),
                        1f);
                    _visualRoot.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * Mathf.PI * 4f) * 8f * t);
                }
                else
                {
                    _visualRoot.localScale = _baseScale;
                    _visualRoot.localRotation = Quaternion.identity;
                }
            }

            // Color flash + damage pulse
            if (_bodySr != null)
            {
                if (_flashTimer > 0f)
                {
                    _flashTimer -= Time.deltaTime;
                    // Channels above 1 brighten the sprite beyond its texture color; the flash
                    // fades back to white over 0.11 s.
                    _bodySr.color = Color.Lerp(Color.white, new Color(1.5f, 1.5f, 1.5f), _flashTimer / 0.11f);
                }
                else
                {
                    float dmgRatio = 1f - (CurrentHp / MaxHp);
                    // Once damaged, the body pulses toward a half-accent tint; the pulse speeds up
                    // from 5 to 17 radians per second and grows stronger as health drops.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (5f + dmgRatio * 12f));
                    _bodySr.color = Color.Lerp(Color.white, Color.Lerp(Color.white, _accentColor, 0.5f), dmgRatio * 0.55f * pulse);
                }
            }

            if (_glowSr != null)
            {
                float dmgRatio = 1f - (CurrentHp / MaxHp);
                // Recomputed every frame, so the base alpha here (0.28 for crates) replaces the
                // 0.3 set in BuildVisuals; damage raises it by up to 0.35, and it is clamped to
                // 0..1.
                float a = (IsGolden ? 0.45f : 0.28f) + dmgRatio * 0.35f + 0.10f * Mathf.Sin(Time.time * 4.5f);
                _glowSr.color = new Color(_accentColor.r, _accentColor.g, _accentColor.b, Mathf.Clamp01(a));
            }
        }
    }
}
