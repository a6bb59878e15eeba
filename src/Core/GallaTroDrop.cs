/*
 * Shared data types: drop kinds, relic and shrine enums, and plain structs that carry each type's
 * display name, short tag, description and colour. Relics also carry a legendary flag, default
 * duration and default charge count.
 */
using UnityEngine;

namespace GallaTro.Core
{
    public enum DropKind { TacticalCrate, GoldenVault, AncientShrine }
    public enum RelicType
    {
        OverdriveCore, ChainLightning, ClusterBomb, VampiricTether, PhaseBlink,
        JuggernautAegis, QuantumSwapper, RicochetFrenzy, OrbitalLaser, SingularityCore,
        AegisDome, WingmanDrone
    }

    public struct RelicMeta
    {
        public RelicType Type;
        public string Name;
        public string ShortTag;
        public string Description;
        public Color Color;
        public bool IsLegendary;
        public float DefaultDuration;
        public int DefaultCharges;
    }

    public enum ShrineType { Greed, Blood, Rebirth, Chaos, Tempest }

    public struct ShrineMeta
    {
        public ShrineType Type;
        public string Name;
        public string ShortTag;
        public string Description;
        public Color Color;
    }
}
