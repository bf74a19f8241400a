#pragma warning disable 219
#pragma warning disable 168
namespace MessagePack.Formatters.jalnenex.MessagePack
{
    using System;
    using MessagePack;

    public sealed class CircuitTemplateDeviceFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.CircuitTemplateDevice>
    {
        public CircuitTemplateDeviceFormatter()
        {
        }

        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.CircuitTemplateDevice value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateDeviceId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.CircuitTemplateGroupId, options);
        }

        public global::jalnenex.MessagePack.Models.CircuitTemplateDevice Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            var ____result = new global::jalnenex.MessagePack.Models.CircuitTemplateDevice();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.CircuitTemplateDeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        ____result.DeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        ____result.CircuitTemplateGroupId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
