/*
 * Builds the mod's settings menu with UnboundLib's MenuHandler and writes each control's change
 * straight into the matching GallaTroConfig entry. Register hands BuildMainMenu to Unbound as the
 * builder. BuildMainMenu lays out headers, the enable toggle, four preset buttons, and the pacing
 * sliders and toggles, then creates two submenus that BuildRelicsSubmenu and BuildShrinesSubmenu
 * fill. Most handlers write the entry and then call BroadcastHostSettings, but the sandbox-hotkey
 * and SFX handlers call LoadLocalIntoActive instead. Slider references are kept in static fields
 * so RefreshSliders can move the sliders to new values after a preset is applied.
 */
using GallaTro.Core;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GallaTro.Config
{
    public static class GallaTroMenu
    {
        /// <summary>
        /// These slider fields stay null until BuildMainMenu fills them through its out parameters,
        /// and each rebuild overwrites them with the newest sliders; RefreshSliders null-checks
        /// every one for that reason.
        /// </summary>
        private static Slider _firstDelaySlider;
        private static Slider _intervalSlider;
        private static Slider _maxDropsSlider;
        private static Slider _crateHpSlider;
        private static Slider _goldenSlider;
        private static Slider _shrineSlider;
        private static Slider _captureSlider;
        private static Slider _sfxSlider;

        public static void Register()
        {
            // The empty lambda is the menu button's action and does nothing; all the layout
            // happens in BuildMainMenu, which receives the menu GameObject to populate.
            Unbound.RegisterMenu("GallaTro", () => { }, BuildMainMenu, null, true);
        }

        private static void BuildMainMenu(GameObject menu)
        {
            MenuHandler.CreateText("GALLATRO SETTINGS", menu, out _, 56, color: new Color(0.32f, 0.88f, 1.0f)); // Cyan
            MenuHandler.CreateText("Supply Crates, Golden Vaults, Relics & Ancient Shrines", menu, out _, 24, forceUpper: false, color: new Color(0.82f, 0.86f, 0.92f));
            // A single-space text line at size 14 is used as a vertical gap; the same pattern
            // appears before each section and in the submenus.
            MenuHandler.CreateText(" ", menu, out _, 14);

            // Toggle Main Mode
            MenuHandler.CreateToggle(
                GallaTroConfig.EnabledEntry.Value,
                "Enable GallaTro",
                menu,
                val =>
                {
                    // The entry is assigned before BroadcastHostSettings runs, so that call sees
                    // the new value if it reads the entry; every broadcasting handler below keeps
                    // this order.
                    GallaTroConfig.EnabledEntry.Value = val;
                    GallaTroConfig.BroadcastHostSettings();
                },
                34
            );

            // One-Click Presets
            MenuHandler.CreateText("— QUICK PRESETS —", menu, out _, 28, color: new Color(1.0f, 0.84f, 0.24f)); // Gold

            // Each preset passes a string key to ApplyPreset, then calls RefreshSliders, because
            // the sliders do not redraw on their own when entries change; the toggles are not
            // refreshed here.
            MenuHandler.CreateButton("Preset: Balanced (Default)", menu, () =>
            {
                GallaTroConfig.ApplyPreset("Balanced");
                RefreshSliders();
            }, 30);

            MenuHandler.CreateButton("Preset: Mayhem (Fast & Explosive)", menu, () =>
            {
                GallaTroConfig.ApplyPreset("Mayhem");
                RefreshSliders();
            }, 30);

            MenuHandler.CreateButton("Preset: Shrines Only", menu, () =>
            {
                GallaTroConfig.ApplyPreset("ShrinesOnly");
                RefreshSliders();
            }, 30);

            MenuHandler.CreateButton("Preset: Crates Only", menu, () =>
            {
                GallaTroConfig.ApplyPreset("CratesOnly");
                RefreshSliders();
            }, 30);

            MenuHandler.CreateText(" ", menu, out _, 14);

            // Drop Pacing & Combat
            MenuHandler.CreateText("— DROP PACING & COMBAT —", menu, out _, 28, color: new Color(0.32f, 0.88f, 1.0f));

            // This value is stored exactly as the slider reports it, with no rounding, so the
            // entry can hold fractional seconds such as 7.35.
            MenuHandler.CreateSlider(
                "First Drop Delay (sec)",
                menu,
                30,
                2f, 20f,
                GallaTroConfig.FirstDropDelayEntry.Value,
                val => { GallaTroConfig.FirstDropDelayEntry.Value = val; GallaTroConfig.BroadcastHostSettings(); },
                out _firstDelaySlider);

            MenuHandler.CreateSlider(
                "Drop Interval (sec)",
                menu,
                30,
                4f, 30f,
                GallaTroConfig.DropIntervalEntry.Value,
                val => { GallaTroConfig.DropIntervalEntry.Value = val; GallaTroConfig.BroadcastHostSettings(); },
                out _intervalSlider);

            // The final true is passed to the slider as well, and the handler rounds again with
            // Mathf.RoundToInt because the entry holds an int; for example, 3.0 is stored as 3.
            MenuHandler.CreateSlider(
                "Max Simultaneous Drops",
                menu,
                30,
                1f, 6f,
                GallaTroConfig.MaxActiveDropsEntry.Value,
                val => { GallaTroConfig.MaxActiveDropsEntry.Value = Mathf.RoundToInt(val); GallaTroConfig.BroadcastHostSettings(); },
                out _maxDropsSlider,
                true);

            // The handler snaps HP to multiples of 10: 127 becomes 12.7, rounds to 13, and is
            // stored as 130. Mathf.Round sends halves to the even number, so 125 becomes 12.5,
            // rounds to 12, and is stored as 120.
            MenuHandler.CreateSlider(
                "Supply Crate Base HP",
                menu,
                30,
                40f, 360f,
                GallaTroConfig.BaseCrateHpEntry.Value,
                val => { GallaTroConfig.BaseCrateHpEntry.Value = Mathf.Round(val / 10f) * 10f; GallaTroConfig.BroadcastHostSettings(); },
                out _crateHpSlider,
                true);

            // The percentage is rounded to a whole number before it is stored, so 42.6 becomes 43.
            MenuHandler.CreateSlider(
                "Golden Vault Upgrade Chance (%)",
                menu,
                30,
                0f, 100f,
                GallaTroConfig.GoldenVaultChanceEntry.Value,
                val => { GallaTroConfig.GoldenVaultChanceEntry.Value = Mathf.Round(val); GallaTroConfig.BroadcastHostSettings(); },
                out _goldenSlider,
                true);

            MenuHandler.CreateSlider(
                "Ancient Shrine Spawn Chance (%)",
                menu,
                30,
                0f, 100f,
                GallaTroConfig.ShrineChanceEntry.Value,
                val => { GallaTroConfig.ShrineChanceEntry.Value = Mathf.Round(val); GallaTroConfig.BroadcastHostSettings(); },
                out _shrineSlider,
                true);

            // Like the first-delay slider, this one stores fractional values unrounded; any value
            // from 1 to 5 seconds is kept as is.
            MenuHandler.CreateSlider(
                "Shrine Channel Time (sec)",
                menu,
                30,
                1f, 5f,
                GallaTroConfig.ShrineCaptureTimeEntry.Value,
                val => { GallaTroConfig.ShrineCaptureTimeEntry.Value = val; GallaTroConfig.BroadcastHostSettings(); },
                out _captureSlider);

            MenuHandler.CreateToggle(
                GallaTroConfig.AllowBlockSlamEntry.Value,
                "Allow Block-Slam Damage on Crates",
                menu,
                val => { GallaTroConfig.AllowBlockSlamEntry.Value = val; GallaTroConfig.BroadcastHostSettings(); },
                30
            );

            MenuHandler.CreateToggle(
                GallaTroConfig.EnableBonusPickShrineEntry.Value,
                "Enable Shrine of Greed (+1 Bonus Card Pick)",
                menu,
                val => { GallaTroConfig.EnableBonusPickShrineEntry.Value = val; GallaTroConfig.BroadcastHostSettings(); },
                30
            );

            // This handler calls LoadLocalIntoActive instead of BroadcastHostSettings, and so does
            // the SFX volume slider further down.
            MenuHandler.CreateToggle(
                GallaTroConfig.EnableSandboxHotkeysEntry.Value,
                "Sandbox Test Hotkeys (F7 Crate / F8 Vault / F9 Shrine)",
                menu,
                val => { GallaTroConfig.EnableSandboxHotkeysEntry.Value = val; GallaTroConfig.LoadLocalIntoActive(); },
                28
            );

            MenuHandler.CreateSlider(
                "SFX Volume (%)",
                menu,
                30,
                0f, 100f,
                GallaTroConfig.SfxVolumeEntry.Value,
                val => { GallaTroConfig.SfxVolumeEntry.Value = Mathf.Round(val); GallaTroConfig.LoadLocalIntoActive(); },
                out _sfxSlider,
                true);

            MenuHandler.CreateText(" ", menu, out _, 14);

            // Submenu: Configurable Relics
            MenuHandler.CreateText("— TOGGLE INDIVIDUAL RELICS & SHRINES —", menu, out _, 28, color: new Color(0.84f, 0.56f, 1.0f)); // Purple/Violet
            // Each submenu is parented to this menu's parent when one exists, otherwise null, and
            // is populated right after it is created.
            var relicsSub = MenuHandler.CreateMenu("Relics Pool (12)", () => { }, menu, 32, false, true, menu.transform.parent != null ? menu.transform.parent.gameObject : null);
            BuildRelicsSubmenu(relicsSub);
            var shrinesSub = MenuHandler.CreateMenu("Ancient Shrines (5)", () => { }, menu, 32, false, true, menu.transform.parent != null ? menu.transform.parent.gameObject : null);
            BuildShrinesSubmenu(shrinesSub);
        }

        private static void BuildRelicsSubmenu(GameObject sub)
        {
            MenuHandler.CreateText("GALLATRO RELICS", sub, out _, 48, color: new Color(0.32f, 0.88f, 1.0f));
            MenuHandler.CreateText("Toggle which Relics can drop from Supply Crates & Golden Vaults", sub, out _, 22, forceUpper: false, color: new Color(0.82f, 0.86f, 0.92f));
            MenuHandler.CreateText(" ", sub, out _, 12);

            // The loop reads RelicEnabledEntries with the same index as Relics, so both arrays
            // must line up item for item and the entries array must be at least as long.
            for (int i = 0; i < GallaTroCatalog.Relics.Length; i++)
            {
                // Each iteration copies i into idx so every toggle lambda captures its own index.
                // A C# for loop shares one i across iterations, so capturing it directly would
                // leave every handler using Relics.Length once the loop ends.
                int idx = i;
                var r = GallaTroCatalog.Relics[idx];
                // Legendary relics are labelled [VAULT] and all others [CRATE]; the label is shown
                // in the toggle text.
                string prefix = r.IsLegendary ? "[VAULT] " : "[CRATE] ";

                MenuHandler.CreateToggle(
                    GallaTroConfig.RelicEnabledEntries[idx].Value,
                    $"{prefix}{r.Name} — {r.Description}",
                    sub,
                    val =>
                    {
                        GallaTroConfig.RelicEnabledEntries[idx].Value = val;
                        GallaTroConfig.BroadcastHostSettings();
                    },
                    24,
                    forceUpper: false,
                    color: r.Color
                );
            }
        }

        private static void BuildShrinesSubmenu(GameObject sub)
        {
            MenuHandler.CreateText("ANCIENT SHRINES", sub, out _, 48, color: new Color(1.0f, 0.84f, 0.24f));
            MenuHandler.CreateText("Toggle which capture Shrines can manifest in arenas", sub, out _, 22, forceUpper: false, color: new Color(0.82f, 0.86f, 0.92f));
            MenuHandler.CreateText(" ", sub, out _, 12);

            for (int i = 0; i < GallaTroCatalog.Shrines.Length; i++)
            {
                // The per-iteration copy of i serves the same purpose as in the relics loop, and
                // ShrineEnabledEntries must line up with Shrines in the same way.
                int idx = i;
                var shrine = GallaTroCatalog.Shrines[idx];

                MenuHandler.CreateToggle(
                    GallaTroConfig.ShrineEnabledEntries[idx].Value,
                    $"{shrine.Name} — {shrine.Description}",
                    sub,
                    val =>
                    {
                        GallaTroConfig.ShrineEnabledEntries[idx].Value = val;
                        GallaTroConfig.BroadcastHostSettings();
                    },
                    26,
                    forceUpper: false,
                    color: shrine.Color
                );
            }
        }

        /// <summary>
        /// Assigning Slider.value clamps it to the slider's range, rounds it on whole-number
        /// sliders, and fires onValueChanged when the value changes, so each handler above runs
        /// again. For example, a preset crate HP of 400 lands at 360 and is written back and
        /// broadcast. The SFX slider's handler runs LoadLocalIntoActive instead.
        /// </summary>
        private static void RefreshSliders()
        {
            if (_firstDelaySlider != null) _firstDelaySlider.value = GallaTroConfig.FirstDropDelayEntry.Value;
            if (_intervalSlider != null) _intervalSlider.value = GallaTroConfig.DropIntervalEntry.Value;
            if (_maxDropsSlider != null) _maxDropsSlider.value = GallaTroConfig.MaxActiveDropsEntry.Value;
            if (_crateHpSlider != null) _crateHpSlider.value = GallaTroConfig.BaseCrateHpEntry.Value;
            if (_goldenSlider != null) _goldenSlider.value = GallaTroConfig.GoldenVaultChanceEntry.Value;
            if (_shrineSlider != null) _shrineSlider.value = GallaTroConfig.ShrineChanceEntry.Value;
            if (_captureSlider != null) _captureSlider.value = GallaTroConfig.ShrineCaptureTimeEntry.Value;
            if (_sfxSlider != null) _sfxSlider.value = GallaTroConfig.SfxVolumeEntry.Value;
        }
    }
}
