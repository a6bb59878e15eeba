/*
 * Drives one capture shrine. Init places it and builds a glow, a bobbing obelisk, a fixed outer
 * ring and a progress arc. Every frame, EvaluateZone scans the living players inside the capture
 * radius, and UpdateRingVisuals redraws the colors and the arc from the result. The two per-frame
 * steps share the progress value, the channeling team and player, and the contested flag. Only the
 * host or an offline game turns a full bar into an activation call on the manager; CompleteVisual
 * plays the collapse burst and destroys the object.
 */
using System.Collections.Generic;
using GallaTro.Assets;
using GallaTro.Compat;
using GallaTro.Config;
using GallaTro.Core;
using GallaTro.Relics;
using UnityEngine;

namespace GallaTro.World
{
    /// <summary>
    /// Objective shrine. Players standing inside the ring charge a capture bar; only a single
    /// unopposed team makes progress, and the host activates the shrine once the bar is full.
    /// On completion the shrine collapses in a burst.
    /// </summary>
    internal class AncientShrineBehaviour : MonoBehaviour
    {
        public int DropId { get; private set; }
        public ShrineType Type { get; private set; }
        public bool Completed { get; private set; }

        private ShrineMeta _meta;
        private float _progress;
        /// <summary>
        /// Used for the capture distance check and for drawing the outer ring once in BuildVisuals,
        /// so the visible ring matches the real zone; the ring is not redrawn if this value changes
        /// later.
        /// </summary>
        private float _captureRadius = 2.85f;
        private bool _contested;
        /// <summary>
        /// -1 means no team holds progress; it returns to -1 only when an empty shrine's bar fully
        /// decays.
        /// </summary>
        private int _channelingTeam = -1;
        private int _channelingPlayerId = -1;
        private float _tickTimer;
        private float _age;

        private SpriteRenderer _obeliskSr, _glowSr;
        private LineRenderer _outerRing, _progressArc;
        private const int RingSegments = 48;

        public void Init(int dropId, ShrineType type, Vector2 position)
        {
            // Assets are built first because BuildVisuals reads the cached sprites and line
            // material.
            ProceduralSprites.EnsureBuilt();
            ProceduralAudio.EnsureBuilt();
            DropId = dropId;
            Type = type;
            _meta = GallaTroCatalog.GetShrine(type);
            gameObject.name = "SV_Shrine_" + dropId;
            transform.position = new Vector3(position.x, position.y, -0.6f);

            BuildVisuals();
        }

