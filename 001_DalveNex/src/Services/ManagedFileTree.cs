using System.Text.Json;
using ClosedXML.Excel;
using DalveNex.Infrastructure;
using DalveNex.Models;
using Luban.Datas;
using Luban.DataTarget;
using Luban.DataVisitors;
using Luban.Defs;
using Luban.L10N;
using Luban.RawDefs;
using Luban.Schema;
using Luban.TypeVisitors;
namespace DalveNex.Services;
/// <summary>
/// Record equality compares all three paths, so identical trees match by value.
/// </summary>
internal sealed record ManagedFileTree(string StagedRoot, string DestinationRoot, string Extension);
