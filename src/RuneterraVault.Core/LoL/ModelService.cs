/*
 * Turns League model and skeleton bytes into plain arrays and writes them out as OBJ or binary
 * glTF. Decode picks a static-mesh reader or a skinned reader. Each reader flattens its submeshes
 * into ModelMeshPart float and int arrays and passes them to BuildBounds, which adds an overall
 * bounding box. The exporters read only those arrays, so any DecodedModel works with either one.
 * An empty Normals array, as static meshes produce, makes both exporters leave normals out. GLB
 * export gathers all vertex data in one memory buffer and writes the JSON and binary chunks only
 * at the end.
 */
using System.Text;
using System.Text.Json;
using LeagueToolkit.IO.SkeletonFile;

namespace RuneterraVault.Core.LoL;

/// <summary>骨骼解码结果：名称、关节数、影响数与关节名列表。</summary>
public sealed record DecodedSkeleton(
    string Name,
    int JointCount,
    int InfluenceCount,
    IReadOnlyList<string> JointNames);

/// <summary>模型与骨骼解码，以及 OBJ / GLB 导出。</summary>
public static class ModelService
{
    /// <summary>从 SCB / SCO / SKN 字节解码得到可渲染的网格部件。</summary>
    public static DecodedModel Decode(byte[] bytes, string? extension = null)
    {
        // Normalises the hint, so ".SKN" and "skn" match alike; with no hint ext is empty and only
        // the magic bytes decide.
        string ext = extension?.TrimStart('.').ToLowerInvariant() ?? "";
        // An explicit extension wins over the magic check; only the "sco" extension selects the
        // text reader, so SCO data under another name is read as binary SCB.
        if (ext is "scb" or "sco" || (bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual("r3d2Mesh"u8)))
            return DecodeStatic(bytes, ext == "sco" ? "SCO" : "SCB");
        // This test runs only after the static one, so bytes carrying the r3d2Mesh tag go to the
        // static reader even when the hint is "skn". The skin case accepts either the hint or a
        // fixed four-byte magic.
        if (ext == "skn" || (bytes.Length >= 4 && bytes[0] == 0x33 && bytes[1] == 0x22 && bytes[2] == 0x11 && bytes[3] == 0x00))
            return DecodeSimpleSkin(bytes);
        // Reached when neither the hint nor the magic matches; with no hint the message ends right
        // after the colon.
        throw new NotSupportedException("不支持的模型格式: " + ext);
    }

    /// <summary>解码骨骼文件，得到名称与关节名列表。</summary>
    public static DecodedSkeleton DecodeSkeleton(byte[] bytes, string? fallbackName = null)
    {
        using var s = new MemoryStream(bytes, writable: false);
        var sk = new Skeleton(s, true);
        // A blank or whitespace-only name falls back to the caller's name, then to "Skeleton".
        string name = !string.IsNullOrWhiteSpace(sk.Name) ? sk.Name : (fallbackName ?? "Skeleton");
        // Unnamed joints get a name built from their ID, so the list keeps one entry per joint.
        var joints = sk.Joints.Select(j => j.Name ?? $"joint_{j.ID}").ToList();
        return new DecodedSkeleton(name, sk.Joints.Count, sk.Influences.Count, joints);
    }

