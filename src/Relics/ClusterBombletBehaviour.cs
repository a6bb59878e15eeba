/*
 * Simulates a small fire bomb that falls under gravity, bounces off terrain, and explodes when its
 * fuse runs out or its path crosses an enemy player. Init must be called first to set owner,
 * position, velocity and fuse, and to build the glow and core sprites. Update moves the bomb each
 * frame, casting a ray along the step, then calls Explode. Explode draws the blast and, only on
 * the host or offline, damages and pushes enemies within the blast radius before destroying the
 * object.
 */
using GallaTro.Assets;
using GallaTro.Compat;
using UnityEngine;

namespace GallaTro.Relics
{
    /// <summary>
    /// A glowing, pulsing fire-bomblet: arcs through the air, bounces off
    /// terrain, and cooks off (blast visuals + AOE) on its fuse
    /// or on contact with an enemy.
    /// </summary>
    internal class ClusterBombletBehaviour : MonoBehaviour
    {
        private Player _owner;
        /// <summary>
        /// Set to -1 when there is no owner; the team checks also test _owner for null, so an
        /// unowned bomblet treats every player as an enemy.
        /// </summary>
        private int _ownerTeam;
        private Vector2 _velocity;
        private float _fuse;
        private float _elapsed;
        /// <summary>
        /// Set once by Explode. It blocks a second explosion and stops Update during the frame
        /// before Destroy takes effect.
        /// </summary>
        private bool _exploded;
        private SpriteRenderer _sr;

        private readonly Color _fireColor = new Color(1f, 0.36f, 0.18f);
        private const float BlastRadius = 3.1f;

        public void Init(Player owner, Vector2 position, Vector2 initialVelocity, float fuseSeconds = 1.45f)
        {
            ProceduralSprites.EnsureBuilt();
            _owner = owner;
            _ownerTeam = owner != null ? RoundsCompat.GetTeamId(owner) : -1;
            _velocity = initialVelocity;
            _fuse = fuseSeconds;

            gameObject.name = "SV_ClusterBomblet";
            transform.position = new Vector3(position.x, position.y, -1.2f);

            // Glow halo.
            var glowObj = new GameObject("Glow");
            glowObj.transform.SetParent(transform, false);
            glowObj.transform.localScale = Vector3.one * 1.15f;
            var glow = glowObj.AddComponent<SpriteRenderer>();
            glow.sprite = ProceduralSprites.SoftGlow;
            glow.color = new Color(_fireColor.r, _fireColor.g, _fireColor.b, 0.55f);
            glow.sortingOrder = 135;

            // Hot core.
            _sr = gameObject.AddComponent<SpriteRenderer>();
            _sr.sprite = ProceduralSprites.CrispCircle;
            _sr.color = _fireColor;
            _sr.sortingOrder = 138;

            transform.localScale = Vector3.one * 0.44f;
        }

        private void Update()
        {
            if (_exploded)
            {
                return;
            }
            float dt = Time.deltaTime;
            _elapsed += dt;

            // Gravity of 24 units/s² is applied before the step is measured, so a bomblet thrown
            // upward at 12 stops rising after 0.5 s.
            _velocity.y -= 24f * dt; // gravity arc

            Vector2 origin = transform.position;
            Vector2 step = _velocity * dt;
            float len = step.magnitude;

            // Terrain raycast — bounce on terrain, detonate on enemies.
            if (len > 0.001f)
            {
                var hits = Physics2D.RaycastAll(origin, step / len, len + 0.25f);
                for (int i = 0; i < hits.Length; i++)
                {
                    var col = hits[i].collider;
                    // Trigger colliders, such as the shield dome's, are ignored.
                    if (col == null || col.isTrigger)
                    {
                        continue;
                    }
                    var player = col.GetComponentInParent<Player>();
                    if (player != null)
                    {
                        // An enemy, or any player when there is no owner, snaps the bomblet to the
                        // hit point and detonates it at once; teammates are passed over.
                        if (_owner == null || RoundsCompat.GetTeamId(player) != _ownerTeam)
                        {
                            transform.position = new Vector3(hits[i].point.x, hits[i].point.y, -1.2f);
                            Explode();
                            return;
                        }
                        continue;
                    }

                    // Non-player collider = terrain: reflect and damp.
                    if (col.gameObject.name.StartsWith("SV_"))
                    {
                        // Objects whose names start with SV_, the prefix these add-ons give their
                        // own objects, are skipped rather than bounced off.
                        continue;
                    }
                    // Reflection keeps 78% of the speed, so a hit at 10 units/s leaves at 7.8; the
                    // break means only the first terrain hit in a frame counts.
                    _velocity = Vector2.Reflect(_velocity, hits[i].normal) * 0.78f;
                    // Restarting 0.26 units off the surface along its normal keeps the next step
                    // from beginning inside the collider.
                    origin = hits[i].point + hits[i].normal * 0.26f;
                    VisualBurstEffects.SpawnImpactSparks(hits[i].point, hits[i].normal, _fireColor, 3);
                    break;
                }
            }

            // Advance using the (possibly bounced) origin.
            transform.position = new Vector3(origin.x + _velocity.x * dt, origin.y + _velocity.y * dt, -1.2f);

            // Fast telegraph flicker.
            if (_sr != null)
            {
                // A square flicker: the sign of sin at 26 rad/s switches between plain fire colour
                // and a half-white blend about four times a second.
                float flick = Mathf.Sin(_elapsed * 26f) > 0f ? 1f : 0f;
                _sr.color = Color.Lerp(_fireColor, Color.white, flick * 0.5f);
            }

            if (_elapsed >= _fuse)
            {
                Explode();
            }
        }

        private void Explode()
        {
            if (_exploded)
            {
                return;
            }
            _exploded = true;

            ProceduralAudio.Play(ProceduralAudio.CrateShatter, 0.45f, Random.Range(1.2f, 1.45f));
            VisualBurstEffects.SpawnShockwave(transform.position, _fireColor, 0.35f, BlastRadius, 0.26f);
            VisualBurstEffects.SpawnShards(transform.position, _fireColor, 7, 7f);

            // Only the host or an offline game deals damage; every client still plays the visuals
            // and destroys the object.
            if (RoundsCompat.IsHostOrOffline() && PlayerManager.instance != null && PlayerManager.instance.players != null)
            {
                var players = PlayerManager.instance.players;
                for (int i = 0; i < players.Count; i++)
                {
                    var other = players[i];
                    // Dead players are skipped, and so is the owner's team when there is an owner.
                    if (!RoundsCompat.IsPlayerAlive(other) || (_owner != null && RoundsCompat.GetTeamId(other) == _ownerTeam))
                    {
                        continue;
                    }
                    var delta = (Vector2)other.transform.position - (Vector2)transform.position;
                    float d = delta.magnitude;
                    if (d > BlastRadius)
                    {
                        continue;
                    }
                    // Direction points away from the blast centre, or straight up when the player
                    // is within 0.05 units of it.
                    Vector2 dir = d > 0.05f ? delta / d : Vector2.up;
                    // Force falls linearly from 20 at the centre to 8 at the edge; at 1.55 units,
                    // half of 3.1, it is 14.
                    float force = Mathf.Lerp(20f, 8f, d / BlastRadius);
                    RoundsCompat.DealDamage(other.data.healthHandler, dir * force, other.transform.position, gameObject, _owner, true, false);
                    // A fixed impulse of 13 is added on top, whatever the distance.
                    RoundsCompat.AddPlayerForce(other, dir * 13f, ForceMode2D.Impulse);
                }
            }

            Destroy(gameObject);
        }
    }
}
