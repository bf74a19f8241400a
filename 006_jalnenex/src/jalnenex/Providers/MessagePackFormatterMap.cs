/*
 * Converts ProjectInfo and MainCircuitType objects to and from MessagePack, so the resolver can
 * hand these formatters out for those types. Each object is written as a positional array, not a
 * map, so a property is identified only by its place in the array. Serialize writes the elements
 * in a fixed order, and Deserialize assigns them back by their index in a switch. The two methods
 * must therefore list the properties in the same order. A null object is written as a single nil
 * and read back as null. Deserialize raises the reader's nesting depth before reading an array and
 * lowers it again when it finishes.
 */
using System;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Internal;
using jalnenex.MessagePack.Data;
using jalnenex.MessagePack.Models;

namespace jalnenex.Providers
{
    internal sealed partial class MessagePackFormatterMap : IFormatterResolver
    {
        internal sealed partial class Sequence
        {
            internal sealed partial class SequenceManagement
            {
                internal sealed partial class SequenceManagementAccess
                {
                    internal sealed partial class ProjectInfoFormatter : IMessagePackFormatter<ProjectInfo>
                    {
                        /// <summary>
                        /// Writes a ProjectInfo as a 62-element array. The element's place in the
                        /// array is its key: the first string is index 0 and SprinklerStandard is
                        /// index 61, matching cases 0 to 61 in Deserialize. Moving a line here
                        /// without moving the matching case there would make readers put values in
                        /// the wrong properties.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, ProjectInfo? value, MessagePackSerializerOptions options)
                        {
                            // A null ProjectInfo becomes one nil token with no array header, and
                            // Deserialize turns that nil back into null before it reads any
                            // header.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            // Each GetFormatterWithVerify call looks up the formatter for one
                            // member type from the resolver in the options, and it throws if that
                            // type has no formatter, so serialization can fail partway through the
                            // array.
                            var resolver = options.Resolver;
                            // The count 62 must equal the number of values written below. Counting
                            // them: eight values at indexes 0 to 7, the image at 8, then up to the
                            // last string at 61. If the header and the values disagree, the stream
                            // is malformed for any reader.
                            writer.WriteArrayHeader(62);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectName, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectType, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectAddress, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectCitytStateZip, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectNumber, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectApprovedBy, options);
                            // DateTime? goes through the nullable formatter, so a missing date
                            // still takes up its slot (index 6 here, 7 for the next line) and
                            // keeps every later index in place.
                            resolver.GetFormatterWithVerify<DateTime?>().Serialize(ref writer, value.ProjectApprovedByDate, options);
                            resolver.GetFormatterWithVerify<DateTime?>().Serialize(ref writer, value.ProjectCreatedDate, options);

                            // Index 8 is written straight to the writer as MessagePack binary,
                            // with no resolver formatter. On the read side, case 8 reads it back
                            // with ReadBytes, not through a formatter.
                            writer.Write(value.ProjectSiteMapImage);

                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectSiteMapTitle, options);
                            // Guid? values at indexes 10 and 11 each keep their slot even when
                            // empty, in the same way as the nullable dates.
                            resolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.ProjectNorthArrowId, options);
                            resolver.GetFormatterWithVerify<Guid?>().Serialize(ref writer, value.ProjectTitleBlockId, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorTitle, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorName, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorAddress, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorCityStateZip, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorPhone, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorContactName, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorContactPhone, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorLicenseNumber, options);

                            // Index 20 is written as raw binary like the site map image.
                            // Deserialize reads it back in case 20 with ReadBytes.
                            writer.Write(value.ContractorLogoImage);

                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractNumber, options);

