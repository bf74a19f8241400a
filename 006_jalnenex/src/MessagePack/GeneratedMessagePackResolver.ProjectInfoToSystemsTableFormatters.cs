/*
 * Converts six record types to and from MessagePack arrays in which each property sits at a fixed
 * position: ProjectInfo, ProjectRevision, SegmentCircuits, SegmentTable, SegmentType and
 * SystemsTable. Each Serialize writes nil for a null object. Otherwise it writes an array header
 * and then one value per slot, in index order, mostly through formatters taken from the options'
 * resolver. Each Deserialize mirrors this: nil gives null, and any other value raises the reader's
 * depth, reads the array header, dispatches each element by its position through a switch, skips
 * positions it does not know, and lowers the depth again before returning. The order of writes in
 * each Serialize and the case numbers in the matching Deserialize form the stored layout, so the
 * two must change together.
 */
#pragma warning disable 168, 219, 414, 618, 612, 162
#pragma warning disable RCS1036
// ReSharper disable RedundantUsingDirective
namespace MessagePack
{
    using System;
    using System.Buffers;
    using MessagePack;

    internal partial class GeneratedMessagePackResolver : IFormatterResolver
    {
        internal partial class jalnenex
        {
            internal partial class MessagePack
            {
                internal partial class Models
                {
                    // jalnenex.MessagePack.Models.ProjectInfo
                    internal sealed partial class ProjectInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ProjectInfo>
                    {
                        /// <summary>
                        /// Reads a ProjectInfo stored as a positional array in which each field's
                        /// index is fixed. Renumbering or reordering the cases breaks every
                        /// existing file. New fields may only be appended at index 62 or later.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.ProjectInfo Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil token stands for a null record. It is consumed here, before
                            // DepthStep, so this path must not decrement reader.Depth.
                            if (reader.TryReadNil())
                            {
                                // Returning here leaves the reader just past the single nil token.
                                // An enclosing array or map therefore counts this record as
                                // exactly one consumed value, the same as a full record.
                                return null;
                            }

                            // DepthStep raises the reader's nesting depth and throws once the
                            // options' security limit is exceeded. This guards against deeply
                            // nested input. Every path that passes this line must reach the
                            // matching reader.Depth-- before returning.
                            options.Security.DepthStep(ref reader);
                            // The resolver is read once and reused for every field. Each
                            // GetFormatterWithVerify call below asks it for the formatter of one
                            // type and throws if none is registered, so a resolver without string,
                            // Guid, DateTime or nullable formatters fails at the first field of
                            // that type.
                            var formatterResolver = options.Resolver;
                            // ReadArrayHeader throws if the next token is not an array, so a
                            // record stored as a map cannot be read here. The count it returns
                            // drives the loop. For example, an empty array gives length 0: the
                            // loop never runs and every property of the result comes out at its
                            // default.
                            var length = reader.ReadArrayHeader();
                            // Each field is first collected into a local that starts at its type's
                            // default, and the result object is filled from these locals
                            // afterwards. Any slot the array never reaches therefore ends up as
                            // the default on the result.
                            var __ProjectName__ = default(string);
                            var __ProjectType__ = default(string);
                            var __ProjectAddress__ = default(string);
                            var __ProjectCitytStateZip__ = default(string);
                            var __ProjectNumber__ = default(string);
                            var __ProjectApprovedBy__ = default(string);
                            // Both date locals are nullable, so an absent or nil date stays null
                            // instead of turning into a DateTime value.
                            var __ProjectApprovedByDate__ = default(global::System.DateTime?);
                            var __ProjectCreatedDate__ = default(global::System.DateTime?);
                            // The three image locals hold byte arrays. They are filled through the
                            // byte helper in the loop rather than through the resolver.
                            var __ProjectSiteMapImage__ = default(byte[]);
                            var __ProjectSiteMapTitle__ = default(string);
                            // The north arrow and title block identifiers are nullable Guids, so
                            // nil and an absent slot both leave them null.
                            var __ProjectNorthArrowId__ = default(global::System.Guid?);
                            var __ProjectTitleBlockId__ = default(global::System.Guid?);
                            var __ContractorTitle__ = default(string);
                            var __ContractorName__ = default(string);
                            var __ContractorAddress__ = default(string);
                            var __ContractorCityStateZip__ = default(string);
                            var __ContractorPhone__ = default(string);
                            var __ContractorContactName__ = default(string);
                            var __ContractorContactPhone__ = default(string);
                            var __ContractorLicenseNumber__ = default(string);
                            var __ContractorLogoImage__ = default(byte[]);
                            var __ContractNumber__ = default(string);
                            var __ClientLogoImage__ = default(byte[]);
                            var __EngineerCompany__ = default(string);
                            var __EngineerAddress__ = default(string);
                            var __EngineerCityStateZip__ = default(string);
                            // ProjectId is the only non-nullable value in this record. If the
                            // array has 26 or fewer elements, index 26 is never read and ProjectId
                            // stays Guid.Empty rather than null.
                            var __ProjectId__ = default(global::System.Guid);
                            // IndustryType, read at index 27, is the first field after ProjectId.
                            // An array of 27 elements fills ProjectId but leaves this local and
                            // every later one null.
                            var __IndustryType__ = default(string);
                            var __ConstructionType__ = default(string);
                            var __OccupancyClassification__ = default(string);
                            // ProjectCity, ProjectState and ProjectZip are separate slots from the
                            // combined ProjectCitytStateZip at index 3. Both forms are read
                            // independently, and neither is derived from the other here.
                            var __ProjectCity__ = default(string);
                            var __ProjectState__ = default(string);
                            var __ProjectZip__ = default(string);
                            var __NfpaCode__ = default(string);
                            var __IfcCode__ = default(string);
                            var __IbcCode__ = default(string);
                            var __NecCode__ = default(string);
                            var __ScopeOfWork__ = default(string);
                            // The contractor's split city, state and zip fields follow the same
                            // pattern, alongside ContractorCityStateZip at index 15.
                            var __ContractorCity__ = default(string);
                            var __ContractorState__ = default(string);
                            var __ContractorZip__ = default(string);
                            // The engineer's split address fields sit at 41 to 43, alongside
                            // EngineerCityStateZip at index 25.
                            var __EngineerCity__ = default(string);
                            var __EngineerState__ = default(string);
                            var __EngineerZip__ = default(string);
                            // The owner block occupies indexes 44 through 50. It has only split
                            // address fields and no combined city-state-zip slot.
                            var __OwnerName__ = default(string);
                            var __OwnerPhone__ = default(string);
                            var __OwnerEmail__ = default(string);
                            var __OwnerAddress__ = default(string);
                            var __OwnerCity__ = default(string);
                            var __OwnerState__ = default(string);
                            var __OwnerZip__ = default(string);
                            var __OccupancySubgroup__ = default(string);
                            // OccupancyLoad is nullable, so a stored nil stays null instead of
                            // becoming 0.
                            var __OccupancyLoad__ = default(int?);
                            // EnhancedLanguage and DesignNarrativeIsDraft are nullable bools. A
                            // stored nil or an absent slot gives null, which stays distinct from a
                            // stored false.
                            var __EnhancedLanguage__ = default(bool?);
                            var __DesignNarrative__ = default(string);
                            var __DesignNarrativeIsDraft__ = default(bool?);
                            var __IssuePhase__ = default(string);
                            var __AhjName__ = default(string);
                            var __Sprinklered__ = default(string);
                            // Stories is declared as int?, the same type as OccupancyLoad, so both
                            // read integers through the same nullable int formatter.
                            var __Stories__ = default(int?);
                            var __DeferredSubmittals__ = default(string);
                            // SprinklerStandard is the last known field, at index 61. An array of
                            // exactly 62 elements fills every local and never reaches the default
                            // branch.
                            var __SprinklerStandard__ = default(string);

