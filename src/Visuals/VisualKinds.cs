/*
 * Small style enums for effect look, technique style, effect layer, mote kind and cut fade.
 */
namespace GojoSatoruMod.Visuals
{
    internal enum GojoFxLook { Soft, Family, Orb, OrbPale }

    internal enum GojoTechniqueStyle { Red, Blue, Purple, Slash, Impact, Swap }

    internal enum JujutsuFxLayer { Core, Body, Haze }

    internal enum JujutsuMoteKind { Ember, Dust, Spark, Smoke }

    internal enum SukunaCutFade { Body, Edge, Wound }
}