                            // Index 22 is the third raw binary field. It sits between
                            // ContractNumber (21) and EngineerCompany (23), and that position must
                            // stay the same for the read side.
                            writer.Write(value.ClientLogoImage);

                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.EngineerCompany, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.EngineerAddress, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.EngineerCityStateZip, options);
                            // ProjectId at index 26 is the only non-nullable Guid in the array. It
                            // goes through the Guid formatter rather than the Guid? one, matching
                            // case 26 in Deserialize.
                            resolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.ProjectId, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.IndustryType, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ConstructionType, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OccupancyClassification, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectCity, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectState, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ProjectZip, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.NfpaCode, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.IfcCode, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.IbcCode, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.NecCode, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ScopeOfWork, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorCity, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorState, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.ContractorZip, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.EngineerCity, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.EngineerState, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.EngineerZip, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OwnerName, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OwnerPhone, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OwnerEmail, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OwnerAddress, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OwnerCity, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OwnerState, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OwnerZip, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.OccupancySubgroup, options);
                            // int? at index 52, with Stories at 59 also an int?. An absent value
                            // is written in its slot, so the elements after it do not shift.
                            resolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.OccupancyLoad, options);
                            // bool? values at indexes 53 and 55 follow the same slot-keeping rule
                            // as the other nullable members.
                            resolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.EnhancedLanguage, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.DesignNarrative, options);
                            resolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.DesignNarrativeIsDraft, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.IssuePhase, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.AhjName, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.Sprinklered, options);
                            resolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.Stories, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.DeferredSubmittals, options);
                            // The last value, index 61. It is the 62nd element and completes the
                            // count promised by the header.
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.SprinklerStandard, options);
                        }

                        /// <summary>
                        /// Rebuilds a ProjectInfo from an array of whatever length the stream
                        /// holds. The loop runs once per element, and the switch picks the property
                        /// by position. If the array has fewer than 62 elements, the properties
                        /// past the end keep whatever the ProjectInfo constructor gave them. For
                        /// example, a 30-element array sets indexes 0 to 29 and leaves
                        /// OccupancyClassification onward untouched.
                        /// </summary>
                        public ProjectInfo? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            // A nil in place of the array ends the read at once. No depth step is
                            // taken, so no matching decrement is needed on this path.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Raises the reader's depth and checks it against the security
                            // settings' limit before the nested values are read. It must be
                            // balanced by the Depth decrement at the end, or each ProjectInfo read
                            // would leave the depth one level higher.
                            options.Security.DepthStep(ref reader);
                            ProjectInfo? projectInfo;
                            var resolver = options.Resolver;
                            // num comes from the incoming data, not from the 62 the writer uses.
                            // Every later step is driven by this count, so older or newer streams
                            // with other lengths are still read.
                            int num = reader.ReadArrayHeader();
                            // The object is created before the loop so that any index absent from
                            // the stream leaves that property at its initial value instead of
                            // failing.
                            projectInfo = new ProjectInfo();
                            // The loop counter doubles as the property key. Each pass must consume
                            // exactly one element from the reader, or every later index would read
                            // the wrong bytes.
                            for (int i = 0; i < num; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // Case numbers here must match the order of the Serialize
                                        // calls. Index 0 is the first string written.
                                        projectInfo.ProjectName = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        projectInfo.ProjectType = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        projectInfo.ProjectAddress = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 3:
                                        projectInfo.ProjectCitytStateZip = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 4:
                                        projectInfo.ProjectNumber = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 5:
                                        projectInfo.ProjectApprovedBy = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 6:
                                        // Indexes 6 and 7 are nullable dates, read with the same
                                        // DateTime? formatter the writer used.
                                        projectInfo.ProjectApprovedByDate = resolver.GetFormatterWithVerify<DateTime?>().Deserialize(ref reader, options);
                                        break;
                                    case 7:
                                        projectInfo.ProjectCreatedDate = resolver.GetFormatterWithVerify<DateTime?>().Deserialize(ref reader, options);
                                        break;
                                    case 8:
                                        {
                                            // ReadBytes returns a nullable byte sequence. When it
                                            // has no value, the property is set to null; otherwise
                                            // the sequence is turned into the byte array stored on
                                            // the property by GetArrayFromNullableSequence.
                                            ReadOnlySequence<byte>? val = reader.ReadBytes();
                                            // The HasValue check guards the conversion call, so a
                                            // nil element never reaches the helper.
                                            projectInfo.ProjectSiteMapImage = val.HasValue ? CodeGenHelpers.GetArrayFromNullableSequence(ref val) : null;
                                            break;
                                        }
                                    case 9:
                                        projectInfo.ProjectSiteMapTitle = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 10:
                                        // Indexes 10 and 11 use the Guid? formatter, pairing with
                                        // the nullable Guid writes in Serialize.
                                        projectInfo.ProjectNorthArrowId = resolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 11:
                                        projectInfo.ProjectTitleBlockId = resolver.GetFormatterWithVerify<Guid?>().Deserialize(ref reader, options);
                                        break;
                                    case 12:
                                        projectInfo.ContractorTitle = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 13:
                                        projectInfo.ContractorName = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 14:
                                        projectInfo.ContractorAddress = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 15:
                                        projectInfo.ContractorCityStateZip = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 16:
                                        projectInfo.ContractorPhone = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 17:
                                        projectInfo.ContractorContactName = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 18:
                                        projectInfo.ContractorContactPhone = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 19:
                                        projectInfo.ContractorLicenseNumber = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 20:
                                        {
                                            // Same binary handling as case 8, for the element at
                                            // index 20.
                                            ReadOnlySequence<byte>? val = reader.ReadBytes();
                                            projectInfo.ContractorLogoImage = val.HasValue ? CodeGenHelpers.GetArrayFromNullableSequence(ref val) : null;
                                            break;
                                        }
                                    case 21:
                                        projectInfo.ContractNumber = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 22:
                                        {
                                            // Same binary handling as case 8, for the element at
                                            // index 22, which lies between two string fields.
                                            ReadOnlySequence<byte>? val = reader.ReadBytes();
                                            projectInfo.ClientLogoImage = val.HasValue ? CodeGenHelpers.GetArrayFromNullableSequence(ref val) : null;
                                            break;
                                        }
                                    case 23:
                                        projectInfo.EngineerCompany = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 24:
                                        projectInfo.EngineerAddress = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 25:
                                        projectInfo.EngineerCityStateZip = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 26:
                                        // The non-nullable Guid formatter is used here because the
                                        // writer used it for index 26.
                                        projectInfo.ProjectId = resolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 27:
                                        projectInfo.IndustryType = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 28:
                                        projectInfo.ConstructionType = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 29:
                                        projectInfo.OccupancyClassification = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 30:
                                        projectInfo.ProjectCity = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 31:
                                        projectInfo.ProjectState = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 32:
                                        projectInfo.ProjectZip = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 33:
                                        projectInfo.NfpaCode = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 34:
                                        projectInfo.IfcCode = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 35:
                                        projectInfo.IbcCode = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 36:
                                        projectInfo.NecCode = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 37:
                                        projectInfo.ScopeOfWork = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 38:
                                        projectInfo.ContractorCity = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 39:
                                        projectInfo.ContractorState = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 40:
                                        projectInfo.ContractorZip = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 41:
                                        projectInfo.EngineerCity = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 42:
                                        projectInfo.EngineerState = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 43:
                                        projectInfo.EngineerZip = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 44:
                                        projectInfo.OwnerName = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 45:
                                        projectInfo.OwnerPhone = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 46:
                                        projectInfo.OwnerEmail = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 47:
                                        projectInfo.OwnerAddress = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 48:
                                        projectInfo.OwnerCity = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 49:
                                        projectInfo.OwnerState = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 50:
                                        projectInfo.OwnerZip = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 51:
                                        projectInfo.OccupancySubgroup = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 52:
                                        // int? at index 52. The bool? at 53 and 55 and the int? at
                                        // 59 likewise mirror the formatter types Serialize used.
                                        projectInfo.OccupancyLoad = resolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    case 53:
                                        projectInfo.EnhancedLanguage = resolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 54:
                                        projectInfo.DesignNarrative = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 55:
                                        projectInfo.DesignNarrativeIsDraft = resolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        break;
                                    case 56:
                                        projectInfo.IssuePhase = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 57:
                                        projectInfo.AhjName = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 58:
                                        projectInfo.Sprinklered = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 59:
                                        projectInfo.Stories = resolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        break;
                                    case 60:
                                        projectInfo.DeferredSubmittals = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    case 61:
                                        // The last known index. A stream written with the current
                                        // Serialize ends its loop here, since num is 62.
                                        projectInfo.SprinklerStandard = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;

                                    // Indexes past 61 are stepped over with Skip, which still
                                    // moves the reader past each element, nested arrays included.
                                    // For example, with num = 64, indexes 62 and 63 are skipped
                                    // and the loop ends with the reader just after the array.
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Undoes the DepthStep taken before the loop, restoring the depth the
                            // caller had. If a read inside the loop throws, this line is not
                            // reached.
                            reader.Depth--;
                            return projectInfo;
                        }
                    }

                    /// <summary>
                    /// Writes a MainCircuitType as a two-element array, [MainCircuitTypeId,
                    /// MainCircuitTypeName], using the same positional scheme as ProjectInfo.
                    /// </summary>
                    internal sealed class MainCircuitTypeFormatter : IMessagePackFormatter<MainCircuitType?>
                    {
                        /// <summary>
                        /// Writes nil for a null value. Otherwise it writes the Guid id at index 0
                        /// and the nullable name at index 1.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, MainCircuitType? value, MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var resolver = options.Resolver;
                            // The count of 2 matches the two values written below, at indexes 0
                            // and 1.
                            writer.WriteArrayHeader(2);
                            resolver.GetFormatterWithVerify<Guid>().Serialize(ref writer, value.MainCircuitTypeId, options);
                            resolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.MainCircuitTypeName, options);
                        }

                        /// <summary>
                        /// Reads a MainCircuitType by position, accepting nil as null. The handling
                        /// of short and long arrays is the same as in the ProjectInfo reader.
                        /// </summary>
                        public MainCircuitType? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // Increments the depth with the security limit check. It is balanced
                            // by the Depth decrement after the loop.
                            options.Security.DepthStep(ref reader);
                            var resolver = options.Resolver;
                            int num = reader.ReadArrayHeader();
                            // Created before reading so absent elements keep their initial values.
                            // For example, a one-element array sets only MainCircuitTypeId.
                            MainCircuitType mainCircuitType = new MainCircuitType();
                            for (int i = 0; i < num; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // Index 0 uses the non-nullable Guid formatter, matching
                                        // the Guid written first by Serialize.
                                        mainCircuitType.MainCircuitTypeId = resolver.GetFormatterWithVerify<Guid>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        mainCircuitType.MainCircuitTypeName = resolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        // Any element beyond index 1 is skipped so that the reader
                                        // ends up positioned after the whole array.
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Returns the depth to the caller's level before the object is handed
                            // back.
                            reader.Depth--;
                            return mainCircuitType;
                        }
                    }
                }

                internal sealed partial class SequenceProjectFilesSection
                {
                    internal sealed partial class ProjectFileFormatter : IMessagePackFormatter<ProjectFile>
                    {
                    }
                }
            }
        }
    }
}
