/*
 * Lists the terrain brush's edit modes, from raising, lowering or digging ground to laying paths
 * and resetting the surface, and its two footprint shapes.
 */
namespace ValheimAxiom.Studio.Terrain
{
    public enum StudioTerrainBrushMode
    {
        Smooth,
        Rise,
        Lower,
        Flatten,
        Dig,
        RemoveGrass,
        RestoreGrass,
        DirtPath,
        StonePath,
        Cultivate,
        ResetSurface
    }

    public enum StudioTerrainBrushShape
    {
        Circle,
        Square
    }
}
