// Stand-in for the LeagueToolkit library, which the NuGet registry here does not serve.
// Only the members RuneterraVault.Core calls, parsing the layouts of those files.
using System.Numerics;
using System.Text;

namespace LeagueToolkit.IO.TEXFile
{
    /// <summary>TEX texture: BC1, BC3 or BGRA8, with or without mipmaps.</summary>
    public sealed class TEX
    {
        private readonly int _width;
        private readonly int _height;
        private readonly byte _format;
        private readonly byte[] _topLevel;

        public TEX(Stream stream)
        {
            using var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
            if (!br.ReadBytes(4).AsSpan().SequenceEqual("TEX\0"u8)) throw new InvalidDataException("Not a TEX file");
            _width = br.ReadUInt16();
            _height = br.ReadUInt16();
            br.ReadByte();
            _format = br.ReadByte();
            br.ReadByte();
            bool hasMipmaps = (br.ReadByte() & 1) != 0;
            int blocks = ((_width + 3) / 4) * ((_height + 3) / 4);
            int size = _format switch
            {
                10 => blocks * 8,
                12 => blocks * 16,
                20 => _width * _height * 4,
                _ => throw new NotSupportedException($"Unsupported TEX format {_format}")
            };
            byte[] data = br.ReadBytes((int)(stream.Length - stream.Position));
            if (data.Length < size) throw new InvalidDataException("TEX data is truncated");
            // With mipmaps the levels run from the smallest to the full size, so the full-size level is last.
            _topLevel = data.AsSpan(hasMipmaps ? data.Length - size : 0, size).ToArray();
        }

        /// <summary>Writes a DDS file holding the full-size level.</summary>
        public void ToDds(Stream output, bool leaveOpen)
        {
            var bw = new BinaryWriter(output, Encoding.ASCII, leaveOpen);
            bool bgra = _format == 20;
            bw.Write("DDS "u8);
            bw.Write(124);
            bw.Write(0x1 | 0x2 | 0x4 | 0x1000);
            bw.Write(_height);
            bw.Write(_width);
            bw.Write(_topLevel.Length);
            bw.Write(0);
            bw.Write(1);
            for (int i = 0; i < 11; i++) bw.Write(0);
            bw.Write(32);
            bw.Write(bgra ? 0x41 : 0x4);
            bw.Write(bgra ? 0u : _format == 10 ? 0x31545844u : 0x35545844u);
            bw.Write(bgra ? 32 : 0);
            bw.Write(bgra ? 0x00FF0000u : 0u);
            bw.Write(bgra ? 0x0000FF00u : 0u);
            bw.Write(bgra ? 0x000000FFu : 0u);
            bw.Write(bgra ? 0xFF000000u : 0u);
            bw.Write(0x1000);
            for (int i = 0; i < 4; i++) bw.Write(0);
            bw.Write(_topLevel);
            bw.Flush();
            if (!leaveOpen) bw.Dispose();
        }
    }
}

namespace LeagueToolkit.IO.SimpleSkinFile
{
    public sealed class SimpleSkinVertex
    {
        public Vector3 Position { get; init; }
        public byte[] BoneIndices { get; init; } = [];
        public float[] Weights { get; init; } = [];
        public Vector3 Normal { get; init; }
        public Vector2 UV { get; init; }
    }

    public sealed class SimpleSkinSubmesh
    {
        public string Name { get; init; } = "";
        public List<SimpleSkinVertex> Vertices { get; } = new();
        /// <summary>Indices relative to this submesh's first vertex.</summary>
        public List<ushort> Indices { get; } = new();
    }

    /// <summary>SKN skinned mesh, majors 0, 1, 2 and 4.</summary>
    public sealed class SimpleSkin
    {
        public List<SimpleSkinSubmesh> Submeshes { get; } = new();

        public SimpleSkin(Stream stream, bool leaveOpen)
        {
            using var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen);
            if (br.ReadUInt32() != 0x00112233) throw new InvalidDataException("Not a SKN file");
            ushort major = br.ReadUInt16();
            br.ReadUInt16();
            if (major is not (0 or 1 or 2 or 4)) throw new NotSupportedException($"Unsupported SKN version {major}");

