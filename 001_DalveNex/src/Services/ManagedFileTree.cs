using System.Text.Json;
using ClosedXML.Excel;
using Luban.Datas;
using Luban.DataTarget;
using Luban.Defs;
using Luban.RawDefs;
using Luban.Schema;
using Luban.TypeVisitors;
namespace DalveNex.Services;
/// <summary>
/// Record equality compares all three paths, so identical trees match by value.
/// </summary>
internal sealed record ManagedFileTree(string StagedRoot, string DestinationRoot, string Extension);

/// <summary>
/// A file found under a managed root; RelativePath uses '/' separators.
/// </summary>
internal sealed record ManagedFile(string FullPath, string RelativePath);