    private static DecodedModel DecodeStatic(byte[] bytes, string kind)
    {
        using var s = new MemoryStream(bytes, writable: false);
        // The kind string chosen in Decode decides the reader: "SCO" takes the text reader and
        // anything else takes SCB.
        var obj = kind == "SCO"
            ? LeagueToolkit.IO.StaticObjectFile.StaticObject.ReadSCO(s)
            : LeagueToolkit.IO.StaticObjectFile.StaticObject.ReadSCB(s);
        var parts = new List<ModelMeshPart>(obj.Submeshes.Count);
        foreach (var sm in obj.Submeshes)
        {
            // Empty submeshes are dropped, so Parts can hold fewer entries than the file has
            // submeshes.
            if (sm.Vertices.Count == 0) continue;
            // Positions are packed as xyz per vertex and UVs as uv per vertex, so vertex 2 lands
            // at pos[6..8] and uv[4..5].
            var pos = new float[sm.Vertices.Count * 3];
            var uv = new float[sm.Vertices.Count * 2];
            for (int i = 0; i < sm.Vertices.Count; i++)
            {
                var v = sm.Vertices[i];
                pos[i * 3] = v.Position.X;
                pos[i * 3 + 1] = v.Position.Y;
                pos[i * 3 + 2] = v.Position.Z;
                uv[i * 2] = v.UV.X;
                uv[i * 2 + 1] = v.UV.Y;
            }
            var idx = sm.Indices.Select(x => (int)x).ToArray();
            // Static meshes carry no normals or skinning. Normals get an empty array, which both
            // exporters treat as absent, and the bone data is null.
            parts.Add(new ModelMeshPart(
                sm.Name,
                pos,
                System.Array.Empty<float>(),
                uv,
                idx,
                BoneIndices: null,
                Weights: null));
        }
        // When the file has no name, the kind ("SCB" or "SCO") becomes the model name.
        return BuildBounds(string.IsNullOrWhiteSpace(obj.Name) ? kind : obj.Name, kind, parts);
    }

    private static DecodedModel DecodeSimpleSkin(byte[] bytes)
    {
        using var s = new MemoryStream(bytes, writable: false);
        var skin = new LeagueToolkit.IO.SimpleSkinFile.SimpleSkin(s, false);
        var parts = new List<ModelMeshPart>(skin.Submeshes.Count);
        foreach (var sm in skin.Submeshes)
        {
            if (sm.Vertices.Count == 0) continue;
            var pos = new float[sm.Vertices.Count * 3];
            var nrm = new float[sm.Vertices.Count * 3];
            var uv = new float[sm.Vertices.Count * 2];
            // There are four bone slots per vertex. Vertices with fewer than four indices or
            // weights keep zeros in those slots.
            var bi = new byte[sm.Vertices.Count * 4];
            var bw = new float[sm.Vertices.Count * 4];
            for (int i = 0; i < sm.Vertices.Count; i++)
            {
                var v = sm.Vertices[i];
                pos[i * 3] = v.Position.X;
                pos[i * 3 + 1] = v.Position.Y;
                pos[i * 3 + 2] = v.Position.Z;
                nrm[i * 3] = v.Normal.X;
                nrm[i * 3 + 1] = v.Normal.Y;
                nrm[i * 3 + 2] = v.Normal.Z;
                uv[i * 2] = v.UV.X;
                uv[i * 2 + 1] = v.UV.Y;
                if (v.BoneIndices is { Length: >= 4 })
                    System.Buffer.BlockCopy(v.BoneIndices, 0, bi, i * 4, 4);
                if (v.Weights is { Length: >= 4 })
                    System.Buffer.BlockCopy(v.Weights, 0, bw, i * 16, 4 * sizeof(float));
            }
            var idx = sm.Indices.Select(x => (int)x).ToArray();
            parts.Add(new ModelMeshPart(sm.Name, pos, nrm, uv, idx, bi, bw));
        }
        // Skinned models always get the fixed name "SimpleSkin", whatever the file holds.
        return BuildBounds("SimpleSkin", "SKN", parts);
    }

    private static DecodedModel BuildBounds(
        string name,
        string kind,
        IReadOnlyList<ModelMeshPart> parts)
    {
        // Starting from the extreme float values lets the first vertex set both corners. For
        // example, (1,2,3) and (-1,5,0) give min (-1,2,0) and max (1,5,3).
        var mn = new System.Numerics.Vector3(float.MaxValue);
        var mx = new System.Numerics.Vector3(float.MinValue);
        bool any = false;
        foreach (var p in parts)
        {
            // Steps over whole xyz triples, so a trailing partial triple is ignored.
            for (int i = 0; i + 2 < p.Positions.Length; i += 3)
            {
                any = true;
                var v = new System.Numerics.Vector3(p.Positions[i], p.Positions[i + 1], p.Positions[i + 2]);
                mn = System.Numerics.Vector3.Min(mn, v);
                mx = System.Numerics.Vector3.Max(mx, v);
            }
        }
        // With no vertices at all the box collapses to the origin instead of keeping the inverted
        // extremes.
        if (!any) { mn = mx = System.Numerics.Vector3.Zero; }
        return new DecodedModel(name, kind, parts, mn, mx);
    }

