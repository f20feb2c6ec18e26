/*
 * Plain records holding decoded mesh geometry, with computed totals and a bounding box used for
 * display and framing; positions are flat xyz float triples.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RuneterraVault.Core.LoL;

/// <summary>One renderable sub-mesh (VF4 interleaved vertices + element indices).</summary>
public sealed record ModelMeshPart(
    string Name,
    float[] Positions,
    float[] Normals,
    float[] TexCoords,
    int[] Indices,
    byte[]? BoneIndices = null,
    float[]? Weights = null)
{
    /// <summary>
    /// Three floats make one vertex, so 36 floats give 12 vertices; TriangleCount likewise divides
    /// the index count by 3.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
    public int TriangleCount => Indices.Length / 3;
}

public sealed record DecodedModel(
    string Name,
    string Kind,
    IReadOnlyList<ModelMeshPart> Parts,
    Vector3 Min,
    Vector3 Max)
{
    public int VertexCount => Parts.Sum(p => p.VertexCount);
    public int TriangleCount => Parts.Sum(p => p.TriangleCount);
    /// <summary>
    /// For Min (0,0,0) and Max (2,4,6), Center is (1,2,3) and Size is (2,4,6).
    /// </summary>
    public Vector3 Center => (Min + Max) * 0.5f;
    public Vector3 Size => Max - Min;
    public string Summary => $"{Kind} · {Parts.Count} 子网格 · {VertexCount:N0} 顶点 · {TriangleCount:N0} 三角面";
}
