/*
 * Tests that the plugin's config file is read back with clamped active values, and that the
 * Enable_ entries and the bonus-pick toggle shape the relic and shrine masks. Also tests that the
 * host's sync RPC overrides a client's active values while the client's file entries, sound and
 * hotkeys stay its own. The constructor snapshots every public static field of GallaTroConfig and
 * the file's text, and Dispose writes both back and reloads the active values, so each test starts
 * from the same state. LoadFile rewrites keys in the file and rebinds, and Drop spawns three drops
 * from a seeded random state and reads the subtype each spawn RPC carries.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GallaTro.Config;
using GallaTro.Core;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using Xunit;

namespace GallaTro.Tests
{
    public class SettingsTests : PluginTest, IDisposable
    {
        // The plugin's own entries and file text, put back after a test binds another ConfigFile.
        private static readonly FieldInfo[] EntryFields = typeof(GallaTroConfig).GetFields(BindingFlags.Public | BindingFlags.Static);
        /// <summary>
        /// Holds one value per EntryFields slot, in the same order, so Dispose can put each field
        /// back by index.
        /// </summary>
        private readonly object[] _entries;
        private readonly string _fileText;

        public SettingsTests()
        {
            _entries = EntryFields.Select(f => f.GetValue(null)).ToArray();
            // The text is kept because LoadFile overwrites the file on disk, not only the
            // in-memory entries.
            _fileText = File.ReadAllText(ConfigFile);
        }

        public void Dispose()
        {
            File.WriteAllText(ConfigFile, _fileText);
            for (int i = 0; i < EntryFields.Length; i++) EntryFields[i].SetValue(null, _entries[i]);
            // The fields and file are restored first so this reload rebuilds the active values and
            // masks from the original entries, dropping any clamped, preset or synced state the
            // test left.
            GallaTroConfig.LoadLocalIntoActive();
        }

        /// <summary>The user edits the plugin's config file, then the mod binds it as on a new load.</summary>
        private static void LoadFile(params (string key, object value)[] edits)
        {
            string text = File.ReadAllText(ConfigFile);
            // Each edit replaces a whole line that starts with the key, since Multiline lets ^ and
            // $ match at every line. A key not found in the file leaves the text unchanged.
            // Invariant culture writes 7.5 rather than 7,5, and bools come out as True or False.
            foreach (var (key, value) in edits)
                text = Regex.Replace(text, "^" + key + " = .*$", key + " = " + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), RegexOptions.Multiline);
            File.WriteAllText(ConfigFile, text);
            // A fresh ConfigFile on the same path reads the edited text as a new load would, and
            // Bind swaps it in as the plugin's entries.
            GallaTroConfig.Bind(new BepInEx.Configuration.ConfigFile(ConfigFile));
        }

        /// <summary>The active values in RPC_SyncConfig's order, masks left out.</summary>
        private static object[] Active() => new object[] { GallaTroConfig.Enabled, GallaTroConfig.FirstDropDelay, GallaTroConfig.DropInterval,
            GallaTroConfig.MaxActiveDrops, GallaTroConfig.BaseCrateHp, GallaTroConfig.GoldenVaultChance, GallaTroConfig.ShrineChance,
            GallaTroConfig.ShrineCaptureTime, GallaTroConfig.AllowBlockSlam, GallaTroConfig.EnableBonusPickShrine };

        /// <summary>
        /// In a room but not the master client, which is how a joined client looks to the config
        /// code.
        /// </summary>
        private static void Client() { PhotonNetwork.InRoom = true; PhotonNetwork.IsMasterClient = false; }

        /// <summary>The subtypes of three drops of this kind spawned by the host's manager.</summary>
        private static int[] Drop(DropKind kind)
        {
            Arena();
            // A fixed seed makes the three subtype rolls repeat from run to run.
            UnityEngine.Random.InitState(4);
            // Cleared so the only sends left are the three spawn RPCs, whose third argument is the
            // drop's subtype.
            NetworkingManager.Sent.Clear();
            for (int i = 0; i < 3; i++) GallaTroManager.Instance.HostTriggerSpecificDrop(kind);
            return NetworkingManager.Sent.Select(s => (int)s.args[2]).ToArray();
        }

        [Fact]
        public void SettingsFileIsReadBackClampedAndEnableEntriesSetTheMasks()
        {
            // DropInterval 2 and MaxActiveDrops 10 lie outside their ranges, and SfxVolume is a
            // percent. All non-legendary relics except ClusterBomb are disabled, along with the
            // legendary AegisDome and the Tempest shrine.
            LoadFile(new[] { ("DropInterval", (object)2), ("MaxActiveDrops", 10), ("SfxVolume", 65), ("FirstDropDelay", 7.5),
                ("Enable_AegisDome", false), ("Enable_Tempest", false) }
                .Concat(GallaTroCatalog.Relics.Where(r => !r.IsLegendary && r.Type != RelicType.ClusterBomb).Select(r => ("Enable_" + r.Type, (object)false))).ToArray());

            // The active values are clamped: DropInterval 2 rises to 4, MaxActiveDrops 10 falls to
            // 6, and SfxVolume 65 becomes 0.65.
            Assert.Equal(4f, GallaTroConfig.DropInterval);
            Assert.Equal(6, GallaTroConfig.MaxActiveDrops);
            Assert.Equal(0.65f, GallaTroConfig.SfxVolume, 4);
            Assert.Equal(7.5f, GallaTroConfig.FirstDropDelay);
            // The file keeps what the user wrote; only the active values are clamped.
            Assert.Equal(2f, GallaTroConfig.DropIntervalEntry.Value);
            // A relic stays enabled only if it is ClusterBomb or a legendary other than AegisDome.
            foreach (RelicMeta r in GallaTroCatalog.Relics)
                Assert.Equal(r.Type == RelicType.ClusterBomb || (r.IsLegendary && r.Type != RelicType.AegisDome), GallaTroConfig.IsRelicEnabled(r.Type));
            foreach (ShrineType s in Enum.GetValues(typeof(ShrineType)))
                Assert.Equal(s != ShrineType.Tempest, GallaTroConfig.IsShrineEnabled(s));
            // With ClusterBomb the only enabled non-legendary relic, all three tactical crates
            // from seed 4 carry it.
            Assert.Equal(new[] { (int)RelicType.ClusterBomb, (int)RelicType.ClusterBomb, (int)RelicType.ClusterBomb }, Drop(DropKind.TacticalCrate));

            string[] sections = File.ReadAllLines(ConfigFile).Where(l => l.StartsWith("[")).ToArray();
            // The file lists its sections in this order, and Relics comes last.
            Assert.Equal(new[] { "[General]", "[Spawning]", "[Crates]", "[Shrines]", "[Sandbox]", "[Audio]", "[Relics]" }, sections);
        }

        [Fact]
        public void ClampsHoldAtBothEnds()
        {
            // Every value lies below its range, and BaseCrateHP is spelled as the file writes it.
            LoadFile(("FirstDropDelay", 0.5), ("DropInterval", -3), ("MaxActiveDrops", 0), ("BaseCrateHP", 10),
                ("GoldenVaultChance", -5), ("ShrineChance", -1), ("ShrineCaptureTime", 0.1), ("SfxVolume", -20));
            // Skip(1) leaves out Enabled and Take(7) stops before the two toggles, so this checks
            // the seven numeric values. Each one sits at its lower bound, for example
            // FirstDropDelay 0.5 rises to 2 and ShrineCaptureTime 0.1 rises to 0.8.
            Assert.Equal(new object[] { 2f, 4f, 1, 30f, 0f, 0f, 0.8f }, Active().Skip(1).Take(7));
            Assert.Equal(0f, GallaTroConfig.SfxVolume);

            LoadFile(("FirstDropDelay", 90), ("DropInterval", 99), ("MaxActiveDrops", 40), ("BaseCrateHP", 9000),
                ("GoldenVaultChance", 150), ("ShrineChance", 101), ("ShrineCaptureTime", 30), ("SfxVolume", 250));
            // Each value sits at its upper bound: BaseCrateHP 9000 falls to 500, both chances to
            // 100, and ShrineCaptureTime 30 to 6.
            Assert.Equal(new object[] { 25f, 35f, 6, 500f, 100f, 100f, 6f }, Active().Skip(1).Take(7));
            Assert.Equal(1f, GallaTroConfig.SfxVolume);
        }

        [Fact]
        public void GreedNeedsTheBonusPickToggle()
        {
            // With Rebirth, Chaos and Tempest disabled, Greed and Blood remain, and Greed also
            // hinges on the bonus-pick toggle.
            LoadFile(("EnableBonusPickShrine", false), ("Enable_Rebirth", false), ("Enable_Chaos", false), ("Enable_Tempest", false));
            Assert.True(GallaTroConfig.ShrineEnabledEntries[(int)ShrineType.Greed].Value);
            // Greed's own entry is still true, but the toggle being off keeps it out of the mask.
            Assert.False(GallaTroConfig.IsShrineEnabled(ShrineType.Greed));
            // Blood is then the only shrine left, so all three seeded drops are Blood.
            Assert.Equal(new[] { (int)ShrineType.Blood, (int)ShrineType.Blood, (int)ShrineType.Blood }, Drop(DropKind.AncientShrine));

            // The reverse case: the toggle is on but Greed's own entry is off, and that also keeps
            // it disabled.
            LoadFile(("EnableBonusPickShrine", true), ("Enable_Greed", false));
            Assert.False(GallaTroConfig.IsShrineEnabled(ShrineType.Greed));
        }

        [Fact]
        public void UnknownPresetChangesNoEntryButReloadsAndBroadcasts()
        {
            GallaTroConfig.BaseCrateHpEntry.Value = 200f;
            // An unknown preset name leaves every entry as it was, 200 here and the 10.5 default
            // for DropInterval.
            GallaTroConfig.ApplyPreset("Chaos");
            Assert.Equal(200f, GallaTroConfig.BaseCrateHpEntry.Value);
            Assert.Equal(10.5f, GallaTroConfig.DropIntervalEntry.Value);
            Assert.Equal(200f, GallaTroConfig.BaseCrateHp);
            // Index 4 of the sync arguments is BaseCrateHp, so the reload and broadcast still
            // carry 200.
            Assert.Equal(200f, (float)Assert.Single(NetworkingManager.Sent).args[4]);
        }

        [Fact]
        public void HostSendsItsActiveValuesAndAClientTakesThemButKeepsItsOwnSoundAndHotkeys()
        {
            GallaTroConfig.ApplyPreset("Mayhem");
            // 40 is above the range, so the active value sent is 35 while the entry keeps 40.
            GallaTroConfig.DropIntervalEntry.Value = 40f;
            GallaTroConfig.AllowBlockSlamEntry.Value = false;
            GallaTroConfig.RelicEnabledEntries[(int)RelicType.OrbitalLaser].Value = false;
            GallaTroConfig.ShrineEnabledEntries[(int)ShrineType.Chaos].Value = false;
            NetworkingManager.Sent.Clear();
            Unbound.RunHandshake();
            object[] host = Assert.Single(NetworkingManager.Sent).args;
            // The other numbers come from the Mayhem preset. The last two arguments are the relic
            // and shrine masks, each with the bit of the disabled OrbitalLaser and Chaos entry
            // cleared.
            Assert.Equal(new object[] { true, 3f, 35f, 5, 80f, 45f, 30f, 1.5f, false, true, 0xFFF & ~(1 << 8), 0x1F & ~(1 << 3) }, host);

            // This machine now plays a client whose own file holds the defaults and its own sound.
            Client();
            GallaTroConfig.ApplyPreset("Balanced");
            GallaTroConfig.RelicEnabledEntries[(int)RelicType.OrbitalLaser].Value = true;
            GallaTroConfig.ShrineEnabledEntries[(int)ShrineType.Chaos].Value = true;
            GallaTroConfig.EnableSandboxHotkeysEntry.Value = false;
            GallaTroConfig.SfxVolumeEntry.Value = 30f;
            // The reload makes the client's active values match its own file before the host's
            // values arrive, and local records them.
            GallaTroConfig.LoadLocalIntoActive();
            object[] local = Active();
            NetworkingManager.Sent.Clear();

            NetworkingManager.RPC(typeof(GallaTroConfig), "RPC_SyncConfig", host);
            // The first ten arguments become the client's active values, and the masks turn off
            // OrbitalLaser and Chaos.
            Assert.Equal(host.Take(10), Active());
            Assert.False(GallaTroConfig.IsRelicEnabled(RelicType.OrbitalLaser));
            Assert.False(GallaTroConfig.IsShrineEnabled(ShrineType.Chaos));
            // Only the active values change; the client's entries still hold its Balanced values
            // and re-enabled relic.
            Assert.Equal(10.5f, GallaTroConfig.DropIntervalEntry.Value);
            Assert.True(GallaTroConfig.RelicEnabledEntries[(int)RelicType.OrbitalLaser].Value);
            // Sound volume and sandbox hotkeys are not in the sync arguments, so the client's own
            // 30 percent and disabled hotkeys stay.
            Assert.Equal(0.3f, GallaTroConfig.SfxVolume, 4);
            Assert.False(GallaTroConfig.EnableSandboxHotkeys);

            Unbound.LeaveRoom();
            // Leaving the room reloads the client's local values and masks.
            Assert.Equal(local, Active());
            Assert.True(GallaTroConfig.IsRelicEnabled(RelicType.OrbitalLaser));
            Assert.True(GallaTroConfig.IsShrineEnabled(ShrineType.Chaos));
        }

        [Fact]
        public void OnlyTheHostOrOfflineBroadcasts()
        {
            Client();
            // Gives the client host values that differ from its defaults, so a reload is visible.
            NetworkingManager.RPC(typeof(GallaTroConfig), "RPC_SyncConfig", true, 5.5f, 30f, 3, 120f, 22f, 28f, 2.2f, true, true, 0xFFF, 0x1F);
            NetworkingManager.Sent.Clear();
            Unbound.RunHandshake();
            GameModeManager.TriggerHook(GameModeHooks.HookGameStart);
            // Neither the handshake nor game start sends anything from a client.
            Assert.Empty(NetworkingManager.Sent);
            // A client's own call only reloads: its local values replace the host's.
            Assert.Equal(10.5f, GallaTroConfig.DropInterval);

            PhotonNetwork.OfflineMode = true;
            // Offline, the game-start hook broadcasts as a host would.
            GameModeManager.TriggerHook(GameModeHooks.HookGameStart);
            Assert.Single(NetworkingManager.Sent);
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.IsMasterClient = true;
            Unbound.RunHandshake();
            // As master client the handshake adds a second broadcast.
            Assert.Equal(2, NetworkingManager.Sent.Count);
        }
    }
}
