/*
 * Serializes Luban data values into the MemoryPack wire layout by walking each value against its
 * declared schema type. Apply is the entry point and recursion hub: it routes nulls to WriteNull
 * and primitives to Write, and it hands beans, sequences and maps to helpers that write a header
 * and then call Apply again for each member or element. Declared and runtime types must agree case
 * by case, or an exception names the location held in the write context, which beans and fields
 * extend as the walk descends. Everything goes into the caller's writer, passed by ref so its
 * position advances across calls.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Luban.Utils;
using MemoryPack;

namespace Luban.MemoryPack.DataTarget;

/// <summary>
/// Holds no state, so the single shared instance exposed by Ins can serve every table export.
/// </summary>
internal sealed class MemoryPackDataVisitor
{
    public static MemoryPackDataVisitor Ins { get; } = new();

    public void Apply(
        global::Luban.Types.TType declaredType,
        global::Luban.Datas.DType? value,
        MemoryPackWriteContext context,
        ref MemoryPackWriter<IBufferWriter<byte>> writer)
    {
        // Null is handled before the type switch because a missing value has no runtime type to
        // match; WriteNull decides whether the declared type allows it.
        if (value == null)
        {
            WriteNull(declaredType, context, ref writer);
            return;
        }

        // Each case needs both the declared type and the runtime data kind to match. A DInt under
        // a declared TLong, for example, falls through to the default and throws instead of being
        // widened.
        switch (declaredType)
        {
            case Types.TBool tType when value is Datas.DBool typed:
                Write(tType, typed.Value, ref writer);
                return;
            case Types.TByte tType when value is Datas.DByte typed:
                Write(tType, typed.Value, ref writer);
                return;
            case Types.TShort tType when value is Datas.DShort typed:
                Write(tType, typed.Value, ref writer);
                return;
            case Types.TInt tType when value is Datas.DInt typed:
                Write(tType, typed.Value, ref writer);
                return;
            case Types.TLong tType when value is Datas.DLong typed:
                Write(tType, typed.Value, ref writer);
                return;
            case Types.TFloat tType when value is Datas.DFloat typed:
                Write(tType, typed.Value, ref writer);
                return;
            case Types.TDouble tType when value is Datas.DDouble typed:
                Write(tType, typed.Value, ref writer);
                return;
            case Types.TEnum tType when value is Datas.DEnum typed:
                Write(tType, typed.Value, ref writer);
                return;
            case Types.TDateTime tType when value is Datas.DDateTime typed:
                // Date-times are stored as the Unix time resolved for the current generation
                // context and passed to Write as a single unmanaged value.
                Write(tType, typed.UnixTimeOfCurrentContext(), ref writer);
                return;
            case Types.TString when value is Datas.DString typed:
                writer.WriteString(typed.Value);
                return;
            case Types.TBean tType when value is Datas.DBean typed:
                WriteBean(tType, typed, context, ref writer);
                return;
            case Types.TArray when value is Datas.DArray typed:
                // Arrays, lists and sets share one layout: a count followed by the elements, typed
                // by the declared container's element type.
                WriteSequence(((global::Luban.Types.TType)declaredType).ElementType, typed.Datas, context, ref writer);
                return;
            case Types.TList when value is Datas.DList typed:
                WriteSequence(((global::Luban.Types.TType)declaredType).ElementType, typed.Datas, context, ref writer);
                return;
            case Types.TSet when value is Datas.DSet typed:
                WriteSequence(((global::Luban.Types.TType)declaredType).ElementType, typed.Datas, context, ref writer);
                return;
            case Types.TMap tType when value is Datas.DMap typed:
                WriteMap(tType, typed, context, ref writer);
                return;
            default:
                throw new InvalidOperationException(
                    $"MemoryPack type mismatch at {context}: declared '{declaredType.TypeName}', runtime '{value.TypeName}'");
        }
    }

    private void WriteBean(
        global::Luban.Types.TBean declaredType,
        global::Luban.Datas.DBean value,
        MemoryPackWriteContext context,
        ref MemoryPackWriter<IBufferWriter<byte>> writer)
    {
        // The runtime bean may be a subtype of the declared bean, but never an unrelated type.
        var declaredBean = declaredType.DefBean;
        if (!declaredBean.IsAssignableFrom(value.ImplType))
        {
            throw new InvalidOperationException(
                $"MemoryPack bean mismatch at {context}: '{value.ImplType.FullName}' is not assignable to '{declaredBean.FullName}'");
        }

        // Only an abstract declared bean gets a union header, which carries the tag of the
        // concrete type so a reader can pick the subtype. A concrete declared bean is written
        // without one.
        if (declaredBean.IsAbstractType)
        {
            writer.WriteUnionHeader(Schema.MemoryPackUnionTagResolver.GetTag(declaredBean, value.ImplType));
        }

        // Fields and values are matched by position: value.Fields[i] must line up with
        // HierarchyFields[i]. Fields that are not exported are skipped, but the index stays
        // aligned.
        var fields = value.ImplType.HierarchyFields;
        var exportedMemberCount = value.ImplType.HierarchyExportFields.Count;
        var fieldContext = context.ForBean(value.ImplType.FullName);
        Schema.MemoryPackDefinitionValidator.ValidateObjectMemberCount(value.ImplType.FullName, exportedMemberCount);
        // The header carries the count of exported members, so it must match how many fields pass
        // NeedExport below. The checked cast throws an OverflowException if the count exceeds 255.
        writer.WriteObjectHeader(checked((byte)exportedMemberCount));
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            if (field.NeedExport())
            {
                // Each field recurses with a context naming its bean and field, so a mismatch deep
                // inside a value reports its path.
                Apply(field.CType, value.Fields[i], fieldContext.ForField(field.Name), ref writer);
            }
        }
    }

    private void WriteMap(
        global::Luban.Types.TMap declaredType,
        global::Luban.Datas.DMap value,
        MemoryPackWriteContext context,
        ref MemoryPackWriter<IBufferWriter<byte>> writer)
    {
        // Maps write the entry count and then alternate key and value. Both use the map's own
        // context, so errors inside an entry do not name the key.
        writer.WriteCollectionHeader(value.DataMap.Count);
        foreach (var (key, mapValue) in value.DataMap)
        {
            Apply(declaredType.KeyType, key, context, ref writer);
            Apply(declaredType.ValueType, mapValue, context, ref writer);
        }
    }

    private void WriteSequence(
        global::Luban.Types.TType elementType,
        IReadOnlyList<global::Luban.Datas.DType> values,
        MemoryPackWriteContext context,
        ref MemoryPackWriter<IBufferWriter<byte>> writer)
    {
        // Elements are written in list order without per-element context, so an error reports only
        // the container's location.
        writer.WriteCollectionHeader(values.Count);
        for (var i = 0; i < values.Count; i++)
        {
            Apply(elementType, values[i], context, ref writer);
        }
    }

    private static void WriteNull(
        global::Luban.Types.TType declaredType,
        MemoryPackWriteContext context,
        ref MemoryPackWriter<IBufferWriter<byte>> writer)
    {
        // Nullability is checked first, so a null under any non-nullable type throws whatever kind
        // that type is.
        if (!declaredType.IsNullable)
        {
            throw new InvalidOperationException(
                $"MemoryPack null at {context}: declared type '{declaredType.TypeName}' is non-nullable");
        }

        // Each nullable primitive writes an empty Nullable of the same underlying type that Write
        // uses for present values, so the slot has the same shape either way.
        switch (declaredType)
        {
            case Types.TBool:
                WriteNullable<bool>(null, ref writer);
                return;
            case Types.TByte:
                WriteNullable<byte>(null, ref writer);
                return;
            case Types.TShort:
                WriteNullable<short>(null, ref writer);
                return;
            case Types.TInt:
                WriteNullable<int>(null, ref writer);
                return;
            case Types.TLong:
                WriteNullable<long>(null, ref writer);
                return;
            case Types.TFloat:
                WriteNullable<float>(null, ref writer);
                return;
            case Types.TDouble:
                WriteNullable<double>(null, ref writer);
                return;
            case Types.TEnum:
                // Enums take the int layout and date-times the long layout here, so these must
                // stay in step with the value types that Apply passes to Write.
                WriteNullable<int>(null, ref writer);
                return;
            case Types.TDateTime:
                WriteNullable<long>(null, ref writer);
                return;
            case Types.TString:
                writer.WriteString(null);
                return;
            // Beans mirror WriteBean: an abstract declared bean writes a null union header, and a
            // concrete one writes a null object header.
            case Types.TBean tType:
                if (tType.DefBean.IsAbstractType)
                {
                    writer.WriteNullUnionHeader();
                }
                else
                {
                    writer.WriteNullObjectHeader();
                }
                return;
            // Arrays, lists, sets and maps reach this point only when declared nullable, and they
            // are rejected here.
            default:
                throw new InvalidOperationException($"MemoryPack nullable collection is not supported at {context}");
        }
    }

    private static void Write<T>(global::Luban.Types.TType declaredType, T value, ref MemoryPackWriter<IBufferWriter<byte>> writer)
        where T : unmanaged
    {
        // A nullable declared type changes the layout even for a present value. T is wrapped into
        // T?, so a nullable int 5 is written as the whole Nullable<int> struct, flag plus value,
        // rather than as a bare four-byte int.
        if (declaredType.IsNullable)
        {
            WriteNullable<T>(value, ref writer);
            return;
        }

        writer.WriteUnmanaged(ref value);
    }

    private static void WriteNullable<T>(T? value, ref MemoryPackWriter<IBufferWriter<byte>> writer)
        where T : unmanaged
    {
        // The whole Nullable<T> struct is copied as raw bytes, so present and missing values take
        // this same path and produce the same shape.
        writer.DangerousWriteUnmanaged(ref value);
    }
}