            var ranges = new List<(string Name, uint FirstVertex, uint VertexCount, uint FirstIndex, uint IndexCount)>();
            if (major > 0)
            {
                uint submeshCount = br.ReadUInt32();
                for (int i = 0; i < submeshCount; i++)
                {
                    string name = Encoding.ASCII.GetString(br.ReadBytes(64)).TrimEnd('\0');
                    ranges.Add((name, br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32()));
                }
                if (major == 4) br.ReadUInt32();
            }
            uint indexCount = br.ReadUInt32();
            uint vertexCount = br.ReadUInt32();
            uint vertexType = 0;
            if (major == 4)
            {
                br.ReadUInt32();
                vertexType = br.ReadUInt32();
                br.ReadBytes(10 * 4);
            }
            if (major == 0) ranges.Add(("Base", 0, vertexCount, 0, indexCount));

            var indices = new ushort[indexCount];
            for (int i = 0; i < indexCount; i++) indices[i] = br.ReadUInt16();
            var vertices = new SimpleSkinVertex[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                var position = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                byte[] bones = br.ReadBytes(4);
                float[] weights = { br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle() };
                var normal = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                var uv = new Vector2(br.ReadSingle(), br.ReadSingle());
                if (vertexType >= 1) br.ReadBytes(4);
                if (vertexType == 2) br.ReadBytes(16);
                vertices[i] = new SimpleSkinVertex { Position = position, BoneIndices = bones, Weights = weights, Normal = normal, UV = uv };
            }

            foreach (var r in ranges)
            {
                var submesh = new SimpleSkinSubmesh { Name = r.Name };
                submesh.Vertices.AddRange(vertices.Skip((int)r.FirstVertex).Take((int)r.VertexCount));
                for (uint i = r.FirstIndex; i < r.FirstIndex + r.IndexCount; i++)
                    submesh.Indices.Add((ushort)(indices[i] - r.FirstVertex));
                Submeshes.Add(submesh);
            }
        }
    }
}

namespace LeagueToolkit.IO.StaticObjectFile
{
    public sealed class StaticObjectVertex
    {
        public Vector3 Position { get; init; }
        public Vector2 UV { get; init; }
    }

    public sealed class StaticObjectSubmesh
    {
        public string Name { get; init; } = "";
        public List<StaticObjectVertex> Vertices { get; } = new();
        public List<uint> Indices { get; } = new();
    }

    /// <summary>SCB static mesh (2.1, 3.2) or its text form SCO: one submesh per material, a vertex per face corner.</summary>
    public sealed class StaticObject
    {
        public string Name { get; private init; } = "";
        public List<StaticObjectSubmesh> Submeshes { get; } = new();
        private readonly Dictionary<string, StaticObjectSubmesh> _byMaterial = new();

        private void AddFace(string material, Vector3[] positions, uint[] corners, float[] u, float[] v)
        {
            if (!_byMaterial.TryGetValue(material, out var submesh))
            {
                submesh = new StaticObjectSubmesh { Name = material };
                _byMaterial[material] = submesh;
                Submeshes.Add(submesh);
            }
            for (int c = 0; c < 3; c++)
            {
                submesh.Indices.Add((uint)submesh.Vertices.Count);
                submesh.Vertices.Add(new StaticObjectVertex { Position = positions[corners[c]], UV = new Vector2(u[c], v[c]) });
            }
        }

