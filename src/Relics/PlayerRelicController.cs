/*
 * Holds one player's temporary power-ups and shrine blessings, changes that player's gun,
 * movement, gravity and block stats while each one lasts, and undoes those changes when it ends.
 * GrantRelic and ApplyShrineBlessing are the entry points: they set timers or charges, apply stat
 * changes, spawn gadget objects or start coroutines. Per-frame Update counts those timers down and
 * calls the matching Revert method once a timer runs out. Bullet, block, landing and
 * incoming-damage hooks spend charges or shield, and TryGetHudSummary reports the current state to
 * the HUD. ResetAllForNewPoint, which also runs when the component is destroyed, stops coroutines,
 * reverts every stat change and destroys every spawned gadget.
 */
using System.Collections.Generic;
using UnityEngine;
using GallaTro.Compat;
using GallaTro.Core;
using GallaTro.Assets;
using GallaTro.UI;

namespace GallaTro.Relics
{
    /// <summary>
    /// Tracks held timed/tactical relics, shrine buffs, and active passives on a per-player basis.
    /// </summary>
    internal class PlayerRelicController : MonoBehaviour
    {
        /// <summary>
        /// Owning player; Awake reads it from the same GameObject and GetOrCreate assigns it again,
        /// and every hook returns early or uses null checks when it is missing.
        /// </summary>
        private Player _player = null!;

        // 1. Current Relic State (Timed / Charge-Based)
        private bool _hasActiveRelic;
        /// <summary>
        /// Which relic the HUD timer and charge counters belong to; this is only read while
        /// _hasActiveRelic is true.
        /// </summary>
        private RelicType _activeRelic;
        /// <summary>
        /// Counts down in Update while a relic is held; reaching zero clears the relic display even
        /// for charge relics whose charges remain.
        /// </summary>
        private float _relicTimeLeft;
        /// <summary>
        /// Kept so TryGetHudSummary can turn the remaining time into a 0–1 fraction.
        /// </summary>
        private float _relicMaxTime;
        /// <summary>
        /// Spent one per qualifying bullet or block; a relic whose catalog charge count is zero is
        /// treated as purely timed.
        /// </summary>
        private int _relicChargesLeft;
        /// <summary>
        /// When greater than zero, the HUD shows "left / max charges" in place of the timer.
        /// </summary>
        private int _relicMaxCharges;

        // 2. Passive Shrine Buff States
        // AEGIS
        private float _juggernautTimer;
        /// <summary>
        /// Absorbs incoming damage in InterceptIncomingDamage before health is touched; while it is
        /// above zero the player can also trigger the landing slam.
        /// </summary>
        public float JuggernautShieldHp { get; private set; }
        /// <summary>
        /// Only the HUD uses this, as the divisor for the shield fraction; RevertJuggernaut sets it
        /// back to zero.
        /// </summary>
        public float JuggernautShieldMax { get; private set; }
        /// <summary>
        /// Seconds until the next landing slam may fire; Update lowers it every frame, so it can
        /// drop a little below zero.
        /// </summary>
        private float _juggernautSlamCd;
        /// <summary>
        /// Makes sure the extra jump is added once per activation, and removed only if it was
        /// added.
        /// </summary>
        private bool _juggernautJumpApplied;

        // PHOENIX
        public bool HasRebirthPhoenix { get; private set; }

        // BLOOD
        private bool _bloodPactActive;
        /// <summary>
        /// The exact damage amount added at activation, so RevertBloodPact takes away that same
        /// amount even if the gun's damage changed since.
        /// </summary>
        private float _bloodDmgAdded;
        /// <summary>
        /// Lifesteal added by the pact; the revert subtracts it and never lets lifesteal go below
        /// zero.
        /// </summary>
        private float _bloodLifestealAdded;

        // CHAOS
        private bool _chaosHasteActive;
        /// <summary>
        /// Time left on the surge; when it is extended the longer of the remaining and the new
        /// duration wins.
        /// </summary>
        private float _chaosTimer;
        /// <summary>
        /// Non-zero only for the player who triggered the shrine; the others get no movement bonus,
        /// so their revert subtracts zero.
        /// </summary>
        private float _chaosMoveAdded;
        /// <summary>
        /// Multiplicative factors default to 1 so that reverting with nothing applied divides by 1
        /// and leaves the stat as it was.
        /// </summary>
        private float _chaosBlockCdFactorApplied = 1.0f;
        private float _chaosGravityFactorApplied = 1.0f;
        /// <summary>
        /// Stored bounce count so the revert removes exactly these reflects, never taking the total
        /// below zero.
        /// </summary>
        private int _chaosBouncesAdded;

        // OVERDRIVE (Relic)
        private bool _overdriveActive;
        /// <summary>
        /// Remaining overdrive time, kept apart from the relic display timer; a new grant keeps
        /// whichever time is longer.
        /// </summary>
        private float _overdriveTimer;
        /// <summary>
        /// Factors are stored so the revert can divide them back out; for example an attack speed
        /// of 1.0 becomes 0.45 and then returns to 1.0.
        /// </summary>
        private float _odAttackSpeedFactorApplied = 1.0f;
        private float _odProjSpeedFactorApplied = 1.0f;
        /// <summary>
        /// Added to movement speed at activation and subtracted on revert.
        /// </summary>
        private float _odMoveSpeedAdded;

        // RICOCHET (Relic)
        private bool _ricochetActive;
        /// <summary>
        /// Remaining ricochet time; a new grant extends it only if the new duration is longer.
        /// </summary>
        private float _ricochetTimer;
        /// <summary>
        /// Added amounts are stored so the revert removes the same bounces, extra projectiles and
        /// bounce damage that were added.
        /// </summary>
        private int _ricoBouncesAdded;
        private int _ricoProjAdded;
        private float _ricoBounceDmgAdded;

        // VAMPIRIC TETHER
        private float _tetherTimer;
        /// <summary>
        /// Time gathered since the last drain pulse; a pulse fires once it reaches 0.25 s.
        /// </summary>
        private float _tetherTick;
        /// <summary>
        /// Two-point world-space line from the player to the drained enemy; it is hidden whenever
        /// no target is in range.
        /// </summary>
        private LineRenderer _tetherLr = null!;

        // Aura Visual Ring
        private SpriteRenderer _auraRingSr = null!;

        // Spawned gadgets tracker
        private readonly List<GameObject> _ownedGadgets = new List<GameObject>();

        /// <summary>
        /// Returns the controller already on the player, or adds one; a null player yields null, so
        /// callers such as the Chaos shrine use a null-conditional call.
        /// </summary>
        public static PlayerRelicController GetOrCreate(Player player)
        {
            if (player == null) return null!;
            var existing = player.GetComponent<PlayerRelicController>();
            if (existing == null)
            {
                // AddComponent runs Awake at once, which builds the visuals and reads the Player
                // from this GameObject; the assignment after it sets the same reference directly.
                existing = player.gameObject.AddComponent<PlayerRelicController>();
                existing._player = player;
            }
            return existing;
        }

        /// <summary>
        /// Every instance builds its own aura ring and tether line as child objects, so these
        /// visuals follow the player and are destroyed along with it.
        /// </summary>
        private void Awake()
        {
            _player = GetComponent<Player>();
            // Must run before BuildAuraVisual, which reads ProceduralSprites.Ring and
            // LineMaterial.
            ProceduralSprites.EnsureBuilt();
            BuildAuraVisual();
        }

