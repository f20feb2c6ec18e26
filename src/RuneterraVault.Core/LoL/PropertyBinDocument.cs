/*
 * Parses a League property BIN (PROP, optionally behind a PTCH header) into BinObjectNode entries
 * holding trees of BinPropertyNode values. It then either mines that tree for audio, model and
 * texture references or prints it as ritobin-style text. Parse reads the header, dependencies and
 * class-hash table, then hands each entry body to ReadPropertyListSafe. That method reads through
 * ReadPropertyContent and, if it does not land on the declared end, rereads with every Hash value
 * taken as eight bytes. Sized entries, structs, containers and maps all seek to their declared
 * end, so a misread stays local.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Numerics;

namespace RuneterraVault.Core.LoL
{
    /// <summary>
    /// Property BIN v1/v2/v3 完整解析器。
    /// 用于:
    /// 1. 提取皮肤音频元数据 (bank 路径、事件名、语音)
    /// 2. 提取模型与贴图引用
    /// </summary>
    public sealed class PropertyBinDocument
    {
        // 已知属性 Hash
        public const uint HashStaticMaterialDef = 4288492553u;
        /// <summary>
        /// Field and class name hashes matched against NameHash and ClassHash; HashName serves both
        /// the wide-hash rule in ReadPropertyContent and a bank unit's category.
        /// </summary>
        public const uint HashName = 2369371622u;
        public const uint HashSkinAudioProperties = 2407209295u;
        public const uint HashBankUnits = 4176650130u;
        public const uint HashBankPath = 706850048u;
        public const uint HashEvents = 316203908u;
        public const uint HashVoiceOver = 991144523u;
        public const uint HashSkinMeshProperties = 1174362372u;
        public const uint HashSkeleton = 2974586734u;
        public const uint HashSimpleSkin = 3600813558u;
        public const uint HashTexture = 1013213428u;
        public const uint HashThemeMusic = 1403862017u;
        public const uint HashTagEventList = 3596332109u;

        /// <summary>是否是 PTCH (补丁) 格式</summary>
        public bool IsOverride { get; private set; }
        /// <summary>BIN 版本号</summary>
        public uint Version { get; private set; }
        /// <summary>依赖列表</summary>
        public List<string> Dependencies { get; } = new();
        /// <summary>所有对象</summary>
        public List<BinObjectNode> Objects { get; } = new();

        /// <summary>从字节数组解析 Property BIN</summary>
        public static PropertyBinDocument Parse(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes, false);
            using var br = new BinaryReader(ms, Encoding.UTF8, true);
            var doc = new PropertyBinDocument();

            // A PTCH file carries two extra u32 header values, skipped unread, before the usual
            // PROP signature; any other signature raises InvalidDataException.
            var sig = Encoding.ASCII.GetString(br.ReadBytes(4));
            if (sig == "PTCH")
            {
                doc.IsOverride = true;
                br.ReadUInt32(); br.ReadUInt32(); // PTCH 头
                sig = Encoding.ASCII.GetString(br.ReadBytes(4));
            }
            if (sig != "PROP") throw new InvalidDataException($"无效的 BIN 文件签名: {sig}");

            // Dependency names exist only from version 2 on, each a u16 byte length plus that many
            // UTF-8 bytes; version 1 leaves Dependencies empty.
            doc.Version = br.ReadUInt32();
            if (doc.Version >= 2)
            {
                uint depCount = br.ReadUInt32();
                for (int i = 0; i < depCount; i++)
                {
                    ushort len = br.ReadUInt16();
                    doc.Dependencies.Add(Encoding.UTF8.GetString(br.ReadBytes(len)));
                }
            }

            // All entry class hashes come first as one table and the bodies follow in the same
            // order, so entryHashes[i] pairs with the i-th body.
            uint entryCount = br.ReadUInt32();
            var entryHashes = new uint[entryCount];
            for (int i = 0; i < entryCount; i++) entryHashes[i] = br.ReadUInt32();

            // A truncated file yields only the entries read before the cut, with no error raised.
            for (int i = 0; i < entryCount; i++)
            {
                // 剩余可读字节检查: 至少需要 size(4) + pathHash(4) + propCount(2) = 10 字节
                if (ms.Position + 10 > ms.Length) break;

                // The size counts bytes after the size field itself, so end covers the path hash,
                // the property count and all properties; e.g. size 30 read at offset 100 gives end
                // 134.
                uint size = br.ReadUInt32();
                long end = ms.Position + size;
                uint pathHash = br.ReadUInt32();
                ushort propCount = br.ReadUInt16();

                var obj = new BinObjectNode { ClassHash = entryHashes[i], PathHash = pathHash };
                // 读取属性列表; 出错时保留已读部分
                try
                {
                    // Properties go straight into obj.Properties, so what was read before a
                    // failure stays; the seek below is clamped to the stream length so a bad size
                    // cannot move past the data.
                    ReadPropertyListSafe(br, propCount, entryHashes[i], end, obj.Properties);
                }
                catch { /* 降级: 保留已读部分 */ }

                // 强制对齐到条目末端
                ms.Position = Math.Min(end, ms.Length);
                doc.Objects.Add(obj);
            }
            return doc;
        }

        /// <summary>安全读取属性列表: 先按普通宽度读取, 若未对齐到末端则以 8 字节 Hash 重读</summary>
        private static void ReadPropertyListSafe(BinaryReader br, int propCount, uint parentClassHash, long expectedEnd, List<BinPropertyNode> target)
        {
            // startPos lets the wide pass start over from this list's first property.
            long startPos = br.BaseStream.Position;
            
            // First pass uses normal widths and stops at propCount properties or at expectedEnd;
            // only landing exactly on expectedEnd counts as success. Falling short, overshooting
            // or any exception, such as an unknown kind byte, leads to the wide pass.
            try
            {
                for (int i = 0; i < propCount; i++)
                {
                    if (br.BaseStream.Position >= expectedEnd) break;
                    target.Add(ReadNamedProperty(br, parentClassHash));
                }
                
                if (br.BaseStream.Position == expectedEnd) return; // 恰好对齐
            }
            catch
            {
                // 读到属性·类型·size 不对时降级
            }
            
            // 未对齐或遇异常时, 用宽 Hash 重读
            if (br.BaseStream.Position != expectedEnd)
            {
                // The wide pass discards the first pass's nodes and reads every Hash value as u64.
                // Its result is kept even if it also misses expectedEnd or throws, because the
                // callers reposition the stream themselves.
                target.Clear();
                br.BaseStream.Position = startPos;
                try
                {
                    for (int i = 0; i < propCount; i++)
                    {
                        if (br.BaseStream.Position >= expectedEnd) break;
                        target.Add(ReadNamedProperty(br, parentClassHash, forceWideHash: true));
                    }
                }
                catch { /* 宽 Hash 降级仍失败则放弃 */ }
            }
        }

        /// <summary>
        /// Each named property is a u32 field-name hash and a one-byte kind, then a value whose
        /// layout depends on that kind.
        /// </summary>
        private static BinPropertyNode ReadNamedProperty(BinaryReader br, uint parentClassHash, bool forceWideHash = false)
        {
            uint nameHash = br.ReadUInt32();
            var kind = (BinPropKind)br.ReadByte();
            return ReadPropertyContent(br, nameHash, kind, parentClassHash, forceWideHash);
        }

        /// <summary>读取属性值, 支持所有 Property BIN 类型</summary>
        /// <param name="forceWideHash">强制使用 8 字节 Hash (降级模式启用)</param>
        private static BinPropertyNode ReadPropertyContent(BinaryReader br, uint nameHash, BinPropKind kind, uint parentClassHash, bool forceWideHash = false)
        {
            // Scalars, strings and hashes land in Value; containers, structs and optionals fill
            // Children, and maps fill MapItems. An unknown kind byte throws, which the list reader
            // treats as a misread.
            switch (kind)
            {
                case BinPropKind.None: return new BinPropertyNode { NameHash = nameHash, Kind = kind };
                // Bool and BitBool both take one byte here; any nonzero byte is true.
                case BinPropKind.Bool: case BinPropKind.BitBool:
                    return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadByte() != 0 };
                case BinPropKind.I8: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadSByte() };
                case BinPropKind.U8: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadByte() };
                case BinPropKind.I16: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadInt16() };
                case BinPropKind.U16: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadUInt16() };
                case BinPropKind.I32: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadInt32() };
                case BinPropKind.U32: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadUInt32() };
                case BinPropKind.I64: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadInt64() };
                case BinPropKind.U64: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadUInt64() };
                case BinPropKind.F32: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadSingle() };
                case BinPropKind.Vec2: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = new Vector2(br.ReadSingle(), br.ReadSingle()) };
                case BinPropKind.Vec3: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()) };
                case BinPropKind.Vec4: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = new Vector4(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle()) };
                // Mat44 is 16 floats kept as a flat array in read order.
                case BinPropKind.Mat44:
                    var m = new float[16];
                    for (int i = 0; i < 16; i++) m[i] = br.ReadSingle();
                    return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = m };
                case BinPropKind.Color: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadUInt32() };
                // A string is a u16 byte length plus UTF-8 bytes with no terminator, so at most
                // 65535 bytes.
                case BinPropKind.String:
                    ushort sl = br.ReadUInt16();
                    return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = Encoding.UTF8.GetString(br.ReadBytes(sl)) };
                // The value is stored as ulong for both widths, which is the type FormatProp and
                // FormatInline test for.
                case BinPropKind.Hash:
                    // StaticMaterialDef 的 Name 或降级模式下读 u64, 其余读 u32
                    ulong hashVal = ((parentClassHash == HashStaticMaterialDef && nameHash == HashName) || forceWideHash) ? br.ReadUInt64() : br.ReadUInt32();
                    return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = hashVal };
                // Chunk links are always u64 and object links always u32, unaffected by
                // forceWideHash.
                case BinPropKind.WadChunkLink: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadUInt64() };
                case BinPropKind.ObjectLink: return new BinPropertyNode { NameHash = nameHash, Kind = kind, Value = br.ReadUInt32() };
                case BinPropKind.Container:
                case BinPropKind.UnorderedContainer:
                    // Layout is an item kind byte, a u32 byte size counted from after the size
                    // field, a u32 count, then unnamed items with NameHash 0. The capacity cap
                    // only limits preallocation; the loop still follows cCount but stops at cEnd,
                    // and the seek afterwards skips unread bytes so the parent stays aligned.
                    var itemType = (BinPropKind)br.ReadByte();
                    uint cSize = br.ReadUInt32();
                    long cEnd = br.BaseStream.Position + cSize;
                    uint cCount = br.ReadUInt32();
                    // 防止异常大 count 导致内存爆炸 (上限 1 万项)
                    var cItems = new List<BinPropertyNode>((int)Math.Min(cCount, 10000));
                    for (uint ci = 0; ci < cCount && br.BaseStream.Position < cEnd; ci++)
                        cItems.Add(ReadPropertyContent(br, 0, itemType, parentClassHash, forceWideHash));
                    br.BaseStream.Position = Math.Min(cEnd, br.BaseStream.Length);
                    return new BinPropertyNode { NameHash = nameHash, Kind = kind, Children = cItems };
                case BinPropKind.Struct:
                case BinPropKind.Embedded:
                    // A zero class hash marks an empty struct with no size or count fields after
                    // it.
                    uint sClassHash = br.ReadUInt32();
                    if (sClassHash == 0) return new BinPropertyNode { NameHash = nameHash, Kind = kind, ClassHash = 0 };
                    uint sSize = br.ReadUInt32();
                    long sEnd = br.BaseStream.Position + sSize;
                    ushort sCount = br.ReadUInt16();
                    var sProps = new List<BinPropertyNode>(sCount);
                    // Properties are read against the struct's own class hash, so the
                    // StaticMaterialDef name rule applies per nesting level; the caller's
                    // forceWideHash is not passed in, and this list gets its own normal-then-wide
                    // attempt.
                    ReadPropertyListSafe(br, sCount, sClassHash, sEnd, sProps);
                    br.BaseStream.Position = Math.Min(sEnd, br.BaseStream.Length);
                    return new BinPropertyNode { NameHash = nameHash, Kind = kind, ClassHash = sClassHash, Children = sProps };
                case BinPropKind.Optional:
                    // Optional has no size field: a kind byte, a presence byte, then at most one
                    // unnamed value, so a misread here cannot be skipped and shows up at the
                    // enclosing list's end check.
                    var oType = (BinPropKind)br.ReadByte();
                    bool oHas = br.ReadByte() != 0;
                    var oItems = new List<BinPropertyNode>(1);
                    if (oHas) oItems.Add(ReadPropertyContent(br, 0, oType, parentClassHash, forceWideHash));
                    return new BinPropertyNode { NameHash = nameHash, Kind = kind, Children = oItems };
                case BinPropKind.Map:
                    // Keys and values each have one fixed kind for the whole map; pairs are read
                    // key then value, bounded by both the count and the u32 size as for
                    // containers.
                    var kType = (BinPropKind)br.ReadByte();
                    var vType = (BinPropKind)br.ReadByte();
                    uint mSize = br.ReadUInt32();
                    long mEnd = br.BaseStream.Position + mSize;
                    uint mCount = br.ReadUInt32();
                    var mItems = new List<(BinPropertyNode Key, BinPropertyNode Value)>((int)Math.Min(mCount, 10000));
                    for (uint mi = 0; mi < mCount && br.BaseStream.Position < mEnd; mi++)
                    {
                        var k = ReadPropertyContent(br, 0, kType, parentClassHash, forceWideHash);
                        var v = ReadPropertyContent(br, 0, vType, parentClassHash, forceWideHash);
                        mItems.Add((k, v));
                    }
                    br.BaseStream.Position = Math.Min(mEnd, br.BaseStream.Length);
                    return new BinPropertyNode { NameHash = nameHash, Kind = kind, MapItems = mItems };
                default: throw new InvalidDataException($"不支持的 BIN 属性类型: {(byte)kind}");
            }
        }

        // ============================================================
        // 皮肤音频元数据提取
        // ============================================================

        /// <summary>
        /// 从 Property BIN 中提取皮肤音频元数据摘要
        /// 包含: 所有 bank 文件路径、事件名、语音包路径
        /// </summary>
        public SkinMetadataSummary ExtractSkinMetadata()
        {
            // Every object's property tree is searched, so references from all entries merge into
            // one summary.
            var summary = new SkinMetadataSummary();
            foreach (var obj in Objects)
            {
                CollectFromProps(obj.Properties, summary);
            }
            return summary;
        }

        private static void CollectFromProps(IEnumerable<BinPropertyNode> props, SkinMetadataSummary summary)
        {
            // The branches form one else-if chain, so a property is counted under its first match
            // only; descending into children is a separate step. Audio nodes are not descended
            // into because their bank units were already collected, and map entries sit in
            // MapItems rather than Children, so maps are never searched.
            foreach (var prop in props)
            {
                // SkinAudioProperties > Bank Units > 每个 bank 的路径和事件
                if (prop.NameHash == HashSkinAudioProperties)
                {
                    // Only direct children named BankUnits are examined; each child of that
                    // container is one bank unit, kept only if it has at least one bank path or
                    // event.
                    foreach (var child in prop.Children)
                    {
                        if (child.NameHash == HashBankUnits)
                        {
                            foreach (var bankUnit in child.Children)
                            {
                                var info = ParseBankUnit(bankUnit);
                                if (info.BankPaths.Count > 0 || info.Events.Count > 0)
                                    summary.BankUnits.Add(info);
                            }
                        }
                    }
                }
                // Bank Units 直接出现在顶层
                else if (prop.NameHash == HashBankUnits)
                {
                    foreach (var bankUnit in prop.Children)
                    {
                        var info = ParseBankUnit(bankUnit);
                        if (info.BankPaths.Count > 0 || info.Events.Count > 0)
                            summary.BankUnits.Add(info);
                    }
                }
                // 模型引用 (skel/skn)
                else if (prop.NameHash == HashSkeleton && prop.Value is string skelPath)
                {
                    // The first skeleton and skin paths met in traversal order win; later ones are
                    // ignored.
                    if (summary.SkeletonPath == null)
                        summary.SkeletonPath = skelPath;
                }
                else if (prop.NameHash == HashSimpleSkin && prop.Value is string sknPath)
                {
                    if (summary.SimpleSkinPath == null)
                        summary.SimpleSkinPath = sknPath;
                }
                // 贴图引用 (wad link Hash)
                else if (prop.Kind == BinPropKind.WadChunkLink && prop.Value is ulong chunkHash)
                {
                    // Any WadChunkLink counts as a texture whatever its field name; zero hashes
                    // are dropped and duplicates skipped by a linear list search.
                    if (chunkHash != 0 && !summary.TextureHashes.Contains(chunkHash))
                        summary.TextureHashes.Add(chunkHash);
                }
                else if (prop.NameHash == HashTexture && prop.Value is string texPath)
                {
                    // Texture paths are deduplicated case-insensitively, so "A.tex" and "a.TEX"
                    // are stored once with the first spelling kept.
                    if (!summary.TexturePaths.Contains(texPath, StringComparer.OrdinalIgnoreCase))
                        summary.TexturePaths.Add(texPath);
                }
                // 任意 String 属性末尾含 .tex/.dds 也记录
                else if (prop.Kind == BinPropKind.String && prop.Value is string path &&
                    (path.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) ||
                     path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)))
                {
                    // Catches texture paths under field names outside the constant list, using the
                    // same case-insensitive dedupe.
                    if (!summary.TexturePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                        summary.TexturePaths.Add(path);
                }
                // 递归进入子属性 (容器/结构体)
                if (prop.Children.Count > 0 && prop.NameHash != HashSkinAudioProperties &&
                    prop.NameHash != HashBankUnits)
                    CollectFromProps(prop.Children, summary);
            }
        }

        private static SkinBankUnitInfo ParseBankUnit(BinPropertyNode unitNode)
        {
            // Category stays empty and VoiceOver null when the unit has no such field.
            string category = "";
            string? voiceOver = null;
            var bankPaths = new List<string>();
            var events = new List<string>();

            // Children are matched by field hash; a repeated Name or VoiceOver overwrites the
            // earlier one.
            foreach (var child in unitNode.Children)
            {
                if (child.NameHash == HashName && child.Value is string catName)
                    category = catName;
                else if (child.NameHash == HashVoiceOver && child.Value is string vo)
                    voiceOver = vo;
                else if (child.NameHash == HashBankPath)
                {
                    // BankPath and Events are containers whose string items are taken in order;
                    // non-string and blank items are skipped.
                    foreach (var pathNode in child.Children)
                    {
                        if (pathNode.Value is string p && !string.IsNullOrWhiteSpace(p))
                            bankPaths.Add(p);
                    }
                }
                else if (child.NameHash == HashEvents)
                {
                    foreach (var evtNode in child.Children)
                    {
                        if (evtNode.Value is string e && !string.IsNullOrWhiteSpace(e))
                            events.Add(e);
                    }
                }
            }

            return new SkinBankUnitInfo
            {
                Category = category ?? "",
                BankPaths = bankPaths,
                Events = events,
                VoiceOver = voiceOver
            };
        }

        /// <summary>将整个文档序列化为 Ritobin 文本</summary>
        public string ToRitobinText(NameTable? names = null, int maxLines = 6000)
        {
            // Without a caller-supplied table NameTable.Empty is used, so the same formatting
            // calls still work.
            names ??= NameTable.Empty;
            var sb = new StringBuilder();
            // The header names the version and whether the file was PTCH, followed by one #linked
            // line per dependency and a blank line.
            sb.AppendLine($"#PROP_text (version {Version}, {(IsOverride ? "PTCH" : "PROP")})");
            foreach (var dep in Dependencies) sb.AppendLine($"#linked: \"{dep}\"");
            sb.AppendLine();

            // lines counts only property lines and map entry lines written by FormatProp, not
            // headers or braces, so the text can run past maxLines. Once the limit is hit, the
            // object in progress is closed with "}", the truncation note is added and remaining
            // objects are dropped.
            int lines = 0;
            foreach (var obj in Objects)
            {
                sb.AppendLine($"\"{names.FormatBinEntry(obj.PathHash)}\" = {names.FormatBinType(obj.ClassHash)} {{");
                foreach (var p in obj.Properties)
                {
                    FormatProp(sb, p, names, 1, ref lines, maxLines);
                    if (lines >= maxLines) break;
                }
                sb.AppendLine("}");
                if (lines >= maxLines)
                {
                    sb.AppendLine($"# ... 输出已截断至 {maxLines} 行");
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one property and its nested children at two spaces per indent level, sharing
        /// lines by ref so the limit covers the whole document. Unnamed nodes (items of containers,
        /// optionals and maps) get no "name: " prefix.
        /// </summary>
        private static void FormatProp(StringBuilder sb, BinPropertyNode p, NameTable names, int indent, ref int lines, int maxLines)
        {
            if (lines >= maxLines) return;
            lines++;
            string pad = new(' ', indent * 2);
            string nameText = p.NameHash != 0 ? names.FormatBinField(p.NameHash) + ": " : "";

            switch (p.Kind)
            {
                case BinPropKind.String:
                    sb.AppendLine($"{pad}{nameText}string = \"{p.Value}\"");
                    break;
                // Values up to 0xFFFFFFFF go through the name table as 32-bit hashes; wider ones
                // print as 16 hex digits, e.g. 0x100000000 becomes 0x0000000100000000.
                case BinPropKind.Hash:
                    if (p.Value is ulong ulHash)
                        sb.AppendLine($"{pad}{nameText}hash = {(ulHash <= 0xFFFFFFFFUL ? names.FormatBinHash((uint)ulHash) : $"0x{ulHash:x16}")}");
                    break;
                case BinPropKind.WadChunkLink:
                    // An unresolved chunk link prints as 16-digit hex inside the quotes.
                    if (p.Value is ulong link)
                        sb.AppendLine($"{pad}{nameText}link = \"{names.GetWadPath(link) ?? $"0x{link:x16}"}\"");
                    break;
                case BinPropKind.ObjectLink:
                    if (p.Value is uint ol)
                        sb.AppendLine($"{pad}{nameText}pointer = \"{names.FormatBinEntry(ol)}\"");
                    break;
                case BinPropKind.Container:
                case BinPropKind.UnorderedContainer:
                    // Container and struct bodies stop as soon as the shared counter reaches the
                    // limit; the closing brace is still written.
                    sb.AppendLine($"{pad}{nameText}list[{p.Children.Count}] = {{");
                    foreach (var c in p.Children) { FormatProp(sb, c, names, indent + 1, ref lines, maxLines); if (lines >= maxLines) break; }
                    sb.AppendLine($"{pad}}}");
                    break;
                case BinPropKind.Struct:
                case BinPropKind.Embedded:
                    sb.AppendLine($"{pad}{nameText}{names.FormatBinType(p.ClassHash)} {{");
                    foreach (var c in p.Children) { FormatProp(sb, c, names, indent + 1, ref lines, maxLines); if (lines >= maxLines) break; }
                    sb.AppendLine($"{pad}}}");
                    break;
                case BinPropKind.Map:
                    // Each map pair takes one line and counts toward the limit; keys and values go
                    // through FormatInline, so nested structures inside a map print as "{...}"
                    // rather than expanding.
                    sb.AppendLine($"{pad}{nameText}map[{p.MapItems.Count}] = {{");
                    foreach (var (k, v) in p.MapItems)
                    {
                        sb.AppendLine($"{pad}  {FormatInline(k, names)} => {FormatInline(v, names)}");
                        if (++lines >= maxLines) break;
                    }
                    sb.AppendLine($"{pad}}}");
                    break;
                case BinPropKind.Optional:
                    sb.AppendLine($"{pad}{nameText}option[{p.Children.Count}] = {{");
                    // This loop has no limit check of its own; FormatProp returns at once when the
                    // limit is already reached.
                    foreach (var c in p.Children) FormatProp(sb, c, names, indent + 1, ref lines, maxLines);
                    sb.AppendLine($"{pad}}}");
                    break;
                default:
                    // Remaining kinds print the lowercase kind name and Value.ToString(), e.g.
                    // "u32 = 7" or "bool = True".
                    sb.AppendLine($"{pad}{nameText}{p.Kind.ToString().ToLowerInvariant()} = {p.Value}");
                    break;
            }
        }

        /// <summary>
        /// Single-line form for map keys and values, with the same hash and link rules as
        /// FormatProp; kinds that carry no Value (containers, structs, maps, optionals, None) show
        /// "{...}".
        /// </summary>
        private static string FormatInline(BinPropertyNode n, NameTable names) => n.Kind switch
        {
            BinPropKind.String => $"\"{n.Value}\"",
            BinPropKind.Hash when n.Value is ulong h => h <= 0xFFFFFFFFUL ? names.FormatBinHash((uint)h) : $"0x{h:x16}",
            BinPropKind.ObjectLink when n.Value is uint o => names.FormatBinEntry(o),
            BinPropKind.WadChunkLink when n.Value is ulong l => names.GetWadPath(l) ?? $"0x{l:x16}",
            _ => n.Value?.ToString() ?? "{...}"
        };
    }
}