                            // The loop is bounded by the array length stored in the data, not by
                            // the number of known fields. A shorter array from an older writer
                            // stops early and leaves later locals at their defaults. For example,
                            // a 30-element array fills indexes 0 through 29 and leaves ProjectCity
                            // through DesignNarrativeIsDraft null. A longer array reaches the
                            // default branch for each extra element.
                            for (int i = 0; i < length; i++)
                            {
                                // Each case reads exactly one MessagePack value and then continues
                                // to the next index. If a case consumed zero values or two, every
                                // later field would be read from the wrong position.
                                switch (i)
                                {
                                    // Index 0 holds the project name. The string formatter accepts
                                    // nil and returns null for it, so a stored nil and a missing
                                    // slot look the same on the result.
                                    case 0:
                                        // A non-string token at this slot makes the string
                                        // formatter throw, and the whole record fails to load.
                                        __ProjectName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        __ProjectType__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        __ProjectAddress__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        __ProjectCitytStateZip__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        __ProjectNumber__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 5:
                                        // ProjectApprovedBy is a plain string. Its companion date
                                        // is read separately at index 6.
                                        __ProjectApprovedBy__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 6:
                                        // The nullable DateTime formatter accepts nil. Any non-nil
                                        // value must be in the form the DateTime formatter from
                                        // the configured resolver can read.
                                        __ProjectApprovedByDate__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime?>().Deserialize(ref reader, options);
                                        continue;
                                    case 7:
                                        // ProjectCreatedDate follows the same nullable DateTime
                                        // rules as the approval date above it.
                                        __ProjectCreatedDate__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime?>().Deserialize(ref reader, options);
                                        continue;
                                    case 8:
                                        // ReadBytes returns a null sequence when the stored value
                                        // is nil. The helper turns that into a null array and
                                        // otherwise copies the bytes into a new byte[]. A missing
                                        // image therefore loads as null, not as an empty array.
                                        __ProjectSiteMapImage__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                        continue;
                                    case 9:
                                        __ProjectSiteMapTitle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 10:
                                        // The nullable Guid formatter accepts nil and returns
                                        // null. Any other token is handed to the Guid formatter
                                        // from the resolver.
                                        __ProjectNorthArrowId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 11:
                                        __ProjectTitleBlockId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 12:
                                        // Indexes 12 through 22 hold the contractor and contract
                                        // data, interleaved with two images at 20 and 22.
                                        __ContractorTitle__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 13:
                                        __ContractorName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 14:
                                        __ContractorAddress__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 15:
                                        __ContractorCityStateZip__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 16:
                                        __ContractorPhone__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 17:
                                        __ContractorContactName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 18:
                                        // ContractorContactPhone, at index 18, follows
                                        // ContractorContactName at index 17. The two are separate
                                        // slots, and swapping their cases would swap the stored
                                        // values.
                                        __ContractorContactPhone__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 19:
                                        __ContractorLicenseNumber__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 20:
                                        // The same nil-to-null rule as the site map image applies
                                        // to the contractor logo.
                                        __ContractorLogoImage__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                        continue;
                                    case 21:
                                        // ContractNumber at index 21 sits between the two logo
                                        // images, so the byte cases at 20 and 22 must not be
                                        // merged or reordered around it.
                                        __ContractNumber__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 22:
                                        // The same nil-to-null rule applies to the client logo.
                                        __ClientLogoImage__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                        continue;
                                    case 23:
                                        // Indexes 23 through 25 hold the engineer's company and
                                        // combined address. The split engineer fields come much
                                        // later, at 41 to 43.
                                        __EngineerCompany__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 24:
                                        __EngineerAddress__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 25:
                                        __EngineerCityStateZip__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 26:
                                        // Unlike the nullable identifiers above, ProjectId goes
                                        // through the non-nullable Guid formatter. Its result is
                                        // assigned directly, and the local has no null state.
                                        __ProjectId__ = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 27:
                                        // Indexes 27 through 29 carry the industry, construction
                                        // and occupancy classification strings.
                                        __IndustryType__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 28:
                                        __ConstructionType__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 29:
                                        __OccupancyClassification__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 30:
                                        __ProjectCity__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 31:
                                        __ProjectState__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 32:
                                        __ProjectZip__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 33:
                                        // Indexes 33 through 36 hold four code strings. Each is
                                        // read and assigned independently.
                                        __NfpaCode__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 34:
                                        __IfcCode__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 35:
                                        __IbcCode__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 36:
                                        __NecCode__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 37:
                                        // ScopeOfWork at index 37 is a single string with no
                                        // special handling.
                                        __ScopeOfWork__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 38:
                                        __ContractorCity__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 39:
                                        __ContractorState__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 40:
                                        __ContractorZip__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 41:
                                        __EngineerCity__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 42:
                                        __EngineerState__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 43:
                                        __EngineerZip__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 44:
                                        // The owner fields from 44 to 50 are all strings, so a nil
                                        // in any of them yields null.
                                        __OwnerName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 45:
                                        __OwnerPhone__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 46:
                                        __OwnerEmail__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 47:
                                        __OwnerAddress__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 48:
                                        __OwnerCity__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 49:
                                        __OwnerState__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 50:
                                        __OwnerZip__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 51:
                                        // OccupancySubgroup at index 51 is a string, while the
                                        // OccupancyLoad that follows it is numeric.
                                        __OccupancySubgroup__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 52:
                                        // The nullable int formatter returns null for nil. Any
                                        // other token must be an integer the int formatter can
                                        // read.
                                        __OccupancyLoad__ = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                                        continue;
                                    case 53:
                                        // EnhancedLanguage takes nil as null and otherwise needs a
                                        // boolean token.
                                        __EnhancedLanguage__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 54:
                                        // DesignNarrative at index 54 precedes its draft flag at
                                        // index 55. The text and the flag are stored in separate
                                        // slots.
                                        __DesignNarrative__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 55:
                                        __DesignNarrativeIsDraft__ = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 56:
                                        // Indexes 56 to 58 hold the issue phase, the AHJ name and
                                        // the sprinklered value. Sprinklered is stored as a
                                        // string, not a bool.
                                        __IssuePhase__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 57:
                                        __AhjName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 58:
                                        __Sprinklered__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 59:
                                        // Stories is declared as Nullable<int>, which is the same
                                        // type as int?, so it behaves exactly like OccupancyLoad
                                        // at index 52.
                                        __Stories__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                                        continue;
                                    case 60:
                                        __DeferredSubmittals__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 61:
                                        // This is the highest index this reader assigns. A new
                                        // field appended by a writer would need a case 62 here and
                                        // a local above.
                                        __SprinklerStandard__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    // Indexes past 61 come from a writer that knows more fields
                                    // than this reader does. Each extra value is skipped whole,
                                    // nested arrays or maps included, so the reader stays aligned
                                    // and the record still loads.
                                    default:
                                        // Skip advances past one complete value, whatever its
                                        // type. Without this call, the next iteration would read
                                        // the unknown value's bytes as the next field.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // The object is built only after the whole array has been consumed. If
                            // any element fails to read, no partially filled ProjectInfo is
                            // returned.
                            var ____result = new global::jalnenex.MessagePack.Models.ProjectInfo();
                            // Every property is assigned from its local, including those whose
                            // slot was never read. For a 30-element array, ProjectCity and
                            // everything after it are set to null here, overwriting any value the
                            // constructor gave them.
                            ____result.ProjectName = __ProjectName__;
                            ____result.ProjectType = __ProjectType__;
                            ____result.ProjectAddress = __ProjectAddress__;
                            ____result.ProjectCitytStateZip = __ProjectCitytStateZip__;
                            ____result.ProjectNumber = __ProjectNumber__;
                            ____result.ProjectApprovedBy = __ProjectApprovedBy__;
                            ____result.ProjectApprovedByDate = __ProjectApprovedByDate__;
                            ____result.ProjectCreatedDate = __ProjectCreatedDate__;
                            // The image properties receive the arrays built by the byte helper, or
                            // null when the slot held nil or was absent.
                            ____result.ProjectSiteMapImage = __ProjectSiteMapImage__;
                            ____result.ProjectSiteMapTitle = __ProjectSiteMapTitle__;
                            ____result.ProjectNorthArrowId = __ProjectNorthArrowId__;
                            ____result.ProjectTitleBlockId = __ProjectTitleBlockId__;
                            ____result.ContractorTitle = __ContractorTitle__;
                            ____result.ContractorName = __ContractorName__;
                            ____result.ContractorAddress = __ContractorAddress__;
                            ____result.ContractorCityStateZip = __ContractorCityStateZip__;
                            ____result.ContractorPhone = __ContractorPhone__;
                            ____result.ContractorContactName = __ContractorContactName__;
                            ____result.ContractorContactPhone = __ContractorContactPhone__;
                            ____result.ContractorLicenseNumber = __ContractorLicenseNumber__;
                            ____result.ContractorLogoImage = __ContractorLogoImage__;
                            ____result.ContractNumber = __ContractNumber__;
                            ____result.ClientLogoImage = __ClientLogoImage__;
                            ____result.EngineerCompany = __EngineerCompany__;
                            ____result.EngineerAddress = __EngineerAddress__;
                            ____result.EngineerCityStateZip = __EngineerCityStateZip__;
                            // ProjectId is overwritten even when index 26 was never read. The
                            // local's default then replaces whatever the constructor assigned.
                            ____result.ProjectId = __ProjectId__;
                            ____result.IndustryType = __IndustryType__;
                            ____result.ConstructionType = __ConstructionType__;
                            ____result.OccupancyClassification = __OccupancyClassification__;
                            ____result.ProjectCity = __ProjectCity__;
                            ____result.ProjectState = __ProjectState__;
                            ____result.ProjectZip = __ProjectZip__;
                            ____result.NfpaCode = __NfpaCode__;
                            ____result.IfcCode = __IfcCode__;
                            ____result.IbcCode = __IbcCode__;
                            ____result.NecCode = __NecCode__;
                            ____result.ScopeOfWork = __ScopeOfWork__;
                            ____result.ContractorCity = __ContractorCity__;
                            ____result.ContractorState = __ContractorState__;
                            ____result.ContractorZip = __ContractorZip__;
                            ____result.EngineerCity = __EngineerCity__;
                            ____result.EngineerState = __EngineerState__;
                            ____result.EngineerZip = __EngineerZip__;
                            ____result.OwnerName = __OwnerName__;
                            ____result.OwnerPhone = __OwnerPhone__;
                            ____result.OwnerEmail = __OwnerEmail__;
                            ____result.OwnerAddress = __OwnerAddress__;
                            ____result.OwnerCity = __OwnerCity__;
                            ____result.OwnerState = __OwnerState__;
                            ____result.OwnerZip = __OwnerZip__;
                            ____result.OccupancySubgroup = __OccupancySubgroup__;
                            // OccupancyLoad and Stories keep their nullability through to the
                            // result, so callers can tell an absent count from a stored zero.
                            ____result.OccupancyLoad = __OccupancyLoad__;
                            ____result.EnhancedLanguage = __EnhancedLanguage__;
                            ____result.DesignNarrative = __DesignNarrative__;
                            ____result.DesignNarrativeIsDraft = __DesignNarrativeIsDraft__;
                            ____result.IssuePhase = __IssuePhase__;
                            ____result.AhjName = __AhjName__;
                            ____result.Sprinklered = __Sprinklered__;
                            ____result.Stories = __Stories__;
                            ____result.DeferredSubmittals = __DeferredSubmittals__;
                            // SprinklerStandard, the last assignment, corresponds to index 61, the
                            // final case in the loop above.
                            ____result.SprinklerStandard = __SprinklerStandard__;
                            // This undoes the DepthStep taken on entry, so the depth count stays
                            // balanced for the caller's parent record. If a read throws partway
                            // through, this line is not reached.
                            reader.Depth--;
                            // The returned object is fully populated from the locals. Nothing else
                            // keeps a reference to it.
                            return ____result;
                        }
                    }