        /// <summary>
        /// Creates both visuals hidden and with no color; from then on UpdateAuraVisual and
        /// UpdateVampiricTether alone switch them on and off.
        /// </summary>
        private void BuildAuraVisual()
        {
            var auraObj = new GameObject("SV_PlayerAura");
            auraObj.transform.SetParent(transform, false);
            // A negative local z puts the ring slightly nearer the camera than the player sprite,
            // and its sorting order of 125 keeps it below the tether line at 135.
            auraObj.transform.localPosition = new Vector3(0f, 0f, -0.30f);
            auraObj.transform.localScale = Vector3.one * 2.15f;
            _auraRingSr = auraObj.AddComponent<SpriteRenderer>();
            _auraRingSr.sprite = ProceduralSprites.Ring;
            _auraRingSr.color = Color.clear;
            _auraRingSr.sortingOrder = 125;
            _auraRingSr.enabled = false;

            var tetherObj = new GameObject("SV_TetherLine");
            tetherObj.transform.SetParent(transform, false);
            _tetherLr = tetherObj.AddComponent<LineRenderer>();
            _tetherLr.material = ProceduralSprites.LineMaterial;
            // The line uses world-space positions, so the tether code writes absolute positions
            // for both the player and the enemy end.
            _tetherLr.useWorldSpace = true;
            _tetherLr.positionCount = 2;
            _tetherLr.startWidth = 0.22f;
            _tetherLr.endWidth = 0.14f;
            _tetherLr.startColor = new Color(1f, 0.18f, 0.36f, 0.92f);
            _tetherLr.endColor = new Color(0.8f, 0.08f, 0.22f, 0.72f);
            _tetherLr.sortingOrder = 135;
            _tetherLr.enabled = false;
        }

        // =====================================================
        // GRANTING RELICS (TIMED / CHARGES)
        // =====================================================

        public void GrantRelic(RelicType type)
        {
            // Dead or missing players cannot pick up relics; the effects, sound and toast play
            // only after this check passes.
            if (_player == null || !RoundsCompat.IsPlayerAlive(_player)) return;

            var meta = GallaTroCatalog.GetRelic(type);

            ProceduralAudio.Play(meta.IsLegendary ? ProceduralAudio.LegendaryPickup : ProceduralAudio.RelicPickup, 0.85f, 1.0f);
            VisualBurstEffects.SpawnShockwave(transform.position, meta.Color, 0.4f, 3.0f, 0.32f);

            GallaTroHud.Instance?.ShowToast(RoundsCompat.GetPlayerLabel(_player) + " CLAIMED " + meta.Name.ToUpperInvariant() + "!", meta.Description, meta.Color, 2.5f);

            // A new relic overwrites the previous relic's timer and charges, but effects that keep
            // their own timers, such as overdrive or ricochet, run on until those timers end.
            _hasActiveRelic = true;
            _activeRelic = type;
            _relicMaxTime = meta.DefaultDuration;
            _relicTimeLeft = meta.DefaultDuration;
            _relicMaxCharges = meta.DefaultCharges;
            _relicChargesLeft = meta.DefaultCharges;

            // Special activations
            switch (type)
            {
                case RelicType.OverdriveCore:
                    ActivateOverdrive(meta.DefaultDuration);
                    break;
                case RelicType.VampiricTether:
                    _tetherTimer = meta.DefaultDuration;
                    _tetherTick = 0f;
                    break;
                case RelicType.JuggernautAegis:
                    // Every Aegis grant refills the shield to a full 120 HP, however much shield
                    // is left.
                    ActivateJuggernaut(meta.DefaultDuration, 120f);
                    break;
                case RelicType.QuantumSwapper:
                    // The swap runs over several frames, so StartCoroutine is used;
                    // StopAllCoroutines in the reset cancels it.
                    StartCoroutine(DoQuantumSwapRoutine());
                    break;
                case RelicType.RicochetFrenzy:
                    ActivateRicochet(meta.DefaultDuration);
                    break;
                case RelicType.OrbitalLaser:
                    SpawnOrbitalLaser();
                    break;
                case RelicType.SingularityCore:
                    SpawnSingularity(meta.DefaultDuration);
                    break;
                case RelicType.AegisDome:
                    SpawnAegisDome(meta.DefaultDuration);
                    break;
                case RelicType.WingmanDrone:
                    SpawnWingmanDrone(meta.DefaultDuration);
                    break;
            }
        }

        // =====================================================
        // APPLYING SHRINE BLESSINGS
        // =====================================================

        public void ApplyShrineBlessing(ShrineType type)
        {
            // Same alive check as GrantRelic, so a dead player's blessing has no effect at all,
            // not even the shockwave.
            if (_player == null || !RoundsCompat.IsPlayerAlive(_player)) return;
            var meta = GallaTroCatalog.GetShrine(type);

            VisualBurstEffects.SpawnShockwave(transform.position, meta.Color, 0.5f, 4.2f, 0.4f);

            switch (type)
            {
                case ShrineType.Greed:
                    // Also heals 20% of max health; for example, a max of 100 restores 20 HP.
                    GallaTroManager.Instance?.RecordBonusCardPick(RoundsCompat.GetPlayerId(_player));
                    if (_player.data != null && _player.data.healthHandler != null)
                        _player.data.healthHandler.Heal(RoundsCompat.GetMaxHealth(_player.data) * 0.20f);
                    break;

                case ShrineType.Blood:
                    // Takes health every time, even when the pact is already running; the stat
                    // bonus is applied only on the first activation.
                    ActivateBloodPact();
                    break;

                case ShrineType.Rebirth:
                    if (_player.data != null && _player.data.healthHandler != null)
                    {
                        // Heals 45% of max health straight away and arms a one-time second wind
                        // that InterceptIncomingDamage uses.
                        _player.data.healthHandler.Heal(RoundsCompat.GetMaxHealth(_player.data) * 0.45f);
                    }
                    HasRebirthPhoenix = true;
                    break;

                case ShrineType.Chaos:
                    // Chaos reaches every living player, enemies included: all of them get lower
                    // gravity and extra bounces for 9 s, but only the shrine user (isActivator)
                    // also gets the movement and block-cooldown bonuses.
                    if (PlayerManager.instance != null && PlayerManager.instance.players != null)
                    {
                        foreach (var p in PlayerManager.instance.players)
                        {
                            if (RoundsCompat.IsPlayerAlive(p))
                            {
                                var ctrl = PlayerRelicController.GetOrCreate(p);
                                ctrl?.ActivateChaosSurge(9.0f, p == _player);
                            }
                        }
                    }
                    break;

                case ShrineType.Tempest:
                    // Runs five timed strikes over about six seconds; see DoTempestStrikesRoutine.
                    StartCoroutine(DoTempestStrikesRoutine());
                    break;
            }
        }

        // =====================================================
        // ACTIVE STATE ACTIVATORS & REVERTERS
        // =====================================================