    /// <summary>导出为 OBJ；给出纹理文件名时同时写出 MTL 材质文件。</summary>
    public static void ExportObj(DecodedModel model, string objPath, string? textureFileName = null)
    {
        // The full path makes a bare file name resolve to the current directory, so the target
        // directory exists before any file is written.
        string dir = Path.GetDirectoryName(Path.GetFullPath(objPath))!;
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        sb.AppendLine($"# Exported by RuneterraVault ({model.Name})");
        if (!string.IsNullOrWhiteSpace(textureFileName))
        {
            // The MTL shares the OBJ's base name and sits beside it, and mtllib names it
            // relatively, so the two files must stay together. Its single material, default_mat,
            // is used by every group.
            string mtl = Path.GetFileNameWithoutExtension(objPath) + ".mtl";
            sb.AppendLine($"mtllib {mtl}");
            // 简单材质
            File.WriteAllText(Path.Combine(dir, mtl), "newmtl default_mat\nKd 1.0 1.0 1.0\nmap_Kd " + textureFileName + "\n");
        }
        // OBJ indices are 1-based and count across the whole file, so each part's local indices
        // are shifted by the vertices written before it. For example, after a 4-vertex part, local
        // index 0 of the next part becomes 5.
        int baseV = 1;
        foreach (var m in model.Parts)
        {
            sb.AppendLine($"g {m.Name}");
            if (!string.IsNullOrWhiteSpace(textureFileName)) sb.AppendLine("usemtl default_mat");
            // Invariant culture keeps the decimal point a dot on any locale, and G6 limits values
            // to six significant digits.
            for (int i = 0; i < m.VertexCount; i++)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "v {0:G6} {1:G6} {2:G6}", m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2]));
            for (int i = 0; i < m.VertexCount; i++)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "vt {0:G6} {1:G6}", m.TexCoords[i * 2], 1.0f - m.TexCoords[i * 2 + 1]));
            // Normals count only when there is one xyz per vertex. Static meshes, whose normals
            // array is empty, fall into the position/texture-only face form.
            bool hasN = m.Normals.Length == m.Positions.Length;
            if (hasN)
            {
                for (int i = 0; i < m.VertexCount; i++)
                    sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "vn {0:G6} {1:G6} {2:G6}",
                        m.Normals[i * 3], m.Normals[i * 3 + 1], m.Normals[i * 3 + 2]));
            }
            // Each vertex has the same index in the v, vt and vn lists, so one number repeats in
            // every slot. A trailing incomplete triangle is skipped.
            for (int t = 0; t + 2 < m.Indices.Length; t += 3)
            {
                int a = m.Indices[t] + baseV;
                int b = m.Indices[t + 1] + baseV;
                int c = m.Indices[t + 2] + baseV;
                sb.AppendLine(hasN
                    ? $"f {a}/{a}/{a} {b}/{b}/{b} {c}/{c}/{c}"
                    : $"f {a}/{a} {b}/{b} {c}/{c}");
            }
            baseV += m.VertexCount;
        }
        File.WriteAllText(objPath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>导出为 GLB（POSITION/NORMAL/TEXCOORD_0），可选内嵌 PNG 贴图。</summary>
    public static void ExportGlb(DecodedModel model, string glbPath, byte[]? pngTextureBytes = null)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(glbPath))!;
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // All binary data goes into this one stream, which becomes the single buffer 0. Each
        // block's offset and length become a bufferView, and each view gets an accessor.
        using var bin = new MemoryStream();
        var viewJson = new List<object>();
        var accessorsJson = new List<object>();
        var primitives = new List<object>();
        int? imageIndex = null;
        int? textureIndex = null;
        int? materialIndex = null;
        // The PNG, when given, is written first, so its bufferView is index 0; the images entry
        // below relies on that. Padding then keeps the float data after it 4-byte aligned.
        if (pngTextureBytes is { Length: > 0 })
        {
            int offImg = (int)bin.Position;
            bin.Write(pngTextureBytes, 0, pngTextureBytes.Length);
            PadTo4(bin);
            viewJson.Add(new { buffer = 0, byteOffset = offImg, byteLength = pngTextureBytes.Length });
            imageIndex = 0; textureIndex = 0; materialIndex = 0;
        }
        foreach (var m in model.Parts)
        {
            // A part with no vertices or no indices produces no primitive at all.
            if (m.VertexCount == 0 || m.Indices.Length == 0) continue;

            int offPos = (int)bin.Position;
            // glTF requires min and max on POSITION accessors, so the bounds are tracked while the
            // positions are written.
            float[] mn = { float.MaxValue, float.MaxValue, float.MaxValue };
            float[] mx = { float.MinValue, float.MinValue, float.MinValue };
            for (int i = 0; i < m.VertexCount; i++)
            {
                float px = m.Positions[i * 3], py = m.Positions[i * 3 + 1], pz = m.Positions[i * 3 + 2];
                mn[0] = System.Math.Min(mn[0], px); mn[1] = System.Math.Min(mn[1], py); mn[2] = System.Math.Min(mn[2], pz);
                mx[0] = System.Math.Max(mx[0], px); mx[1] = System.Math.Max(mx[1], py); mx[2] = System.Math.Max(mx[2], pz);
                WriteF32(bin, px); WriteF32(bin, py); WriteF32(bin, pz);
            }
            int lenPos = (int)bin.Position - offPos;
            int vPos = viewJson.Count;
            // 34962 is the glTF ARRAY_BUFFER target for vertex attributes, and 5126 is the FLOAT
            // component type.
            viewJson.Add(new { buffer = 0, byteOffset = offPos, byteLength = lenPos, target = 34962 });
            int aPos = accessorsJson.Count;
            accessorsJson.Add(new { bufferView = vPos, componentType = 5126, count = m.VertexCount, type = "VEC3", min = mn, max = mx });

            int offUv = (int)bin.Position;
            for (int i = 0; i < m.VertexCount; i++)
            {
                // UVs are written as stored, without the V flip that the OBJ export applies.
                WriteF32(bin, m.TexCoords[i * 2]);
                WriteF32(bin, m.TexCoords[i * 2 + 1]);
            }
            int lenUv = (int)bin.Position - offUv;
            int vUv = viewJson.Count;
            viewJson.Add(new { buffer = 0, byteOffset = offUv, byteLength = lenUv, target = 34962 });
            int aUv = accessorsJson.Count;
            accessorsJson.Add(new { bufferView = vUv, componentType = 5126, count = m.VertexCount, type = "VEC2" });

            int? aNorm = null;
            // Uses the same per-vertex normal test as the OBJ export; when it fails, NORMAL is
            // left out of the attributes.
            if (m.Normals.Length == m.Positions.Length)
            {
                int offN = (int)bin.Position;
                for (int i = 0; i < m.Normals.Length; i++) WriteF32(bin, m.Normals[i]);
                int lenN = (int)bin.Position - offN;
                int vN = viewJson.Count;
                viewJson.Add(new { buffer = 0, byteOffset = offN, byteLength = lenN, target = 34962 });
                aNorm = accessorsJson.Count;
                accessorsJson.Add(new { bufferView = vN, componentType = 5126, count = m.VertexCount, type = "VEC3" });
            }

            int offIdx = (int)bin.Position;
            // Indices are written as 32-bit unsigned ints (5125) under the ELEMENT_ARRAY_BUFFER
            // target 34963. Every write is 4 bytes, so the stream stays aligned and the padding
            // call after this writes nothing.
            foreach (int x in m.Indices) WriteU32(bin, (uint)x);
            int lenIdx = (int)bin.Position - offIdx;
            PadTo4(bin);
            int vIdx = viewJson.Count;
            viewJson.Add(new { buffer = 0, byteOffset = offIdx, byteLength = lenIdx, target = 34963 });
            int aIdx = accessorsJson.Count;
            accessorsJson.Add(new { bufferView = vIdx, componentType = 5125, count = m.Indices.Length, type = "SCALAR" });

            var gprim = new Dictionary<string, int>
            {
                ["POSITION"] = aPos,
                ["TEXCOORD_0"] = aUv,
            };
            if (aNorm.HasValue) gprim["NORMAL"] = aNorm.Value;
            var p = new Dictionary<string, object>
            {
                ["attributes"] = gprim,
                ["indices"] = aIdx
            };
            // When a texture was given, every primitive points to material 0.
            if (materialIndex.HasValue) p["material"] = materialIndex.Value;
            primitives.Add(p);
        }

        // The scene always has one node, which uses mesh 0; that mesh holds every primitive
        // collected above.
        var root = new Dictionary<string, object>
        {
            ["asset"] = new { version = "2.0", generator = "RuneterraVault" },
            ["scene"] = 0,
            ["scenes"] = new[] { new { nodes = new[] { 0 } } },
            ["nodes"] = new[] { new { mesh = 0, name = model.Name } },
            ["meshes"] = new[] { new { name = model.Name, primitives } },
            ["buffers"] = new object[]
            {
                new { byteLength = (int)bin.Length }
            },
            ["bufferViews"] = viewJson,
            ["accessors"] = accessorsJson
        };
        // Image, texture and material are set together, so this adds all three at index 0. The
        // image reads the PNG through bufferView 0.
        if (imageIndex.HasValue && textureIndex.HasValue && materialIndex.HasValue)
        {
            root["images"] = new[] { new { bufferView = 0, mimeType = "image/png" } };
            root["textures"] = new[] { new { source = 0 } };
            root["materials"] = new[]
            {
                new
                {
                    name = "BaseMaterial",
                    pbrMetallicRoughness = new
                    {
                        baseColorTexture = new { index = 0 },
                        metallicFactor = 0.05,
                        roughnessFactor = 0.85
                    },
                    doubleSided = true
                }
            };
        }

        byte[] json = JsonSerializer.SerializeToUtf8Bytes(root);
        // The JSON chunk length must be a multiple of 4. For example, 1,021 bytes need 3 pad bytes
        // and 1,024 bytes need none.
        int padJson = (4 - (json.Length % 4)) % 4;
        var bufBytes = bin.ToArray();
        // The total is the 12-byte file header, the 8-byte JSON chunk header, the padded JSON, the
        // 8-byte BIN chunk header and then the buffer. The buffer needs no padding, because every
        // write into it came in 4-byte units and the PNG was padded.
        int declaredTotal = 12 + 8 + json.Length + padJson + 8 + bufBytes.Length;
        using var fs = File.Create(glbPath);
        using var w = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: false);
        w.Write(0x46546C67); // glTF
        w.Write(2u);
        w.Write((uint)declaredTotal);
        w.Write((uint)(json.Length + padJson));
        w.Write(0x4E4F534A); // JSON
        w.Write(json);
        // glTF requires the JSON chunk to be padded with spaces.
        for (int i = 0; i < padJson; i++) w.Write((byte)0x20);
        w.Write((uint)bufBytes.Length);
        w.Write(0x004E4942); // BIN\0
        w.Write(bufBytes);
    }

    /// <summary>
    /// Writes little-endian regardless of host byte order, as glTF binary data requires.
    /// </summary>
    private static void WriteF32(Stream s, float v)
    {
        Span<byte> buf = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(buf, v);
        s.Write(buf);
    }

    private static void WriteU32(Stream s, uint v)
    {
        Span<byte> buf = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(buf, v);
        s.Write(buf);
    }

    /// <summary>
    /// Writes zero bytes until the stream position is a multiple of 4.
    /// </summary>
    private static void PadTo4(Stream s)
    {
        while ((s.Position & 3) != 0) s.WriteByte(0);
    }
}