                    // jalnenex.MessagePack.Models.ProjectRevision
                    internal sealed class ProjectRevisionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.ProjectRevision>
                    {
                        /// <summary>
                        /// Writes a ProjectRevision as a 7-element array in a fixed order. The
                        /// header count must equal the number of values written below. If it is too
                        /// high, the reader consumes bytes from the next record; if it is too low,
                        /// the trailing values are left unread.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.ProjectRevision value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null record is written as a single nil token. The matching reader
                            // returns null for it without reading an array header.
                            if (value == null)
                            {
                                // A single nil token stands in for the whole record. No array
                                // header is written, so the reader must check for nil before
                                // reading a header.
                                writer.WriteNil();
                                return;
                            }

                            // The resolver supplies formatters for the Guid, string and DateTime
                            // fields. SortOrder bypasses it.
                            var formatterResolver = options.Resolver;
                            // This count of 7 matches cases 0 through 6 in Deserialize. A new
                            // field needs a matching write, a higher count and a new case at the
                            // next index.
                            writer.WriteArrayHeader(7);
                            // ProjectRevisionId is a non-nullable Guid and always occupies index 0
                            // with a real value.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.ProjectRevisionId, options);
                            // ProjectId is nullable. A null value is written as nil, so index 1 is
                            // always present even when there is no project reference.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.ProjectId, options);
                            // A null RevisionNumber is written as nil through the string
                            // formatter, which keeps the slot count at 7.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RevisionNumber, options);
                            // RevisionDate is a non-nullable DateTime, so a record always carries
                            // a date at index 3. If the array is shorter than 4, the date keeps
                            // the value it got from the constructor.
                            formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.RevisionDate, options);
                            // Description and IssuedBy fill indexes 4 and 5. A null in either
                            // becomes nil.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.IssuedBy, options);
                            // SortOrder is written as a raw integer without the resolver.
                            // MessagePack picks the smallest integer encoding that fits, for
                            // example a single byte for 3.
                            writer.Write(value.SortOrder);
                        }