        private void ActivateOverdrive(float duration)
        {
            // Stats are changed only on the first activation; a repeat grant only extends the
            // timer and refills ammo, so the multipliers are never stacked.
            if (!_overdriveActive)
            {
                _overdriveActive = true;
                var gun = RoundsCompat.GetPlayerGun(_player);
                if (gun != null)
                {
                    // If the player has no gun, the factors stay at 1 and the later revert divides
                    // by 1, which changes nothing.
                    _odAttackSpeedFactorApplied = 0.45f;
                    gun.attackSpeed *= _odAttackSpeedFactorApplied;
                    _odProjSpeedFactorApplied = 1.32f;
                    gun.projectileSpeed *= _odProjSpeedFactorApplied;
                }
                if (_player.data != null && _player.data.stats != null)
                {
                    _odMoveSpeedAdded = 0.45f;
                    _player.data.stats.movementSpeed += _odMoveSpeedAdded;
                }
            }
            // Keeps the longer timer; for example 3 s left plus a new 10 s grant gives 10 s, not
            // 13.
            _overdriveTimer = Mathf.Max(_overdriveTimer, duration);
            RoundsCompat.RefillAmmo(_player);
        }

        /// <summary>
        /// Has no effect unless overdrive is active, so ResetAllForNewPoint may call it at any
        /// time.
        /// </summary>
        private void RevertOverdrive()
        {
            if (!_overdriveActive) return;
            _overdriveActive = false;

            var gun = RoundsCompat.GetPlayerGun(_player);
            if (gun != null)
            {
                // Divides by the same stored factor that was multiplied in; the 0.01 guard means a
                // factor near zero is never divided by.
                if (_odAttackSpeedFactorApplied > 0.01f) gun.attackSpeed /= _odAttackSpeedFactorApplied;
                if (_odProjSpeedFactorApplied > 0.01f) gun.projectileSpeed /= _odProjSpeedFactorApplied;
            }
            if (_player.data != null && _player.data.stats != null)
                _player.data.stats.movementSpeed -= _odMoveSpeedAdded;

            // Factors go back to their neutral values so a later activation starts clean.
            _odAttackSpeedFactorApplied = 1f;
            _odProjSpeedFactorApplied = 1f;
            _odMoveSpeedAdded = 0f;
        }

        private void ActivateRicochet(float duration)
        {
            if (!_ricochetActive)
            {
                _ricochetActive = true;
                var gun = RoundsCompat.GetPlayerGun(_player);
                if (gun != null)
                {
                    // Five extra reflects, two extra projectiles and +0.30 bounce damage
                    // multiplier, applied once per activation.
                    _ricoBouncesAdded = 5;
                    _ricoProjAdded = 2;
                    _ricoBounceDmgAdded = 0.30f;
                    gun.reflects += _ricoBouncesAdded;
                    gun.numberOfProjectiles += _ricoProjAdded;
                    gun.dmgMOnBounce += _ricoBounceDmgAdded;
                }
            }
            _ricochetTimer = Mathf.Max(_ricochetTimer, duration);
            RoundsCompat.RefillAmmo(_player);
        }

        private void RevertRicochet()
        {
            if (!_ricochetActive) return;
            _ricochetActive = false;

            var gun = RoundsCompat.GetPlayerGun(_player);
            if (gun != null)
            {
                // Clamped so reflects never drop below 0 and projectile count never drops below 1,
                // even if other code lowered these stats in the meantime.
                gun.reflects = Mathf.Max(0, gun.reflects - _ricoBouncesAdded);
                gun.numberOfProjectiles = Mathf.Max(1, gun.numberOfProjectiles - _ricoProjAdded);
                gun.dmgMOnBounce -= _ricoBounceDmgAdded;
            }

            _ricoBouncesAdded = 0;
            _ricoProjAdded = 0;
            _ricoBounceDmgAdded = 0f;
        }

        /// <summary>
        /// The shield is reset to shieldAmount on every call, while the timer keeps whichever of
        /// the remaining and the new duration is longer.
        /// </summary>
        private void ActivateJuggernaut(float duration, float shieldAmount)
        {
            JuggernautShieldMax = shieldAmount;
            JuggernautShieldHp = shieldAmount;
            _juggernautTimer = Mathf.Max(_juggernautTimer, duration);

            if (!_juggernautJumpApplied && _player.data != null)
            {
                _juggernautJumpApplied = true;
                // Also raises currentJumps, so the extra jump can be used in the current airborne
                // stretch as well.
                _player.data.jumps += 1;
                _player.data.currentJumps += 1;
            }
        }

        /// <summary>
        /// Also called by Update once the timer runs out, and the quantum swap's short shield ends
        /// through this same path; jumps never go below 1.
        /// </summary>
        private void RevertJuggernaut()
        {
            JuggernautShieldHp = 0f;
            JuggernautShieldMax = 0f;
            _juggernautTimer = 0f;
            if (_juggernautJumpApplied && _player != null && _player.data != null)
            {
                _juggernautJumpApplied = false;
                _player.data.jumps = Mathf.Max(1, _player.data.jumps - 1);
            }
        }

        // =====================================================
        // SHRINE BLOOD PACT ACTIVATION
        // =====================================================

        private void ActivateBloodPact()
        {
            // Costs 30% of current health but never leaves less than 15; for example 100 → 70, and
            // 20 → 15 because 20 − 6 = 14 is raised to 15.
            if (_player.data == null) return;

            float selfCost = _player.data.health * 0.30f;
            _player.data.health = Mathf.Max(15f, _player.data.health - selfCost);

            if (!_bloodPactActive)
            {
                _bloodPactActive = true;
                var gun = RoundsCompat.GetPlayerGun(_player);
                if (gun != null)
                {
                    // The bonus is 85% of the gun's damage at the moment of activation; for
                    // example 50 damage gains 42.5 and becomes 92.5.
                    _bloodDmgAdded = gun.damage * 0.85f;
                    gun.damage += _bloodDmgAdded;
                }
                if (_player.data.stats != null)
                {
                    _bloodLifestealAdded = 0.40f;
                    _player.data.stats.lifeSteal += _bloodLifestealAdded;
                }
            }
        }

        /// <summary>
        /// The pact has no timer of its own in Update; it ends only when ResetAllForNewPoint calls
        /// this method.
        /// </summary>
        private void RevertBloodPact()
        {
            if (!_bloodPactActive) return;
            _bloodPactActive = false;

            var gun = RoundsCompat.GetPlayerGun(_player);
            // Removes the stored bonus, but damage never falls below 0.1.
            if (gun != null) gun.damage = Mathf.Max(0.1f, gun.damage - _bloodDmgAdded);
            if (_player != null && _player.data != null && _player.data.stats != null)
                _player.data.stats.lifeSteal = Mathf.Max(0f, _player.data.stats.lifeSteal - _bloodLifestealAdded);

            _bloodDmgAdded = 0f;
            _bloodLifestealAdded = 0f;
        }

        // =====================================================
        // SHRINE CHAOS SURGE ACTIVATION
        // =====================================================

