/*
 * Builds display labels for circuit devices from cached project data. Each label fills the device
 * type's format template with panel, node, circuit name and a formatted address or address range
 * from the address sequencer. GenerateLabel and GenerateCoreAddressLabel both run ComputeLabel
 * through each cached item's GetOrCompute under separate keys, so results persist until
 * InvalidateLabel or InvalidateAll clears them. A lazily built per-circuit representative index
 * decides which one device may append EOL text; InvalidateIndex drops it. Static helpers expand
 * address ranges, format DIP switch strings and fill template tokens.
 */
using System.Text.RegularExpressions;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Sequencing;
using Microsoft.Extensions.Logging;

namespace AlriMex.EntityCache.LabelGenerators
{


    /// <summary>
    /// Generates device address labels for devices.
    /// Uses cached AddressRange from AddressSequencer for each device.
    /// </summary>
    public partial class DeviceAddressLabelGenerator : IDeviceAddressLabelGenerator, ILabelGenerator<Guid>
    {
        /// <summary>
        /// Every lookup in this class, whether device, entity row, circuit, type, option or
        /// sequencer address, goes through this cache.
        /// </summary>
        private readonly ProjectCache _cache;
        private readonly ILogger<DeviceAddressLabelGenerator> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceAddressLabelGenerator"/> class.
        /// </summary>
        /// <param name="cache">The project cache.</param>
        /// <param name="logger">The logger instance.</param>
        public DeviceAddressLabelGenerator(ProjectCache cache, ILogger<DeviceAddressLabelGenerator> logger = null)
        {
            // A null cache fails at construction, while the logger may stay null, which is why
            // every log call below uses the null-conditional operator.
            _cache = cache ?? throw new ArgumentNullException(StringCache.hn(352894230));
            _logger = logger;
        }

        /// <summary>
        /// Maps circuit id to its representative device. It is volatile so the unlocked read in
        /// GetCircuitRepresentatives sees a dictionary only after it has been fully built and
        /// assigned.
        /// </summary>
        private volatile Dictionary<Guid, CircuitDevice> _representativeIndex;
        /// <summary>
        /// The lock is static, so one lock serializes index builds and resets across every
        /// instance, even though each instance keeps its own index.
        /// </summary>
        private static readonly object IndexLock = new object();

        /// <summary>
        /// Uses double-checked locking: the first check returns a published index without locking,
        /// and the second check inside the lock stops a thread from rebuilding an index another
        /// thread has just finished.
        /// </summary>
        private Dictionary<Guid, CircuitDevice> GetCircuitRepresentatives()
        {
            if (_representativeIndex != null)
                return _representativeIndex;
            lock (IndexLock)
            {
                if (_representativeIndex != null)
                    return _representativeIndex;
                var index = new Dictionary<Guid, CircuitDevice>();
                // Builds one representative per circuit: the device whose entity row exists and
                // has the highest Elevation. Circuits with no such device get no entry, so no
                // device on them shows EOL.
                foreach (var group in _cache.CircuitDevices.GetAll().Where(e => e.Entity != null).GroupBy(e => e.Entity.CircuitId))
                {
                    // PairWithEntity attaches each device's entity row, and pairs without a row
                    // are dropped before ordering. OrderByDescending is stable, so on tied
                    // Elevation the earliest device in the group wins.
                    var best = group
                        .Where(e => e.Entity != null)
                        .Select(a => PairWithEntity(a))
                        .Where(x => x.Second() != null)
                        .OrderByDescending(x => x.Second().Elevation)
                        .FirstOrDefault();
                    if (best != null)
                        index[group.Key] = best.First();
                }
                _logger?.LogDebug(StringCache.hn(352894237), index.Count);
                // The field is assigned only after the loop completes, so concurrent readers never
                // observe a half-filled map.
                _representativeIndex = index;
                return index;
            }
        }

