using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;
using SytaRa.Circuits;
using Microsoft.EntityFrameworkCore;

namespace CircuitTools.Data
{
    /// <summary>
    /// Discovers (no DB writes) where a placed device has more than one legal
    /// connection/circuit target, so the UI can ask the user which to use
    /// before the normal "Connect selected" flow runs.
    /// </summary>
    public static class ConnectionChoiceHelper
    {
        /// <summary>
        /// Build the <see cref="ConnectChoiceRequest"/>s the connect dialog asks
        /// about for the given devices. Candidates are resolved per source entity
        /// (<see cref="ConnectCandidateResolver.ResolveCandidatesForDisplay"/>).
        /// When any candidate needs an acknowledgment, one request is built per
        /// such candidate, once per <see cref="ConnectionKey"/>; otherwise the
        /// first candidate whose device type was not yet offered on the same
        /// (circuit, source entity) layer is preselected in a single request.
        /// <para>
        /// DISPLAY label = the entity's own <see cref="jalnenex.workingdb.EntitiesTable.Label"/>,
        /// falling back to the owning device's <c>PartNo</c> and finally to the
        /// entity handle itself.
        /// </para>
        /// <para>
        /// CIRCUIT label is <see cref="jalnenex.workingdb.CacheHelper.BuildCircuitDisplayName"/>
        /// on the circuit's own <c>CircuitName</c>.
        /// </para>
        /// </summary>
        public static List<ConnectChoiceRequest> BuildConnectRequests(WorkingDbModel context, IEnumerable<(Guid deviceId, string sourceEntityHandle, Guid circuitId)> devices)
        {
            List<ConnectChoiceRequest> requests = new List<ConnectChoiceRequest>();
            if (devices == null) return requests;

            // Keys already asked about, and the device types already offered
            // per (circuit, source entity) layer, so the same choice is not
            // offered twice.
            var seenRequestKeys = new HashSet<ConnectionKey>();
            // Keyed by (circuit, source entity) rather than by device, so different new devices on
            // one layer share the record of offered types.
            var circuitsByLayer = new Dictionary<(Guid circuitId, string sourceEntityHandle), HashSet<Guid>>();
            foreach (var item in devices)
            {
                Guid newDeviceId = item.deviceId;

                // The circuit id is matched against DrawingId; a source entity not found this way
                // is skipped with no request.
                var sourceEntity = context.EntitiesTables.AsNoTracking()
                    .FirstOrDefault(e => e.DrawingId == item.circuitId &&
                                         e.EntityHandle == item.sourceEntityHandle);
                if (sourceEntity == null) continue;

                var candidates = ConnectCandidateResolver.ResolveCandidatesForDisplay(context, newDeviceId,
                    item.circuitId, item.sourceEntityHandle, sourceEntity.DeviceId);
                // Copied so every request built for this device shares one list that does not
                // change if the resolver's result is enumerated again.
                List<ConnectCandidate> allCandidates = new List<ConnectCandidate>(candidates);
                var layer = (item.circuitId, item.sourceEntityHandle);
                if (!circuitsByLayer.TryGetValue(layer, out var addedForLayer))
                    addedForLayer = circuitsByLayer[layer] = new HashSet<Guid>();

                var key = new ConnectionKey(newDeviceId, item.circuitId, item.sourceEntityHandle);
                string label = DescribeDevice(context, sourceEntity);
                // DescribeCircuit is passed the new device's id, not the circuit id, so the lookup
                // only finds a name when that id also matches a circuit row; otherwise the label
                // is empty.
                string circuitLabel = DescribeCircuit(context, newDeviceId);

                if (candidates.Any(c => c.RequiresAcknowledgment))
                {
                    // Hard-blocker case: each candidate that needs an
                    // acknowledgment gets its own request, once per key.
                    // allCandidates (the full set) is used for the dialog's
                    // list of candidates.
                    if (seenRequestKeys.Add(key))
                    {
                        var group = candidates.Where(c => c.RequiresAcknowledgment).ToList();
                        bool forceChoice = group.Count > 0 && group.All(c => c.IsCommonType);
                        for (int i = 0; i < group.Count; i++)
                        {
                            var candidate = group[i];
                            // When every acknowledgment candidate is a common type, the first one
                            // stays connectable and the rest become DoNotConnect rows; when any is
                            // not common, every common-type candidate is DoNotConnect.
                            bool forceChoiceRow = candidate.IsCommonType && (!forceChoice || i != 0);
                            // Only rows that will actually connect mark their device type as used
                            // on this layer, so a DoNotConnect row does not hide that type from
                            // later devices on the same layer.
                            if (!forceChoiceRow)
                                addedForLayer.Add(candidate.DeviceTypeId);

                            requests.Add(new ConnectChoiceRequest
                            {
                                Key = key,
                                DeviceLabel = label,
                                CircuitLabel = circuitLabel,
                                Candidates = allCandidates,
                                SelectedDeviceTypeId = candidate.DeviceTypeId,
                                DoNotConnect = forceChoiceRow,
                            });
                        }
                    }
                    // Skips the preselect path even when the key was already seen, so a repeated
                    // key in the hard-blocker case never produces a second request.
                    continue;
                }

                // Preselect the first candidate whose device type was not yet
                // offered on this layer; nothing left means nothing to ask.
                var preselect = candidates.FirstOrDefault(c => !addedForLayer.Contains(c.DeviceTypeId));
                if (preselect != null)
                {
                    addedForLayer.Add(preselect.DeviceTypeId);
                    requests.Add(new ConnectChoiceRequest
                    {
                        Key = key,
                        DeviceLabel = label,
                        CircuitLabel = circuitLabel,
                        Candidates = allCandidates,
                        SelectedDeviceTypeId = preselect.DeviceTypeId
                    });
                }
            }

            return requests;
        }

