/*
 * Defines the fixed list of relics and shrines that drops can grant, with display text, color, and
 * default duration or charge count for each, and looks entries up by type. Array position links
 * this catalog to the rest of the mod. Lookups index by the enum's integer value, and the config
 * builds one toggle and one mask bit per entry in this same order.
 */
using UnityEngine;
using GallaTro.Config;
using GallaTro.Compat;

namespace GallaTro.Core
{
    /// <summary>
    /// Both arrays are static readonly, which fixes the array references but still allows their
    /// elements to be replaced.
    /// </summary>
    public static class GallaTroCatalog
    {
        /// <summary>
        /// Order must follow RelicType's integer values, since GetRelic and the config masks both
        /// index by them; inserting an entry in the middle moves every later relic to a different
        /// toggle bit. Descriptions repeat numbers such as Overdrive Core's 8s as literal text, so
        /// changing DefaultDuration or DefaultCharges does not change what players read.
        /// </summary>
        public static readonly RelicMeta[] Relics = new RelicMeta[]
        {
            new RelicMeta { Type = RelicType.OverdriveCore, Name = "Overdrive Core", ShortTag = "OVERDRIVE", Description = "2.2x fire rate, +45% move speed, instant reload (8s)", Color = new Color(1f, 0.56f, 0.14f), DefaultDuration = 8f, DefaultCharges = 0 },
            new RelicMeta { Type = RelicType.ChainLightning, Name = "Chain Lightning Coil", ShortTag = "ARC COIL", Description = "Next 4 shots arc shocking bolts to nearby foes", Color = new Color(0.24f, 0.88f, 1f), DefaultDuration = 18f, DefaultCharges = 4 },
            new RelicMeta { Type = RelicType.ClusterBomb, Name = "Bouncy Cluster Bomb", ShortTag = "CLUSTER", Description = "Next 2 shots burst into 6 bouncing mini-bombs", Color = new Color(1f, 0.34f, 0.22f), DefaultDuration = 18f, DefaultCharges = 2 },
            new RelicMeta { Type = RelicType.VampiricTether, Name = "Vampiric Tether", ShortTag = "SIPHON", Description = "Drains HP from the nearest enemy within range (8s)", Color = new Color(0.95f, 0.14f, 0.36f), DefaultDuration = 8f, DefaultCharges = 0 },
            new RelicMeta { Type = RelicType.PhaseBlink, Name = "Phase Blink Matrix", ShortTag = "BLINK", Description = "Next 3 Blocks warp toward aim with knockback nova", Color = new Color(0.76f, 0.36f, 1f), DefaultDuration = 20f, DefaultCharges = 3 },
            new RelicMeta { Type = RelicType.JuggernautAegis, Name = "Juggernaut Plate", ShortTag = "JUGGERNAUT", Description = "120 HP overshield, +1 jump, slam shockwave on land (9s)", Color = new Color(0.32f, 0.64f, 1f), DefaultDuration = 9f, DefaultCharges = 0 },
            new RelicMeta { Type = RelicType.QuantumSwapper, Name = "Quantum Swapper", ShortTag = "SWAPPER", Description = "Locks on and swaps positions with the nearest enemy", Color = new Color(0.18f, 0.96f, 0.72f), DefaultDuration = 1.5f, DefaultCharges = 1 },
            new RelicMeta { Type = RelicType.RicochetFrenzy, Name = "Ricochet Frenzy", ShortTag = "RICOCHET", Description = "+5 bounces, +2 bullets, +30% bounce dmg (9s)", Color = new Color(0.56f, 1f, 0.24f), DefaultDuration = 9f, DefaultCharges = 0 },

            // Legendary
            new RelicMeta { Type = RelicType.OrbitalLaser, Name = "Orbital Laser Beacon", ShortTag = "ORBITAL", Description = "Calls a massive sweeping solar beam onto your foe", Color = new Color(1f, 0.84f, 0.2f), IsLegendary = true, DefaultDuration = 3.5f, DefaultCharges = 1 },
            new RelicMeta { Type = RelicType.SingularityCore, Name = "Singularity Core", ShortTag = "BLACK HOLE", Description = "Deploys a black hole curving bullets & pulling foes", Color = new Color(0.68f, 0.22f, 1f), IsLegendary = true, DefaultDuration = 6.5f, DefaultCharges = 1 },
            new RelicMeta { Type = RelicType.AegisDome, Name = "Aegis Reflector Dome", ShortTag = "AEGIS DOME", Description = "Hex barrier reflects enemy bullets at 1.4x speed (7s)", Color = new Color(1f, 0.92f, 0.45f), IsLegendary = true, DefaultDuration = 7f, DefaultCharges = 0 },
            new RelicMeta { Type = RelicType.WingmanDrone, Name = "Auto-Turret Wingman", ShortTag = "WINGMAN", Description = "Autonomous combat drone orbits you and fires plasma (12s)", Color = new Color(0.18f, 0.96f, 0.96f), IsLegendary = true, DefaultDuration = 12f, DefaultCharges = 0 }
        };

        /// <summary>
        /// Follows the same positional rule as Relics, using ShrineType values. Greed is first, so
        /// it is also the fallback for out-of-range shrine types.
        /// </summary>
        public static readonly ShrineMeta[] Shrines = new ShrineMeta[]
        {
            new ShrineMeta { Type = ShrineType.Greed, Name = "Shrine of Greed", ShortTag = "BONUS PICK", Description = "Grants +1 Bonus Card Pick at the end of the round!", Color = new Color(1f, 0.82f, 0.16f) },
            new ShrineMeta { Type = ShrineType.Blood, Name = "Shrine of Blood", ShortTag = "BLOOD PACT", Description = "Pay 30% HP -> +85% Damage & +40% Lifesteal for point", Color = new Color(0.95f, 0.16f, 0.24f) },
            new ShrineMeta { Type = ShrineType.Rebirth, Name = "Shrine of Rebirth", ShortTag = "PHOENIX", Description = "Heal 45% HP + survive fatal blow once this point", Color = new Color(0.24f, 0.96f, 0.56f) },
            new ShrineMeta { Type = ShrineType.Chaos, Name = "Shrine of Chaos", ShortTag = "ZERO-G SURGE", Description = "Arena low-G ricochet surge + activator speed & block boost", Color = new Color(0.78f, 0.3f, 1f) },
            new ShrineMeta { Type = ShrineType.Tempest, Name = "Shrine of Tempest", ShortTag = "STORM CALL", Description = "Calls 5 telegraphed lightning strikes onto enemies", Color = new Color(0.26f, 0.84f, 1f) }
        };

        /// <summary>
        /// Returns the entry at the enum's integer position instead of searching by Type, so the
        /// result is correct only while array order and enum values agree.
        /// </summary>
        public static RelicMeta GetRelic(RelicType type)
        {
            int idx = (int)type;
            // An out-of-range value, such as a type cast from a bad number, falls back to the
            // first relic, Overdrive Core, instead of throwing.
            if (idx < 0 || idx >= Relics.Length) idx = 0;
            return Relics[idx];
        }

        public static ShrineMeta GetShrine(ShrineType type)
        {
            int idx = (int)type;
            // Out-of-range shrine types likewise fall back to index 0, the Shrine of Greed, even
            // when Greed is disabled in config.
            if (idx < 0 || idx >= Shrines.Length) idx = 0;
            return Shrines[idx];
        }
    }
}