        /// <summary>
        /// Invalidates the label index, forcing a rebuild on next access.
        /// </summary>
        public void InvalidateIndex()
        {
            // Taking the lock makes the reset wait for any build in progress, so a finishing build
            // cannot publish over the reset.
            lock (IndexLock)
                _representativeIndex = null;
        }



        /// <summary>
        /// Generates the device address label for a circuit device.
        /// </summary>
        /// <param name="circuitDeviceId">The circuit device global ID.</param>
        /// <returns>The generated device address label, or empty string if not applicable.</returns>
        public string GenerateDeviceAddressLabel(Guid circuitDeviceId)
        {
            // Shares GenerateLabel's cache entry, so both calls return the same stored label.
            return GenerateLabel(circuitDeviceId);
        }

        /// <summary>
        /// Generates the dip switch label for a circuit device.
        /// </summary>
        /// <param name="circuitDeviceId">The circuit device global ID.</param>
        /// <returns>The generated dip switch label, or empty string if not applicable.</returns>
        public string GenerateDipSwitchLabel(Guid circuitDeviceId)
        {
            // DIP switch labels are not cached and are recomputed on every call.
            var item = _cache.CircuitDevices.Get(circuitDeviceId);
            var device = item?.Entity;

            if (device == null || device.IsOrigin)
                return string.Empty;

            // The bit count comes from the device's limit type. A missing TypeId, a missing type
            // or a non-positive count yields an empty label.
            int? dipSwitchBits = device.TypeId != null ? _cache.LimitTypes.Get(device.TypeId.Value)?.Entity?.DipSwitchBits : null;
            if (dipSwitchBits == null || dipSwitchBits <= 0)
                return string.Empty;

            // With the override flag set, the manual Address text must parse as an integer or the
            // label is empty. Otherwise the sequencer's assigned address is used.
            int? address = device.OverideAddress == true
                ? (int.TryParse(device.Address, out var addrVal) ? addrVal : null)
                : _cache.AddressSequencer.GetDeviceAddress(circuitDeviceId)?.Address;

            // Example: address 5 with 4 bits is passed to FormatDipSwitches, while a null address
            // gives an empty string.
            return address is int addr ? FormatDipSwitches(addr, dipSwitchBits.Value) : string.Empty;
        }

        /// <summary>
        /// Returns one entry per label line, each paired with the sequence value it belongs to.
        /// Example: sequence 12 with subaddress 1 to 3 yields three labels built from format(12),
        /// the separator and 1, 2, 3, all carrying 12. Without subaddresses, sequence 3 with max 5
        /// yields format(3), format(4) and format(5).
        /// </summary>
        public static List<(string Label, int SequenceValue)> ExpandAddressRange(
            int sequence,
            int? sequenceMax,
            int? subaddress,
            int? subaddressMax,
            Func<int, string> format)
        {
            var result = new List<(string, int)>();
            // Per-line subaddresses: expand sub addresses at same sequence.
            if (subaddress != null && subaddressMax != null
                && subaddress != subaddressMax)
            {
                var formattedBase = format(sequence);
                // If subaddress exceeds subaddressMax this loop adds nothing and the empty list is
                // returned, without falling back to sequence expansion.
                for (int subSeq = subaddress.Value; subSeq <= subaddressMax.Value; subSeq++)
                {
                    result.Add((formattedBase + StringCache.hn(352894417) + subSeq, sequence));
                }
                return result;
            }

            // Default: expand sequence.
            if (sequenceMax != null)
            {
                for (int seq = sequence; seq <= sequenceMax.Value; seq++)
                {
                    result.Add((format(seq), seq));
                }
            }
            return result;
        }