        /// <summary>
        /// SCO lines: "[ObjectBegin]", "Name= …", "CentralPoint= x y z", "Verts= n" then n lines "x y z",
        /// "Faces= m" then m lines "3 i0 i1 i2 material u0 v0 u1 v1 u2 v2", "[ObjectEnd]"; other keys are skipped.
        /// </summary>
        public static StaticObject ReadSCO(Stream stream)
        {
            using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
            var lines = new Queue<string>(reader.ReadToEnd().Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
            if (!lines.TryDequeue(out var first) || first != "[ObjectBegin]") throw new InvalidDataException("Not a SCO file");
            string name = "";
            var positions = Array.Empty<Vector3>();
            var faces = new List<string[]>();
            while (lines.TryDequeue(out var line) && line != "[ObjectEnd]")
            {
                string[] keyValue = line.Split('=', 2, StringSplitOptions.TrimEntries);
                if (keyValue.Length < 2) continue;
                if (keyValue[0] == "Name") name = keyValue[1];
                else if (keyValue[0] == "Verts")
                    positions = Enumerable.Range(0, int.Parse(keyValue[1])).Select(_ => Fields(lines.Dequeue()))
                        .Select(f => new Vector3(Number(f[0]), Number(f[1]), Number(f[2]))).ToArray();
                else if (keyValue[0] == "Faces")
                    faces.AddRange(Enumerable.Range(0, int.Parse(keyValue[1])).Select(_ => Fields(lines.Dequeue())));
            }
            var obj = new StaticObject { Name = name };
            foreach (var f in faces)
                obj.AddFace(f[4], positions, [uint.Parse(f[1]), uint.Parse(f[2]), uint.Parse(f[3])],
                    [Number(f[5]), Number(f[7]), Number(f[9])], [Number(f[6]), Number(f[8]), Number(f[10])]);
            return obj;

            static string[] Fields(string line) => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static StaticObject ReadSCB(Stream stream)
        {
            using var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
            if (!br.ReadBytes(8).AsSpan().SequenceEqual("r3d2Mesh"u8)) throw new InvalidDataException("Not a SCB file");
            ushort major = br.ReadUInt16();
            ushort minor = br.ReadUInt16();
            var obj = new StaticObject { Name = Encoding.ASCII.GetString(br.ReadBytes(128)).TrimEnd('\0') };
            uint vertexCount = br.ReadUInt32();
            uint faceCount = br.ReadUInt32();
            br.ReadUInt32();
            br.ReadBytes(6 * 4);
            uint vertexType = major == 3 && minor == 2 ? br.ReadUInt32() : 0;
            var positions = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++) positions[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            if (vertexType == 1) br.ReadBytes((int)vertexCount * 4);
            br.ReadBytes(3 * 4);

            for (int f = 0; f < faceCount; f++)
            {
                uint[] corners = { br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32() };
                string material = Encoding.ASCII.GetString(br.ReadBytes(64)).TrimEnd('\0');
                float[] u = { br.ReadSingle(), br.ReadSingle(), br.ReadSingle() };
                float[] v = { br.ReadSingle(), br.ReadSingle(), br.ReadSingle() };
                obj.AddFace(material, positions, corners, u, v);
            }
            return obj;
        }
    }
}

namespace LeagueToolkit.IO.SkeletonFile
{
    public sealed class SkeletonJoint
    {
        public short ID { get; init; }
        public short ParentID { get; init; }
        public string? Name { get; init; }
    }

    /// <summary>SKL skeleton in the current layout.</summary>
    public sealed class Skeleton
    {
        public string Name { get; } = "";
        public List<SkeletonJoint> Joints { get; } = new();
        public List<short> Influences { get; } = new();

        public Skeleton(Stream stream, bool leaveOpen)
        {
            using var br = new BinaryReader(stream, Encoding.UTF8, leaveOpen);
            br.ReadUInt32();
            if (br.ReadUInt32() != 0x22FD4FC3) throw new InvalidDataException("Not a SKL file");
            br.ReadUInt32();
            br.ReadUInt16();
            ushort jointCount = br.ReadUInt16();
            uint influenceCount = br.ReadUInt32();
            int jointsOffset = br.ReadInt32();
            br.ReadInt32();
            int influencesOffset = br.ReadInt32();
            int nameOffset = br.ReadInt32();

            for (int i = 0; i < jointCount; i++)
            {
                long start = jointsOffset + i * 100L;
                stream.Position = start + 2;
                short id = br.ReadInt16();
                short parent = br.ReadInt16();
                stream.Position = start + 96;
                int relativeName = br.ReadInt32();
                Joints.Add(new SkeletonJoint { ID = id, ParentID = parent, Name = ReadString(br, start + 96 + relativeName) });
            }
            stream.Position = influencesOffset;
            for (int i = 0; i < influenceCount; i++) Influences.Add(br.ReadInt16());
            if (nameOffset > 0) Name = ReadString(br, nameOffset);
        }

        private static string ReadString(BinaryReader br, long offset)
        {
            br.BaseStream.Position = offset;
            var bytes = new List<byte>();
            for (byte b; (b = br.ReadByte()) != 0;) bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}

namespace LeagueToolkit.Helpers.Cryptography
{
    public static class Cryptography
    {
        /// <summary>ELF hash over the lower-case name's bytes.</summary>
        public static uint ElfHash(string name)
        {
            uint h = 0;
            foreach (byte b in Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
            {
                h = (h << 4) + b;
                uint g = h & 0xF0000000;
                if (g != 0) h ^= g >> 24;
                h &= ~g;
            }
            return h;
        }
    }
}
