/*
 * These tests check the asset decoders on bytes built by AssetBuilder. They cover BC1 textures
 * with a mip chain and BGRA8 textures, skinned meshes split per submesh and static meshes in
 * binary and text form split per material. They also cover skeleton names, the ELF name hash, and
 * the rejection of 64 zero bytes by every decoder.
 */
using RuneterraVault.Core.LoL;

namespace RuneterraVault.Core.Tests;

public class LeagueToolkitTests
{
    [Fact]
    public void TexturesDecodeTheirFullSizeLevel()
    {
        // BC1 8x8 with mipmaps: 1x1, 2x2 and 4x4 levels green, the full 8x8 level (last) red.
        var green = AssetBuilder.Bc1Block(0x07E0);
        var red = AssetBuilder.Bc1Block(0xF800);
        // Levels are stored smallest first. The 1x1, 2x2 and 4x4 levels each fit in one 4x4 BC1
        // block, and the 8x8 level takes four, seven blocks in all. The decoder has to skip the
        // first three.
        var bc1 = TextureService.Decode(AssetBuilder.Tex(8, 8, 10, true, Bytes.Cat(green, green, green, red, red, red, red)), "tex");
        Assert.Equal((8, 8), (bc1.Width, bc1.Height));
        // Every pixel being red proves the last, full-size level was the one decoded.
        Assert.All(bc1.Rgba.Chunk(4), px => Assert.Equal(new byte[] { 255, 0, 0, 255 }, px));

        // BGRA8 2x1 without mipmaps, recognised by its magic alone.
        var bgra = TextureService.Decode(AssetBuilder.Tex(2, 1, 20, false, [0, 0, 255, 255, 255, 0, 0, 128]));
        Assert.Equal((2, 1), (bgra.Width, bgra.Height));
        // BGRA 0,0,255,255 becomes RGBA 255,0,0,255 because blue and red swap places. The second
        // pixel's alpha of 128 passes through unchanged.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 }, bgra.Rgba);
    }

    [Fact]
    public void SkinnedMeshGivesOnePartPerSubmeshWithLocalIndices()
    {
        var model = ModelService.Decode(AssetBuilder.SknV4(
            ("body", [0, 0, 0, 10, 0, 0, 0, 20, 0], [0, 1, 2]),
            ("tail", [0, 0, -5, 10, 30, 5, 0, 20, 5], [3, 4, 5])));

        Assert.Equal(["body", "tail"], model.Parts.Select(p => p.Name));
        // The tail's global indices 3,4,5 become local 0,1,2 once its first vertex, 3, is
        // subtracted.
        Assert.Equal([0, 1, 2], model.Parts[1].Indices);
        // Positions are flat x,y,z triples, so [3..6] is the tail's second vertex.
        Assert.Equal([10f, 30, 5], model.Parts[1].Positions[3..6]);
        Assert.Equal([1f, 3], model.Parts[1].TexCoords[2..4]);
        Assert.Equal([0f, 1, 0], model.Parts[0].Normals[..3]);
        // Bone indices are four bytes per vertex, and weights line up with them.
        Assert.Equal(new byte[] { 0, 1, 0, 0 }, model.Parts[0].BoneIndices![..4]);
        Assert.Equal(1f, model.Parts[0].Weights![0]);
        // The bounds span both parts: the tail's first vertex gives z of -5, and its second vertex
        // gives the maximum (10,30,5).
        Assert.Equal((new System.Numerics.Vector3(0, 0, -5), new System.Numerics.Vector3(10, 30, 5)), (model.Min, model.Max));
        Assert.Equal("SKN", model.Kind);
    }

    [Fact]
    public void StaticMeshGivesOnePartPerMaterial()
    {
        // Three faces over four vertices use two materials. Parts follow the order in which each
        // material first appears, so wood comes before iron.
        var model = ModelService.Decode(AssetBuilder.Scb([0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0],
            (0, 1, 2, "wood"), (1, 3, 2, "iron"), (2, 1, 0, "wood")), "scb");

        Assert.Equal(("crate", "SCB"), (model.Name, model.Kind));
        Assert.Equal(["wood", "iron"], model.Parts.Select(p => p.Name));
        // Wood's two faces give indices 0 to 5 in sequence, so each face corner becomes a vertex
        // of its own rather than a shared one.
        Assert.Equal([0, 1, 2, 3, 4, 5], model.Parts[0].Indices);
        // The iron face is (1,3,2), so its second corner is vertex 3, (1,1,0).
        Assert.Equal([1f, 1, 0], model.Parts[1].Positions[3..6]);
        Assert.Equal([1f, 0], model.Parts[1].TexCoords[2..4]);

        // A text face line holds a corner count, three vertex indices, a material and six UV
        // numbers. The wood face's six numbers come back as that part's TexCoords.
        var text = ModelService.Decode(Bytes.Ascii(
            "[ObjectBegin]\nName= crate\nCentralPoint= 0 0 0\nVerts= 3\n0 0 0\n1.5 0 0\n0 1 0\n" +
            "Faces= 2\n3 0 1 2 wood 0 0 1 0 0.25 1\n3 2 1 0 iron 0 0 1 0 0 1\n[ObjectEnd]\n"), "sco");
        Assert.Equal(("crate", "SCO"), (text.Name, text.Kind));
        Assert.Equal(["wood", "iron"], text.Parts.Select(p => p.Name));
        // The iron face lists corners 2,1,0, so its second corner is vertex 1 at (1.5,0,0).
        Assert.Equal([1.5f, 0, 0], text.Parts[1].Positions[3..6]);
        Assert.Equal([0f, 0, 1, 0, 0.25f, 1], text.Parts[0].TexCoords);
    }

    [Fact]
    public void SkeletonGivesItsNameJointsAndInfluences()
    {
        var skeleton = ModelService.DecodeSkeleton(AssetBuilder.Skl("ahri", "root", "spine", "head"));
        Assert.Equal(("ahri", 3, 2), (skeleton.Name, skeleton.JointCount, skeleton.InfluenceCount));
        Assert.Equal(["root", "spine", "head"], skeleton.JointNames);
    }

    [Fact]
    public void ElfHashOfAKnownName()
    {
        // This value is the class key used for SkinCharacterDataProperties in PropertyBinTests.
        Assert.Equal(0x09828CA3u, PathHashing.HashElf("SkinCharacterDataProperties"));
        // Different casings of the same name hash alike.
        Assert.Equal(PathHashing.HashElf("skincharacterdataproperties"), PathHashing.HashElf("SKINCHARACTERDATAPROPERTIES"));
    }

    [Fact]
    public void WrongMagicFails()
    {
        // 64 zero bytes carry none of the expected magics, and every decoder throws
        // InvalidDataException on them.
        byte[] junk = new byte[64];
        Assert.Throws<InvalidDataException>(() => ModelService.Decode(junk, "skn"));
        Assert.Throws<InvalidDataException>(() => ModelService.Decode(junk, "scb"));
        Assert.Throws<InvalidDataException>(() => ModelService.DecodeSkeleton(junk));
        Assert.Throws<InvalidDataException>(() => TextureService.Decode(junk, "tex"));
    }
}