        public void ActivateChaosSurge(float duration, bool isActivator)
        {
            // As with overdrive, stat changes happen only on the first activation; later calls
            // only extend the timer, so a later call's isActivator value has no effect while the
            // surge is active.
            if (!_chaosHasteActive)
            {
                _chaosHasteActive = true;
                var grav = GetComponent<Gravity>();
                if (grav != null)
                {
                    // Gravity force is multiplied by 0.42; for example 1.0 becomes 0.42 and is
                    // divided back to 1.0 on revert.
                    _chaosGravityFactorApplied = 0.42f;
                    grav.gravityForce *= _chaosGravityFactorApplied;
                }

                var gun = RoundsCompat.GetPlayerGun(_player);
                if (gun != null)
                {
                    _chaosBouncesAdded = 3;
                    gun.reflects += _chaosBouncesAdded;
                }

                if (isActivator)
                {
                    if (_player.data != null && _player.data.stats != null)
                    {
                        _chaosMoveAdded = 0.35f;
                        _player.data.stats.movementSpeed += _chaosMoveAdded;
                    }
                    if (_player.data != null && _player.data.block != null)
                    {
                        _chaosBlockCdFactorApplied = 0.55f;
                        _player.data.block.cdMultiplier *= _chaosBlockCdFactorApplied;
                    }
                }
            }
            // Keeps the longer of the remaining and the new duration.
            _chaosTimer = Mathf.Max(_chaosTimer, duration);
        }

        private void RevertChaosSurge()
        {
            if (!_chaosHasteActive) return;
            _chaosHasteActive = false;

            // Reads Gravity from the player's GameObject, the same object ActivateChaosSurge read
            // it from.
            var grav = _player != null ? _player.GetComponent<Gravity>() : null;
            if (grav != null && _chaosGravityFactorApplied > 0.01f) grav.gravityForce /= _chaosGravityFactorApplied;

            var gun = RoundsCompat.GetPlayerGun(_player);
            // Only the bounces this surge added are removed, never going below zero.
            if (gun != null) gun.reflects = Mathf.Max(0, gun.reflects - _chaosBouncesAdded);

            if (_player != null && _player.data != null && _player.data.stats != null)
                _player.data.stats.movementSpeed -= _chaosMoveAdded;
            if (_player != null && _player.data != null && _player.data.block != null && _chaosBlockCdFactorApplied > 0.01f)
                _player.data.block.cdMultiplier /= _chaosBlockCdFactorApplied;

            _chaosGravityFactorApplied = 1.0f;
            _chaosBouncesAdded = 0;
            _chaosMoveAdded = 0f;
            _chaosBlockCdFactorApplied = 1.0f;
        }

        // =====================================================
        // AMPLIFIED GADGET & TACTICAL UTILITY INITIALIZATIONS
        // =====================================================

        private void SpawnOrbitalLaser()
        {
            // Drops on the nearest living enemy, or 6 units to the player's right when there is
            // none; the target, or null, is passed on to the laser.
            var nearest = FindNearestEnemy(transform.position);
            Vector2 dropPos = nearest != null ? (Vector2)nearest.transform.position : (Vector2)transform.position + Vector2.right * 6.0f;

            var go = new GameObject("SV_OrbitalLaser");
            var beh = go.AddComponent<OrbitalLaserBehaviour>();
            beh.Init(_player, dropPos, nearest);
            // Every spawned gadget is tracked so ResetAllForNewPoint can destroy it; entries that
            // were destroyed elsewhere become null and are skipped there.
            _ownedGadgets.Add(go);
        }

        private void SpawnSingularity(float duration)
        {
            // Falls back to aiming right when the aim vector is almost zero, so normalizing never
            // divides by a near-zero length.
            Vector2 aimDir = Vector2.right;
            if (_player.data != null && _player.data.aimDirection.sqrMagnitude > 0.01f)
                aimDir = ((Vector2)_player.data.aimDirection).normalized;

            Vector2 targetPos = (Vector2)transform.position + aimDir * 5.8f;
            // Stops the core early at the first solid level geometry along the ray; players (the
            // owner's own collider included), triggers and objects named with the SV_ prefix do
            // not block it.
            foreach (var hit in Physics2D.RaycastAll(transform.position, aimDir, 5.8f))
            {
                if (hit.collider != null && !hit.collider.isTrigger && hit.collider.GetComponentInParent<Player>() == null && !hit.collider.gameObject.name.StartsWith("SV_"))
                {
                    // Pulls the core 0.9 back from the wall; for example a wall hit at 4.0 places
                    // it 3.1 units along the aim.
                    targetPos = hit.point - aimDir * 0.9f;
                    break;
                }
            }

            var go = new GameObject("SV_Singularity");
            var beh = go.AddComponent<SingularityBehaviour>();
            beh.Init(_player, targetPos, duration);
            _ownedGadgets.Add(go);
        }

        private void SpawnAegisDome(float duration)
        {
            var go = new GameObject("SV_AegisDome");
            var beh = go.AddComponent<AegisDomeBehaviour>();
            beh.Init(_player, duration);
            _ownedGadgets.Add(go);
        }

        private void SpawnWingmanDrone(float duration)
        {
            var go = new GameObject("SV_WingmanDrone");
            var beh = go.AddComponent<WingmanDroneBehaviour>();
            beh.Init(_player, duration);
            _ownedGadgets.Add(go);
        }

        /// <summary>
        /// Shows a wavy link to the nearest enemy for 0.52 s, then swaps the two positions; the
        /// swap is cancelled if either player dies first or no enemy exists.
        /// </summary>
        private System.Collections.IEnumerator DoQuantumSwapRoutine()
        {
            var enemy = FindNearestEnemy(transform.position);
            if (enemy == null) yield break;

            var meta = GallaTroCatalog.GetRelic(RelicType.QuantumSwapper);
            ProceduralAudio.Play(ProceduralAudio.BlinkWarp, 0.85f, 1.25f);

            var lineGo = new GameObject("SV_SwapLink");
            var lr = lineGo.AddComponent<LineRenderer>();
            lr.material = ProceduralSprites.LineMaterial;
            lr.useWorldSpace = true;
            // Twelve points, so u = k / 11 spans exactly 0 to 1 from the player to the enemy.
            lr.positionCount = 12;
            lr.startWidth = 0.18f;
            lr.endWidth = 0.18f;
            lr.startColor = meta.Color;
            lr.endColor = Color.white;
            lr.sortingOrder = 148;
            // Tracked as a gadget so a reset in the middle of the animation still removes the
            // line.
            _ownedGadgets.Add(lineGo);

            float t = 0f;
            while (t < 0.52f)
            {
                if (!RoundsCompat.IsPlayerAlive(_player) || !RoundsCompat.IsPlayerAlive(enemy))
                {
                    if (lineGo != null) Destroy(lineGo);
                    yield break;
                }
                Vector3 pos = transform.position;
                Vector3 ep = enemy.transform.position;
                // Unit vector at right angles to the link; the wave offsets the points along it.
                Vector3 perp = new Vector3(-(ep.y - pos.y), ep.x - pos.x, 0f).normalized;
                for (int k = 0; k < 12; k++)
                {
                    float u = k / 11f;
                    // The sin(u·π) envelope is zero at both ends, so the line stays attached to
                    // both players while the middle ripples up to 0.45 units.
                    float wave = Mathf.Sin(u * Mathf.PI * 3f + t * 28f) * 0.45f * Mathf.Sin(u * Mathf.PI);
                    var pt = Vector3.Lerp(pos, ep, u) + perp * wave;
                    pt.z = -1.6f;
                    lr.SetPosition(k, pt);
                }
                t += Time.deltaTime;
                yield return null;
            }

            if (lineGo != null) Destroy(lineGo);
            // Checks again after the animation, because either player may have died during the
            // final frame.
            if (!RoundsCompat.IsPlayerAlive(_player) || !RoundsCompat.IsPlayerAlive(enemy)) yield break;

            Vector3 selfOld = transform.position;
            Vector3 enemyOld = enemy.transform.position;
            Vector2 selfVel = RoundsCompat.GetPlayerVelocity(_player);
            Vector2 enemyVel = RoundsCompat.GetPlayerVelocity(enemy);

            transform.position = enemyOld;
            enemy.transform.position = selfOld;
            // The caster takes half of the enemy's former velocity, while the enemy takes all of
            // the caster's.
            RoundsCompat.SetPlayerVelocity(_player, enemyVel * 0.5f);
            RoundsCompat.SetPlayerVelocity(enemy, selfVel);

            ProceduralAudio.Play(ProceduralAudio.BlinkWarp, 0.95f, 0.8f);
            VisualBurstEffects.SpawnShockwave(selfOld, meta.Color, 0.4f, 3.2f, 0.3f);
            VisualBurstEffects.SpawnShockwave(enemyOld, meta.Color, 0.4f, 3.2f, 0.3f);
            VisualBurstEffects.SpawnShards(enemyOld, meta.Color, 10, 7f);

            // Gives a short 45 HP shield for at least 1.4 s after the swap; Update then expires it
            // through RevertJuggernaut, which removes a jump only if Aegis had added one.
            if (JuggernautShieldHp < 45f)
            {
                JuggernautShieldHp = 45f;
                JuggernautShieldMax = Mathf.Max(JuggernautShieldMax, 45f);
                _juggernautTimer = Mathf.Max(_juggernautTimer, 1.4f);
            }
        }

