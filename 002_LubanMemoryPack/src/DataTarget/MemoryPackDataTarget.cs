/*
 * Exports one Luban table as a MemoryPack byte file. ExportTable first triggers a one-time
 * definition check, then writes records through MemoryPackDataVisitor into an in-memory buffer,
 * with a layout chosen by table mode: map tables as key-value pairs, list tables as a sequence,
 * and singleton tables as one bare bean. After flushing, the buffered bytes become the output
 * file, and the rented writer state is released whether the export succeeds or throws.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Luban.DataTarget;
using MemoryPack;

namespace Luban.MemoryPack.DataTarget;

[DataTarget("memorypack")]
public class MemoryPackDataTarget : DataTargetBase
{
    /// <summary>
    /// Runs the definition check once per target instance. Under Lazy's default thread-safe mode,
    /// an exception from the check is cached and rethrown on every later export.
    /// </summary>
    private readonly Lazy<bool> _definitionPreflight = new(ValidateCurrentDefinition);

    protected override string DefaultOutputFileExt => "memorypack";

    public override OutputFile ExportTable(global::Luban.Defs.DefTable table, List<global::Luban.Defs.Record> records)
    {
        // Read only for its side effect: the first export validates, and later ones reuse the
        // result.
        _ = _definitionPreflight.Value;

        var bytes = new ArrayBufferWriter<byte>();
        IBufferWriter<byte> bufferWriter = bytes;
        var optionalState = MemoryPackWriterOptionalStatePool.Rent(null);
        try
        {
            var writer = new MemoryPackWriter<IBufferWriter<byte>>(ref bufferWriter, optionalState);
            var context = new MemoryPackWriteContext(table.FullName);
            if (table.IsMapTable)
            {
                // Map layout is the record count followed by alternating key and value. The key is
                // taken from the record's index field, with a context naming that field for error
                // messages.
                writer.WriteCollectionHeader(records.Count);
                foreach (var record in records)
                {
                    MemoryPackDataVisitor.Ins.Apply(
                        table.KeyTType,
                        record.Data.GetField(table.IndexField.Name),
                        context.ForField(table.IndexField.Name),
                        ref writer);
                    MemoryPackDataVisitor.Ins.Apply(table.ValueTType, record.Data, context, ref writer);
                }
            }
            else if (table.IsListTable)
            {
                // Indexed list tables are refused rather than written as a plain list.
                if (table.IndexList.Count > 0)
                {
                    throw new InvalidOperationException(
                        $"MemoryPack list table '{table.FullName}' has {table.IndexList.Count} indexes; indexed list tables are unsupported");
                }

                writer.WriteCollectionHeader(records.Count);
                foreach (var record in records)
                {
                    MemoryPackDataVisitor.Ins.Apply(table.ValueTType, record.Data, context, ref writer);
                }
            }
            else if (table.IsSingletonTable)
            {
                // A singleton table is written as the bean itself with no collection header, so
                // zero records or several records cannot be represented.
                if (records.Count != 1)
                {
                    throw new InvalidOperationException(
                        $"MemoryPack one table '{table.FullName}' requires exactly one record, found {records.Count}");
                }

                MemoryPackDataVisitor.Ins.Apply(table.ValueTType, records[0].Data, context, ref writer);
            }
            else
            {
                throw new InvalidOperationException(
                    $"MemoryPack table '{table.FullName}' has unsupported mode '{table.Mode}'");
            }

            // The MemoryPack writer buffers internally. Flush pushes its pending bytes into the
            // ArrayBufferWriter; without it, WrittenSpan could be missing the tail of the data.
            writer.Flush();
            // With the default extension, an output data file named tbitem becomes
            // tbitem.memorypack.
            return CreateOutputFile(table.OutputDataFile + "." + OutputFileExt, bytes.WrittenSpan.ToArray());
        }
        finally
        {
            ((IDisposable)optionalState).Dispose();
        }
    }

    /// <summary>
    /// Reads the ambient generation context because the Lazy factory takes no arguments, so an
    /// export outside a generation run fails here.
    /// </summary>
    private static bool ValidateCurrentDefinition()
    {
        var context = GenerationContext.Current
            ?? throw new InvalidOperationException("MemoryPack data export requires an active Luban generation context");
        Luban.MemoryPack.Schema.MemoryPackDefinitionValidator.Validate(context);
        return true;
    }
}