        private void BuildVisuals()
        {
            var glow = new GameObject("Glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localScale = Vector3.one * 4.4f;
            _glowSr = glow.AddComponent<SpriteRenderer>();
            _glowSr.sprite = ProceduralSprites.SoftGlow;
            _glowSr.color = new Color(_meta.Color.r, _meta.Color.g, _meta.Color.b, 0.34f);
            _glowSr.sortingOrder = 115;

            var ob = new GameObject("Obelisk");
            ob.transform.SetParent(transform, false);
            ob.transform.localScale = Vector3.one * 1.15f;
            _obeliskSr = ob.AddComponent<SpriteRenderer>();
            _obeliskSr.sprite = ProceduralSprites.ShrineObelisk;
            _obeliskSr.color = Color.Lerp(Color.white, _meta.Color, 0.55f);
            _obeliskSr.sortingOrder = 122;

            var rgo = new GameObject("OuterRing");
            rgo.transform.SetParent(transform, false);
            _outerRing = rgo.AddComponent<LineRenderer>();
            _outerRing.material = ProceduralSprites.LineMaterial;
            _outerRing.useWorldSpace = false;
            _outerRing.loop = true;
            _outerRing.positionCount = RingSegments;
            _outerRing.startWidth = 0.08f;
            _outerRing.endWidth = 0.08f;
            _outerRing.sortingOrder = 119;
            // A fixed circle of 48 points at exactly the capture radius, in local space so it
            // moves with the shrine.
            for (int i = 0; i < RingSegments; i++)
            {
                float ang = Mathf.PI * 2f * i / RingSegments;
                _outerRing.SetPosition(i, new Vector3(Mathf.Cos(ang) * _captureRadius, Mathf.Sin(ang) * _captureRadius, -0.1f));
            }
            SetLineColor(_outerRing, new Color(_meta.Color.r, _meta.Color.g, _meta.Color.b, 0.55f));

            var pa = new GameObject("ProgressArc");
            pa.transform.SetParent(transform, false);
            _progressArc = pa.AddComponent<LineRenderer>();
            _progressArc.material = ProceduralSprites.LineMaterial;
            _progressArc.useWorldSpace = false;
            _progressArc.loop = false;
            _progressArc.positionCount = 0;
            _progressArc.startWidth = 0.22f;
            _progressArc.endWidth = 0.22f;
            _progressArc.sortingOrder = 123;
        }

        public void CompleteVisual()
        {
            // No early return on Completed: on the host EvaluateZone sets it before the activation
            // RPC calls this, and the manager drops the shrine from its dictionary first, so this
            // runs once.
            Completed = true;
            ProceduralAudio.Play(ProceduralAudio.ShrineComplete, 0.9f);
            VisualBurstEffects.SpawnShockwave(transform.position, _meta.Color, 0.6f, 5.5f, 0.45f);
            VisualBurstEffects.SpawnShards(transform.position, _meta.Color, 18, 9f);
            Destroy(gameObject);
        }

        private void Update()
        {
            // Once Completed is set, the shrine stops evaluating and animating.
            if (Completed) return;
            float dt = Time.deltaTime;
            _age += dt;
            // The obelisk bobs 0.1 units above and below the shrine center, whatever the capture
            // state.
            if (_obeliskSr != null) _obeliskSr.transform.localPosition = new Vector3(0f, Mathf.Sin(_age * 2.4f) * 0.1f, 0f);

            EvaluateZone(dt);
            UpdateRingVisuals();
        }

        private void EvaluateZone(float dt)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
            var inside = new List<Player>();
            int whoTeam = -1;
            bool contested = false;
            foreach (var p in PlayerManager.instance.players)
            {
                // Dead players never count, so a dead player inside the ring neither captures nor
                // contests.
                if (!RoundsCompat.IsPlayerAlive(p)) continue;
                // Distance is measured in 2D: converting to Vector2 drops the z offset the shrine
                // sits at.
                if (Vector2.Distance(transform.position, p.transform.position) > _captureRadius) continue;
                inside.Add(p);
                int t = RoundsCompat.GetTeamId(p);
                // The first inside player's team is the reference; any other team among the rest
                // marks the zone contested.
                if (whoTeam < 0) whoTeam = t;
                else if (t != whoTeam) contested = true;
            }
            _contested = contested;
            // The 0.8 s floor keeps the step dt / captureSeconds bounded even if the config is
            // zero or negative. With a 5 s setting, one team standing inside fills the bar in 5 s.
            float captureSeconds = Mathf.Max(0.8f, GallaTroConfig.ShrineCaptureTime);

            // The channeling team and player also stay unchanged, so the holder resumes where it
            // left off once the contest ends.
            if (contested)
            {
                // Progress is frozen while contested
                return;
            }

            if (inside.Count > 0)
            {
                // Not contested, so every inside player shares one team; the first of them becomes
                // the channeling player.
                var champ = inside[0]; // single player, or single team
                int champTeam = RoundsCompat.GetTeamId(champ);
                int champId = RoundsCompat.GetPlayerId(champ);
                // A different team facing more than 0.05 progress must first drain it at 1.4 times
                // the fill rate; with a 5 s capture time, a full bar takes about 3.6 s to drain.
                // At 0.05 or below, the new team takes over at once through the else branch.
                if (_channelingTeam != champTeam && _progress > 0.05f)
                {
                    _progress = Mathf.Max(0f, _progress - (dt / captureSeconds) * 1.4f);
                    // Ownership switches only once the drain reaches 0.01, so the new team starts
                    // filling from near zero.
                    if (_progress <= 0.01f) { _channelingTeam = champTeam; _channelingPlayerId = champId; }
                }
                else
                {
                    _channelingTeam = champTeam;
                    _channelingPlayerId = champId;
                    _progress = Mathf.Clamp01(_progress + dt / captureSeconds);
                    _tickTimer += dt;
                    // Ticks every 0.36 s, with pitch rising from 0.85 at an empty bar to 1.6 at a
                    // full one.
                    if (_tickTimer >= 0.36f)
                    {
                        _tickTimer = 0f;
                        ProceduralAudio.Play(ProceduralAudio.ShrineTick, 0.55f, 0.85f + _progress * 0.75f);
                    }
                    // Only the host or an offline game triggers activation; other clients keep the
                    // bar clamped at 1. Setting Completed first stops Update from firing the
                    // activation again on later frames.
                    if (_progress >= 1f && RoundsCompat.IsHostOrOffline())
                    {
                        Completed = true;
                        GallaTroManager.Instance?.HostActivateShrine(DropId, Type, _channelingPlayerId);
                    }
                }
            }
            else
            {
                if (_progress > 0f)
                {
                    // With nobody inside, the bar drains at a fixed 0.25 per second, so a full bar
                    // empties in 4 s whatever the capture time.
                    _progress = Mathf.Max(0f, _progress - dt * 0.25f);
                    if (_progress <= 0f) { _channelingTeam = -1; _channelingPlayerId = -1; }
                }
            }
        }

