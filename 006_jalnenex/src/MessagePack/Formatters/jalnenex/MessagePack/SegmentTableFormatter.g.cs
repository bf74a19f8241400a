#pragma warning disable 219
#pragma warning disable 168
namespace MessagePack.Formatters.jalnenex.MessagePack
{
    using System;
    using MessagePack;

    public sealed partial class SegmentTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SegmentTable>
    {
        public SegmentTableFormatter()
        {
        }

        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.SegmentTable value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(26);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SegmentId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsMissing, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsErased, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsVirtual, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle1, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle2, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.DrawingId1, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.DrawingId2, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.HideLabel, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.LabelId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.Length, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.StartPointX, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.StartPointY, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.EndPointX, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<decimal>>().Serialize(ref writer, value.EndPointY, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Label, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.Guid>>().Serialize(ref writer, value.ConduitId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowFill, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowWireFill, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowConductorCount, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowLength, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsLocked, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.ShowConduitId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.LabelOverride, options);
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
