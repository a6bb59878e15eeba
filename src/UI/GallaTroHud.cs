/*
 * Draws a screen overlay with a fading announcement banner at the top and up to four relic badges
 * at the bottom. EnsureCreated makes one persistent HUD object, and its Awake loads a font and
 * builds the whole canvas, so every text and slot exists before anything else is called. ShowToast
 * only stores text and a timer; Update then animates the banner each frame and rebuilds the badges
 * from the current player list. ClearImmediate hides everything at once, but badges come back on
 * the next frame for players who still have a relic summary.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using GallaTro.Assets;
using GallaTro.Compat;
using GallaTro.Relics;

namespace GallaTro.UI
{
    /// <summary>
    /// Lightweight overlay: toast banner for drops/pickups + per-player relic badges.
    /// </summary>
    internal class GallaTroHud : MonoBehaviour
    {
        /// <summary>
        /// Set only by EnsureCreated; callers should call that before using Instance, which is
        /// otherwise null.
        /// </summary>
        public static GallaTroHud Instance { get; private set; }

        // Toast
        private Canvas _canvas;
        private CanvasGroup _toastGroup;
        private Image _toastAccent;
        private Text _toastTitle;
        private Text _toastSub;
        private RectTransform _toastRect;
        /// <summary>
        /// Seconds left on the current banner and its total length; Update uses both to compute
        /// elapsed time for the fade-in.
        /// </summary>
        private float _toastTimer;
        private float _toastMaxTime;

        // Badges
        private RectTransform _badgeContainer;
        /// <summary>
        /// A fixed pool of four slots built once; UpdateBadges reuses and toggles them instead of
        /// creating or destroying UI.
        /// </summary>
        private readonly List<BadgeSlot> _slots = new List<BadgeSlot>();
        private Font _uiFont;

        private class BadgeSlot
        {
            public GameObject Root;
            public Image Bg;
            public Image Accent;
            public Image Fill;
            public Text Label;
            public Text Sub;
        }

        /// <summary>
        /// Calling this repeatedly is harmless since it returns once an instance exists;
        /// DontDestroyOnLoad keeps the HUD across scene loads. AddComponent runs Awake right away,
        /// so the canvas is built before Instance is assigned.
        /// </summary>
        public static void EnsureCreated()
        {
            if (Instance != null) return;
            var go = new GameObject("GallaTro_HUD");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<GallaTroHud>();
        }

        private void Awake()
        {
            ProceduralSprites.EnsureBuilt();
            _uiFont = LoadSafeFont();
            BuildCanvas();
        }

        /// <summary>
        /// Tries two built-in fonts and then an OS font, ignoring every failure; the result can
        /// still be null, in which case texts are created with no font.
        /// </summary>
        private static Font LoadSafeFont()
        {
            Font f = null;
            try { f = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
            if (f == null)
            {
                try { f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            }
            if (f == null)
            {
                try { f = Font.CreateDynamicFontFromOSFont("Arial", 24); } catch { }
            }
            return f;
        }

        private void BuildCanvas()
        {
            _canvas = gameObject.AddComponent<Canvas>();
            // A screen-space overlay canvas at sorting order 55 draws above scene content; the
            // scaler lays out in 1920x1080 units, weighting width and height equally, so the pixel
            // offsets below scale with resolution.
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 55;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // Toast banner (top-center)
            var toastGo = new GameObject("ToastBanner");
            toastGo.transform.SetParent(transform, false);
            _toastRect = toastGo.AddComponent<RectTransform>();
            _toastRect.anchorMin = new Vector2(0.5f, 1f);
            _toastRect.anchorMax = new Vector2(0.5f, 1f);
            _toastRect.pivot = new Vector2(0.5f, 1f);
            // Anchored and pivoted at the top-center, so the banner hangs 88 units below the
            // screen's top edge; Update moves this position during the slide-in.
            _toastRect.anchoredPosition = new Vector2(0f, -88f);
            _toastRect.sizeDelta = new Vector2(560f, 68f);

            _toastGroup = toastGo.AddComponent<CanvasGroup>();
            _toastGroup.alpha = 0f;
            // The banner starts fully transparent and never intercepts clicks or focus.
            _toastGroup.blocksRaycasts = false;
            _toastGroup.interactable = false;

            var toastBg = toastGo.AddComponent<Image>();
            toastBg.sprite = ProceduralSprites.WhiteSquare;
            toastBg.color = new Color(0.06f, 0.08f, 0.13f, 0.86f);
            toastBg.raycastTarget = false;

            var accentGo = new GameObject("AccentBar");
            accentGo.transform.SetParent(toastGo.transform, false);
            var accentRect = accentGo.AddComponent<RectTransform>();
            accentRect.anchorMin = new Vector2(0f, 0f);
            accentRect.anchorMax = new Vector2(1f, 0f);
            accentRect.pivot = new Vector2(0.5f, 0f);
            accentRect.anchoredPosition = Vector2.zero;
            // Anchors span the banner's full width at its bottom, so zero width delta and a 4-unit
            // height give a strip along the whole bottom edge.
            accentRect.sizeDelta = new Vector2(0f, 4f);
            _toastAccent = accentGo.AddComponent<Image>();
            _toastAccent.sprite = ProceduralSprites.WhiteSquare;
            _toastAccent.color = new Color(0.32f, 0.88f, 1f);
            _toastAccent.raycastTarget = false;

            _toastTitle = CreateText(toastGo.transform, "Title", 24, FontStyle.Bold, TextAnchor.MiddleCenter,
                new Vector2(0f, 11f), new Vector2(530f, 32f));
            _toastSub = CreateText(toastGo.transform, "Sub", 16, FontStyle.Normal, TextAnchor.MiddleCenter,
                new Vector2(0f, -15f), new Vector2(530f, 24f));
            _toastSub.color = new Color(0.84f, 0.88f, 0.94f, 0.95f);

            // Badge container (bottom-center)
            var badgesGo = new GameObject("ActiveBadges");
            badgesGo.transform.SetParent(transform, false);
            _badgeContainer = badgesGo.AddComponent<RectTransform>();
            _badgeContainer.anchorMin = new Vector2(0.5f, 0f);
            _badgeContainer.anchorMax = new Vector2(0.5f, 0f);
            _badgeContainer.pivot = new Vector2(0.5f, 0f);
            _badgeContainer.anchoredPosition = new Vector2(0f, 22f);
            _badgeContainer.sizeDelta = new Vector2(1100f, 64f);

            var layout = badgesGo.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 14f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            // The layout only places children; it does not resize them, so each slot keeps the
            // 246x54 size set in CreateBadgeSlot.
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // Four slots means at most four players' badges are shown; any further players with
            // relics are not displayed.
            for (int i = 0; i < 4; i++)
            {
                _slots.Add(CreateBadgeSlot(badgesGo.transform));
            }
        }

        /// <summary>
        /// Each slot has a 6-unit accent strip on the left and a 5-unit fill bar along the bottom
        /// whose right anchor UpdateBadges moves to show progress.
        /// </summary>
        private BadgeSlot CreateBadgeSlot(Transform parent)
        {
            var root = new GameObject("BadgeSlot");
            root.transform.SetParent(parent, false);
            var r = root.AddComponent<RectTransform>();
            r.sizeDelta = new Vector2(246f, 54f);

            var bg = root.AddComponent<Image>();
            bg.sprite = ProceduralSprites.WhiteSquare;
            bg.color = new Color(0.07f, 0.09f, 0.14f, 0.84f);
            bg.raycastTarget = false;

            var accentGo = new GameObject("Accent");
            accentGo.transform.SetParent(root.transform, false);
            var ar = accentGo.AddComponent<RectTransform>();
            ar.anchorMin = new Vector2(0f, 0f);
            ar.anchorMax = new Vector2(0f, 1f);
            ar.pivot = new Vector2(0f, 0.5f);
            ar.anchoredPosition = Vector2.zero;
            ar.sizeDelta = new Vector2(6f, 0f);
            var accent = accentGo.AddComponent<Image>();
            accent.sprite = ProceduralSprites.WhiteSquare;
            accent.raycastTarget = false;

            var fillGo = new GameObject("FillBar");
            fillGo.transform.SetParent(root.transform, false);
            var fr = fillGo.AddComponent<RectTransform>();
            fr.anchorMin = new Vector2(0f, 0f);
            fr.anchorMax = new Vector2(1f, 0f);
            fr.pivot = new Vector2(0f, 0f);
            fr.anchoredPosition = new Vector2(6f, 0f);
            fr.sizeDelta = new Vector2(-6f, 5f);
            var fill = fillGo.AddComponent<Image>();
            fill.sprite = ProceduralSprites.WhiteSquare;
            fill.raycastTarget = false;

            var label = CreateText(root.transform, "Label", 16, FontStyle.Bold, TextAnchor.MiddleLeft,
                new Vector2(8f, 9f), new Vector2(226f, 22f));
            var sub = CreateText(root.transform, "Sub", 13, FontStyle.Normal, TextAnchor.MiddleLeft,
                new Vector2(8f, -10f), new Vector2(226f, 20f));
            sub.color = new Color(0.82f, 0.86f, 0.92f, 0.92f);

            // Slots start hidden and are shown only when UpdateBadges fills them.
            root.SetActive(false);

            return new BadgeSlot
            {
                Root = root,
                Bg = bg,
                Accent = accent,
                Fill = fill,
                Label = label,
                Sub = sub
            };
        }

        /// <summary>
        /// Texts are centered on their parent with the given offset and size; overflow is allowed
        /// both ways, so long strings draw past the box instead of being cut, and a drop shadow
        /// keeps them readable.
        /// </summary>
        private Text CreateText(Transform parent, string name, int size, FontStyle style, TextAnchor align, Vector2 pos, Vector2 dims)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = dims;

            var text = go.AddComponent<Text>();
            text.font = _uiFont;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = align;
            text.color = Color.white;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.72f);
            shadow.effectDistance = new Vector2(1.5f, -1.5f);

            return text;
        }

        /// <summary>
        /// Calling this while a banner is showing replaces its text and restarts the timer, so the
        /// newest banner wins. Durations below 0.6 s are raised, which leaves room for the 0.16 s
        /// fade-in plus 0.35 s fade-out. It does nothing before the canvas has been built.
        /// </summary>
        public void ShowToast(string title, string subtitle, Color accent, float duration = 2.6f)
        {
            if (_toastTitle == null) return;
            _toastTitle.text = title;
            _toastTitle.color = Color.Lerp(accent, Color.white, 0.35f);
            _toastSub.text = subtitle ?? string.Empty;
            _toastAccent.color = accent;

            _toastMaxTime = Mathf.Max(0.6f, duration);
            _toastTimer = _toastMaxTime;
        }

        public void ClearImmediate()
        {
            _toastTimer = 0f;
            if (_toastGroup != null) _toastGroup.alpha = 0f;
            for (int i = 0; i < _slots.Count; i++)
            {
                if (_slots[i].Root != null) _slots[i].Root.SetActive(false);
            }
        }

        private void Update()
        {
            // Toast animation (fade in/out + slight slide)
            if (_toastTimer > 0f && _toastGroup != null)
            {
                // Unscaled time is used so the banner still animates and expires while the game's
                // time scale is slowed or zero.
                _toastTimer -= Time.unscaledDeltaTime;
                float elapsed = _toastMaxTime - _toastTimer;
                float fadeIn = Mathf.Clamp01(elapsed / 0.16f);
                float fadeOut = Mathf.Clamp01(_toastTimer / 0.35f);
                // Alpha is the smaller of the fade-in and fade-out ramps. For a 2.6 s banner, at
                // 0.08 s elapsed alpha is 0.5 and y is -78; at 0.2 s left alpha is about 0.57.
                _toastGroup.alpha = Mathf.Min(fadeIn, fadeOut);
                // The banner slides down from 68 to 88 units below the top while it fades in.
                float y = Mathf.Lerp(-68f, -88f, fadeIn);
                _toastRect.anchoredPosition = new Vector2(0f, y);
            }
            else if (_toastGroup != null && _toastGroup.alpha > 0f)
            {
                _toastGroup.alpha = 0f;
            }

            // Badges
            UpdateBadges();
        }

        /// <summary>
        /// Slots fill in player-list order. A player is skipped when null, lacking a
        /// PlayerRelicController, or when TryGetHudSummary returns false, and filling stops when
        /// all four slots are used.
        /// </summary>
        private void UpdateBadges()
        {
            int shown = 0;
            if (PlayerManager.instance != null && PlayerManager.instance.players != null)
            {
                var players = PlayerManager.instance.players;
                for (int i = 0; i < players.Count && shown < _slots.Count; i++)
                {
                    var p = players[i];
                    if (p == null) continue;

                    var ctrl = p.GetComponent<PlayerRelicController>();
                    if (ctrl == null) continue;

                    if (!ctrl.TryGetHudSummary(out string title, out string detail, out Color accent, out float progress))
                        continue;

                    var slot = _slots[shown++];
                    slot.Root.SetActive(true);
                    slot.Accent.color = accent;
                    slot.Fill.color = accent;
                    // The summary's progress, clamped to 0..1, moves the fill's right anchor, so
                    // the bar grows with it across the slot.
                    slot.Fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(progress), 0f);
                    // The label joins the player label and the summary's title; the subtitle shows
                    // its detail.
                    slot.Label.text = $"{RoundsCompat.GetPlayerLabel(p)} • {title}";
                    slot.Label.color = Color.Lerp(accent, Color.white, 0.35f);
                    slot.Sub.text = detail;
                }
            }

            // Any slot not filled this frame is hidden, so badges vanish as soon as a player no
            // longer reports a summary.
            for (int i = shown; i < _slots.Count; i++)
            {
                if (_slots[i].Root.activeSelf) _slots[i].Root.SetActive(false);
            }
        }
    }
}
