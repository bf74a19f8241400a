/*
 * Merges one drawing's staged EntityValidationTable rows into the working tables, all inside a
 * single database transaction. ValidateDrawing runs a fixed sequence of steps. It creates
 * entities, assembly configurations, properties and device types from the staged rows, and copies
 * settings from any original entity a row names. It then builds circuits, limits and origin
 * circuit devices from templates and deletes circuit data whose template or configuration is gone.
 * Finally it removes the consumed staging rows and renumbers master sequences. The helpers shown
 * here save through SaveChanges or set-based SQL, so each later step queries rows that earlier
 * steps wrote. Row counts from several steps are gathered into the BulkCacheImpact returned with
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SytaRa.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Serilog;

namespace jalnenex.workingdb
{
	public static partial class DrawingValidationHelper
	{
		/// <summary>
		/// Joins the caller's open transaction when there is one, and otherwise begins one it owns.
		/// Only an owned transaction is committed or rolled back here, so an outer caller keeps
		/// full control of its own transaction. Any exception is logged and turned into a failed
		/// ValidationResult instead of being rethrown.
		/// </summary>
		public static ValidationResult ValidateDrawing(WorkingDbModel dc, Guid drawingId)
		{
			IDbContextTransaction currentTransaction = dc.Database.CurrentTransaction;
			// A non-null currentTransaction marks the transaction as borrowed; every commit and
			// rollback below checks it.
			IDbContextTransaction transaction = currentTransaction ?? dc.Database.BeginTransaction();
			bool autoDetectChangesEnabled = dc.ChangeTracker.AutoDetectChangesEnabled;
			// With automatic detection off, AddRange still marks new entities Added. Edits to
			// already tracked entities are seen only after an explicit DetectChanges, which is why
			// NormalizeMasterSequences calls it before saving.
			dc.ChangeTracker.AutoDetectChangesEnabled = false;
			try
			{
				(int newEntityTemplateRows, int newSegmentTemplateRows) newTemplateRows = PopulateEntityAndSegmentTemplates(dc, drawingId);
				// Must run before PopulateNewEntities, because it skips staged entities already
				// present in EntitiesTables; once those rows are inserted, no configurations would
				// be created for them.
				PopulateNewAssemblyConfigurations(dc, drawingId);
				PopulateNewEntities(dc, drawingId);
				// Runs after the first pass so the configurations it just created are already in
				// the existing-key set and are not copied twice.
				CopyAssemblyConfigurations(dc, drawingId);
				// The procedure's affected-row count is later added into EntityRows of the
				// returned impact.
				int newMiscValidationRows = UpdateMiscValidationTables(dc, drawingId);
				// Needs the entity rows inserted above, and must precede PopulateNewDeviceTypes,
				// which reads the same copied staging rows.
				PopulateNewEntityProperties(dc);
				(Dictionary<(Guid DrawingId, string EntityHandle, Guid DeviceTypeId), Guid> newDeviceTypes, Dictionary<(Guid DrawingId, string EntityHandle, Guid DeviceTypeId), Guid> newDeviceAssemblyConfigurationKeys) = PopulateNewDeviceTypes(dc);
				// On failure an owned transaction is rolled back, undoing every insert made so
				// far. A borrowed one is left for the caller to decide.
				ValidationResult deviceTypeValidation = DeviceTypeValidationHelper.ValidateDeviceTypes(dc);
				if (!deviceTypeValidation.Success)
				{
					if (currentTransaction == null)
					{
						transaction.Rollback();
					}
					return deviceTypeValidation;
				}
				// The two maps are keyed by target drawing, target handle and an original Id. They
				// let the connection copy find the new device types and assembly configurations
				// that stand in for the original ones.
				if (ValidationBehaviorSettings.CopyDeviceConnections)
				{
					CopyDeviceConnectionsHelper.CopyConnections(dc, newDeviceTypes, newDeviceAssemblyConfigurationKeys, drawingId);
				}
				PopulateNewAssemblyConfigurations(dc);
				// Circuits come first because limits join on Circuits and origin devices are built
				// per circuit.
				PopulateNewCircuits(dc);
				PopulateNewCircuitLimits(dc);
				PopulateNewCircuitDevices(dc);
				// Deletion runs after the circuit inserts, so circuits just created for templates
				// without devices are removed in the same run.
				BulkCacheImpact bulkCacheImpact = DeleteOrphanedCircuitData(dc);
				// Assigned rather than added: the deletion step fills only the deleted counts.
				bulkCacheImpact.EntityRows = newTemplateRows.newEntityTemplateRows + newMiscValidationRows;
				bulkCacheImpact.SegmentRows = newTemplateRows.newSegmentTemplateRows;
				// Adds the records the device type validation reported to those deleted for
				// missing assembly configurations.
				bulkCacheImpact.DeviceTypesDeleted += deviceTypeValidation.RecordsAffected;
				// The drawing's Entity staging rows are read by every step above, so they can only
				// be removed after all of them.
				DeleteEntityValidations(dc, drawingId);
				PopulateNewSegments(dc, drawingId);
				// Segments must exist before the procedure runs; its row count joins the template
				// segment rows.
				bulkCacheImpact.SegmentRows += PopulateNewValidationTables(dc, drawingId);
				// Route staging rows are removed only after segments and validation tables have
				// been built from them.
				DeleteRouteValidations(dc, drawingId);
				DeleteUnreferencedEntityConfigurationTables(dc, drawingId);
				DeleteDeviceValidations(dc, drawingId);
				// Runs last so it also covers circuit devices added or left by every earlier step.
				NormalizeMasterSequences(dc);
				if (currentTransaction == null)
				{
					transaction.Commit();
				}
				// The zero passed to Ok is the record count; the real counts travel in
				// BulkChanges.
				ValidationResult result = ValidationResult.Ok(0);
				result.BulkChanges = bulkCacheImpact;
				return result;
			}
			catch (Exception ex)
			{
				// Same ownership rule as the validation failure path: only a transaction begun
				// here is rolled back.
				if (currentTransaction == null)
				{
					transaction.Rollback();
				}
				Log.Error(ex, "ValidateDrawing failed for DrawingId={DrawingId}", drawingId);
				return ValidationResult.Fail(ex);
			}
			finally
			{
				// Restored on success, on validation failure and on exception alike, so the
				// context is returned to the caller in its original mode.
				dc.ChangeTracker.AutoDetectChangesEnabled = autoDetectChangesEnabled;
			}
		}

		/// <summary>
		/// Inserts an EntitiesTable row for each Entity staging row of the drawing that is not yet
		/// there. Location, extents and device come from the staging row, with nulls stored as zero
		/// or Guid.Empty. Group, label and suppression settings come from the original entity when
		/// the row names one that exists; otherwise those settings are null.
		/// </summary>
		private static void PopulateNewEntities(WorkingDbModel dc, Guid drawingId)
		{
			// Built over all drawings; anonymous types compare by value, so the Contains check
			// below matches on DrawingId and EntityHandle together.
			var existingEntityKeys = dc.EntitiesTables.Select((EntitiesTable e) => new
			{
				e.DrawingId,
				e.EntityHandle
			}).ToHashSet();
			List<EntityValidationTable> missingValidations = dc.EntityValidationTables.Where((EntityValidationTable evt) => evt.EntityType == "Entity" && evt.DrawingId == drawingId).ToList();
			// Loads every entity into memory. ToDictionary throws if two rows share the same
			// drawing and handle.
			Dictionary<(Guid DrawingId, string EntityHandle), EntitiesTable> origEntities = dc.EntitiesTables.ToList().ToDictionary((EntitiesTable e) => (e.DrawingId, e.EntityHandle), (EntitiesTable e) => e);
			List<EntitiesTable> entitiesToAdd = new List<EntitiesTable>();
			foreach (EntityValidationTable missingRow in missingValidations)
			{
				// An entity already present is left untouched, so running the step again adds
				// nothing.
				if (existingEntityKeys.Contains(new
				{
					missingRow.DrawingId,
					missingRow.EntityHandle
				}))
				{
					continue;
				}
				EntitiesTable? originalEntity = null;
				// Both original fields must be set for a lookup. If the original is not found,
				// originalEntity stays null and every copied setting becomes null.
				if (missingRow.OriginalDrawingId.HasValue && missingRow.OriginalEntityHandle != null)
				{
					origEntities.TryGetValue((missingRow.OriginalDrawingId.Value, missingRow.OriginalEntityHandle), out originalEntity);
				}
				EntitiesTable newEnt = new EntitiesTable
				{
					DrawingId = missingRow.DrawingId,
					EntityHandle = missingRow.EntityHandle,
					IsErased = missingRow.IsErased,
					IsMissing = false,
					DeviceId = (missingRow.DeviceId ?? Guid.Empty),
					LocX = (missingRow.LocX ?? 0m),
					LocY = (missingRow.LocY ?? 0m),
					MinX = (missingRow.MinX ?? 0m),
					MinY = (missingRow.MinY ?? 0m),
					MaxX = (missingRow.MaxX ?? 0m),
					MaxY = (missingRow.MaxY ?? 0m),
					BlockRotation = missingRow.BlockRotation,
					BlockScale = missingRow.BlockScale,
					Group = originalEntity?.Group,
					Elevation = originalEntity?.Elevation,
					Label = originalEntity?.Label,
					IsExisting = originalEntity?.IsExisting,
					ExcludeFromBOM = originalEntity?.ExcludeFromBOM,
					RiserColumn = originalEntity?.RiserColumn,
					SuppressPanelLabel = originalEntity?.SuppressPanelLabel,
					SuppressNodeLabel = originalEntity?.SuppressNodeLabel,
					SuppressCircuitLabel = originalEntity?.SuppressCircuitLabel,
					SuppressAddressLabel = originalEntity?.SuppressAddressLabel,
					SuppressWattsLabel = originalEntity?.SuppressWattsLabel,
					SuppressCandelaLabel = originalEntity?.SuppressCandelaLabel,
					ShowDecibelsLabel = originalEntity?.ShowDecibelsLabel,
					ApplySubAddressing = originalEntity?.ApplySubAddressing,
					SuppressEOL = originalEntity?.SuppressEOL,
					ShowBranchNo = originalEntity?.ShowBranchNo,
					VerticalConstraintGroup = originalEntity?.VerticalConstraintGroup
				};
				entitiesToAdd.Add(newEnt);
			}
			// SaveChanges is skipped when nothing was built, avoiding an empty round trip.
			if (entitiesToAdd.Any())
			{
				dc.EntitiesTables.AddRange(entitiesToAdd);
				dc.SaveChanges();
			}
		}

		/// <summary>
		/// Handles freshly placed assemblies: Entity rows of the drawing with no original drawing
		/// or handle. For each row whose DeviceId has parts, it creates one configuration per
		/// AssemblyPartsTable row of that device. For example, device D with sub-parts S1 and S2
		/// yields two configurations with new Ids. Entities already in EntitiesTables are skipped.
		/// </summary>
		private static void PopulateNewAssemblyConfigurations(WorkingDbModel dc, Guid drawingId)
		{
			List<EntityValidationTable> assemblies = dc.EntityValidationTables.Where((EntityValidationTable evt) => evt.EntityType == "Entity" && evt.DrawingId == drawingId && evt.OriginalEntityHandle == null && evt.OriginalDrawingId == null).ToList();
			if (!assemblies.Any())
			{
				return;
			}
			// Rows without a DeviceId cannot match any part and are dropped here and again in the
			// join below.
			HashSet<Guid> assemblyDeviceIds = assemblies.Where((EntityValidationTable a) => a.DeviceId.HasValue).Select((EntityValidationTable a) => a.DeviceId.Value).ToHashSet();
			List<AssemblyPartsTable> parts = dc.AssemblyPartsTables.Where((AssemblyPartsTable ap) => assemblyDeviceIds.Contains(ap.AssemblyDeviceId)).ToList();
			if (!parts.Any())
			{
				return;
			}
			// Limited to this drawing, since every row in assemblies belongs to it.
			var existingEntityKeys = dc.EntitiesTables.Where((EntitiesTable e) => e.DrawingId == drawingId).Select((EntitiesTable e) => new
			{
				e.DrawingId,
				e.EntityHandle
			}).ToHashSet();
			// The pairing runs in memory over the loaded lists; each part row for the device
			// produces one configuration.
			List<AssemblyConfiguration> newAssemblyConfigurations = assemblies.Where((EntityValidationTable a) => a.DeviceId.HasValue)
				.SelectMany((EntityValidationTable a) => parts.Where((AssemblyPartsTable ap) => ap.AssemblyDeviceId == a.DeviceId), (EntityValidationTable a, AssemblyPartsTable ap) => new
				{
					Assembly = a,
					Part = ap
				})
				.Where(joined => !existingEntityKeys.Contains(new
				{
					joined.Assembly.DrawingId,
					joined.Assembly.EntityHandle
				}))
				.Select(joined => new AssemblyConfiguration
				{
					AssemblyConfigurationId = Guid.NewGuid(),
					AssemblyDeviceId = joined.Part.AssemblyDeviceId,
					SubPartDeviceId = joined.Part.SubPartDeviceId,
					DrawingId = joined.Assembly.DrawingId,
					EntityHandle = joined.Assembly.EntityHandle,
					NodeName = joined.Part.NodeName
				}).ToList();
			if (newAssemblyConfigurations.Any())
			{
				dc.AssemblyConfigurations.AddRange(newAssemblyConfigurations);
				dc.SaveChanges();
			}
		}

		/// <summary>
		/// Handles entities copied from this drawing, meaning staging rows whose original drawing
		/// is drawingId. Each configuration that no DeviceType references and that sits on the
		/// original entity is duplicated onto the copy's drawing and handle. A duplicate is skipped
		/// when the copy already has one with the same assembly and sub-part devices.
		/// </summary>
		private static void CopyAssemblyConfigurations(WorkingDbModel dc, Guid drawingId)
		{
			List<EntityValidationTable> entityValidations = dc.EntityValidationTables.Where((EntityValidationTable evt) => evt.EntityType == "Entity" && evt.OriginalDrawingId == drawingId && evt.OriginalEntityHandle != null).ToList();
			var existingConfigKeys = dc.AssemblyConfigurations.Select((AssemblyConfiguration ac) => new
			{
				ac.DrawingId,
				ac.EntityHandle,
				ac.AssemblyDeviceId,
				ac.SubPartDeviceId
			}).ToHashSet();
			// The unreferenced filter runs as a database subquery; the pairing with staged rows
			// then runs in memory after ToList.
			List<AssemblyConfiguration> newAssemblyConfigurations = dc.AssemblyConfigurations.Where((AssemblyConfiguration ac) => !dc.DeviceTypes.Any((DeviceType dt) => dt.AssemblyConfigurationId == ac.AssemblyConfigurationId)).ToList()
				.SelectMany((AssemblyConfiguration ac) => entityValidations.Where((EntityValidationTable evt) => evt.OriginalDrawingId == ac.DrawingId && evt.OriginalEntityHandle == ac.EntityHandle), (AssemblyConfiguration ac, EntityValidationTable evt) => new
				{
					Config = ac,
					Entity = evt
				})
				.Where(joined => !existingConfigKeys.Contains(new
				{
					joined.Entity.DrawingId,
					joined.Entity.EntityHandle,
					joined.Config.AssemblyDeviceId,
					joined.Config.SubPartDeviceId
				}))
				.Select(joined => new AssemblyConfiguration
				{
					AssemblyConfigurationId = Guid.NewGuid(),
					AssemblyDeviceId = joined.Config.AssemblyDeviceId,
					SubPartDeviceId = joined.Config.SubPartDeviceId,
					DrawingId = joined.Entity.DrawingId,
					EntityHandle = joined.Entity.EntityHandle,
					NodeName = joined.Config.NodeName
				}).ToList();
			if (newAssemblyConfigurations.Any())
			{
				dc.AssemblyConfigurations.AddRange(newAssemblyConfigurations);
				dc.SaveChanges();
			}
		}

		/// <summary>
		/// ExecuteSqlInterpolated sends drawingId as a parameter and returns the affected-row count
		/// the procedure reports.
		/// </summary>
		private static int UpdateMiscValidationTables(WorkingDbModel dc, Guid drawingId)
		{
			return dc.Database.ExecuteSqlInterpolated($"EXEC dbo.UpdateMiscValidationTables @DrawingId = {drawingId}");
		}

		/// <summary>
		/// Copies the properties of each original entity onto every copied entity across all
		/// drawings, where a copied entity is one whose drawing or handle differs from its
		/// original. A property the target already has by name is kept. Tag values are renumbered
		/// so the copy gets the next free number in the same series.
		/// </summary>
		private static void PopulateNewEntityProperties(WorkingDbModel dc)
		{
			List<EntityValidationTable> copiedEntities = dc.EntityValidationTables.Where((EntityValidationTable evt) => evt.EntityType == "Entity" && ((Guid?)evt.DrawingId != evt.OriginalDrawingId || evt.EntityHandle != evt.OriginalEntityHandle) && evt.OriginalDrawingId != null && evt.OriginalEntityHandle != null).ToList();
			if (!copiedEntities.Any())
			{
				return;
			}
			// The tag values of every drawing form the numbering pool; the name test is
			// case-insensitive through ToLower.
			List<string> existingTagValues = dc.EntityPropertiesTables.Where((EntityPropertiesTable p) => p.EntityPropertyName.ToLower() == "tag").Select((EntityPropertiesTable p) => p.EntityPropertyValue).ToList();
			HashSet<(Guid DrawingId, string EntityHandle)> originalEntityKeys = copiedEntities.Where((EntityValidationTable evt) => evt.OriginalDrawingId.HasValue).Select((EntityValidationTable evt) => (evt.OriginalDrawingId.Value, evt.OriginalEntityHandle)).ToHashSet();
			List<Guid> originalDrawingIds = originalEntityKeys.Select(((Guid DrawingId, string EntityHandle) key) => key.DrawingId).Distinct().ToList();
			// Narrowed by drawing in the database, then by exact drawing-and-handle key in memory.
			List<EntityPropertiesTable> originalProperties = dc.EntityPropertiesTables.Where((EntityPropertiesTable p) => originalDrawingIds.Contains(p.DrawingId)).ToList().Where((EntityPropertiesTable p) => originalEntityKeys.Contains((p.DrawingId, p.EntityHandle))).ToList();
			List<Guid> targetDrawingIds = copiedEntities.Select((EntityValidationTable evt) => evt.DrawingId).Distinct().ToList();
			// Loads the whole properties table and filters by target drawing in memory.
			HashSet<(Guid DrawingId, string EntityHandle, string EntityPropertyName)> existingPropertyKeys = dc.EntityPropertiesTables.ToList().Where((EntityPropertiesTable p) => targetDrawingIds.Contains(p.DrawingId)).Select((EntityPropertiesTable p) => (p.DrawingId, p.EntityHandle, p.EntityPropertyName)).ToHashSet();
			List<EntityPropertiesTable> propertiesToAdd = new List<EntityPropertiesTable>();
			foreach (EntityValidationTable entity in copiedEntities)
			{
				// The filter runs over the in-memory originals, not the database.
				foreach (EntityPropertiesTable property in originalProperties.Where((EntityPropertiesTable p) => p.DrawingId == entity.OriginalDrawingId && p.EntityHandle == entity.OriginalEntityHandle).ToList())
				{
					// Skips names the target already has, including ones added earlier in this
					// loop through the key recorded below.
					if (existingPropertyKeys.Contains((entity.DrawingId, entity.EntityHandle, property.EntityPropertyName)))
					{
						continue;
					}
					string value = property.EntityPropertyValue;
					if (property.EntityPropertyName.Equals("tag", StringComparison.OrdinalIgnoreCase))
					{
						// Example: original tag SD7 with existing tags SD3 and SD12 gives prefix
						// SD and maximum 12, so the copy gets SD13. Adding it to the pool makes
						// the next copy SD14.
						value = GetNextNumberedValue(property.EntityPropertyValue, existingTagValues);
						existingTagValues.Add(value);
					}
					propertiesToAdd.Add(new EntityPropertiesTable
					{
						EntityPropertyId = Guid.NewGuid(),
						EntityPropertyName = property.EntityPropertyName,
						EntityPropertyValue = value,
						IsAttribute = property.IsAttribute,
						DrawingId = entity.DrawingId,
						EntityHandle = entity.EntityHandle,
						LabelOrder = property.LabelOrder
					});
					// Recording the key stops a second staging row for the same target from adding
					// the same property twice.
					existingPropertyKeys.Add((entity.DrawingId, entity.EntityHandle, property.EntityPropertyName));
				}
			}
			if (propertiesToAdd.Any())
			{
				dc.EntityPropertiesTables.AddRange(propertiesToAdd);
				dc.SaveChanges();
			}
		}

		/// <summary>
		/// Returns null or empty input unchanged. Otherwise the result is the prefix plus one more
		/// than the highest number already used with that prefix, or prefix plus 1 when none is
		/// used. For example, PANEL with existing PANEL and PANEL2 gives PANEL3.
		/// </summary>
		private static string GetNextNumberedValue(string value, List<string> existingValues)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			string prefix = GetValuePrefix(value);
			int maxNumber = GetMaxSuffixNumber(existingValues, prefix);
			return prefix + (maxNumber + 1).ToString();
		}

		/// <summary>
		/// The lazy prefix lets the digit group take every trailing digit. A1B23 gives A1B, and 12
		/// gives an empty prefix. A value without trailing digits is its own prefix.
		/// </summary>
		private static string GetValuePrefix(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			Match match = Regex.Match(value, @"^(.*?)\d+$");
			if (!match.Success)
			{
				return value;
			}
			return match.Groups[1].Value;
		}

		/// <summary>
		/// Starts at 0, so no match, or only non-positive numbers, yields 0. Prefix matching
		/// ignores case. A remainder that is not a valid int, such as an empty or oversized one, is
		/// ignored.
		/// </summary>
		private static int GetMaxSuffixNumber(List<string> values, string prefix)
		{
			int maxNumber = 0;
			foreach (string value in values)
			{
				if (value != null && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(value.Substring(prefix.Length), out int number) && number > maxNumber)
				{
					maxNumber = number;
				}
			}
			return maxNumber;
		}

		/// <summary>
		/// Works in three phases over copied Entity staging rows. First, every device type on an
		/// original entity gets a new Id, keyed by target drawing, target handle and original
		/// DeviceTypeId. Second, every original assembly configuration is mapped to a target
		/// configuration, reusing one with the same assembly and sub-part devices or creating one.
		/// Third, each new key either redirects to a target device type in the same selection group
		/// or becomes a copied DeviceType. Both maps are returned for connection copying.
		/// </summary>
		private static (Dictionary<(Guid, string, Guid), Guid>, Dictionary<(Guid, string, Guid), Guid>) PopulateNewDeviceTypes(WorkingDbModel dc)
		{
			List<EntityValidationTable> evts = dc.EntityValidationTables.Where((EntityValidationTable evt) => evt.EntityType == "Entity" && ((Guid?)evt.DrawingId != evt.OriginalDrawingId || evt.EntityHandle != evt.OriginalEntityHandle) && evt.OriginalDrawingId != null && evt.OriginalEntityHandle != null).ToList();
			if (!evts.Any())
			{
				return (new Dictionary<(Guid, string, Guid), Guid>(), new Dictionary<(Guid, string, Guid), Guid>());
			}
			Dictionary<(Guid, string, Guid), Guid> newDeviceTypes = new Dictionary<(Guid, string, Guid), Guid>();
			Dictionary<(Guid, string, Guid), Guid?> evtAssemblyConfigurationId = new Dictionary<(Guid, string, Guid), Guid?>();
			foreach (EntityValidationTable evt in evts)
			{
				// Queried once per staging row, so each row costs a database round trip.
				List<DeviceType> originalDeviceTypes = dc.DeviceTypes.Where((DeviceType dt) => dt.DrawingId == evt.OriginalDrawingId && dt.EntityHandle == evt.OriginalEntityHandle).ToList();
				foreach (DeviceType odt in originalDeviceTypes)
				{
					(Guid, string, Guid) key = (evt.DrawingId, evt.EntityHandle, odt.DeviceTypeId);
					// The first original found for a key wins; its assembly configuration is
					// remembered beside it for phase three.
					if (!newDeviceTypes.ContainsKey(key))
					{
						newDeviceTypes[key] = Guid.NewGuid();
						evtAssemblyConfigurationId[key] = odt.AssemblyConfigurationId;
					}
				}
			}
			Dictionary<(Guid, string, Guid), Guid> newDeviceAssemblyConfigurationKeys = new Dictionary<(Guid, string, Guid), Guid>();
			// Loaded once. Configurations created in this loop are not added to this list, so the
			// reuse lookup sees only saved ones, while the key map prevents a repeat for the same
			// original.
			List<AssemblyConfiguration> existingConfigs = dc.AssemblyConfigurations.ToList();
			List<AssemblyConfiguration> newConfigs = new List<AssemblyConfiguration>();
			foreach (EntityValidationTable evt in evts)
			{
				foreach (AssemblyConfiguration originalConfig in existingConfigs.Where((AssemblyConfiguration ac) => ac.DrawingId == evt.OriginalDrawingId && ac.EntityHandle == evt.OriginalEntityHandle).ToList())
				{
					(Guid, string, Guid) key2 = (evt.DrawingId, evt.EntityHandle, originalConfig.AssemblyConfigurationId);
					if (newDeviceAssemblyConfigurationKeys.ContainsKey(key2))
					{
						continue;
					}
					// Reuse example: the copy already has a configuration for assembly A with
					// sub-part S, so the original A/S configuration maps to that one and no row is
					// added.
					AssemblyConfiguration existing = existingConfigs.FirstOrDefault((AssemblyConfiguration ac) => ac.DrawingId == evt.DrawingId && ac.EntityHandle == evt.EntityHandle && ac.AssemblyDeviceId == originalConfig.AssemblyDeviceId && ac.SubPartDeviceId == originalConfig.SubPartDeviceId);
					if (existing != null)
					{
						newDeviceAssemblyConfigurationKeys[key2] = existing.AssemblyConfigurationId;
						continue;
					}
					Guid newId = Guid.NewGuid();
					newDeviceAssemblyConfigurationKeys[key2] = newId;
					newConfigs.Add(new AssemblyConfiguration
					{
						AssemblyConfigurationId = newId,
						AssemblyDeviceId = originalConfig.AssemblyDeviceId,
						SubPartDeviceId = originalConfig.SubPartDeviceId,
						DrawingId = evt.DrawingId,
						EntityHandle = evt.EntityHandle,
						NodeName = originalConfig.NodeName
					});
				}
			}
			// Saved before device types are created, so the configuration Ids they reference
			// exist.
			if (newConfigs.Any())
			{
				dc.AssemblyConfigurations.AddRange(newConfigs);
				dc.SaveChanges();
			}
			// The inner joins drop device types without a template or template group, so only
			// grouped types can be matched by selection group.
			var existingSelectionGroups = (from dt in dc.DeviceTypes
				join dtt in dc.DeviceTypeTemplates on dt.DeviceTypeTemplateId equals (Guid?)dtt.DeviceTypeTemplateId
				join templGroup in dc.DeviceTypeTemplateGroups on dtt.DeviceTypeTemplateGroupId equals (Guid?)templGroup.DeviceTypeTemplateGroupId
				select new
				{
					dt.DrawingId,
					dt.EntityHandle,
					templGroup.SelectionGroup,
					dt.DeviceTypeId
				}).ToList();
			// Read once before any new types are saved, so it reflects only device types that
			// existed before this step.
			var existingSelectionGroupKeys = existingSelectionGroups.Select(x => new
			{
				x.DrawingId,
				x.EntityHandle,
				x.SelectionGroup
			}).ToHashSet();
			// Item3 is the original DeviceTypeId from the phase-one key.
			List<Guid> originalDeviceTypeIds = newDeviceTypes.Keys.Select(((Guid, string, Guid) key) => key.Item3).Distinct().ToList();
			Dictionary<Guid, DeviceType> originalDeviceTypesById = dc.DeviceTypes.Where((DeviceType dt) => originalDeviceTypeIds.Contains(dt.DeviceTypeId)).ToDictionary((DeviceType dt) => dt.DeviceTypeId);
			List<Guid?> templateIds = originalDeviceTypesById.Values.Select((DeviceType dt) => dt.DeviceTypeTemplateId).Distinct().ToList();
			Dictionary<Guid, DeviceTypeTemplate> templatesById = dc.DeviceTypeTemplates.Where((DeviceTypeTemplate t) => templateIds.Contains((Guid?)t.DeviceTypeTemplateId)).ToDictionary((DeviceTypeTemplate t) => t.DeviceTypeTemplateId);
			List<Guid?> groupIds = templatesById.Values.Select((DeviceTypeTemplate t) => t.DeviceTypeTemplateGroupId).Distinct().ToList();
			Dictionary<Guid, DeviceTypeTemplateGroup> groupsById = dc.DeviceTypeTemplateGroups.Where((DeviceTypeTemplateGroup g) => groupIds.Contains((Guid?)g.DeviceTypeTemplateGroupId)).ToDictionary((DeviceTypeTemplateGroup g) => g.DeviceTypeTemplateGroupId);
			List<DeviceType> newlyCreatedDeviceTypes = new List<DeviceType>();
			foreach (KeyValuePair<(Guid, string, Guid), Guid> newType in newDeviceTypes)
			{
				(Guid newDrawingId, string newEntityHandle, Guid originalDeviceTypeId) = newType.Key;
				Guid newDeviceTypeId = newType.Value;
				// No row is written for this key when its original device type was not loaded.
				if (!originalDeviceTypesById.TryGetValue(originalDeviceTypeId, out DeviceType originalDeviceType))
				{
					continue;
				}
				// The group stays null when the original has no template or its template has no
				// group.
				string selectionGroup = null;
				if (originalDeviceType.DeviceTypeTemplateId.HasValue && templatesById.TryGetValue(originalDeviceType.DeviceTypeTemplateId.Value, out DeviceTypeTemplate templ) && templ.DeviceTypeTemplateGroupId.HasValue && groupsById.TryGetValue(templ.DeviceTypeTemplateGroupId.Value, out DeviceTypeTemplateGroup templGroup))
				{
					selectionGroup = templGroup.SelectionGroup;
				}
				// The nullable cast gives this anonymous type the same property types as the set's
				// elements, so value equality applies. A null group here matches an existing
				// grouped type whose SelectionGroup is null.
				if (existingSelectionGroupKeys.Contains(new
				{
					DrawingId = (Guid?)newDrawingId,
					EntityHandle = newEntityHandle,
					SelectionGroup = selectionGroup
				}))
				{
					// The key is redirected to the existing device type, so the connection copy
					// points at it and no duplicate is created.
					var existingDeviceType = existingSelectionGroups.FirstOrDefault(x => x.DrawingId == newDrawingId && x.EntityHandle == newEntityHandle && x.SelectionGroup == selectionGroup);
					if (existingDeviceType != null)
					{
						newDeviceTypes[newType.Key] = existingDeviceType.DeviceTypeId;
					}
					continue;
				}
				Guid? assemblyConfigurationId = null;
				// This entry always exists because phase one sets it together with the new Id.
				Guid? origAssConfigId = evtAssemblyConfigurationId[newType.Key];
				// Falls back to null when the original configuration was not mapped onto this
				// target in phase two.
				if (origAssConfigId.HasValue && newDeviceAssemblyConfigurationKeys.TryGetValue((newDrawingId, newEntityHandle, origAssConfigId.Value), out Guid newAssConfigId))
				{
					assemblyConfigurationId = newAssConfigId;
				}
				// Copies every listed field from the original; only Id, drawing, handle and
				// assembly configuration differ.
				newlyCreatedDeviceTypes.Add(new DeviceType
				{
					DeviceTypeId = newDeviceTypeId,
					DeviceId = originalDeviceType.DeviceId,
					Name = originalDeviceType.Name,
					Description = originalDeviceType.Description,
					TypeId = originalDeviceType.TypeId,
					ReqdQuantity = originalDeviceType.ReqdQuantity,
					ReqdStandbyCurrent = originalDeviceType.ReqdStandbyCurrent,
					ReqdAlarmCurrent = originalDeviceType.ReqdAlarmCurrent,
					ShowLabel = originalDeviceType.ShowLabel,
					LabelFormat = originalDeviceType.LabelFormat,
					ReqWatts = originalDeviceType.ReqWatts,
					Candelas = originalDeviceType.Candelas,
					Temp = originalDeviceType.Temp,
					Decibels = originalDeviceType.Decibels,
					CAX = originalDeviceType.CAX,
					CAY = originalDeviceType.CAY,
					CAZ = originalDeviceType.CAZ,
					DBDisp = originalDeviceType.DBDisp,
					DBDist = originalDeviceType.DBDist,
					Area = originalDeviceType.Area,
					WattString = originalDeviceType.WattString,
					CandelaString = originalDeviceType.CandelaString,
					ReqdBatteryCurrent = originalDeviceType.ReqdBatteryCurrent,
					MainCircuitTypeId = originalDeviceType.MainCircuitTypeId,
					CircuitIndex = originalDeviceType.CircuitIndex,
					VoltageTypeId = originalDeviceType.VoltageTypeId,
					CircuitGroup = originalDeviceType.CircuitGroup,
					CircuitSubGroup = originalDeviceType.CircuitSubGroup,
					CircuitDescription = originalDeviceType.CircuitDescription,
					PassthroughCurrent = originalDeviceType.PassthroughCurrent,
					Voltage = originalDeviceType.Voltage,
					MinVoltage = originalDeviceType.MinVoltage,
					MaxQtyPerCircuit = originalDeviceType.MaxQtyPerCircuit,
					DeviceTypeTemplateId = originalDeviceType.DeviceTypeTemplateId,
					EntityHandle = newEntityHandle,
					DrawingId = newDrawingId,
					AssemblyConfigurationId = assemblyConfigurationId,
					VoltageTypeGuid = originalDeviceType.VoltageTypeGuid,
					IsHidden = originalDeviceType.IsHidden,
					IsLocked = originalDeviceType.IsLocked,
					UseDeviceBatteryCurrentValues = originalDeviceType.UseDeviceBatteryCurrentValues,
					UseSubPointAddressing = originalDeviceType.UseSubPointAddressing,
					AdditionalCurrentAlarm = originalDeviceType.AdditionalCurrentAlarm,
					AdditionalCurrentStandby = originalDeviceType.AdditionalCurrentStandby,
					AdditionalWatts = originalDeviceType.AdditionalWatts,
					ResetCircuitVoltage = originalDeviceType.ResetCircuitVoltage,
					UseStandbyCurrentForVoltageCalcs = originalDeviceType.UseStandbyCurrentForVoltageCalcs
				});
			}
			if (newlyCreatedDeviceTypes.Any())
			{
				dc.DeviceTypes.AddRange(newlyCreatedDeviceTypes);
				dc.SaveChanges();
			}
			return (newDeviceTypes, newDeviceAssemblyConfigurationKeys);
		}

		/// <summary>
		/// Creates circuits for every Entity staging row in all drawings. The row's device is
		/// matched to CircuitTemplateDevices, and each template in the matched device's template
		/// group yields one circuit on the entity. For example, device D in a group with templates
		/// T1 and T2 gives two circuits. Pairs of entity and template that already have a circuit
		/// are skipped.
		/// </summary>
		private static void PopulateNewCircuits(WorkingDbModel dc)
		{
			var deviceEntities = dc.EntityValidationTables.Where((EntityValidationTable evt) => evt.EntityType == "Entity").Select((EntityValidationTable evt) => new
			{
				evt.DrawingId,
				evt.EntityHandle,
				evt.DeviceId
			}).ToList();
			// Circuits without a drawing or template Id cannot collide with a new one and are left
			// out of the key set.
			HashSet<(Guid DrawingId, string EntityHandle, Guid CircuitTemplateId)> existingCircuits = dc.Circuits.Where((Circuit c) => c.DrawingId != null && c.CircuitTemplateId != null).ToList().Select((Circuit c) => (c.DrawingId.Value, c.EntityHandle, c.CircuitTemplateId.Value)).ToHashSet();
			// deviceEntities is an in-memory list, so both joins run in memory and enumerate the
			// two template tables in full.
			List<Circuit> circuitsToAdd = deviceEntities
				.Join(dc.CircuitTemplateDevices, d => d.DeviceId, (CircuitTemplateDevice ctd) => ctd.DeviceId, (d, ctd) => new
				{
					Device = d,
					TemplateDevice = ctd
				})
				.Join(dc.CircuitTemplates, x => x.TemplateDevice.CircuitTemplateGroupId, (CircuitTemplate ct) => ct.CircuitTemplateGroupId, (x, ct) => new
				{
					x.Device.DrawingId,
					x.Device.EntityHandle,
					Template = ct
				})
				.ToList()
				.Where(joined => !existingCircuits.Contains((joined.DrawingId, joined.EntityHandle, joined.Template.CircuitTemplateId)))
				.Select(joined => CreateNewCircuit(joined.Template, joined.DrawingId, joined.EntityHandle, null))
				.ToList();
			if (circuitsToAdd.Any())
			{
				dc.Circuits.AddRange(circuitsToAdd);
				dc.SaveChanges();
			}
		}

		/// <summary>
		/// For every circuit with a template, adds one limit per limit template of that circuit
		/// template, unless the circuit already has a limit from it. This covers circuits just
		/// created as well as older ones. Circuits with a null template Id match no limit template.
		/// </summary>
		private static void PopulateNewCircuitLimits(WorkingDbModel dc)
		{
			// Limits without a template cannot collide with a generated one and are left out.
			HashSet<(Guid CircuitId, Guid LimitTemplateId)> existingLimitKeys = dc.CircuitLimits.Where((CircuitLimit cl) => cl.LimitTemplateId != null).ToList().Select((CircuitLimit cl) => (cl.CircuitId, cl.LimitTemplateId.Value)).ToHashSet();
			List<CircuitLimit> limitsToAdd = dc.Circuits.Join(dc.CircuitLimitTemplates, (Circuit c) => c.CircuitTemplateId, (CircuitLimitTemplate clt) => (Guid?)clt.CircuitTemplateId, (Circuit c, CircuitLimitTemplate clt) => new
				{
					c.CircuitId,
					Template = clt
				}).ToList()
				.Where(joined => !existingLimitKeys.Contains((joined.CircuitId, joined.Template.LimitTemplateId)))
				.Select(joined => new CircuitLimit
				{
					LimitId = Guid.NewGuid(),
					TypeId = joined.Template.TypeId,
					QuantityLimit = joined.Template.QuantityLimit,
					QuantityThreshhold = joined.Template.QuantityThreshhold,
					UnitLoadLimit = joined.Template.UnitLoadLimit,
					AddressStartOverride = joined.Template.AddressStartOverride,
					CircuitId = joined.CircuitId,
					LimitTemplateId = joined.Template.LimitTemplateId
				}).ToList();
			if (limitsToAdd.Any())
			{
				dc.CircuitLimits.AddRange(limitsToAdd);
				dc.SaveChanges();
			}
		}

		/// <summary>
		/// Gives every circuit that has a drawing and handle, and that still has an Entity staging
		/// row, an origin CircuitDevice on its own entity. A circuit that already has an origin
		/// device is left alone, so at most one origin is added per circuit.
		/// </summary>
		private static void PopulateNewCircuitDevices(WorkingDbModel dc)
		{
			HashSet<Guid> circuitsWithOrigin = dc.CircuitDevices.Where((CircuitDevice cd) => cd.IsOrigin).Select((CircuitDevice cd) => cd.CircuitId).ToHashSet();
			// ToDictionary throws if two Entity staging rows share a drawing and handle.
			Dictionary<(Guid DrawingId, string EntityHandle), EntityValidationTable> entitiesByKey = dc.EntityValidationTables.Where((EntityValidationTable evt) => evt.EntityType == "Entity").ToList().ToDictionary((EntityValidationTable evt) => (evt.DrawingId, evt.EntityHandle), (EntityValidationTable evt) => evt);
			List<CircuitDevice> circuitDevicesToAdd = dc.Circuits.Where((Circuit c) => c.DrawingId != null && c.EntityHandle != null).ToList()
				.Where((Circuit c) => !circuitsWithOrigin.Contains(c.CircuitId) && entitiesByKey.ContainsKey((c.DrawingId.Value, c.EntityHandle))).ToList()
				.Select((Circuit c) => new CircuitDevice
				{
					CircuitDeviceId = Guid.NewGuid(),
					CircuitId = c.CircuitId,
					DrawingId = c.DrawingId.Value,
					EntityHandle = c.EntityHandle,
					IsOrigin = true
				}).ToList();
			if (circuitDevicesToAdd.Any())
			{
				dc.CircuitDevices.AddRange(circuitDevicesToAdd);
				dc.SaveChanges();
			}
		}

		/// <summary>
		/// Removes circuit data whose template, limit template or assembly configuration no longer
		/// exists, plus circuit devices left without a circuit or entity. ExecuteDelete runs each
		/// statement in the database at once, bypassing the change tracker. Children are always
		/// deleted before their circuits, and the summed counts are returned.
		/// </summary>
		private static BulkCacheImpact DeleteOrphanedCircuitData(WorkingDbModel dc)
		{
			// Limits whose limit template no longer exists.
			int orphanedLimitsDeleted = dc.CircuitLimits.Where((CircuitLimit cl) => cl.LimitTemplateId != null && !dc.CircuitLimitTemplates.Any((CircuitLimitTemplate t) => t.LimitTemplateId == cl.LimitTemplateId.Value)).ExecuteDelete();
			// Devices and limits of circuits removed by the next two statements are deleted first.
			int templateCircuitDevicesDeleted = dc.CircuitDevices.Where((CircuitDevice cd) => dc.Circuits.Any((Circuit c) => c.CircuitId == cd.CircuitId && ((c.CircuitTemplateId != null && !dc.CircuitTemplates.Any((CircuitTemplate t) => t.CircuitTemplateId == c.CircuitTemplateId.Value)) || dc.CircuitTemplates.Any((CircuitTemplate t) => (Guid?)t.CircuitTemplateId == c.CircuitTemplateId && !dc.CircuitTemplateDevices.Any((CircuitTemplateDevice d) => d.CircuitTemplateGroupId == t.CircuitTemplateGroupId))))).ExecuteDelete();
			int templateCircuitLimitsDeleted = dc.CircuitLimits.Where((CircuitLimit cl) => dc.Circuits.Any((Circuit c) => c.CircuitId == cl.CircuitId && ((c.CircuitTemplateId != null && !dc.CircuitTemplates.Any((CircuitTemplate t) => t.CircuitTemplateId == c.CircuitTemplateId.Value)) || dc.CircuitTemplates.Any((CircuitTemplate t) => (Guid?)t.CircuitTemplateId == c.CircuitTemplateId && !dc.CircuitTemplateDevices.Any((CircuitTemplateDevice d) => d.CircuitTemplateGroupId == t.CircuitTemplateGroupId))))).ExecuteDelete();
			// A circuit whose template Id points to a missing template.
			int orphanedCircuitsDeleted = dc.Circuits.Where((Circuit c) => c.CircuitTemplateId != null && !dc.CircuitTemplates.Any((CircuitTemplate t) => t.CircuitTemplateId == c.CircuitTemplateId.Value)).ExecuteDelete();
			// A circuit whose template exists but whose template group has no template devices.
			int unusedTemplateCircuitsDeleted = dc.Circuits.Where((Circuit c) => dc.CircuitTemplates.Any((CircuitTemplate t) => (Guid?)t.CircuitTemplateId == c.CircuitTemplateId && !dc.CircuitTemplateDevices.Any((CircuitTemplateDevice d) => d.CircuitTemplateGroupId == t.CircuitTemplateGroupId))).ExecuteDelete();
			// Ids are captured first, because the devices and limits must be deleted before the
			// circuits that identify them.
			List<Guid> circuitIds = dc.Circuits.Where((Circuit c) => c.AssemblyConfigurationId.HasValue && !dc.AssemblyConfigurations.Any((AssemblyConfiguration ac) => ac.AssemblyConfigurationId == c.AssemblyConfigurationId.Value)).Select((Circuit c) => c.CircuitId).ToList();
			int assemblyCircuitDevicesDeleted = 0;
			int assemblyCircuitLimitsDeleted = 0;
			int assemblyCircuitsDeleted = 0;
			if (circuitIds.Any())
			{
				assemblyCircuitDevicesDeleted = dc.CircuitDevices.Where((CircuitDevice cd) => circuitIds.Contains(cd.CircuitId)).ExecuteDelete();
				assemblyCircuitLimitsDeleted = dc.CircuitLimits.Where((CircuitLimit cl) => circuitIds.Contains(cl.CircuitId)).ExecuteDelete();
				assemblyCircuitsDeleted = dc.Circuits.Where((Circuit c) => circuitIds.Contains(c.CircuitId)).ExecuteDelete();
			}
			// Device types pointing to an assembly configuration that no longer exists.
			int deviceTypesDeleted = dc.DeviceTypes.Where((DeviceType dt) => dt.AssemblyConfigurationId.HasValue && !dc.AssemblyConfigurations.Any((AssemblyConfiguration ac) => ac.AssemblyConfigurationId == dt.AssemblyConfigurationId.Value)).ExecuteDelete();
			// Catches devices of circuits removed by any path above.
			int orphanedCircuitDevicesDeleted = dc.CircuitDevices.Where((CircuitDevice cd) => !dc.Circuits.Any((Circuit c) => c.CircuitId == cd.CircuitId)).ExecuteDelete();
			// Circuit devices whose drawing and handle are no longer in EntitiesTables.
			int entitylessCircuitDevicesDeleted = dc.CircuitDevices.Where((CircuitDevice cd) => !dc.EntitiesTables.Any((EntitiesTable e) => e.DrawingId == cd.DrawingId && e.EntityHandle == cd.EntityHandle)).ExecuteDelete();
			return new BulkCacheImpact
			{
				CircuitsDeleted = orphanedCircuitsDeleted + unusedTemplateCircuitsDeleted + assemblyCircuitsDeleted,
				CircuitLimitsDeleted = orphanedLimitsDeleted + templateCircuitLimitsDeleted + assemblyCircuitLimitsDeleted,
				CircuitDevicesDeleted = templateCircuitDevicesDeleted + assemblyCircuitDevicesDeleted + orphanedCircuitDevicesDeleted + entitylessCircuitDevicesDeleted,
				DeviceTypesDeleted = deviceTypesDeleted
			};
		}

		/// <summary>
		/// Removes the drawing's Entity staging rows once every step that reads them has run.
		/// </summary>
		private static void DeleteEntityValidations(WorkingDbModel dc, Guid drawingId)
		{
			dc.EntityValidationTables.Where((EntityValidationTable a) => a.EntityType == "Entity" && a.DrawingId == drawingId).ExecuteDelete();
		}

		/// <summary>
		/// Creates a bare segment, holding only a new Id, drawing and handle, for each Route
		/// staging row of the drawing. A row is skipped when a segment with that drawing and handle
		/// already exists.
		/// </summary>
		private static void PopulateNewSegments(WorkingDbModel dc, Guid drawingId)
		{
			// Covers segments of every drawing; the anonymous type compares by drawing and handle
			// together.
			var existingSegments = dc.SegmentTables.Select((SegmentTable rt) => new
			{
				rt.DrawingId,
				rt.EntityHandle
			}).ToHashSet();
			List<SegmentTable> newSegments = (from rt in dc.EntityValidationTables.Where((EntityValidationTable a) => a.EntityType == "Route" && a.DrawingId == drawingId).ToList()
				where !existingSegments.Contains(new
				{
					rt.DrawingId,
					rt.EntityHandle
				})
				select new SegmentTable
				{
					SegmentId = Guid.NewGuid(),
					EntityHandle = rt.EntityHandle,
					DrawingId = rt.DrawingId
				}).ToList();
			if (newSegments.Any())
			{
				dc.SegmentTables.AddRange(newSegments);
				dc.SaveChanges();
			}
		}

		private static int PopulateNewValidationTables(WorkingDbModel dc, Guid drawingId)
		{
			// The procedure's affected-row count is added to SegmentRows by the caller.
			return dc.Database.ExecuteSqlInterpolated($"EXEC dbo.PopulateNewValidationTables @DrawingId = {drawingId}");
		}

		private static void DeleteRouteValidations(WorkingDbModel dc, Guid drawingId)
		{
			dc.EntityValidationTables.Where((EntityValidationTable a) => a.EntityType == "Route" && a.DrawingId == drawingId).ExecuteDelete();
		}

		private static void DeleteUnreferencedEntityConfigurationTables(WorkingDbModel dc, Guid drawingId)
		{
			// The returned row count is discarded.
			dc.Database.ExecuteSqlInterpolated($"EXEC dbo.DeleteUnreferencedEntityConfigurationTables @DrawingId = {drawingId}");
		}

		/// <summary>
		/// Only Device staging rows of this drawing are removed.
		/// </summary>
		private static void DeleteDeviceValidations(WorkingDbModel dc, Guid drawingId)
		{
			dc.EntityValidationTables.Where((EntityValidationTable a) => a.EntityType == "Device" && a.DrawingId == drawingId).ExecuteDelete();
		}

		/// <summary>
		/// Copies the template's settings into a circuit with a new Id. CircuitTemplateId links it
		/// back, so a later run finds it in the existing-circuit set and skips it. drawingId,
		/// entityHandle and assemblyConfigurationId are stored as passed.
		/// </summary>
		private static Circuit CreateNewCircuit(CircuitTemplate circuitTemplate, Guid? drawingId, string entityHandle, Guid? assemblyConfigurationId)
		{
			Circuit circuit = new Circuit
			{
				CircuitId = Guid.NewGuid(),
				CircuitName = circuitTemplate.CircuitName,
				CircuitLabel = circuitTemplate.CircuitLabel,
				CableId = circuitTemplate.CableId,
				CircuitLimit = circuitTemplate.CircuitLimit,
				ClassGuid = circuitTemplate.ClassGuid,
				CurrentLimit = circuitTemplate.CurrentLimit,
				Voltage = circuitTemplate.Voltage,
				Watts = circuitTemplate.Watts,
				GenerateCircuitReport = circuitTemplate.GenerateCircuitReport,
				Panel = circuitTemplate.Panel,
				Building = circuitTemplate.Building,
				ReportOrder = circuitTemplate.ReportOrder,
				IncludeInDeviceScheduleReport = circuitTemplate.IncludeInDeviceScheduleReport,
				IncludeInDecibelLossReport = circuitTemplate.IncludeInDecibelLossReport,
				TTapWirefill = circuitTemplate.TTapWirefill,
				MaxCircuitLength = circuitTemplate.MaxCircuitLength,
				MinVoltage = circuitTemplate.MinVoltage,
				CurrentThreshhold = circuitTemplate.CurrentThreshhold,
				WattThreshhold = circuitTemplate.WattThreshhold,
				LockAddresses = circuitTemplate.LockAddresses,
				ShowEOL = circuitTemplate.ShowEOL,
				EOLValueString = circuitTemplate.EOLValueString,
				CircuitTemplateId = circuitTemplate.CircuitTemplateId,
				DrawingId = drawingId,
				EntityHandle = entityHandle,
				AssemblyConfigurationId = assemblyConfigurationId,
				DefaultLayer = circuitTemplate.DefaultLayer,
				DefaultColorIndex = circuitTemplate.DefaultColorIndex,
				UsePowerLimitedCurrent = circuitTemplate.UsePowerLimitedCurrent,
				PowerLimitedCurrent = circuitTemplate.PowerLimitedCurrent,
				PowerLimitedStandbyCurrent = circuitTemplate.PowerLimitedStandbyCurrent,
				UsePowerLimitedStandbyCurrent = circuitTemplate.UsePowerLimitedStandbyCurrent
			};
			return circuit;
		}

		/// <summary>
		/// Works one circuit at a time. Devices without a device type are set to -1. Typed devices
		/// are sorted by current sequence, then by Id. If any sequence repeats or is negative, they
		/// are renumbered 0, 1, 2 in that order. For example, sequences 2, -1, 2 become 0, 1, 2
		/// with the -1 device first. Unique non-negative sequences with gaps, such as 0 and 5, are
		/// left as they are.
		/// </summary>
		private static void NormalizeMasterSequences(WorkingDbModel dc)
		{
			// Loads every circuit device in memory and groups them by circuit.
			List<IGrouping<Guid, CircuitDevice>> circuitGroups = dc.CircuitDevices.ToList().GroupBy((CircuitDevice cd) => cd.CircuitId).ToList();
			bool changed = false;
			foreach (IGrouping<Guid, CircuitDevice> group in circuitGroups)
			{
				List<CircuitDevice> circuitDevices = group.ToList();
				foreach (CircuitDevice cd in circuitDevices.Where((CircuitDevice c) => c.DeviceTypeId == null).ToList())
				{
					if (cd.MasterSequence != -1)
					{
						Log.Debug("Resetting MasterSequence of CircuitDevice {CircuitDeviceId} from {MasterSequence}", cd.CircuitDeviceId, cd.MasterSequence);
						cd.MasterSequence = -1;
						changed = true;
					}
				}
				// The Id tie-break keeps renumbering stable when two devices share a sequence.
				List<CircuitDevice> masterDevices = circuitDevices.Where((CircuitDevice c) => c.DeviceTypeId != null).OrderBy((CircuitDevice c) => c.MasterSequence).ThenBy((CircuitDevice c) => c.CircuitDeviceId).ToList();
				if (masterDevices.Count == 0)
				{
					continue;
				}
				List<int> circuitMasterSequences = masterDevices.Select((CircuitDevice c) => c.MasterSequence).ToList();
				// A duplicate shows up as fewer distinct values than values.
				bool hasDuplicates = circuitMasterSequences.Count != circuitMasterSequences.Distinct().Count();
				bool hasNegatives = circuitMasterSequences.Any((int sequence) => sequence < 0);
				if (hasDuplicates | hasNegatives)
				{
					Log.Information("Renumbering MasterSequence for circuit {CircuitId} (duplicates: {HasDuplicates}, negatives: {HasNegatives})", group.Key, hasDuplicates, hasNegatives);
					int sequence = 0;
					foreach (CircuitDevice cd2 in masterDevices)
					{
						// Only changed values set the flag, so a circuit already numbered 0 to n-1
						// causes no save.
						if (cd2.MasterSequence != sequence)
						{
							cd2.MasterSequence = sequence;
							changed = true;
						}
						sequence++;
					}
				}
			}
			if (changed)
			{
				// Needed because automatic change detection is off during ValidateDrawing; without
				// it SaveChanges would not see the edited sequences.
				dc.ChangeTracker.DetectChanges();
				dc.SaveChanges();
				Log.Information("Saved MasterSequence corrections");
			}
		}
	}
}
