/*
 * Plays the warning and fall for one incoming drop, then hands it off. Init records the drop data,
 * picks an accent color by kind, and builds a beam, a landing ring, a pad glow and a hidden pod.
 * Update runs a 1.85 s telegraph phase that narrows the beam and shrinks the ring, then a 0.28 s
 * fall phase that drops the pod onto the landing point. CompleteLanding plays the impact effects,
 * passes the drop id, kind, subtype, position and crate HP to the manager's MaterializeDrop, and
 * destroys the beacon.
 */
using GallaTro.Assets;
using GallaTro.Compat;
using GallaTro.Core;
using GallaTro.Relics;
using UnityEngine;

namespace GallaTro.World
{
    /// <summary>
    /// Sky-delivery telegraph. A vertical beacon strobes over the landing reticle with a
    /// rising pulse-ping before the pod falls into the arena. On touchdown the drop is handed
    /// to the manager to materialize.
    /// </summary>
    internal class DropBeaconBehaviour : MonoBehaviour
    {
        private int _dropId;
        private DropKind _kind;
        /// <summary>
        /// Read according to kind; for shrines it is cast to ShrineType to look up the color.
        /// </summary>
        private int _subType;
        private Vector2 _landingPos;
        /// <summary>
        /// The pod starts this far above the landing point, measured as skyTopY minus the landing
        /// y.
        /// </summary>
        private float _skyTopY;
        private float _crateHp;
        private Color _accentColor;

        private const float TelegraphDuration = 1.85f;
        private const float FallDuration = 0.28f;
        private float _elapsed;
        private bool _falling;
        private bool _landed;

        private SpriteRenderer _beamSr;
        private SpriteRenderer _ringSr;
        private SpriteRenderer _padGlowSr;
        private SpriteRenderer _podSr;
        private float _nextPingTime;

        public void Init(int dropId, DropKind kind, int subType, Vector2 landingPos, float skyTopY, float crateHp)
        {
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();
            _dropId = dropId;
            _kind = kind;
            _subType = subType;
            _landingPos = landingPos;
            _skyTopY = skyTopY;
            _crateHp = crateHp;
            // Golden vaults are gold, shrines use their catalog color, and every other kind uses
            // the cyan accent.
            if (kind == DropKind.GoldenVault) _accentColor = new Color(1f, 0.84f, 0.20f);
            else if (kind == DropKind.AncientShrine) _accentColor = GallaTroCatalog.GetShrine((ShrineType)subType).Color;
            else _accentColor = new Color(0.28f, 0.88f, 1f);

            transform.position = new Vector3(landingPos.x, landingPos.y, -1f);
            BuildVisuals();
            ProceduralAudio.Play(ProceduralAudio.DropBeacon, 0.72f, kind == DropKind.GoldenVault ? 0.86f : 1f);
            // The first follow-up ping comes 0.65 s into the telegraph; Init has already played
            // the opening sound.
            _nextPingTime = 0.65f;
        }

        private void BuildVisuals()
        {
            // The beam reaches 8 units above the sky top and is never shorter than 16; landing at
            // y=-5 with a sky top of 20 gives 33.
            float beamHeight = Mathf.Max(16f, _skyTopY - _landingPos.y + 8f);

            var beam = new GameObject("Beam");
            beam.transform.SetParent(transform, false);
            // Placed at half the height, so with the beam scaled to its full height its center
            // sits halfway between the landing point and the top.
            beam.transform.localPosition = new Vector3(0f, beamHeight * 0.5f, 0.1f);
            beam.transform.localScale = new Vector3(_kind == DropKind.GoldenVault ? 1.55f : 1f, beamHeight, 1f);
            _beamSr = beam.AddComponent<SpriteRenderer>();
            _beamSr.sprite = ProceduralSprites.WhiteSquare;
            _beamSr.color = new Color(_accentColor.r, _accentColor.g, _accentColor.b, 0.26f);
            _beamSr.sortingOrder = 110;

            var ring = new GameObject("LandingRing");
            ring.transform.SetParent(transform, false);
            ring.transform.localPosition = Vector3.zero;
            _ringSr = ring.AddComponent<SpriteRenderer>();
            _ringSr.sprite = ProceduralSprites.Ring;
            _ringSr.color = _accentColor;
            _ringSr.sortingOrder = 115;

            var pad = new GameObject("PadGlow");
            pad.transform.SetParent(transform, false);
            pad.transform.localPosition = Vector3.zero;
            pad.transform.localScale = Vector3.one * 2.8f;
            _padGlowSr = pad.AddComponent<SpriteRenderer>();
            _padGlowSr.sprite = ProceduralSprites.SoftGlow;
            _padGlowSr.color = new Color(_accentColor.r, _accentColor.g, _accentColor.b, 0.42f);
            _padGlowSr.sortingOrder = 112;

            var pod = new GameObject("FallingPod");
            pod.transform.SetParent(transform, false);
            // The pod waits at sky height in local space and stays hidden until the fall phase
            // enables it.
            pod.transform.localPosition = new Vector3(0f, _skyTopY - _landingPos.y, -0.2f);
            _podSr = pod.AddComponent<SpriteRenderer>();
            if (_kind == DropKind.GoldenVault)
            {
                _podSr.sprite = ProceduralSprites.GoldenVault;
                pod.transform.localScale = Vector3.one * 1.15f;
            }
            else if (_kind == DropKind.AncientShrine)
            {
                _podSr.sprite = ProceduralSprites.ShrineObelisk;
                _podSr.color = _accentColor;
                pod.transform.localScale = Vector3.one * 1.15f;
            }
            else
            {
                _podSr.sprite = ProceduralSprites.TacticalCrate;
                pod.transform.localScale = Vector3.one * 1.0f;
            }
            _podSr.sortingOrder = 122;
            _podSr.enabled = false;
        }

