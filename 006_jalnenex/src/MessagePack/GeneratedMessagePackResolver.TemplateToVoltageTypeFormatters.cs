/*
 * Four MessagePack formatters that write and read Template, TemplateDevice, TemplateFile and
 * VoltageType objects as positional arrays rather than keyed maps. Each Serialize writes nil for a
 * null object. Otherwise it writes an array header holding the member count, then each member in a
 * fixed index order, mostly through formatters taken from options.Resolver. Each Deserialize
 * mirrors this: nil gives null. Otherwise it raises the reader's depth counter, reads the array
 * length and fills a new object by index. It skips elements past the known ones, then lowers the
 * depth again. The write order must match the case numbers on the read side, because nothing but
 * position ties an element to a property.
 */
using System;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace MessagePack {
  using System.Runtime.CompilerServices;

  internal partial class GeneratedMessagePackResolver : IFormatterResolver {
    internal partial class jalnenex {
      internal partial class MessagePack {
        internal partial class Models {
          /// <summary>
          /// Template travels as a two-element array: TemplateId (Guid) at index 0 and TemplateName
          /// (string) at index 1.
          /// </summary>
          internal sealed class TemplateFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.Template> {
            public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.Template value, MessagePackSerializerOptions options)
            {
              if (value == null)
              {
                writer.WriteNil();
                return;
              }

              IFormatterResolver formatterResolver = options.Resolver;
              // The header count must equal the number of values written after it; a reader uses
              // it to know how many elements belong to this object.
              writer.WriteArrayHeader(2);
              formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.TemplateId, options);
              formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TemplateName, options);
            }

            public global::jalnenex.MessagePack.Models.Template Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
              if (reader.TryReadNil())
              {
                return null;
              }

              // DepthStep raises the reader's nesting depth and throws once the configured
              // security limit is passed; the matching Depth-- before the return gives the level
              // back, so sibling objects don't pile up depth.
              options.Security.DepthStep(ref reader);
              IFormatterResolver formatterResolver = options.Resolver;
              // The loop is driven by the length found in the data, not by the two members
              // written. A one-element payload leaves TemplateName at whatever the constructor
              // set, and a four-element payload sends indexes 2 and 3 to the default branch.
              int length = reader.ReadArrayHeader();
              global::jalnenex.MessagePack.Models.Template result = new global::jalnenex.MessagePack.Models.Template();

              for (int i = 0; i < length; i++)
              {
                switch (i)
                {
                  case 0:
                    {
                      result.TemplateId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                      // continue moves straight to the next index; only unknown indexes fall
                      // through to the skip below.
                      continue;
                    }
                  case 1:
                    {
                      result.TemplateName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      continue;
                    }
                  default:
                    {
                      // Skip consumes one whole element, including any nested arrays or maps, so
                      // the reader stays aligned on the next element even when the value is never
                      // used.
                      reader.Skip();
                      break;
                    }
                }
              }

              reader.Depth--;
              return result;
            }
          }

          /// <summary>
          /// TemplateDevice is three Guids in the order TemplateDeviceId, DeviceId, TemplateId.
          /// Because all three share one type, swapping two lines here or in Deserialize would
          /// still compile and run, but the ids would land in the wrong properties.
          /// </summary>
          internal sealed class TemplateDeviceFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.TemplateDevice> {
            public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.TemplateDevice value, MessagePackSerializerOptions options)
            {
              if (value == null)
              {
                writer.WriteNil();
                return;
              }

              IFormatterResolver formatterResolver = options.Resolver;
              writer.WriteArrayHeader(3);
              formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.TemplateDeviceId, options);
              formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DeviceId, options);
              formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.TemplateId, options);
            }

            public global::jalnenex.MessagePack.Models.TemplateDevice Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
              if (reader.TryReadNil())
              {
                return null;
              }

              options.Security.DepthStep(ref reader);
              IFormatterResolver formatterResolver = options.Resolver;
              // Length comes from the payload. With two elements TemplateId is not read and keeps
              // the constructor's value; with three, each Guid maps to the case of the same
              // number.
              int length = reader.ReadArrayHeader();
              global::jalnenex.MessagePack.Models.TemplateDevice result = new global::jalnenex.MessagePack.Models.TemplateDevice();

              for (int i = 0; i < length; i++)
              {
                switch (i)
                {
                  case 0:
                    {
                      result.TemplateDeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                      continue;
                    }
                  case 1:
                    {
                      result.DeviceId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                      continue;
                    }
                  case 2:
                    {
                      result.TemplateId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                      continue;
                    }
                  default:
                    {
                      reader.Skip();
                      break;
                    }
                }
              }

              reader.Depth--;
              return result;
            }
          }

          /// <summary>
          /// TemplateFile is a six-element array: two Guids, the file name, the raw file bytes at
          /// index 3, then extension and subdirectory name.
          /// </summary>
          internal sealed class TemplateFileFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.TemplateFile> {
            public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.TemplateFile value, MessagePackSerializerOptions options)
            {
              if (value == null)
              {
                writer.WriteNil();
                return;
              }

              IFormatterResolver formatterResolver = options.Resolver;
              writer.WriteArrayHeader(6);
              formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.TemplateFileId, options);
              formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.TemplateId, options);
              formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FileName, options);
              // The byte array is written directly as a MessagePack binary value rather than
              // through a resolver formatter, so index 3 on the wire is a bin element; a null
              // array is written as nil.
              writer.Write(value.FileBytes);
              formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FileExtension, options);
              formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SubDirectoryName, options);
            }

            public global::jalnenex.MessagePack.Models.TemplateFile Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
              if (reader.TryReadNil())
              {
                return null;
              }

              options.Security.DepthStep(ref reader);
              IFormatterResolver formatterResolver = options.Resolver;
              int length = reader.ReadArrayHeader();
              global::jalnenex.MessagePack.Models.TemplateFile result = new global::jalnenex.MessagePack.Models.TemplateFile();

              for (int i = 0; i < length; i++)
              {
                switch (i)
                {
                  case 0:
                    {
                      result.TemplateFileId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                      continue;
                    }
                  case 1:
                    {
                      result.TemplateId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                      continue;
                    }
                  case 2:
                    {
                      result.FileName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      continue;
                    }
                  case 3:
                    {
                      // ReadBytes yields no sequence for a nil element, and the helper turns that
                      // into a null array; otherwise the bytes are copied into a new array that
                      // the object owns, not a view into the reader's buffer.
                      result.FileBytes = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                      continue;
                    }
                  case 4:
                    {
                      result.FileExtension = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      continue;
                    }
                  case 5:
                    {
                      result.SubDirectoryName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      continue;
                    }
                  default:
                    {
                      reader.Skip();
                      break;
                    }
                }
              }

              // Reached only after all length elements were consumed, so the depth taken by
              // DepthStep is released exactly once per object.
              reader.Depth--;
              return result;
            }
          }

          /// <summary>
          /// VoltageType is a three-element array: a nullable int id at index 0, the string
          /// VoltageType1 at index 1 and a Guid at index 2.
          /// </summary>
          internal sealed class VoltageTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.VoltageType> {
            public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.VoltageType value, MessagePackSerializerOptions options)
            {
              if (value == null)
              {
                writer.WriteNil();
                return;
              }

              IFormatterResolver formatterResolver = options.Resolver;
              writer.WriteArrayHeader(3);
              // The Nullable<int> formatter writes nil when there is no value, so index 0 may be
              // either an integer or nil on the wire.
              formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.VoltageTypeId, options);
              formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.VoltageType1, options);
              formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.VoltageTypeGuid, options);
            }

            public global::jalnenex.MessagePack.Models.VoltageType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
              if (reader.TryReadNil())
              {
                return null;
              }

              options.Security.DepthStep(ref reader);
              IFormatterResolver formatterResolver = options.Resolver;
              // The array length read here decides how many of the three members are filled;
              // missing trailing elements leave constructor defaults in place.
              int length = reader.ReadArrayHeader();
              global::jalnenex.MessagePack.Models.VoltageType result = new global::jalnenex.MessagePack.Models.VoltageType();

              for (int i = 0; i < length; i++)
              {
                switch (i)
                {
                  case 0:
                    {
                      // A nil element comes back as a null VoltageTypeId rather than 0, preserving
                      // the distinction made when it was written.
                      result.VoltageTypeId = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                      continue;
                    }
                  case 1:
                    {
                      result.VoltageType1 = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      continue;
                    }
                  case 2:
                    {
                      result.VoltageTypeGuid = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                      continue;
                    }
                  default:
                    {
                      // Any element past index 2 is consumed and dropped, so a payload with extra
                      // trailing members still deserializes the first three.
                      reader.Skip();
                      break;
                    }
                }
              }

              reader.Depth--;
              return result;
            }
          }
        }
      }
    }
  }
}