        /// <summary>
        /// Up to five strikes, each a 0.65 s warning followed by a 0.55 s pause; it stops early
        /// when the owner dies or no enemy is left.
        /// </summary>
        private System.Collections.IEnumerator DoTempestStrikesRoutine()
        {
            var stormCol = GallaTroCatalog.GetShrine(ShrineType.Tempest).Color;
            int strikes = 0;
            while (strikes < 5)
            {
                if (!RoundsCompat.IsPlayerAlive(_player)) yield break;
                var target = FindNearestEnemy(transform.position);
                if (target == null) yield break;
                // The position is captured before the warning, so the bolt lands where the target
                // stood, not where it moves to.
                Vector3 targetPos = target.transform.position;

                VisualBurstEffects.SpawnShockwave(targetPos, stormCol, 2.4f, 0.3f, 0.62f);
                ProceduralAudio.Play(ProceduralAudio.DropBeacon, 0.55f, 1.4f);
                yield return new WaitForSeconds(0.65f);

                // A check after the wait; if the controller is destroyed, Unity stops the
                // coroutine in any case.
                if (_player == null) yield break;
                VisualBurstEffects.SpawnLightningBolt(targetPos + new Vector3(UnityEngine.Random.Range(-1.4f, 1.4f), 22f, 0f), targetPos, stormCol, 0.36f, 0.32f, 12);
                VisualBurstEffects.SpawnShockwave(targetPos, stormCol, 0.4f, 3.4f, 0.32f);
                VisualBurstEffects.SpawnShards(targetPos, stormCol, 9, 8f);
                ProceduralAudio.Play(ProceduralAudio.ThunderCrack, 0.82f, UnityEngine.Random.Range(0.9f, 1.15f));

                // Visuals play on every client, but damage and stun are applied only on the host
                // or offline.
                if (RoundsCompat.IsHostOrOffline() && PlayerManager.instance != null && PlayerManager.instance.players != null)
                {
                    int myTeam = RoundsCompat.GetTeamId(_player);
                    foreach (var other in PlayerManager.instance.players)
                    {
                        if (RoundsCompat.IsPlayerAlive(other) && RoundsCompat.GetTeamId(other) != myTeam)
                        {
                            float sdist = Vector2.Distance(other.transform.position, targetPos);
                            // Every living enemy within 3.1 units of the strike point is hit, not
                            // just the target.
                            if (sdist <= 3.10f)
                            {
                                // Direction runs from the strike point to the victim; an enemy
                                // standing exactly on the point is pushed up.
                                Vector2 strikeDir = ((Vector2)other.transform.position - (Vector2)targetPos).normalized;
                                if (strikeDir.sqrMagnitude < 0.01f) strikeDir = Vector2.up;
                                // The vector has length 24, and InterceptIncomingDamage reads a
                                // vector's length as the damage amount.
                                RoundsCompat.DealDamage(other.data.healthHandler, strikeDir * 24.0f, other.transform.position, gameObject, _player);
                                if (other.data.stunHandler != null) other.data.stunHandler.AddStun(0.45f);
                            }
                        }
                    }
                }
                yield return new WaitForSeconds(0.55f);
                strikes++;
            }
        }

        // =====================================================
        // RELEVANT REAL-TIME HOOKS & TRIGGERS
        // =====================================================

        public void OnBulletFired(GameObject bulletObj)
        {
            // Every bullet fired with a charge relic uses one charge, whether it hits or not.
            if (!_hasActiveRelic || _relicChargesLeft <= 0) return;
            if (bulletObj == null) return;

            var hitCtrl = bulletObj.GetComponent<ProjectileHit>();
            if (hitCtrl == null) return;

            if (_activeRelic == RelicType.ChainLightning)
            {
                _relicChargesLeft--;
                hitCtrl.projectileColor = GallaTroCatalog.GetRelic(RelicType.ChainLightning).Color;
                // The closure captures bulletObj so that, when the hit data is null, the effect
                // falls back to the bullet's own position.
                hitCtrl.AddHitActionWithData((hit) => {
                    TriggerChainLightning(hit != null ? (Vector3)hit.point : bulletObj.transform.position);
                });
                // The relic display clears as soon as the last charge is spent, even if its timer
                // has time left.
                if (_relicChargesLeft <= 0) ClearActiveRelicDisplay();
            }
            else if (_activeRelic == RelicType.ClusterBomb)
            {
                _relicChargesLeft--;
                hitCtrl.projectileColor = GallaTroCatalog.GetRelic(RelicType.ClusterBomb).Color;
                hitCtrl.AddHitActionWithData((hit) => {
                    // When there is no hit data, the normal defaults to up, so the bomblets spread
                    // upward.
                    SpawnClusterBomblets(hit != null ? (Vector3)hit.point : bulletObj.transform.position, hit != null ? hit.normal : Vector2.up);
                });
                if (_relicChargesLeft <= 0) ClearActiveRelicDisplay();
            }
        }