        private void UpdateRingVisuals()
        {
            Color c = _meta.Color;
            // A contest overrides everything with a fast red-white flicker; otherwise a channeling
            // player tints the shrine color toward their accent color.
            if (_contested)
            {
                float flick = 0.5f + 0.5f * Mathf.Sin(Time.time * 18f);
                c = Color.Lerp(new Color(1f, 0.16f, 0.16f), Color.white, flick * 0.5f);
            }
            else if (_channelingPlayerId >= 0)
            {
                var champ = RoundsCompat.FindPlayerById(_channelingPlayerId);
                if (champ != null) c = Color.Lerp(_meta.Color, RoundsCompat.GetPlayerAccentColor(champ), 0.55f);
            }
            SetLineColor(_outerRing, new Color(c.r, c.g, c.b, _contested ? 0.95f : 0.55f));

            if (_progressArc != null)
            {
                // The arc's point count follows progress: 0.5 gives 24 points. A line needs at
                // least two points, so below about 0.031 progress the arc is hidden.
                int segs = Mathf.RoundToInt(_progress * RingSegments);
                if (segs < 2)
                {
                    _progressArc.positionCount = 0;
                }
                else
                {
                    _progressArc.positionCount = segs;
                    for (int i = 0; i < segs; i++)
                    {
                        // Each point steps 1/47 of a turn clockwise from the top, so 24 points
                        // span about 176 degrees and 48 points close the circle back at the top.
                        // The arc radius sits 0.14 inside the outer ring.
                        float f = i / (float)(RingSegments - 1);
                        float ang = Mathf.PI * 0.5f - f * Mathf.PI * 2f;
                        _progressArc.SetPosition(i, new Vector3(Mathf.Cos(ang) * (_captureRadius - 0.14f), Mathf.Sin(ang) * (_captureRadius - 0.14f), -0.15f));
                    }
                    SetLineColor(_progressArc, Color.Lerp(c, Color.white, 0.25f));
                }
            }

            if (_glowSr != null)
            {
                // Glow alpha pulses 0.14 either side of 0.28 and grows with progress, peaking near
                // 0.77 at a full bar.
                float aura = 0.28f + 0.14f * Mathf.Sin(Time.time * 3.5f) + _progress * 0.35f;
                _glowSr.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(aura));
            }
        }

        private static void SetLineColor(LineRenderer lr, Color c)
        {
            // The null guard allows calls before BuildVisuals has created the renderers.
            if (lr == null) return;
            lr.startColor = c;
            lr.endColor = c;
        }
    }
}
