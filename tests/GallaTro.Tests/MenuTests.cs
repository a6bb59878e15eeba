/*
 * Drives the GallaTro options menu the way a player would. Tests find controls by name under
 * Unbound.ModOptions, set slider values and toggle states, or invoke button clicks. They then
 * check the config entries, the values derived from them and the messages NetworkingManager.Sent
 * recorded, which the base constructor clears. Dispose runs after each test because the menu
 * objects persist across tests, while the base constructor resets only the config entries and not
 * the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaTro.Config;
using GallaTro.Core;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GallaTro.Tests
{
    public class MenuTests : PluginTest, IDisposable
    {
        /// <summary>
        /// Looked up again on every access with the recursive Find, which returns null if the menu
        /// is absent.
        /// </summary>
        private static GameObject Menu => Find(Unbound.ModOptions, "GallaTro Menu");

        /// <summary>The controls of type T directly under a menu, in the order they were built.</summary>
        private static List<T> Controls<T>(GameObject menu)
        {
            // Only direct children are scanned, in sibling order, so controls inside submenus must
            // be read from their own menu object.
            var list = new List<T>();
            for (int i = 0; i < menu.transform.childCount; i++)
            {
                T c = menu.transform.GetChild(i).gameObject.GetComponent<T>();
                if (c != null) list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// If no control has this label, Find returns null and the call throws a
        /// NullReferenceException.
        /// </summary>
        private static Slider Slider(string label) => Find(Menu, label).GetComponent<Slider>();
        private static Toggle Toggle(string label) => Find(Menu, label).GetComponent<Toggle>();
        private static void Click(string label) => Find(Menu, label).GetComponent<Button>().onClick.Invoke();

        /// <summary>The menu's controls outlive the test: every toggle back on, the sliders back on the defaults.</summary>
        public void Dispose()
        {
            PhotonNetwork.InRoom = false;
            // Turns back on every toggle in the main menu and both submenus, so a test that
            // switched one off does not affect the next.
            foreach (string sub in new[] { "GallaTro Menu", "Relics Pool (12) Menu", "Ancient Shrines (5) Menu" })
                foreach (Toggle t in Controls<Toggle>(Find(Unbound.ModOptions, sub))) t.isOn = true;
            Slider("SFX Volume (%)").value = 65f;
            // Clicking the Balanced preset restores the preset-driven entries and refreshes their
            // sliders. SFX volume is set separately because presets leave it alone.
            Click("Preset: Balanced (Default)");
        }

        [Fact]
        public void MenuHoldsItsControlsAndEachWritesItsEntryWithItsRounding()
        {
            Assert.Equal(new[] { "Enable GallaTro", "Allow Block-Slam Damage on Crates", "Enable Shrine of Greed (+1 Bonus Card Pick)",
                "Sandbox Test Hotkeys (F7 Crate / F8 Vault / F9 Shrine)" }, Controls<Toggle>(Menu).Select(t => t.name));
            Assert.Equal(8, Controls<Slider>(Menu).Count);
            // Four preset buttons, matched by prefix, come before the two buttons that open the
            // submenus.
            Assert.Equal(new[] { "Preset:", "Preset:", "Preset:", "Preset:", "Relics Pool (12)", "Ancient Shrines (5)" },
                Controls<Button>(Menu).Select(b => b.name.StartsWith("Preset:") ? "Preset:" : b.name));
            var relics = Controls<Toggle>(Find(Unbound.ModOptions, "Relics Pool (12) Menu"));
            // Relic toggles follow catalog order, labelled [VAULT] for legendary and [CRATE]
            // otherwise. Any text after " — " is ignored.
            Assert.Equal(GallaTroCatalog.Relics.Select(r => (r.IsLegendary ? "[VAULT] " : "[CRATE] ") + r.Name), relics.Select(t => t.name.Split(" — ")[0]));
            Assert.Equal(5, Controls<Toggle>(Find(Unbound.ModOptions, "Ancient Shrines (5) Menu")).Count);

            Slider("Max Simultaneous Drops").value = 4.4f;
            Slider("Supply Crate Base HP").value = 127f;
            Slider("Golden Vault Upgrade Chance (%)").value = 42.6f;
            Slider("First Drop Delay (sec)").value = 7.35f;
            Slider("Shrine Channel Time (sec)").value = 3.3f;
            // Each slider rounds as it writes: 4.4 → 4 drops, 127 → 130 HP (to the nearest 10),
            // 42.6 → 43 %, while 7.35 s and 3.3 s are kept.
            Assert.Equal(new object[] { 4, 130f, 43f, 7.35f, 3.3f }, new object[] { GallaTroConfig.MaxActiveDropsEntry.Value,
                GallaTroConfig.BaseCrateHpEntry.Value, GallaTroConfig.GoldenVaultChanceEntry.Value, GallaTroConfig.FirstDropDelayEntry.Value, GallaTroConfig.ShrineCaptureTimeEntry.Value });
            // One message per slider change; the last one carries all five current values, at args
            // 1, 3, 4, 5 and 7.
            Assert.Equal(5, NetworkingManager.Sent.Count);
            object[] sent = NetworkingManager.Sent[4].args;
            Assert.Equal(new object[] { 7.35f, 4, 130f, 43f, 3.3f }, new[] { sent[1], sent[3], sent[4], sent[5], sent[7] });

            // The relic toggle list is indexed by the RelicType value, and the shrine list by the
            // ShrineType value.
            relics[(int)RelicType.SingularityCore].isOn = false;
            Controls<Toggle>(Find(Unbound.ModOptions, "Ancient Shrines (5) Menu"))[(int)ShrineType.Rebirth].isOn = false;
            Toggle("Allow Block-Slam Damage on Crates").isOn = false;
            Assert.False(GallaTroConfig.IsRelicEnabled(RelicType.SingularityCore));
            Assert.False(GallaTroConfig.IsShrineEnabled(ShrineType.Rebirth));
            // The test expects bit 2 to be the only one cleared in the low five bits of argument
            // 11, and argument 8 to be false, after these toggles.
            Assert.Equal(1 << 2, ~(int)NetworkingManager.Sent.Last().args[11] & 0x1F);
            Assert.False((bool)NetworkingManager.Sent.Last().args[8]);
            // Three more messages, one per toggle: 5 + 3 = 8.
            Assert.Equal(8, NetworkingManager.Sent.Count);

            Toggle("Sandbox Test Hotkeys (F7 Crate / F8 Vault / F9 Shrine)").isOn = false;
            Slider("SFX Volume (%)").value = 33.3f;
            // The hotkey toggle and the SFX slider change only local values and send nothing. 33.3
            // is stored as 33 and read back as the fraction 0.33.
            Assert.False(GallaTroConfig.EnableSandboxHotkeys);
            Assert.Equal(33f, GallaTroConfig.SfxVolumeEntry.Value);
            Assert.Equal(0.33f, GallaTroConfig.SfxVolume, 4);
            Assert.Equal(8, NetworkingManager.Sent.Count);
        }

        [Fact]
        public void PresetButtonsRewriteTheirOwnEntriesAndRefreshTheSliders()
        {
            // These entries are written directly, without the controls, to show which values each
            // preset overwrites and which it leaves alone.
            GallaTroConfig.BaseCrateHpEntry.Value = 200f;
            GallaTroConfig.GoldenVaultChanceEntry.Value = 60f;
            GallaTroConfig.AllowBlockSlamEntry.Value = false;
            GallaTroConfig.RelicEnabledEntries[3].Value = false;
            GallaTroConfig.EnabledEntry.Value = false;

            Click("Preset: Shrines Only");
            Assert.True(GallaTroConfig.Enabled);
            // Shrines Only turns the mod back on. It keeps crate HP 200 and vault chance 60, sets
            // shrine chance 100 and turns block slam off, and sends the new shrine chance as
            // argument 6.
            Assert.Equal(new object[] { 4.5f, 9f, 3, 200f, 60f, 100f, 2f, false }, Entries());
            Assert.Equal(100f, Slider("Ancient Shrine Spawn Chance (%)").value);
            Assert.Equal(200f, Slider("Supply Crate Base HP").value);
            Assert.Equal(100f, (float)NetworkingManager.Sent.Last().args[6]);

            GallaTroConfig.ShrineCaptureTimeEntry.Value = 4f;
            GallaTroConfig.EnableBonusPickShrineEntry.Value = false;
            Click("Preset: Crates Only");
            // Crates Only keeps the channel time of 4 and leaves the bonus-pick shrine off; shrine
            // chance goes to 0.
            Assert.Equal(new object[] { 4.5f, 8.5f, 4, 110f, 28f, 0f, 4f, true }, Entries());
            Assert.False(GallaTroConfig.EnableBonusPickShrineEntry.Value);
            Assert.Equal(0f, Slider("Ancient Shrine Spawn Chance (%)").value);
            Assert.Equal(4f, Slider("Shrine Channel Time (sec)").value);

            Click("Preset: Mayhem (Fast & Explosive)");
            Assert.Equal(new object[] { 3f, 5.5f, 5, 80f, 45f, 30f, 1.5f, true }, Entries());
            Assert.True(GallaTroConfig.EnableBonusPickShrineEntry.Value);
            // The first seven sliders mirror Entries in order; the eighth is SFX volume, untouched
            // by the preset.
            Assert.Equal(new[] { 3f, 5.5f, 5f, 80f, 45f, 30f, 1.5f, 65f }, Controls<Slider>(Menu).Select(s => s.value));
            Assert.Equal(80f, GallaTroConfig.BaseCrateHp);

            Click("Preset: Balanced (Default)");
            Assert.Equal(new object[] { 5.5f, 10.5f, 3, 120f, 22f, 28f, 2.2f, true }, Entries());
            Assert.Equal(10.5f, (float)NetworkingManager.Sent.Last().args[2]);
            // Presets leave per-relic toggles alone, so relic entry 3 (Vampiric Tether) stays off
            // after Balanced.
            Assert.False(GallaTroConfig.RelicEnabledEntries[3].Value);
            Assert.False(GallaTroConfig.IsRelicEnabled(RelicType.VampiricTether));
        }

        /// <summary>
        /// Listed in the same order as the menu's first seven sliders, then the block-slam entry.
        /// </summary>
        private static object[] Entries() => new object[] { GallaTroConfig.FirstDropDelayEntry.Value, GallaTroConfig.DropIntervalEntry.Value,
            GallaTroConfig.MaxActiveDropsEntry.Value, GallaTroConfig.BaseCrateHpEntry.Value, GallaTroConfig.GoldenVaultChanceEntry.Value,
            GallaTroConfig.ShrineChanceEntry.Value, GallaTroConfig.ShrineCaptureTimeEntry.Value, GallaTroConfig.AllowBlockSlamEntry.Value };
    }
}