        private void TriggerChainLightning(Vector3 impactPos)
        {
            var chainCol = GallaTroCatalog.GetRelic(RelicType.ChainLightning).Color;
            ProceduralAudio.Play(ProceduralAudio.ThunderCrack, 0.72f, 1.35f);
            VisualBurstEffects.SpawnShockwave(impactPos, chainCol, 0.3f, 2.5f, 0.25f);

            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            int myTeam = RoundsCompat.GetTeamId(_player);
            // Chains to at most three enemies within 6.2 units, taking the first three in
            // player-list order rather than the three nearest.
            int jumps = 0;
            int maxJumps = 3;

            foreach (var other in PlayerManager.instance.players)
            {
                if (jumps >= maxJumps) break;
                if (RoundsCompat.IsPlayerAlive(other) && RoundsCompat.GetTeamId(other) != myTeam)
                {
                    float dist = Vector2.Distance(impactPos, other.transform.position);
                    if (dist <= 6.2f)
                    {
                        jumps++;
                        VisualBurstEffects.SpawnLightningBolt(impactPos, other.transform.position, chainCol, 0.20f, 0.28f, 9);
                        // Each bolt is drawn on every client, but the 18 damage and 0.35 s stun
                        // are applied only on the host or offline.
                        if (RoundsCompat.IsHostOrOffline())
                        {
                            Vector2 kDir = ((Vector2)other.transform.position - (Vector2)impactPos).normalized;
                            if (kDir.sqrMagnitude < 0.01f) kDir = Vector2.up;
                            RoundsCompat.DealDamage(other.data.healthHandler, kDir * 18.0f, other.transform.position, this.gameObject, _player);
                            if (other.data.stunHandler != null) other.data.stunHandler.AddStun(0.35f);
                        }
                    }
                }
            }
        }

        private void SpawnClusterBomblets(Vector3 impactPos, Vector2 normal)
        {
            var clusterCol = GallaTroCatalog.GetRelic(RelicType.ClusterBomb).Color;
            VisualBurstEffects.SpawnShockwave(impactPos, clusterCol, 0.4f, 3.2f, 0.28f);

            // Bomblets start 0.35 units off the surface along the normal, so they do not begin
            // inside the surface they struck.
            Vector2 impPos2D = (Vector2)impactPos + normal * 0.35f;
            int fragCount = 6;
            for (int i = 0; i < fragCount; i++)
            {
                // With six fragments, lerp runs 0, 0.2 … 1, giving angles of 25°, 51°, 77°, 103°,
                // 129° and 155°: a fan above the impact point.
                float lerp = (float)i / (fragCount - 1);
                float angleDeg = Mathf.Lerp(25f, 155f, lerp);
                float rad = angleDeg * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * UnityEngine.Random.Range(8.5f, 14.5f);
                // The angles are fixed in world space; adding normal × 3.5 tilts the fan away from
                // the surface it hit.
                dir += normal * 3.5f;

                var go = new GameObject("SV_ClusterBomblet");
                var beh = go.AddComponent<ClusterBombletBehaviour>();
                // Each bomblet gets the fan velocity and a random value between 1.1 and 1.65.
                beh.Init(_player, impPos2D, dir, UnityEngine.Random.Range(1.1f, 1.65f));
                _ownedGadgets.Add(go);
            }
        }

        public void OnPlayerBlock()
        {
            if (_player == null || !RoundsCompat.IsPlayerAlive(_player)) return;

            // Only PhaseBlink spends a charge on block; other relics do not react to blocking.
            if (_hasActiveRelic && _activeRelic == RelicType.PhaseBlink && _relicChargesLeft > 0)
            {
                _relicChargesLeft--;
                PerformPhaseBlink();
                if (_relicChargesLeft <= 0) ClearActiveRelicDisplay();
            }
        }

        private void PerformPhaseBlink()
        {
            var phaseCol = GallaTroCatalog.GetRelic(RelicType.PhaseBlink).Color;
            Vector2 origin = transform.position;
            Vector2 aimDir = Vector2.right;
            if (_player.data != null && _player.data.aimDirection.sqrMagnitude > 0.01f)
                aimDir = ((Vector2)_player.data.aimDirection).normalized;

            // The blink is 7.5 units along the aim, cut short by the first solid non-player
            // collider without the SV_ prefix in the returned hits.
            float blinkDist = 7.5f;
            float actualDist = blinkDist;

            var hits = Physics2D.RaycastAll(origin, aimDir, blinkDist);
            foreach (var h in hits)
            {
                var col = h.collider;
                if (col == null || col.isTrigger) continue;
                var playerComp = col.GetComponentInParent<Player>();
                if (playerComp != null) continue;
                if (col.gameObject.name.StartsWith("SV_")) continue;

                // Stops 0.85 before the wall but never closer than 0.4; for example a wall at 3.0
                // gives 2.15, and a wall at 1.0 gives 0.4.
                actualDist = Mathf.Max(0.4f, h.distance - 0.85f);
                break;
            }

            Vector2 targetPos = origin + aimDir * actualDist;

            VisualBurstEffects.SpawnShockwave(origin, phaseCol, 0.3f, 2.8f, 0.25f);
            VisualBurstEffects.SpawnLightningBolt(origin, targetPos, phaseCol, 0.24f, 0.24f, 7);

            // Keeps the player's existing z so the sprite's depth order does not change.
            transform.position = new Vector3(targetPos.x, targetPos.y, transform.position.z);
            // Replaces the player's velocity with a small push along the aim.
            RoundsCompat.SetPlayerVelocity(_player, aimDir * 6f);

            VisualBurstEffects.SpawnShockwave(targetPos, phaseCol, 0.35f, 3.4f, 0.28f);
            VisualBurstEffects.SpawnShards(targetPos, phaseCol, 8, 7f);
            ProceduralAudio.Play(ProceduralAudio.BlinkWarp, 0.85f, 1.12f);

            // Enemies within 3.6 units of the arrival point get an 18-unit impulse and 12 damage,
            // applied only on the host or offline.
            if (RoundsCompat.IsHostOrOffline() && PlayerManager.instance != null && PlayerManager.instance.players != null)
            {
                int myTeam = RoundsCompat.GetTeamId(_player);
                foreach (var other in PlayerManager.instance.players)
                {
                    if (RoundsCompat.IsPlayerAlive(other) && RoundsCompat.GetTeamId(other) != myTeam)
                    {
                        Vector2 diff = (Vector2)other.transform.position - targetPos;
                        if (diff.magnitude <= 3.6f)
                        {
                            Vector2 kDir = diff.sqrMagnitude > 0.01f ? diff.normalized : Vector2.up;
                            RoundsCompat.AddPlayerForce(other, kDir * 18f, ForceMode2D.Impulse);
                            RoundsCompat.DealDamage(other.data.healthHandler, kDir * 12f, other.transform.position, this.gameObject, _player);
                        }
                    }
                }
            }
        }