                        /// <summary>
                        /// Reads the 7-element array produced by Serialize above. Case numbers 0
                        /// through 6 follow the same order as the writes.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.ProjectRevision Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil token consumes the whole record and yields null. The depth
                            // counter is never touched on this path.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // The depth step is paired with reader.Depth-- before the return
                            // below. The early nil return skips both.
                            options.Security.DepthStep(ref reader);
                            // The resolver supplies the formatter for every field except
                            // SortOrder, which is read directly from the reader.
                            var formatterResolver = options.Resolver;
                            // A non-array token makes ReadArrayHeader throw. A shorter array
                            // leaves the later properties at their constructor values.
                            var length = reader.ReadArrayHeader();
                            // The result is created first and filled field by field. Any index
                            // beyond the array length keeps whatever the parameterless constructor
                            // assigned.
                            var ____result = new global::jalnenex.MessagePack.Models.ProjectRevision();

                            // For example, a 4-element array sets ProjectRevisionId, ProjectId,
                            // RevisionNumber and RevisionDate, and leaves Description, IssuedBy
                            // and SortOrder as constructed.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // Index 0 uses the non-nullable Guid formatter, matching
                                        // the non-nullable write in Serialize.
                                        ____result.ProjectRevisionId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        // The nullable Guid read returns null for the nil written
                                        // when ProjectId was null.
                                        ____result.ProjectId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        ____result.RevisionNumber = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        // The non-nullable DateTime formatter reads the date. The
                                        // value written at index 3 is always a DateTime, never
                                        // nil.
                                        ____result.RevisionDate = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        // Description and IssuedBy accept nil and return null,
                                        // just as Serialize writes nil for null strings.
                                        ____result.Description = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 5:
                                        ____result.IssuedBy = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 6:
                                        // ReadInt32 expects an integer token that fits in 32 bits.
                                        // A stored nil or float is not accepted here, unlike the
                                        // nullable fields read through the resolver.
                                        ____result.SortOrder = reader.ReadInt32();
                                        continue;
                                    default:
                                        // Extra trailing elements from a longer array are skipped,
                                        // so newer files still load.
                                        reader.Skip();
                                        // Skip consumes the whole extra value, keeping the loop
                                        // aligned for any further trailing elements.
                                        continue;
                                }
                            }

