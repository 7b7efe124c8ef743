// Stand-in for Luban: a type mapper read from a <mapper target codeTarget> element of an enum or bean.
namespace Luban.RawDefs;

/// <summary>
/// Maps an enum or bean to an existing type for some targets and code targets.
/// </summary>
public sealed record TypeMapper(string Target, string CodeTarget);