        public void OnPlayerTouchGround()
        {
            // The slam works only while the shield has HP left and at most once every 0.75 s.
            if (JuggernautShieldHp <= 0f || _juggernautSlamCd > 0f) return;
            _juggernautSlamCd = 0.75f;

            var agColor = GallaTroCatalog.GetRelic(RelicType.JuggernautAegis).Color;
            VisualBurstEffects.SpawnShockwave(transform.position, agColor, 0.5f, 4.2f, 0.28f);
            ProceduralAudio.Play(ProceduralAudio.CrateLand, 0.58f, 1.20f);

            if (RoundsCompat.IsHostOrOffline() && PlayerManager.instance != null && PlayerManager.instance.players != null)
            {
                int myTeam = RoundsCompat.GetTeamId(_player);
                foreach (var other in PlayerManager.instance.players)
                {
                    if (RoundsCompat.IsPlayerAlive(other) && RoundsCompat.GetTeamId(other) != myTeam)
                    {
                        Vector2 diff = (Vector2)other.transform.position - (Vector2)transform.position;
                        float dist = diff.magnitude;
                        if (dist <= 4.3f)
                        {
                            // Adding 0.4 upward and normalizing again lifts the knockback; for
                            // example a target straight to the right gets (1, 0.4) → about (0.93,
                            // 0.37).
                            Vector2 kDir = diff.sqrMagnitude > 0.01f ? (diff.normalized + Vector2.up * 0.4f).normalized : Vector2.up;
                            RoundsCompat.AddPlayerForce(other, kDir * 20f, ForceMode2D.Impulse);
                            RoundsCompat.DealDamage(other.data.healthHandler, kDir * 14f, other.transform.position, this.gameObject, _player);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the hit is fully absorbed or turned into a rebirth, and false when it
        /// should go through; damageVector may be shortened by the shield even when false is
        /// returned.
        /// </summary>
        public bool InterceptIncomingDamage(ref Vector2 damageVector, bool lethal)
        {
            float dmgMag = damageVector.magnitude;
            // Hits with almost no magnitude are ignored and leave the shield untouched.
            if (dmgMag <= 0.01f) return false;

            if (JuggernautShieldHp > 0f)
            {
                var agColor = GallaTroCatalog.GetRelic(RelicType.JuggernautAegis).Color;
                if (JuggernautShieldHp >= dmgMag)
                {
                    // The shield fully absorbs the hit; for example a 60 shield takes a 25 hit and
                    // keeps 35.
                    JuggernautShieldHp -= dmgMag;
                    VisualBurstEffects.SpawnImpactSparks(transform.position, -damageVector.normalized, agColor, 5);
                    ProceduralAudio.Play(ProceduralAudio.ReflectDing, 0.45f, 0.85f);
                    return true;
                }
                else
                {
                    // Overflow: a 50 shield hit for 80 breaks, and the hit is reduced to a vector
                    // of length 30 pointing the same way.
                    float spill = dmgMag - JuggernautShieldHp;
                    JuggernautShieldHp = 0f;
                    damageVector = damageVector.normalized * spill;
                    VisualBurstEffects.SpawnShockwave(transform.position, agColor, 0.5f, 2.6f, 0.25f);
                    dmgMag = spill;
                }
            }

            // Rebirth fires only when the caller marks the hit lethal and the remaining damage
            // would leave 0.5 HP or less.
            if (HasRebirthPhoenix && lethal && _player != null && _player.data != null)
            {
                if (_player.data.health - dmgMag <= 0.5f)
                {
                    HasRebirthPhoenix = false;
                    var shrCol = GallaTroCatalog.GetShrine(ShrineType.Rebirth).Color;
                    float defMaxHp = RoundsCompat.GetMaxHealth(_player.data);
                    // Restores 42% of max health, at least 20; for example max 100 gives 42 and
                    // max 40 gives 20.
                    _player.data.health = Mathf.Max(20f, defMaxHp * 0.42f);
                    ProceduralAudio.Play(ProceduralAudio.ShrineComplete, 0.9f, 1.2f);
                    VisualBurstEffects.SpawnShockwave(transform.position, shrCol, 0.5f, 6.0f, 0.42f);
                    VisualBurstEffects.SpawnShards(transform.position, shrCol, 16, 10f);
                    GallaTroHud.Instance?.ShowToast(RoundsCompat.GetPlayerLabel(_player) + " REBORN!", "Shrine of Rebirth Phoenix Second-Wind triggered!", shrCol, 2.2f);

                    // Pushes back enemies within 6.5 units with no host check, so this runs on
                    // whichever client calls the hook.
                    if (PlayerManager.instance != null && PlayerManager.instance.players != null)
                    {
                        int myTeam = RoundsCompat.GetTeamId(_player);
                        foreach (var other in PlayerManager.instance.players)
                        {
                            if (RoundsCompat.IsPlayerAlive(other) && RoundsCompat.GetTeamId(other) != myTeam)
                            {
                                Vector2 diff = (Vector2)other.transform.position - (Vector2)transform.position;
                                if (diff.magnitude <= 6.5f)
                                {
                                    Vector2 kDir = diff.sqrMagnitude > 0.01f ? diff.normalized : Vector2.up;
                                    RoundsCompat.AddPlayerForce(other, kDir * 24.0f, ForceMode2D.Impulse);
                                }
                            }
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        // =====================================================
        // UPDATE & HUD SUMMARY
        // =====================================================

        private void Update()
        {
            // While the player is dead all timers pause, and they resume from the same values if
            // the player comes back to life.
            if (_player == null) return;
            if (!RoundsCompat.IsPlayerAlive(_player))
            {
                if (_tetherLr != null && _tetherLr.enabled) _tetherLr.enabled = false;
                if (_auraRingSr != null && _auraRingSr.enabled) _auraRingSr.enabled = false;
                return;
            }

            float dt = Time.deltaTime;

            if (_hasActiveRelic)
            {
                // The relic display timer is separate from the effect timers below; both start at
                // the same duration when the relic is granted.
                _relicTimeLeft -= dt;
                if (_relicTimeLeft <= 0f) ClearActiveRelicDisplay();
            }

            if (_overdriveActive)
            {
                _overdriveTimer -= dt;
                if (_overdriveTimer <= 0f) RevertOverdrive();
            }

            if (_ricochetActive)
            {
                _ricochetTimer -= dt;
                if (_ricochetTimer <= 0f) RevertRicochet();
            }

            // The slam cooldown keeps counting down even after the shield is gone.
            if (_juggernautSlamCd > 0f) _juggernautSlamCd -= dt;
            if (_juggernautTimer > 0f)
            {
                _juggernautTimer -= dt;
                if (_juggernautTimer <= 0f) RevertJuggernaut();
            }

            if (_chaosHasteActive)
            {
                _chaosTimer -= dt;
                if (_chaosTimer <= 0f) RevertChaosSurge();
            }

            // The tether and aura run after the timers, so an effect that expired this frame no
            // longer colors the aura.
            UpdateVampiricTether(dt);
            UpdateAuraVisual(dt);
        }

        private void UpdateVampiricTether(float dt)
        {
            // The tether stays active only while _tetherTimer is positive; GrantRelic sets that
            // timer for VampiricTether.
            if (_tetherTimer <= 0f)
            {
                if (_tetherLr != null && _tetherLr.enabled) _tetherLr.enabled = false;
                return;
            }

            // The timer counts down even on frames where no enemy is in range.
            _tetherTimer -= dt;
            // Only enemies closer than 10.5 units can be drained.
            var nearest = FindNearestEnemy(transform.position, 10.5f);

            if (nearest == null)
            {
                if (_tetherLr != null) _tetherLr.enabled = false;
                return;
            }

            if (_tetherLr != null)
            {
                _tetherLr.enabled = true;
                _tetherLr.SetPosition(0, new Vector3(transform.position.x, transform.position.y, -1.30f));
                _tetherLr.SetPosition(1, new Vector3(nearest.transform.position.x, nearest.transform.position.y, -1.30f));
                // Width pulses between 0.08 and 0.24 at 18 radians per second, and the enemy end
                // is 60% as wide.
                float pulse = 0.16f + 0.08f * Mathf.Sin(Time.time * 18f);
                _tetherLr.startWidth = pulse;
                _tetherLr.endWidth = pulse * 0.6f;
            }

            // The tick builds up only while a target is in range, and it resets to zero without
            // carrying over the extra time.
            _tetherTick += dt;
            if (_tetherTick >= 0.25f)
            {
                _tetherTick = 0f;
                if (RoundsCompat.IsHostOrOffline())
                {
                    // Each pulse deals 4.5 damage and heals 5.625 (4.5 × 1.25); at four pulses a
                    // second that is 18 damage and 22.5 healing.
                    float drainDmg = 4.5f;
                    // The damage vector points from the enemy toward the player.
                    Vector2 drainDir = ((Vector2)transform.position - (Vector2)nearest.transform.position).normalized;
                    RoundsCompat.DealDamage(nearest.data.healthHandler, drainDir * drainDmg, nearest.transform.position, this.gameObject, _player);
                    if (_player.data != null && _player.data.healthHandler != null)
                        _player.data.healthHandler.Heal(drainDmg * 1.25f);
                }
            }
        }

        /// <summary>
        /// Shows one ring color in priority order: shield, overdrive, ricochet, phoenix, blood,
        /// chaos; if none is active the ring is hidden.
        /// </summary>
        private void UpdateAuraVisual(float dt)
        {
            if (_auraRingSr == null) return;

            Color active = Color.clear;
            if (JuggernautShieldHp > 0f) active = GallaTroCatalog.GetRelic(RelicType.JuggernautAegis).Color;
            else if (_overdriveActive) active = GallaTroCatalog.GetRelic(RelicType.OverdriveCore).Color;
            else if (_ricochetActive) active = GallaTroCatalog.GetRelic(RelicType.RicochetFrenzy).Color;
            else if (HasRebirthPhoenix) active = GallaTroCatalog.GetShrine(ShrineType.Rebirth).Color;
            else if (_bloodPactActive) active = GallaTroCatalog.GetShrine(ShrineType.Blood).Color;
            else if (_chaosHasteActive) active = GallaTroCatalog.GetShrine(ShrineType.Chaos).Color;

            if (active.a > 0.01f)
            {
                _auraRingSr.enabled = true;
                // Turns 75° per second on top of the alpha pulse.
                _auraRingSr.transform.Rotate(0f, 0f, 75f * dt);
                // Alpha swings between 0.30 and 0.80 at 7 radians per second.
                float auraPulse = 0.55f + 0.25f * Mathf.Sin(Time.time * 7f);
                _auraRingSr.color = new Color(active.r, active.g, active.b, auraPulse);
            }
            else
            {
                if (_auraRingSr.enabled) _auraRingSr.enabled = false;
            }
        }

        /// <summary>
        /// Clears only the HUD relic state; effects with their own timers and stat changes keep
        /// running.
        /// </summary>
        private void ClearActiveRelicDisplay()
        {
            _hasActiveRelic = false;
            _relicTimeLeft = 0f;
            _relicChargesLeft = 0;
        }

        /// <summary>
        /// Reports, in priority order, the held relic, then a ready phoenix, then blood pact; when
        /// none applies it returns false with null strings.
        /// </summary>
        public bool TryGetHudSummary(out string title, out string detail, out Color color, out float progress)
        {
            if (!RoundsCompat.IsPlayerAlive(_player))
            {
                title = null!; detail = null!; color = Color.white; progress = 0f;
                return false;
            }

            if (_hasActiveRelic)
            {
                var meta = GallaTroCatalog.GetRelic(_activeRelic);
                title = meta.ShortTag;
                color = meta.Color;

                // Charge relics show a count; for example 2 of 3 charges gives "2 / 3 charges" and
                // a progress of about 0.67.
                if (_relicMaxCharges > 0)
                {
                    detail = _relicChargesLeft.ToString() + " / " + _relicMaxCharges.ToString() + " charges";
                    progress = (float)_relicChargesLeft / _relicMaxCharges;
                }
                else if (_activeRelic == RelicType.JuggernautAegis && JuggernautShieldMax > 0f)
                {
                    // Aegis shows the shield HP rounded up together with the relic timer, while
                    // progress follows the shield fraction.
                    detail = "Shield " + Mathf.CeilToInt(JuggernautShieldHp).ToString() + " HP (" + _relicTimeLeft.ToString("0.0") + "s)";
                    progress = JuggernautShieldHp / JuggernautShieldMax;
                }
                else
                {
                    detail = _relicTimeLeft.ToString("0.0") + "s remaining";
                    // Avoids dividing by zero when the relic has no duration.
                    progress = _relicMaxTime > 0f ? (_relicTimeLeft / _relicMaxTime) : 0f;
                }
                return true;
            }

            if (HasRebirthPhoenix)
            {
                var shrMeta = GallaTroCatalog.GetShrine(ShrineType.Rebirth);
                title = shrMeta.ShortTag;
                detail = "Phoenix Second-Wind Ready";
                color = shrMeta.Color;
                progress = 1.0f;
                return true;
            }

            if (_bloodPactActive)
            {
                var bldMeta = GallaTroCatalog.GetShrine(ShrineType.Blood);
                title = bldMeta.ShortTag;
                detail = "+85% DMG & +40% Lifesteal";
                color = bldMeta.Color;
                progress = 1.0f;
                return true;
            }

            title = null!; detail = null!; color = Color.white; progress = 0f;
            return false;
        }

        public void ResetAllForNewPoint()
        {
            // Stopping coroutines first prevents a pending swap or tempest strike from acting
            // after the reset.
            StopAllCoroutines();
            ClearActiveRelicDisplay();
            // Each revert does nothing when its effect is inactive, so calling all of them is
            // correct whatever state the player is in.
            RevertOverdrive();
            RevertRicochet();
            RevertJuggernaut();
            RevertBloodPact();
            RevertChaosSurge();

            HasRebirthPhoenix = false;
            _tetherTimer = 0f;
            if (_tetherLr != null) _tetherLr.enabled = false;
            if (_auraRingSr != null) _auraRingSr.enabled = false;

            // Gadgets destroyed elsewhere are null here and are skipped, and the list is cleared
            // afterwards.
            for (int i = 0; i < _ownedGadgets.Count; i++)
            {
                if (_ownedGadgets[i] != null) Destroy(_ownedGadgets[i]);
            }
            _ownedGadgets.Clear();
        }

        /// <summary>
        /// Unity calls this when the component or player is destroyed, so stat changes are undone
        /// even without an explicit reset.
        /// </summary>
        private void OnDestroy()
        {
            ResetAllForNewPoint();
        }

        /// <summary>
        /// maxRange serves as the starting best distance, and the comparison is strict, so an enemy
        /// at exactly maxRange is excluded; returns null when no living enemy qualifies.
        /// </summary>
        private Player FindNearestEnemy(Vector3 from, float maxRange = float.MaxValue)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return null!;
            int myTeam = RoundsCompat.GetTeamId(_player);
            Player best = null!;
            float bestDist = maxRange;
            foreach (var p in PlayerManager.instance.players)
            {
                // Teams are compared by id, so teammates and the owner's own team are never
                // returned.
                if (RoundsCompat.IsPlayerAlive(p) && RoundsCompat.GetTeamId(p) != myTeam)
                {
                    float d = Vector2.Distance(from, p.transform.position);
                    if (d < bestDist) { bestDist = d; best = p; }
                }
            }
            return best;
        }
    }
}
