/*
 * Describes a parsed property tree: object nodes carry class and path hashes plus their
 * properties, and property nodes nest through Children or through key/value pairs in MapItems,
 * with any leaf value boxed in Value.
 */
namespace RuneterraVault.Core.LoL;

public sealed class BinPropertyNode
{
    public uint NameHash { get; init; }
    public BinPropKind Kind { get; init; }
    public object? Value { get; init; }
    public uint ClassHash { get; init; }
    public List<BinPropertyNode> Children { get; init; } = new();
    public List<(BinPropertyNode Key, BinPropertyNode Value)> MapItems { get; init; } = new();
}

public sealed class BinObjectNode
{
    public uint ClassHash { get; init; }
    public uint PathHash { get; init; }
    public List<BinPropertyNode> Properties { get; init; } = new();
}