        private void Update()
        {
            if (_landed) return;
            _elapsed += Time.deltaTime;

            if (!_falling)
            {
                // t runs from 0 to 1 over the telegraph; pulse swings between 0.1 and 1 to strobe
                // the beam alpha.
                float t = Mathf.Clamp01(_elapsed / TelegraphDuration);
                float pulse = 0.55f + 0.45f * Mathf.Sin(_elapsed * 14f);
                if (_beamSr != null)
                {
                    float width = Mathf.Lerp(_kind == DropKind.GoldenVault ? 1.85f : 1.2f, 0.24f, t);
                    var s = _beamSr.transform.localScale;
                    _beamSr.transform.localScale = new Vector3(width, s.y, 1);
                    _beamSr.color = new Color(_accentColor.r, _accentColor.g, _accentColor.b,
                        Mathf.Lerp(0.18f, 0.58f, t) * pulse);
                }
                if (_ringSr != null)
                {
                    // The ring shrinks from 3.2 to 1.05 while spinning 110 degrees per second,
                    // closing in on the landing spot.
                    float rs = Mathf.Lerp(3.2f, 1.05f, t);
                    _ringSr.transform.localScale = Vector3.one * rs;
                    _ringSr.transform.Rotate(0, 0, 110f * Time.deltaTime);
                    _ringSr.color = new Color(_accentColor.r, _accentColor.g, _accentColor.b, Mathf.Lerp(0.45f, 1f, t));
                }
                // Pings fall at 0.65 s and 1.27 s. The next would be at 1.89 s, past the telegraph
                // end, and t < 0.92 blocks any ping after about 1.70 s.
                if (_elapsed >= _nextPingTime && t < 0.92f)
                {
                    _nextPingTime += 0.62f;
                    ProceduralAudio.Play(ProceduralAudio.DropBeacon, 0.45f, 1.05f + t * 0.35f);
                }
                if (_elapsed >= TelegraphDuration)
                {
                    _falling = true;
                    // Elapsed restarts so the fall phase measures its own 0.28 s.
                    _elapsed = 0f;
                    if (_podSr != null) _podSr.enabled = true;
                }
            }
            else
            {
                float t = Mathf.Clamp01(_elapsed / FallDuration);
                // Cubic easing: halfway through the fall the pod has covered only 12.5% of the
                // distance, then it speeds into the ground.
                float eased = t * t * t; // accelerate like a real fall
                if (_podSr != null)
                {
                    float y = Mathf.Lerp(_skyTopY - _landingPos.y, 0f, eased);
                    _podSr.transform.localPosition = new Vector3(0f, y, -0.2f);
                }
                if (_beamSr != null)
                {
                    _beamSr.color = new Color(_accentColor.r, _accentColor.g, _accentColor.b, (1f - t) * 0.5f);
                }
                // t is clamped, so the last frame puts the pod exactly on the landing point before
                // CompleteLanding runs.
                if (t >= 1f) CompleteLanding();
            }
        }

        private void CompleteLanding()
        {
            // Set first so Update does nothing on the frames before Destroy takes effect.
            _landed = true;
            ProceduralAudio.Play(ProceduralAudio.CrateLand, _kind == DropKind.GoldenVault ? 0.95f : 0.78f,
                _kind == DropKind.GoldenVault ? 0.85f : 1.05f);
            VisualBurstEffects.SpawnShockwave(_landingPos, _accentColor, 0.5f,
                _kind == DropKind.GoldenVault ? 3.8f : 2.6f, 0.36f);
            VisualBurstEffects.SpawnShards(_landingPos, _accentColor, 8, 5.5f);
            // Screen shake is wrapped so any exception it throws cannot keep the drop from being
            // materialized below.
            try
            {
                if (GamefeelManager.instance != null)
                    GamefeelManager.GameFeel(new Vector2(0f, _kind == DropKind.GoldenVault ? -12f : -7f));
            }
            catch { }
            // Without a manager the drop is never materialized, but the beacon is still destroyed.
            if (GallaTroManager.Instance != null)
                GallaTroManager.Instance.MaterializeDrop(_dropId, _kind, _subType, _landingPos, _crateHp);
            Destroy(gameObject);
        }
    }
}