                            // This decrement pairs with the DepthStep above. A throw inside the
                            // loop leaves it unreached.
                            reader.Depth--;
                            // The result carries every slot that was read, plus constructor values
                            // for any slot beyond the stored length.
                            return ____result;
                        }
                    }

                    // jalnenex.MessagePack.Models.SegmentCircuits
                    internal sealed class SegmentCircuitsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SegmentCircuits>
                    {
                        /// <summary>
                        /// Writes SegmentCircuits as a 6-element array. Index 2 is a reserved nil
                        /// placeholder, and the real fields start again at index 3.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.SegmentCircuits value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null record is written as nil, so it takes up exactly one value in
                            // any enclosing array.
                            if (value == null)
                            {
                                // Writing nil here keeps an enclosing collection's element count
                                // correct, since the record still takes one slot.
                                writer.WriteNil();
                                return;
                            }

                            // Only the nullable and non-nullable Guid formatters and the string
                            // formatter are fetched from this resolver.
                            var formatterResolver = options.Resolver;
                            // The count of 6 includes the nil placeholder at index 2.
                            writer.WriteArrayHeader(6);
                            // DrawingId is nullable. A null is written as nil at index 0.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.DrawingId, options);
                            // EntityHandle at index 1 is a string. A null becomes nil.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // Index 2 is written as nil so that AllowedCircuitId, SegmentCircuitId
                            // and SegmentId stay at indexes 3, 4 and 5. Dropping this write would
                            // shift every later field down by one, and files would no longer match
                            // the reader's slot numbers. The array header above must still count
                            // this slot, giving 6 and not 5.
                            writer.WriteNil();
                            // AllowedCircuitId is written at index 3, immediately after the
                            // placeholder.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.AllowedCircuitId, options);
                            // SegmentCircuitId, at index 4, is the only non-nullable Guid in this
                            // record, so it always carries a value.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SegmentCircuitId, options);
                            // SegmentId closes the array at index 5, which makes six values in
                            // total to match the header.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.SegmentId, options);
                        }

