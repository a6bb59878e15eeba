/*
 * Holds the settings that gameplay reads, in two layers: BepInEx config entries that store each
 * player's local choices, and static properties and bit masks that hold the values actually in
 * force. Bind creates the entries and copies them in, and LoadLocalIntoActive clamps them into
 * range. BroadcastHostSettings sends the host's active values to every client, and each client's
 * RPC_SyncConfig overwrites its own. Presets rewrite the entries and then go through the same
 * path. Sound volume and sandbox hotkeys stay local and are never sent.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using GallaTro.Core;
using GallaTro.Compat;

namespace GallaTro.Config
{
    public static class GallaTroConfig
    {
        // Active General Settings
        public static bool Enabled { get; private set; } = true;
        /// <summary>
        /// These defaults hold only until Bind runs; after that the properties hold either clamped
        /// local values or whatever the host last sent.
        /// </summary>
        public static float FirstDropDelay { get; private set; } = 5.5f;
        public static float DropInterval { get; private set; } = 10.5f;
        public static int MaxActiveDrops { get; private set; } = 3;
        public static float BaseCrateHp { get; private set; } = 120f;
        public static float GoldenVaultChance { get; private set; } = 22f;
        public static float ShrineChance { get; private set; } = 28f;
        public static float ShrineCaptureTime { get; private set; } = 2.2f;
        public static bool AllowBlockSlam { get; private set; } = true;
        public static bool EnableBonusPickShrine { get; private set; } = true;
        public static bool EnableSandboxHotkeys { get; private set; } = true;
        public static float SfxVolume { get; private set; } = 0.65f;

        /// <summary>
        /// Bit i is set when catalog entry i is enabled. The starting value of -1 sets every bit,
        /// so before Bind runs every relic and shrine counts as enabled.
        /// </summary>
        private static int _relicEnabledMask = -1;
        private static int _shrineEnabledMask = -1;

        public static ConfigEntry<bool> EnabledEntry;
        public static ConfigEntry<float> FirstDropDelayEntry;
        public static ConfigEntry<float> DropIntervalEntry;
        public static ConfigEntry<int> MaxActiveDropsEntry;
        public static ConfigEntry<float> BaseCrateHpEntry;
        public static ConfigEntry<float> GoldenVaultChanceEntry;
        public static ConfigEntry<float> ShrineChanceEntry;
        public static ConfigEntry<float> ShrineCaptureTimeEntry;
        public static ConfigEntry<bool> AllowBlockSlamEntry;
        public static ConfigEntry<bool> EnableBonusPickShrineEntry;
        public static ConfigEntry<bool> EnableSandboxHotkeysEntry;
        public static ConfigEntry<float> SfxVolumeEntry;

        /// <summary>
        /// These arrays follow the order of GallaTroCatalog.Relics and Shrines, which is also the
        /// bit order of the masks.
        /// </summary>
        public static ConfigEntry<bool>[] RelicEnabledEntries;
        public static ConfigEntry<bool>[] ShrineEnabledEntries;

        /// <summary>
        /// Must run before any other member that reads the entries, since they stay null until
        /// here. It ends by loading the new values into the active settings.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            EnabledEntry = config.Bind("General", "Enabled", true, "Enable GallaTro crates, golden vaults, and ancient shrines.");
            FirstDropDelayEntry = config.Bind("Spawning", "FirstDropDelay", 5.5f, "Seconds after a point begins before the first drop arrives.");
            DropIntervalEntry = config.Bind("Spawning", "DropInterval", 10.5f, "Seconds between subsequent drops.");
            MaxActiveDropsEntry = config.Bind("Spawning", "MaxActiveDrops", 3, "Maximum simultaneous crates, vaults, and shrines in the arena.");
            BaseCrateHpEntry = config.Bind("Crates", "BaseCrateHP", 120f, "Base HP for Tactical Supply Crates (Golden Vaults have 1.85x HP).");
            GoldenVaultChanceEntry = config.Bind("Spawning", "GoldenVaultChance", 22f, "Percent chance for a crate drop to upgrade into a Legendary Golden Vault.");
            ShrineChanceEntry = config.Bind("Spawning", "ShrineChance", 28f, "Percent chance for a drop to manifest as an Ancient Shrine.");
            ShrineCaptureTimeEntry = config.Bind("Shrines", "ShrineCaptureTime", 2.2f, "Seconds required inside a Shrine ring to activate it.");
            AllowBlockSlamEntry = config.Bind("Crates", "AllowBlockSlam", true, "Blocking near a crate deals heavy melee slam damage to it.");
            EnableBonusPickShrineEntry = config.Bind("Shrines", "EnableBonusPickShrine", true, "Allow Shrine of Greed to award +1 Bonus Card Pick at the end of the round.");
            EnableSandboxHotkeysEntry = config.Bind("Sandbox", "EnableSandboxHotkeys", true, "In Sandbox/Local play: F7 spawns Crate, F8 spawns Golden Vault, F9 spawns Shrine.");
            // Stored as 0 to 100 while the active SfxVolume is 0 to 1, so the default 65 becomes
            // 0.65.
            SfxVolumeEntry = config.Bind("Audio", "SfxVolume", 65f, "Sound effect volume (0 to 100). Client-side.");

            int relicCount = GallaTroCatalog.Relics.Length;
            RelicEnabledEntries = new ConfigEntry<bool>[relicCount];
            for (int i = 0; i < relicCount; i++)
            {
                RelicMeta meta = GallaTroCatalog.Relics[i];
                // The key comes from the enum member's name, so renaming a RelicType member makes
                // the config look for a new key that starts at the default true.
                RelicEnabledEntries[i] = config.Bind("Relics", "Enable_" + meta.Type.ToString(), true, "Allow " + meta.Name + " to drop from crates.");
            }

            int shrineCount = GallaTroCatalog.Shrines.Length;
            ShrineEnabledEntries = new ConfigEntry<bool>[shrineCount];
            for (int i = 0; i < shrineCount; i++)
            {
                ShrineMeta meta = GallaTroCatalog.Shrines[i];
                ShrineEnabledEntries[i] = config.Bind("Shrines", "Enable_" + meta.Type.ToString(), true, "Allow " + meta.Name + " to spawn.");
            }

            LoadLocalIntoActive();
        }

        /// <summary>
        /// Values are clamped rather than rejected, so an out-of-range file entry still gives a
        /// usable setting; a DropInterval of 2 becomes 4, and a MaxActiveDrops of 10 becomes 6. On
        /// a client this replaces any values the host sent.
        /// </summary>
        public static void LoadLocalIntoActive()
        {
            Enabled = EnabledEntry.Value;
            FirstDropDelay = Mathf.Clamp(FirstDropDelayEntry.Value, 2f, 25f);
            DropInterval = Mathf.Clamp(DropIntervalEntry.Value, 4f, 35f);
            MaxActiveDrops = Mathf.Clamp(MaxActiveDropsEntry.Value, 1, 6);
            BaseCrateHp = Mathf.Clamp(BaseCrateHpEntry.Value, 30f, 500f);
            GoldenVaultChance = Mathf.Clamp(GoldenVaultChanceEntry.Value, 0f, 100f);
            ShrineChance = Mathf.Clamp(ShrineChanceEntry.Value, 0f, 100f);
            ShrineCaptureTime = Mathf.Clamp(ShrineCaptureTimeEntry.Value, 0.8f, 6f);
            AllowBlockSlam = AllowBlockSlamEntry.Value;
            EnableBonusPickShrine = EnableBonusPickShrineEntry.Value;
            EnableSandboxHotkeys = EnableSandboxHotkeysEntry.Value;
            SfxVolume = Mathf.Clamp01(SfxVolumeEntry.Value / 100f);

            // The mask is built from zero so disabled entries clear their bit; with relics 0 and 2
            // enabled it is 0b101, or 5. An int has room for at most 32 entries.
            int mask = 0;
            for (int i = 0; i < RelicEnabledEntries.Length; i++)
                if (RelicEnabledEntries[i].Value) mask |= (1 << i);
            _relicEnabledMask = mask;

            int shrineMask = 0;
            for (int i = 0; i < ShrineEnabledEntries.Length; i++)
                if (ShrineEnabledEntries[i].Value) shrineMask |= (1 << i);
            _shrineEnabledMask = shrineMask;
        }

        /// <summary>
        /// The enum's integer value is the bit index, so this relies on RelicType values matching
        /// positions in GallaTroCatalog.Relics. With mask 5, type 2 gives 5 &amp; 4 = 4, so it is
        /// enabled.
        /// </summary>
        public static bool IsRelicEnabled(RelicType type)
        {
            return (_relicEnabledMask & (1 << (int)type)) != 0;
        }

        public static bool IsShrineEnabled(ShrineType type)
        {
            // Greed needs both its own mask bit and the bonus-pick toggle; turning the toggle off
            // disables it even when its Enable entry is true.
            if (type == ShrineType.Greed && !EnableBonusPickShrine) return false;
            return (_shrineEnabledMask & (1 << (int)type)) != 0;
        }

        /// <summary>
        /// Writes preset values into the config entries rather than the active properties, then
        /// reloads and broadcasts. Each preset sets only some entries, so ShrinesOnly keeps the
        /// previous crate HP and golden chance, and no preset touches the per-relic or per-shrine
        /// toggles. An unknown name changes nothing but still reloads and broadcasts.
        /// </summary>
        public static void ApplyPreset(string presetName)
        {
            switch (presetName)
            {
                case "Balanced":
                    EnabledEntry.Value = true; FirstDropDelayEntry.Value = 5.5f; DropIntervalEntry.Value = 10.5f; MaxActiveDropsEntry.Value = 3;
                    BaseCrateHpEntry.Value = 120f; GoldenVaultChanceEntry.Value = 22f; ShrineChanceEntry.Value = 28f; ShrineCaptureTimeEntry.Value = 2.2f;
                    AllowBlockSlamEntry.Value = true; EnableBonusPickShrineEntry.Value = true;
                    break;
                case "Mayhem":
                    EnabledEntry.Value = true; FirstDropDelayEntry.Value = 3f; DropIntervalEntry.Value = 5.5f; MaxActiveDropsEntry.Value = 5;
                    BaseCrateHpEntry.Value = 80f; GoldenVaultChanceEntry.Value = 45f; ShrineChanceEntry.Value = 30f; ShrineCaptureTimeEntry.Value = 1.5f;
                    AllowBlockSlamEntry.Value = true; EnableBonusPickShrineEntry.Value = true;
                    break;
                case "ShrinesOnly":
                    EnabledEntry.Value = true; FirstDropDelayEntry.Value = 4.5f; DropIntervalEntry.Value = 9f; MaxActiveDropsEntry.Value = 3;
                    ShrineChanceEntry.Value = 100f; ShrineCaptureTimeEntry.Value = 2f; EnableBonusPickShrineEntry.Value = true;
                    break;
                case "CratesOnly":
                    EnabledEntry.Value = true; FirstDropDelayEntry.Value = 4.5f; DropIntervalEntry.Value = 8.5f; MaxActiveDropsEntry.Value = 4;
                    BaseCrateHpEntry.Value = 110f; GoldenVaultChanceEntry.Value = 28f; ShrineChanceEntry.Value = 0f; AllowBlockSlamEntry.Value = true;
                    break;
            }
            LoadLocalIntoActive();
            BroadcastHostSettings();
        }

        /// <summary>
        /// Reloads first so the host sends its current local entries. On a client this call only
        /// reloads, and local values stay active until the host's RPC arrives.
        /// </summary>
        public static void BroadcastHostSettings()
        {
            LoadLocalIntoActive();
            if (RoundsCompat.IsHostOrOffline())
            {
                // The argument order must match RPC_SyncConfig's parameters exactly. SfxVolume and
                // EnableSandboxHotkeys are not sent, so each player keeps their own.
                NetworkingManager.RPC(typeof(GallaTroConfig), nameof(RPC_SyncConfig),
                    Enabled, FirstDropDelay, DropInterval, MaxActiveDrops, BaseCrateHp, GoldenVaultChance, ShrineChance, ShrineCaptureTime, AllowBlockSlam, EnableBonusPickShrine, _relicEnabledMask, _shrineEnabledMask);
            }
        }

        /// <summary>
        /// Runs on each receiver and overwrites its active settings without clamping, so it depends
        /// on the host having clamped them in LoadLocalIntoActive before sending. The masks are
        /// replaced whole, so a client's own relic and shrine toggles stop applying until it
        /// reloads its local settings.
        /// </summary>
        [UnboundRPC]
        private static void RPC_SyncConfig(bool enabled, float firstDelay, float interval, int maxDrops, float baseHp, float goldenChance, float shrineChance, float captureTime, bool blockSlam, bool bonusPick, int relicMask, int shrineMask)
        {
            Enabled = enabled; FirstDropDelay = firstDelay; DropInterval = interval; MaxActiveDrops = maxDrops;
            BaseCrateHp = baseHp; GoldenVaultChance = goldenChance; ShrineChance = shrineChance; ShrineCaptureTime = captureTime;
            AllowBlockSlam = blockSlam; EnableBonusPickShrine = bonusPick; _relicEnabledMask = relicMask; _shrineEnabledMask = shrineMask;
        }
    }
}