        /// <summary>
        /// Formats an integer address as DIP switch positions.
        /// </summary>
        public static string FormatDipSwitches(int address, int bits)
        {
            // Capping bits at 30 keeps 1 << bits a positive int, and the address must fit the
            // width. For example, 4 bits allows 0 to 15.
            if (bits <= 0 || bits > 30 || address < 0 || address >= (1 << bits))
                return string.Empty;

            // Most significant bit first, left-padded with zeros to exactly bits characters.
            var rawBits = Convert.ToString(address, 2).PadLeft(bits, '0');
            // Position 1 is the least significant bit, read from the right end. For address 5 with
            // 4 bits, rawBits is 0101 and positions 1 and 3 are on.
            var onPositions = Enumerable.Range(1, bits)
                .Where(pos => rawBits[bits - pos] == '1')
                .ToList();

            // Appends the on-position list after the raw bits, or a separate cached text when no
            // switch is on.
            return rawBits + StringCache.hn(352887257)
                + (onPositions.Count == 0 ? StringCache.hn(352894447) : string.Join(StringCache.hn(352894425), onPositions) + StringCache.hn(352894433))
                + StringCache.hn(352887270);
        }

        /// <summary>
        /// Generates the core address label for a circuit device.
        /// </summary>
        public string GenerateCoreAddressLabel(Guid circuitDeviceId)
        {
            // A core label is a full label without EOL text and with one-line-per-address display
            // collapsed to a range.
            var item = _cache.CircuitDevices.Get(circuitDeviceId);
            if (item == null)
            {
                _logger?.LogWarning(StringCache.hn(352894457), circuitDeviceId);
                return string.Empty;
            }

            // Cached under a key different from the full label's, so the core and full labels
            // coexist on the same item.
            var cached = item.GetOrCompute(StringCache.hn(352887045), () => ComputeLabel(item.Entity, true));

            return cached;
        }

        /// <summary>
        /// Generates the device address label for a circuit device.
        /// Uses cached computed label and AddressRange from sequencer.
        /// </summary>
        /// <param name="key">The circuit device global ID.</param>
        /// <returns>The generated device address label.</returns>
        public string GenerateLabel(Guid key)
        {
            var item = _cache.CircuitDevices.Get(key);
            // A missing device logs a warning and returns empty without storing anything.
            if (item == null)
            {
                _logger?.LogWarning(StringCache.hn(352894457), key);
                return string.Empty;
            }

            return item.GetOrCompute(StringCache.hn(352887153), () => ComputeLabel(item.Entity, false));
        }

        /// <summary>
        /// Generates labels for multiple devices.
        /// </summary>
        public Dictionary<Guid, string> GenerateLabels(IEnumerable<Guid> keys)
        {
            // ToDictionary throws if the same key appears twice in keys.
            return keys.ToDictionary(k => k, GetLabel);
        }

        /// <summary>
        /// Invalidates the cached label for a specific device.
        /// </summary>
        public void InvalidateLabel(Guid key)
        {
            // Only the two label entries are cleared. The representative index is kept, so EOL
            // placement does not change until InvalidateIndex or InvalidateAll runs.
            var item = _cache.CircuitDevices.Get(key);
            item?.InvalidateCache(StringCache.hn(352887153));
            item?.InvalidateCache(StringCache.hn(352887045));
        }

        /// <summary>
        /// Invalidates all cached labels.
        /// </summary>
        public void InvalidateAll()
        {
            // The index is reset first, so labels recomputed afterwards pick representatives from
            // current data.
            InvalidateIndex();

            foreach (var item in _cache.CircuitDevices.GetAll())
            {
                item.InvalidateCache(StringCache.hn(352887153));
                item.InvalidateCache(StringCache.hn(352887045));
            }
        }

