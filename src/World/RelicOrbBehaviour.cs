/*
 * Runs one relic orb from spawn to claim or expiry. Init sets a random upward launch and builds a
 * glow, a halo and a spinning crystal, all sized up for legendary relics. Each frame Update damps
 * the launch, bobs and pulses the orb, and flickers it in its last 3.5 s; after 22 s it removes
 * the orb. Update also steers the orb toward the nearest eligible living player. On the host or
 * offline, a player within pickup range claims it through the manager's HostClaimRelicOrb.
 */
using GallaTro.Assets;
using GallaTro.Compat;
using GallaTro.Core;
using GallaTro.Relics;
using UnityEngine;

namespace GallaTro.World
{
    /// <summary>
    /// A Relic released from a broken crate. It drifts up as a glowing, pulsing orb, is drawn to
    /// the nearest living player and gives the breaker a short priority window before becoming
    /// claimable by anyone.
    /// </summary>
    internal class RelicOrbBehaviour : MonoBehaviour
    {
        public int OrbId { get; private set; }
        public RelicType Relic { get; private set; }
        public bool Claimed { get; private set; }

        private RelicMeta _meta;
        /// <summary>
        /// Player id of the breaker; a negative value means no priority window applies.
        /// </summary>
        private int _priorityPlayerId;
        private float _age;
        private Vector3 _velocity;

        private SpriteRenderer _crystalSr, _glowSr, _ringSr;
        private const float PriorityWindow = 0.35f;
        private const float Lifetime = 22f;
        private const float PickupRadius = 1.45f;
        private const float MagnetRadius = 4.2f;

        public void Init(int orbId, RelicType relic, Vector2 position, int breakerPlayerId)
        {
            ProceduralSprites.EnsureBuilt();
            OrbId = orbId;
            Relic = relic;
            _meta = GallaTroCatalog.GetRelic(relic);
            _priorityPlayerId = breakerPlayerId;
            gameObject.name = "SV_RelicOrb_" + orbId;
            transform.position = new Vector3(position.x, position.y, -0.9f);
            // The launch is 3.6 upward, with a random sideways drift of up to 1.2 either way.
            _velocity = new Vector3(Random.Range(-1.2f, 1.2f), 3.6f, 0f);

            BuildVisuals();
        }

        private void BuildVisuals()
        {
            var glow = new GameObject("Glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localScale = Vector3.one * (_meta.IsLegendary ? 3.2f : 2.3f);
            _glowSr = glow.AddComponent<SpriteRenderer>();
            _glowSr.sprite = ProceduralSprites.SoftGlow;
            _glowSr.color = new Color(_meta.Color.r, _meta.Color.g, _meta.Color.b, 0.55f);
            _glowSr.sortingOrder = 124;

            var ring = new GameObject("HaloRing");
            ring.transform.SetParent(transform, false);
            ring.transform.localScale = Vector3.one * (_meta.IsLegendary ? 1.8f : 1.35f);
            _ringSr = ring.AddComponent<SpriteRenderer>();
            _ringSr.sprite = ProceduralSprites.Ring;
            _ringSr.color = _meta.Color;
            _ringSr.sortingOrder = 125;

            var crystal = new GameObject("Crystal");
            crystal.transform.SetParent(transform, false);
            crystal.transform.localScale = Vector3.one * (_meta.IsLegendary ? 1.15f : 0.95f);
            _crystalSr = crystal.AddComponent<SpriteRenderer>();
            _crystalSr.sprite = ProceduralSprites.RelicCrystal;
            _crystalSr.color = _meta.Color;
            _crystalSr.sortingOrder = 127;
        }

        public void MarkClaimedVisual()
        {
            // No early return on Claimed: on the host Update sets it before the claim RPC calls
            // this, and the manager drops the orb from its dictionary first, so this runs once.
            Claimed = true;
            VisualBurstEffects.SpawnShockwave(transform.position, _meta.Color, 0.35f, 2.8f, 0.3f);
            VisualBurstEffects.SpawnShards(transform.position, _meta.Color, 10, 6.5f);
            Destroy(gameObject);
        }

        private void Update()
        {
            if (Claimed) return;
            float dt = Time.deltaTime;
            _age += dt;

            // Expired orbs vanish with a flash and are never claimed.
            if (_age >= Lifetime)
            {
                VisualBurstEffects.SpawnFlash(transform.position, _meta.Color, 1f, 0.25f);
                Destroy(gameObject);
                return;
            }

            // Float upward with damped motion + bob
            _velocity *= Mathf.Clamp01(1f - 5.5f * dt);
            // Velocity is scaled by 1 - 5.5·dt each frame, about 0.91 per frame at 60 fps, so the
            // launch fades within about a second and the sine bob then dominates.
            transform.position += _velocity * dt + new Vector3(0f, Mathf.Sin(_age * 4.5f) * 0.45f * dt, 0f);

            if (_crystalSr != null) _crystalSr.transform.Rotate(0, 0, (_meta.IsLegendary ? 95f : 60f) * dt);
            if (_ringSr != null)
            {
                float rs = (_meta.IsLegendary ? 1.75f : 1.32f) + 0.14f * Mathf.Sin(_age * 6f);
                _ringSr.transform.localScale = Vector3.one * rs;
            }
            // In the final 3.5 s the crystal alpha switches between 1 and 0.35 as a warning.
            if (_age > Lifetime - 3.5f && _crystalSr != null)
            {
                float flicker = (Mathf.Sin(_age * 24f) > 0 ? 1f : 0.35f);
                _crystalSr.color = new Color(_meta.Color.r, _meta.Color.g, _meta.Color.b, flicker);
            }

            // Magnet to a nearby claimable player
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            Player target = null;
            float best = float.MaxValue;
            foreach (var p in PlayerManager.instance.players)
            {
                if (!RoundsCompat.IsPlayerAlive(p)) continue;
                int id = RoundsCompat.GetPlayerId(p);
                // During the first 0.35 s only the breaker is eligible. If the breaker is dead or
                // absent, no one is targeted and the orb just floats.
                if (_age < PriorityWindow && _priorityPlayerId >= 0 && id != _priorityPlayerId) continue;
                float d = Vector2.Distance(transform.position, p.transform.position);
                if (d < best) { best = d; target = p; }
            }
            if (target == null) return;

            // Pull speed rises as the player gets closer, from 2.5 at the 4.2 edge to 10 at
            // contact; at a distance of 2.1 it is 6.25.
            if (best < MagnetRadius)
            {
                Vector3 dir = (target.transform.position - transform.position);
                dir.z = 0;
                float speed = Mathf.Lerp(10f, 2.5f, best / MagnetRadius);
                transform.position += dir.normalized * speed * dt;
            }
            // best is the distance measured before this frame's pull. Only the host or an offline
            // game claims, and setting Claimed stops later frames from claiming again.
            if (best <= PickupRadius && RoundsCompat.IsHostOrOffline())
            {
                Claimed = true;
                GallaTroManager.Instance?.HostClaimRelicOrb(OrbId, Relic, RoundsCompat.GetPlayerId(target));
            }
        }
    }
}