        private static string DescribeDevice(WorkingDbModel context, EntitiesTable sourceEntity)
        {
            // Newlines in a multi-line label become spaces so the dialog shows it on one line.
            if (!string.IsNullOrWhiteSpace(sourceEntity.Label))
                return sourceEntity.Label.Replace('\n', ' ').Trim();

            string partNo = context.DeviceTables.AsNoTracking()
                .Where(d => d.DeviceId == sourceEntity.DeviceId)
                .Select(d => d.PartNo)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(partNo))
                return partNo;

            // Last fallback, so the label is never empty when the entity has a handle.
            return sourceEntity.EntityHandle;
        }

        /// <summary>
        /// The dialog's CIRCUIT line, composed by
        /// <see cref="jalnenex.workingdb.CacheHelper.BuildCircuitDisplayName"/>
        /// from the circuit's own <c>CircuitName</c>; empty when the circuit has
        /// no name.
        /// </summary>
        private static string DescribeCircuit(WorkingDbModel context, Guid circuitId)
        {
            string circuitName = context.Circuits.AsNoTracking()
                .Where(c => c.CircuitId == circuitId)
                .Select(c => c.CircuitName)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(circuitName))
                return string.Empty;
            // The third argument comes from the string table and is passed through unchanged.
            return CacheHelper.BuildCircuitDisplayName(circuitId, circuitName, StringLookup.LookupString(735474791));
        }

        /// <summary>
        /// Expand a (device, sourceEntityHandle, circuitId) list so a device that
        /// was offered a <see cref="ConnectChoiceRequest"/> ends up with one
        /// occurrence per chosen target instead of a single one.
        /// <para>
        /// A device whose key was never offered in <paramref name="offeredRequests"/>
        /// is kept as-is; an offered device with nothing chosen in
        /// <paramref name="chosen"/> is left out.
        /// </para>
        /// </summary>
        public static List<(Guid deviceId, string sourceEntityHandle, Guid circuitId)> ExpandForSelections(
            List<(Guid deviceId, string sourceEntityHandle, Guid circuitId)> devices,
            IEnumerable<ConnectChoiceRequest> offeredRequests,
            IReadOnlyDictionary<ConnectionKey, IReadOnlyList<Guid>> chosen)
        {
            return ExpandForSelections(devices, d => new ConnectionKey(d.deviceId, d.circuitId, d.sourceEntityHandle), offeredRequests, chosen);
        }

        /// <summary>
        /// <see cref="ExpandForSelections{T}(List{T},Func{T,ConnectionKey},IEnumerable{ConnectChoiceRequest},IReadOnlyDictionary{ConnectionKey,IReadOnlyList{Guid}})"/>
        /// as a generic, for callers whose device list carries extra per-entry
        /// state beyond the plain (deviceId, handle, circuitId) tuple.
        /// </summary>
        public static List<T> ExpandForSelections<T>(List<T> devices,
            Func<T, ConnectionKey> keySelector,
            IEnumerable<ConnectChoiceRequest> offeredRequests,
            IReadOnlyDictionary<ConnectionKey, IReadOnlyList<Guid>> chosen)
        {
            // Returns the same list instance, not a copy, on every early exit; callers must not
            // rely on getting a new list.
            if (devices == null || devices.Count == 0 || offeredRequests == null || keySelector == null)
                return devices;

            var offeredKeys = new HashSet<ConnectionKey>(offeredRequests.Select(r => r.Key));
            // No offered choice for any selected device → nothing can possibly
            // need expanding, skip the rebuild entirely.
            if (offeredKeys.Count == 0) return devices;

            var expanded = new List<T>();
            var consumedKeys = new HashSet<ConnectionKey>();
            foreach (var d in devices)
            {
                var key = keySelector(d);
                if (!offeredKeys.Contains(key))
                {
                    expanded.Add(d);
                    continue;
                }

                // Offered keys with no targets are dropped, which leaves the device unconnected
                // rather than connected to a default.
                if (chosen == null || !chosen.TryGetValue(key, out var targets) || targets.Count == 0)
                    continue; // offered, but nothing chosen for it at all — unconnected

                // Duplicate entries with the same key are collapsed: the first one is repeated
                // once per target and later ones are dropped. For example, two entries sharing a
                // key with 3 targets give 3 copies of the first entry.
                if (!consumedKeys.Add(key)) continue; // an earlier device instance already covered this occurrence group
                for (int i = 0; i < targets.Count; i++)
                    expanded.Add(d);
            }

            return expanded;
        }

        /// <summary>
        /// True when any of <paramref name="requests"/> actually offered a
        /// choice (i.e. <see cref="ConnectChoiceRequest.Candidates"/> is
        /// non-empty). Only used to decide WHETHER to open the dialog at all.
        /// </summary>
        public static bool AnyChoice(IEnumerable<ConnectChoiceRequest> requests)
        {
            // A request whose Candidates is null would throw here; the requests built above always
            // set a list.
            return requests != null && requests.Any(r => r.Candidates.Count > 0);
        }
    }
}