                        /// <summary>
                        /// Slot 2 is never read back: with no case for it, the default branch skips
                        /// whatever value sits there. Records written with either a nil or a real
                        /// value at index 2 therefore load the same way.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.SegmentCircuits Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil token returns null before any header is read.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // The depth step is paired with reader.Depth-- before the return
                            // below. The early nil return skips both.
                            options.Security.DepthStep(ref reader);
                            // The resolver serves all five real fields. The placeholder at slot 2
                            // needs no formatter.
                            var formatterResolver = options.Resolver;
                            // A standard record gives a length of 6. For example, a 2-element
                            // array fills only DrawingId and EntityHandle and never reaches the
                            // reserved slot.
                            var length = reader.ReadArrayHeader();
                            // The result is created before the loop, so any field whose slot is
                            // absent keeps its constructor value.
                            var ____result = new global::jalnenex.MessagePack.Models.SegmentCircuits();

                            // For a 6-element array the loop runs i = 0 through 5. At i = 2 it
                            // falls to the default branch, so slot 2 is consumed without changing
                            // the result.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // A nil at index 0 sets DrawingId to null through the
                                        // nullable Guid formatter.
                                        ____result.DrawingId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        // EntityHandle takes nil as null, like every string slot
                                        // in these formatters.
                                        ____result.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    // There is no case 2 here. The placeholder written at index 2
                                    // falls through to the default branch and is skipped.
                                    case 3:
                                        ____result.AllowedCircuitId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        // The non-nullable Guid formatter mirrors the non-nullable
                                        // write of SegmentCircuitId at index 4.
                                        ____result.SegmentCircuitId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 5:
                                        // SegmentId at index 5 is the last assigned slot. Anything
                                        // past it is skipped.
                                        ____result.SegmentId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // This branch skips both the reserved slot 2 and any
                                        // trailing elements beyond index 5.
                                        reader.Skip();
                                        continue;
                                }
                            }

                            // This decrement balances the DepthStep above. The early nil return
                            // takes neither step.
                            reader.Depth--;
                            // The returned object has no value from slot 2, whatever was stored
                            // there.
                            return ____result;
                        }
                    }

                    // jalnenex.MessagePack.Models.SegmentTable
                    internal sealed class SegmentTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SegmentTable>
                    {
                        /// <summary>
                        /// Writes a SegmentTable as a 26-element array in a fixed order. The order
                        /// of the writes below must match case numbers 0 through 24 in Deserialize.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.SegmentTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null record is written as nil, and the reader turns it back into
                            // null.
                            if (value == null)
                            {
                                // A null record becomes one nil token, and the reader returns null
                                // for it.
                                writer.WriteNil();
                                return;
                            }

                            // All 26 values below go through formatters from this resolver. None
                            // is written directly.
                            var formatterResolver = options.Resolver;
                            // The count of 26 must equal the number of writes that follow.
                            // Appending a field means raising this count and adding case 25 to the
                            // reader.
                            writer.WriteArrayHeader(26);
                            // SegmentId at index 0 is a non-nullable Guid and always carries a
                            // value.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SegmentId, options);
                            // DrawingId is a non-nullable Guid here, while DrawingId1 and
                            // DrawingId2 are nullable. A segment row always carries its own
                            // drawing, but either end reference may be absent.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.DrawingId, options);
                            // EntityHandle at index 2 is the segment's own handle. EntityHandle1
                            // and EntityHandle2 at indexes 6 and 7 are separate slots.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // The nullable bool formatter writes nil for null, or a boolean
                            // otherwise. The same holds for every bool? flag in this record.
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsMissing, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsErased, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsVirtual, options);
                            // The two end-handle strings come before their matching drawing
                            // identifiers at 8 and 9. The pairs are stored in separate slots and
                            // are not grouped.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle1, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle2, options);
                            // DrawingId1 and DrawingId2 are nullable, so a missing end reference
                            // is written as nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.DrawingId1, options);
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.DrawingId2, options);
                            // HideLabel at index 10 comes before LabelId at 11. The label text
                            // itself sits much later, at index 17.
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.HideLabel, options);
                            // LabelId is nullable. A null is written as nil.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.LabelId, options);
                            // Length and the point coordinates are nullable decimals. A nil loads
                            // as null, which can be told apart from a stored 0.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.Length, options);
                            // The four coordinates follow Length in the order start X, start Y,
                            // end X, end Y, at indexes 13 through 16.
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.StartPointX, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.StartPointY, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.EndPointX, options);
                            formatterResolver.GetFormatterWithVerify<decimal?>().Serialize(ref writer, value.EndPointY, options);
                            // The label string is written at index 17, with nil for null.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Label, options);
                            // ConduitId at index 18 is a nullable Guid. ShowConduitId, the flag
                            // for it, comes much later at index 24.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.ConduitId, options);
                            // Indexes 19 through 24 are six consecutive nullable bool display
                            // flags. Reordering them would swap their meanings on read.
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowFill, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowWireFill, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowConductorCount, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowLength, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsLocked, options);
                            formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.ShowConduitId, options);
                            // LabelOverride is the 26th write, at index 25, and the reader handles
                            // it in case 25.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.LabelOverride, options);
                        }

                        /// <summary>
                        /// Reads the array written by Serialize. Each case number equals the
                        /// position of the matching write above.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.SegmentTable Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil yields null without touching the depth counter.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // The depth step is paired with reader.Depth-- before the return
                            // below. The early nil return skips both.
                            options.Security.DepthStep(ref reader);
                            // Every field here is read through a formatter from this resolver.
                            // There is no direct integer read as in the other records.
                            var formatterResolver = options.Resolver;
                            // A standard record has 26 elements. For example, an array of 12 fills
                            // indexes 0 through 11 and leaves Length, the coordinates and the
                            // later flags at their constructor values.
                            var length = reader.ReadArrayHeader();
                            // The object exists before any field is read, so slots beyond the
                            // array length never overwrite its constructor values.
                            var ____result = new global::jalnenex.MessagePack.Models.SegmentTable();

                            // Each iteration consumes one value, so for a 26-element array the
                            // loop runs i = 0 through 25 and never takes the default branch.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // SegmentId uses the non-nullable Guid formatter, matching
                                        // the write at index 0.
                                        ____result.SegmentId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        // If the stored array is shorter than 2, this non-nullable
                                        // Guid keeps its constructor value.
                                        ____result.DrawingId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        // EntityHandle accepts nil as null.
                                        ____result.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        // Each bool? flag returns null for nil, so a stored null
                                        // flag stays distinct from false.
                                        ____result.IsMissing = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        ____result.IsErased = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 5:
                                        ____result.IsVirtual = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 6:
                                        ____result.EntityHandle1 = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 7:
                                        ____result.EntityHandle2 = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 8:
                                        // The two end drawing identifiers return null for nil,
                                        // matching the nullable writes.
                                        ____result.DrawingId1 = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 9:
                                        ____result.DrawingId2 = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 10:
                                        ____result.HideLabel = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 11:
                                        ____result.LabelId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 12:
                                        // The nullable decimal formatter returns null for nil and
                                        // hands any other token to the decimal formatter from the
                                        // resolver.
                                        ____result.Length = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        continue;
                                    case 13:
                                        // The coordinate cases 13 through 16 follow the same order
                                        // as the writes: start X, start Y, end X, end Y.
                                        ____result.StartPointX = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        continue;
                                    case 14:
                                        ____result.StartPointY = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        continue;
                                    case 15:
                                        ____result.EndPointX = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        continue;
                                    case 16:
                                        ____result.EndPointY = formatterResolver.GetFormatterWithVerify<decimal?>().Deserialize(ref reader, options);
                                        continue;
                                    case 17:
                                        // Label and LabelOverride are read independently. This
                                        // code never derives one from the other.
                                        ____result.Label = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 18:
                                        // ConduitId returns null for nil through the nullable Guid
                                        // formatter.
                                        ____result.ConduitId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 19:
                                        // Cases 19 through 24 map the six display flags in the
                                        // same order as the writes.
                                        ____result.ShowFill = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 20:
                                        ____result.ShowWireFill = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 21:
                                        ____result.ShowConductorCount = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 22:
                                        ____result.ShowLength = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 23:
                                        ____result.IsLocked = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 24:
                                        ____result.ShowConduitId = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                                        continue;
                                    case 25:
                                        // LabelOverride is the last slot assigned. Anything beyond
                                        // it goes to the default branch.
                                        ____result.LabelOverride = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Extra trailing elements beyond index 25 are skipped.
                                        reader.Skip();
                                        // Skip keeps the reader aligned past each unknown trailing
                                        // value.
                                        continue;
                                }
                            }

                            // Balances the DepthStep on entry. An exception inside the loop leaves
                            // it unreached.
                            reader.Depth--;
                            // The returned object holds the stored values for slots read and
                            // constructor values for the rest.
                            return ____result;
                        }
                    }

                    // jalnenex.MessagePack.Models.SegmentType
                    internal sealed class SegmentTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SegmentType>
                    {
                        /// <summary>
                        /// Writes SegmentType as a 5-element array. Unlike SegmentCircuits it has
                        /// no reserved slot, so AllowedTypeId sits at index 2.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.SegmentType value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null record is written as nil, and the reader turns it back into
                            // null.
                            if (value == null)
                            {
                                // A null record is a single nil token with no array header.
                                writer.WriteNil();
                                return;
                            }

                            // Only the nullable and non-nullable Guid formatters and the string
                            // formatter are fetched.
                            var formatterResolver = options.Resolver;
                            // The count of 5 matches cases 0 through 4 in Deserialize.
                            writer.WriteArrayHeader(5);
                            // DrawingId is nullable and written as nil when null.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.DrawingId, options);
                            // EntityHandle at index 1 becomes nil when null.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EntityHandle, options);
                            // AllowedTypeId is written at index 2 directly, so this record has
                            // five slots rather than six.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.AllowedTypeId, options);
                            // SegmentTypeId is the only non-nullable Guid here, so index 3 always
                            // carries a value.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SegmentTypeId, options);
                            // SegmentId at index 4 is the fifth and final value, matching the
                            // header count.
                            formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Serialize(ref writer, value.SegmentId, options);
                        }

                        /// <summary>
                        /// Reads the 5-element array written above. The case numbers follow the
                        /// write order exactly.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.SegmentType Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil gives null before any header or depth change.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // The depth step is paired with reader.Depth-- before the return
                            // below. The early nil return skips both.
                            options.Security.DepthStep(ref reader);
                            // The resolver supplies every field's formatter in this record.
                            var formatterResolver = options.Resolver;
                            // A standard record gives 5. A shorter array leaves the later fields
                            // at their constructor values.
                            var length = reader.ReadArrayHeader();
                            // The object is created first, so absent slots never overwrite its
                            // constructor values.
                            var ____result = new global::jalnenex.MessagePack.Models.SegmentType();

                            // For a 5-element array the loop runs i = 0 through 4 and never takes
                            // the default branch.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // DrawingId accepts nil as null through the nullable Guid
                                        // formatter.
                                        ____result.DrawingId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 1:
                                        ____result.EntityHandle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    case 2:
                                        // AllowedTypeId is read at index 2. A SegmentCircuits
                                        // record at the same position would hold a skipped
                                        // placeholder, so the two layouts are not interchangeable.
                                        ____result.AllowedTypeId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    case 3:
                                        // SegmentTypeId uses the non-nullable Guid formatter,
                                        // matching its non-nullable write.
                                        ____result.SegmentTypeId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                        continue;
                                    case 4:
                                        // SegmentId at index 4 is the last slot assigned.
                                        ____result.SegmentId = formatterResolver.GetFormatterWithVerify<global::System.Guid?>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Extra trailing elements beyond index 4 are skipped.
                                        reader.Skip();
                                        // Each unknown trailing value is consumed whole.
                                        continue;
                                }
                            }

                            // Balances the DepthStep on entry.
                            reader.Depth--;
                            // The result carries stored values for the slots read and constructor
                            // values for the rest.
                            return ____result;
                        }
                    }

                    // jalnenex.MessagePack.Models.SystemsTable
                    internal sealed class SystemsTableFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::jalnenex.MessagePack.Models.SystemsTable>
                    {
                        /// <summary>
                        /// Writes a SystemsTable as a 2-element array: the identifier and then the
                        /// name.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::jalnenex.MessagePack.Models.SystemsTable value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null record is written as nil, and the reader turns it back into
                            // null.
                            if (value == null)
                            {
                                // A null record is written as one nil token.
                                writer.WriteNil();
                                return;
                            }

                            // The resolver is used only for SystemName. SystemId is written
                            // directly.
                            var formatterResolver = options.Resolver;
                            // Two slots: index 0 for the identifier and index 1 for the name. The
                            // reader's cases 0 and 1 follow this order.
                            writer.WriteArrayHeader(2);
                            // SystemId is written directly as a 64-bit-capable integer, using the
                            // smallest encoding that fits. For example, 5 takes one byte.
                            writer.Write(value.SystemId);
                            // A null SystemName is written as nil, so the array always has two
                            // elements.
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SystemName, options);
                        }

                        /// <summary>
                        /// Reads the 2-element array written above. A nil at index 0 makes the
                        /// integer read throw rather than giving a default.
                        /// </summary>
                        public global::jalnenex.MessagePack.Models.SystemsTable Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Nil yields null with no depth change.
                            if (reader.TryReadNil())
                            {
                                return null;
                            }

                            // The depth step is paired with reader.Depth-- before the return
                            // below. The early nil return skips both.
                            options.Security.DepthStep(ref reader);
                            // The resolver is needed only for the string at index 1.
                            var formatterResolver = options.Resolver;
                            // A 1-element array sets only SystemId. An empty array leaves both
                            // properties at their constructor values.
                            var length = reader.ReadArrayHeader();
                            // The object is created first, so absent slots keep their constructor
                            // values.
                            var ____result = new global::jalnenex.MessagePack.Models.SystemsTable();

                            // For a 2-element array the loop runs i = 0 and i = 1 and never skips.
                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        // ReadInt64 accepts any integer token that fits in a long.
                                        // A stored nil is not accepted here.
                                        ____result.SystemId = reader.ReadInt64();
                                        continue;
                                    case 1:
                                        // SystemName accepts nil as null.
                                        ____result.SystemName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        // Extra trailing elements beyond index 1 are skipped.
                                        reader.Skip();
                                        // Extra values are consumed whole, so a longer array still
                                        // loads.
                                        continue;
                                }
                            }

                            // Balances the DepthStep on entry. A throw during the reads leaves it
                            // unreached.
                            reader.Depth--;
                            // Returns the populated object. The reader now sits just past the last
                            // element of this record's array.
                            return ____result;
                        }
                    }
                }
            }
        }
    }
}

#pragma warning restore 168, 219, 414, 618, 612, 162
#pragma warning restore RCS1036