        /// <summary>
        /// Computes the device address label for a circuit device.
        /// </summary>
        private string ComputeLabel(CircuitDevice computed, bool coreOnly)
        {
            // Any exception while computing is logged and turns into an empty label.
            try
            {
                // Origin devices never get a label.
                if (computed.IsOrigin)
                    return string.Empty;

                // A missing entity row is not an error here: all the suppress and show flags below
                // then default to false.
                var entity = _cache.Entities.Get((computed.DrawingId, computed.EntityHandle))?.Entity;

                // Check if entity still exists
                if (entity?.IsMissing == true || entity?.IsErased == true)
                    return string.Empty;

                var suppressPanelLabel = entity?.SuppressPanelLabel ?? false;
                var suppressNodeLabel = entity?.SuppressNodeLabel ?? false;
                var suppressCircuitLabel = entity?.SuppressCircuitLabel ?? false;
                var suppressAddressLabel = entity?.SuppressAddressLabel ?? false;
                var applySubAddressing = entity?.ApplySubAddressing ?? false;
                var suppressEOL = entity?.SuppressEOL ?? false;
                var showBranchNo = entity?.ShowBranchNo ?? false;

                var circuit = _cache.Circuits.Get(computed.CircuitId)?.Entity;
                var showEol = circuit?.ShowEOL ?? false;

                var eolText = circuit?.EOLValueString ?? string.Empty;
                // Get global delimiter
                var option = _cache.Options.GetAll().FirstOrDefault()?.Entity;
                var delimiter = option?.Delimiter ?? string.Empty;
                var panel = _cache.PanelNode.GetPanel(computed.CircuitId);
                var node = _cache.PanelNode.GetNode(computed.CircuitId);
                var representative = GetCircuitRepresentatives().TryGetValue(computed.CircuitId, out var r) ? r : null;
                var circuitRep = representative?.CircuitDeviceId == computed.CircuitDeviceId;

                // EOL requires the circuit's ShowEOL, this device being the circuit's
                // representative, no device-level suppression, and a full rather than core label.
                if (showEol && circuitRep && !suppressEOL && !coreOnly)
                    // Only Circuit Device representative can showing the EOL.
                    showEol = true;
                else
                    showEol = false;

                var devAddress = _cache.AddressSequencer.GetDeviceAddress(computed.CircuitDeviceId);
                int? address = devAddress?.Address;
                int? addressMax = devAddress?.AddressMax;
                int? subAddress = devAddress?.SubAddress;
                int? subAddressMax = devAddress?.SubAddressMax;

                if (devAddress != null && computed.CircuitDeviceId.ToString().ToLower().Contains(StringCache.hn(352894390)))
                {
                    _logger?.LogInformation(StringCache.hn(352894017), computed.CircuitDeviceId, devAddress.Address, devAddress.AddressMax, devAddress.SubAddress, devAddress.SubAddressMax);
                }
                // Normalizes the range: a max below the address, or a max of 0 with a nonzero
                // address, is treated as a single address. Example: address 7 with max 0 becomes 7
                // to 7.
                if (addressMax != null && address != null && (addressMax < address || (addressMax == 0 && address != 0)))
                    addressMax = address;
                // Same normalization for subaddresses: a max below the start is raised to the
                // start.
                if (subAddressMax != null && subAddress != null && subAddressMax < subAddress)
                    subAddressMax = subAddress;

                var deviceType = computed.DeviceTypeId != null ? _cache.DeviceTypes.Get(computed.DeviceTypeId.Value)?.Entity : null;
                var labelType = deviceType?.LabelFormat ?? string.Empty;
                var limitType = computed.TypeId != null ? _cache.LimitTypes.Get(computed.TypeId.Value)?.Entity : null;
                var addressType = limitType?.AddressFormat ?? string.Empty;
                var circuitName = circuit?.CircuitName ?? string.Empty;
                // Labels are shown by default when the device has no device type.
                var showLabel = deviceType?.ShowLabel ?? true;
                var overrideAddress = computed.OverideAddress ?? false;
                var overrideText = computed.Address ?? string.Empty;
                var branchNo = computed.BranchNo?.ToString() ?? string.Empty;
                var addRange = LabelFormattingSettings.AddressRangeDisplay;

                // Core labels never split into multiple lines, so per-address display falls back
                // to range text.
                if (coreOnly && addRange == AddressRangeDisplayMode.OneLinePerAddress)
                    addRange = AddressRangeDisplayMode.Range;

                var addr = string.Empty;
                List<string> addrList = null;
                List<int> addrValues = null;
                if (address != null)
                {
                    // The base address text, with the subaddress appended after the separator when
                    // subaddressing is on.
                    addr = Conductor(address.Value, addressType);

                    if (applySubAddressing && subAddress != null)
                        addr += $"{StringCache.hn(352894417)}{subAddress}";

                    // A single address means the start equals the max and, when subaddressing is
                    // on, the subaddress start also equals its max.
                    if (address == addressMax
                        && (!applySubAddressing || (subAddress == subAddressMax)))
                    {
                        // No range — single address.
                    }
                    else
                    {
                        switch (addRange)
                        {
                            case AddressRangeDisplayMode.BaseAddressOnly:
                                break;
                            case AddressRangeDisplayMode.OneLinePerAddress:
                                // Subaddress bounds are passed only when subaddressing is on, so
                                // otherwise the expansion walks the address sequence.
                                var expanded = ExpandAddressRange(address.Value, addressMax,
                                    applySubAddressing ? subAddress : null,
                                    applySubAddressing ? subAddressMax : null,
                                    seq => Conductor(seq, addressType));
                                addrList = expanded.Select(tuple => tuple.Label).ToList();
                                addrValues = expanded.Select(tuple => tuple.SequenceValue).ToList();
                                break;
                            default:
                                // Range text is the start, the separator and the end. With
                                // subaddressing the end is the raw subaddressMax number, not
                                // formatted by Conductor. Example: address 3, max 5 and no format
                                // give 3, the separator and 5.
                                addr += StringCache.hn(352894151);
                                if (!applySubAddressing && addressMax != null)
                                    addr += Conductor(addressMax.Value, addressType);
                                if (applySubAddressing && subAddressMax != null)
                                    addr += subAddressMax.Value.ToString();
                                break;
                        }
                    }
                }

                var label = suppressCircuitLabel ? string.Empty : circuitName;
                // The branch number is appended only when ShowBranchNo is set, a circuit label
                // exists, and the branch number is non-empty and differs from one cached value.
                if (!string.IsNullOrEmpty(label) && branchNo != StringCache.hn(352894159) && !string.IsNullOrEmpty(branchNo) && showBranchNo)
                    label += $"{StringCache.hn(352894417)}{branchNo}";

                string? addrResult;
                if (
                    addrList != null && !suppressAddressLabel)
                {
                    // Each expanded line passes through the template separately. Lines that come
                    // out empty are dropped, and the rest are joined with the cached separator.
                    IEnumerable<string?> joined = addrList
                        .Select((value, index) => Clean(value, addrValues[index], labelType, label, delimiter, suppressPanelLabel, panel, suppressNodeLabel, node, suppressAddressLabel, limitType, address))
                        .Where(value => !string.IsNullOrEmpty(value));
                    addrResult = string.Join(StringCache.hn(352887733), joined);
                }
                else
                {
                    addrResult = Clean(addr, null, labelType, label, delimiter, suppressPanelLabel, panel, suppressNodeLabel, node, suppressAddressLabel, limitType, address);
                }

                // Override text replaces the computed label even when the device type hides
                // labels. Otherwise a hidden label becomes null, and concatenating EOL onto null
                // in C# still leaves just the EOL text.
                if (showLabel || overrideAddress)
                {
                    addrResult = overrideAddress ? overrideText : addrResult;
                }
                else
                {
                    addrResult = null;
                }

                if (showEol)
                    addrResult += $"{StringCache.hn(352894167)}{(string.IsNullOrEmpty(eolText) ? string.Empty : StringCache.hn(352894178) + eolText)}";

                addrResult = FixLabel(addrResult, delimiter);
                // A result made up only of the joining separator or only of the delimiter counts
                // as empty.
                if (string.IsNullOrEmpty(addrResult) || addrResult == StringCache.hn(352887733) || addrResult == delimiter)
                    return string.Empty;

                return addrResult;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, StringCache.hn(352894186), computed.CircuitDeviceId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Collapses triple and double delimiter runs left by empty tokens, then trims. Example
        /// with delimiter - : a----b becomes a--b, then a-b. Trim with the delimiter's characters
        /// strips each of those characters from both ends, then whitespace is trimmed.
        /// </summary>
        private static string FixLabel(string str, string delimiter)
        {
            if (!string.IsNullOrEmpty(delimiter))
            {
                str = str?.Replace(delimiter + delimiter + delimiter, delimiter);
                str = str?.Replace(delimiter + delimiter, delimiter);
                str = str?.Trim(delimiter.ToCharArray());
            }
            return str?.Trim();
        }

        /// <summary>
        /// Fills the device type's label format: [PNL], [NODE], [CKT] and [ADDR] take the panel,
        /// node, circuit label and address text (blank when suppressed), [D] the delimiter.
        /// </summary>
        private static string? Clean(string? addr, int? sequenceValue, string labelType, string label, string delimiter,
            bool suppressPanelLabel, string? panel, bool suppressNodeLabel, string? node, bool suppressAddressLabel,
            LimitType? limitType, int? address)
        {
            // Tokens are replaced case-insensitively, and a suppressed part becomes null, which
            // removes its token. [D] is filled last, so gaps left by empty parts become delimiter
            // runs that the final FixLabel collapses. Example: template [PNL][D][CKT][D][ADDR]
            // with a blank panel, circuit C1 and address 5 gives -C1-5, trimmed to C1-5.
            var text = FixLabel(labelType, "[PNL]", suppressPanelLabel ? null : panel);
            text = FixLabel(text, "[NODE]", suppressNodeLabel ? null : node);
            text = FixLabel(text, "[CKT]", label);
            text = FixLabel(text, "[ADDR]", suppressAddressLabel ? null : addr);
            text = FixLabel(text, "[D]", delimiter);
            return FixLabel(text, delimiter);
        }

        /// <summary>
        /// Regex.Escape makes the token match literally, brackets included. An empty input string
        /// or an empty token leaves the text unchanged.
        /// </summary>
        private static string FixLabel(string str, string oldValue, string? newValue)
        {
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(oldValue))
                return str;
            return Regex.Replace(str, Regex.Escape(oldValue), newValue ?? string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Formats an integer address as a string with optional padding format.
        /// </summary>
        private string Conductor(int value, string format)
        {
            // With no address format the plain decimal number is used.
            if (string.IsNullOrEmpty(format))
                return value.ToString();

            // When the format matches the cached pattern, group 1 is kept as a literal prefix and
            // group 2 is used as the numeric format string for the value.
            var numCard = Regex.Match(format, StringCache.hn(352894138));
            if (numCard.Success)
            {
                var prefix = numCard.Groups[1].Value;
                var pad = numCard.Groups[2].Value;
                // A numeric format that ToString rejects falls back to the plain number after the
                // prefix.
                try
                {
                    return prefix + value.ToString(pad);
                }
                catch
                {
                    return prefix + value.ToString();
                }
            }

            try
            {
                // Otherwise the whole format string is used as a numeric format. For example, 000
                // turns 7 into 007.
                return value.ToString(format);
            }
            catch
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Looks up the device's entity row by drawing id and entity handle. The row may be null,
        /// and the representative build filters such pairs out.
        /// </summary>
        private Duo<CircuitDevice, EntitiesTable> PairWithEntity(CachedEntity<CircuitDevice> item)
        {
            var table = _cache.Entities.Get((item.Entity.DrawingId, item.Entity.EntityHandle))?.Entity;

            return new Duo<CircuitDevice, EntitiesTable>(item.Entity, table);
        }

        /// <summary>
        /// Wraps GenerateLabel so GenerateLabels can pass it as the value selector, making batch
        /// results share the per-item label cache.
        /// </summary>
        private string GetLabel(Guid k)
        {
            return GenerateLabel(k);
        }
    }
}
