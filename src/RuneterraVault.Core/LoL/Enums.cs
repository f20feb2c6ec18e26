/*
 * Defines two small enums: the one-byte type tags that mark BIN property values, with a second
 * range of kinds starting at 128, and the three ways extracted audio can be written out.
 */
namespace RuneterraVault.Core.LoL;

/// <summary>BIN 属性值的类型标记。</summary>
public enum BinPropKind : byte
{
    None = 0,
    Bool = 1,
    I8 = 2,
    U8 = 3,
    I16 = 4,
    U16 = 5,
    I32 = 6,
    U32 = 7,
    I64 = 8,
    U64 = 9,
    F32 = 10,
    Vec2 = 11,
    Vec3 = 12,
    Vec4 = 13,
    Mat44 = 14,
    Color = 15,
    String = 16,
    Hash = 17,
    WadChunkLink = 18,
    Container = 128,
    UnorderedContainer = 129,
    Struct = 130,
    Embedded = 131,
    ObjectLink = 132,
    Optional = 133,
    Map = 134,
    BitBool = 135,
}

/// <summary>导出音频格式：保留 Wwise 媒体字节（wem）或转码为 Wav / Mp3。</summary>
public enum AudioOutputFormat
{
    KeepWem,
    Wav,
    Mp3,
}
