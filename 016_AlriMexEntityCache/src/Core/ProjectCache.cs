/*
 * Keeps an in-memory copy of the working database's tables, one keyed EntityCache per table, and
 * keeps that copy current as the database context reports changes. InitializeAsync loads the
 * tables with no-tracking queries, can record parent-child dependencies, runs the address
 * sequencer and attaches a change tracker built around OnChangeDatabaseChanged. That callback
 * routes each added, modified or deleted row to a per-type handler. The handler replaces the
 * cached row, marks it and related circuit devices dirty, and invalidates cached output on the
 * affected drawing entities; some changes also queue entity handles that callers drain with the
 * GetAndClear methods. Lazily built secondary indexes, guarded by one lock and discarded by the
 * handlers, give keyed lookups of circuits by origin, limits and devices by circuit, and assembly
 * configurations by entity. Reset empties every table and builds new label generators and circuit
 * calculators bound to this instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using jalnenex.workingdb;
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Diagnostics;
using AlriMex.EntityCache.Sequencing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlriMex.EntityCache.Core
{
    /// <summary>
    /// Context-independent, memory-resident cache system for the working database.
    /// Designed as a single instance per project to eliminate context lifetime issues.
    /// </summary>
    public class ProjectCache : ICacheProvider, IDisposable
    {
        #region Fields

        /// <summary>
        /// Never null after construction: a missing configuration falls back to a default
        /// CacheConfiguration. Its flags decide which steps InitializeAsync performs: preloading,
        /// the dependency graph, address computation, change tracking and validation.
        /// </summary>
        private readonly CacheConfiguration _configuration;
        private readonly ILogger<ProjectCache>? _logger;
        /// <summary>
        /// Created only by InitializeAsync when change tracking is enabled, and built around
        /// OnChangeDatabaseChanged, which is the path by which database edits reach the handlers
        /// below. A repeat initialization disposes the previous tracker before replacing it, and
        /// Dispose releases the current one.
        /// </summary>
        private ChangeTracker? _changeTracker;
        /// <summary>
        /// Set by the first Dispose call, so repeated calls return without disposing the tracker a
        /// second time.
        /// </summary>
        private bool _disposed;
        // Lock object for thread-safe index maintenance
        private readonly object _initLock = new object();
        // Primary entities
        private readonly EntityCache<CircuitDevice, Guid> _circuitDevices;
        private readonly EntityCache<Circuit, Guid> _circuits;
        private readonly EntityCache<DeviceTable, Guid> _devices;
        /// <summary>
        /// Drawing entities are keyed by the (DrawingId, EntityHandle) pair rather than a Guid.
        /// Circuit devices, circuits, entity properties, device types and assembly configurations
        /// point at a drawing entity through the same pair, so most handlers below rebuild this
        /// tuple to find the entity whose cached output must be invalidated.
        /// </summary>
        private readonly EntityCache<EntitiesTable, (Guid DrawingId, string EntityHandle)> _entities;

        // Secondary entities
        private readonly EntityCache<CustomPropertiesTable, Guid> _customProperties;
        private readonly EntityCache<DeviceType, Guid> _deviceTypes;
        private readonly EntityCache<LimitType, Guid> _limitTypes;
        private readonly EntityCache<Cable, Guid> _cables;
        private readonly EntityCache<ConduitTable, Guid> _conduits;
        /// <summary>
        /// The only cache keyed by int, so GetCache for Option must be called with int as its key
        /// type.
        /// </summary>
        private readonly EntityCache<Option, int> _options;
        private readonly EntityCache<EntityPropertiesTable, Guid> _entityProperties;
        private readonly EntityCache<CircuitLimit, Guid> _circuitLimits;
        private readonly EntityCache<LockedAddress, Guid> _lockedAddresses;
        private readonly EntityCache<AssemblyConfiguration, Guid> _assemblyConfigurations;
        private readonly EntityCache<Manufacturer, Guid> _manufacturers;
        private readonly EntityCache<Category, Guid> _categories;
        private readonly EntityCache<ProductLine, Guid> _productLines;
        private readonly EntityCache<DefaultBlockDefinition, Guid> _blockDefinitions;

        // Conduit and Segment entities
        private readonly EntityCache<SegmentTable, Guid> _segments;
        private readonly EntityCache<PreviousSegmentsTable, Guid> _previousSegments;
        private readonly EntityCache<SegmentCircuits, Guid> _segmentCircuits;
        private readonly EntityCache<SegmentType, Guid> _segmentTypes;

        /// <summary>
        /// Filled by BuildDependencyGraph only when dependency tracking is configured, and emptied
        /// by Reset together with the tables.
        /// </summary>
        private readonly DependencyTracker _dependencyTracker;

        // Label generators
        private AddressSequencer? _addressSequencer;
        /// <summary>
        /// This field and the generator and calculator fields after it are assigned by the
        /// constructor through the private setters, so they hold instances once construction
        /// finishes even though they are declared nullable. The address sequencer above differs: it
        /// stays null until InitializeAsync creates it.
        /// </summary>
        private LabelGenerators.DeviceAddressLabelGenerator? _deviceAddressLabels;
        private LabelGenerators.WirePathLabelGenerator? _wirePathLabels;
        private LabelGenerators.DeviceLabelProvider? _deviceLabels;
        private LabelGenerators.DeviceValidationProvider? _deviceValidation;
        private LabelGenerators.PanelNodeGenerator? _panelNode;
        private LabelGenerators.WireFillCalculator? _wireFillCalc;
        private LabelGenerators.ConduitIdGenerator? _conduitIdGen;
        private LabelGenerators.SegmentLabelGenerator? _segmentLabels;
        private LabelGenerators.CircuitDevicePowerCalculator? _powerCalculator;

        // Circuit calculation providers
        private CircuitCalculations.CircuitDeviceDataProvider? _circuitDeviceData;
        private CircuitCalculations.CircuitSummaryProvider? _circuitSummary;
        private CircuitCalculations.CircuitHierarchyBuilder? _circuitHierarchy;

        /// <summary>
        /// UTC time at which the latest InitializeAsync call began. It is recorded before the
        /// context type check, so a call that then throws still updates it; GetStatistics reports
        /// it as InitializationTime.
        /// </summary>
        private DateTime _lastInitialized;
        private long _cacheHits;
        private long _cacheMisses;
        private long _dirtyMarkCount;

        // Secondary index for O(1) GetCircuitsByOrigin lookups
        // Maps (DrawingId, EntityHandle) -> List<Circuit>
        private Dictionary<(Guid DrawingId, string EntityHandle), List<Circuit>>? _circuitsByOriginIndex;

        // Secondary indexes for O(1) child entity lookups by CircuitId
        private Dictionary<Guid, List<CircuitLimit>>? _circuitLimitsByCircuitId;
        /// <summary>
        /// Like the other secondary indexes, null means not built. The Ensure methods rebuild it on
        /// the next lookup, and the change handlers set it back to null under _initLock whenever
        /// the table it groups changes.
        /// </summary>
        private Dictionary<Guid, List<CircuitDevice>>? _circuitDevicesByCircuitId;

        // Secondary index for O(1) assembly configuration lookups by entity
        private Dictionary<(Guid DrawingId, string EntityHandle), List<AssemblyConfiguration>>? _assemblyConfigsByEntity;

        // Pending child label refresh handles collected during cache change handling
        private List<(Guid DrawingId, string EntityHandle)>? _pendingChildLabelRefreshHandles;
        /// <summary>
        /// Created on demand by EnsurePendingChildLabelRefreshLock and used as the monitor for
        /// every read or write of the pending handle list. It is separate from _initLock, so
        /// queuing label refreshes does not contend with index rebuilds.
        /// </summary>
        private object? _pendingChildLabelRefreshHandlesLock;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ProjectCache class.
        /// </summary>
        /// <param name="configuration">Optional configuration settings.</param>
        /// <param name="logger">Optional logger instance.</param>
        private ProjectCache(CacheConfiguration? configuration = null, ILogger<ProjectCache>? logger = null)
        {
            // A null configuration falls back to default settings. That includes a null IOptions
            // passed to the public constructor or one whose Value is null.
            _configuration = configuration ?? new CacheConfiguration();
            _logger = logger;

            // Initialize core infrastructure
            _circuitDevices = new EntityCache<CircuitDevice, Guid>();
            _circuits = new EntityCache<Circuit, Guid>();
            _devices = new EntityCache<DeviceTable, Guid>();
            _entities = new EntityCache<EntitiesTable, (Guid DrawingId, string EntityHandle)>();

            // Initialize secondary entities
            _customProperties = new EntityCache<CustomPropertiesTable, Guid>();
            _deviceTypes = new EntityCache<DeviceType, Guid>();
            _limitTypes = new EntityCache<LimitType, Guid>();
            _cables = new EntityCache<Cable, Guid>();
            _conduits = new EntityCache<ConduitTable, Guid>();
            _options = new EntityCache<Option, int>();
            _entityProperties = new EntityCache<EntityPropertiesTable, Guid>();
            _circuitLimits = new EntityCache<CircuitLimit, Guid>();
            _lockedAddresses = new EntityCache<LockedAddress, Guid>();
            _assemblyConfigurations = new EntityCache<AssemblyConfiguration, Guid>();
            _manufacturers = new EntityCache<Manufacturer, Guid>();
            _categories = new EntityCache<Category, Guid>();
            _productLines = new EntityCache<ProductLine, Guid>();
            _blockDefinitions = new EntityCache<DefaultBlockDefinition, Guid>();

            // Initialize conduit and segment entities
            _segments = new EntityCache<SegmentTable, Guid>();
            _previousSegments = new EntityCache<PreviousSegmentsTable, Guid>();
            _segmentCircuits = new EntityCache<SegmentCircuits, Guid>();
            _segmentTypes = new EntityCache<SegmentType, Guid>();

            _dependencyTracker = new DependencyTracker();

            // Initialize label generators
            SetDeviceAddressLabels(new LabelGenerators.DeviceAddressLabelGenerator(this));
            SetWirePathLabels(new LabelGenerators.WirePathLabelGenerator(this, DeviceAddressLabels));
            SetDeviceLabels(new LabelGenerators.DeviceLabelProvider(this, DeviceAddressLabels, WirePathLabels));
            SetDeviceValidation(new LabelGenerators.DeviceValidationProvider(this));
            SetPanelNode(new LabelGenerators.PanelNodeGenerator(this, DeviceAddressLabels));
            SetWireFillCalc(new LabelGenerators.WireFillCalculator(this));
            SetSegmentLabels(new LabelGenerators.SegmentLabelGenerator(this, WireFillCalc, WirePathLabels));
            SetConduitIdGen(new LabelGenerators.ConduitIdGenerator(this, SegmentLabels));
            SetPowerCalculator(new LabelGenerators.CircuitDevicePowerCalculator(this));

            // Initialize circuit calculation providers
            SetCircuitDeviceData(new CircuitCalculations.CircuitDeviceDataProvider(this));
            SetCircuitSummary(new CircuitCalculations.CircuitSummaryProvider(this, CircuitDeviceData));
            SetCircuitHierarchy(new CircuitCalculations.CircuitHierarchyBuilder(this, CircuitSummary));
        }

        /// <summary>
        /// Initializes a new instance of the ProjectCache class with options pattern support.
        /// </summary>
        /// <param name="options">Configuration options.</param>
        /// <param name="logger">Optional logger instance.</param>
        public ProjectCache(IOptions<CacheConfiguration> options, ILogger<ProjectCache>? logger = null)
            : this(options?.Value, logger)
        {
        }

        #endregion

        #region Unified Cache Properties (ICacheProvider Implementation)

        /// <summary>
        /// Background cache for CircuitDevice entities.
        /// </summary>
        public EntityCache<CircuitDevice, Guid> CircuitDevices => _circuitDevices;

        /// <summary>
        /// Background cache for Circuit entities.
        /// </summary>
        public EntityCache<Circuit, Guid> Circuits => _circuits;

        /// <summary>
        /// Background cache for Device entities.
        /// </summary>
        public EntityCache<DeviceTable, Guid> Devices => _devices;

        /// <summary>
        /// Background cache for Entity entities.
        /// </summary>
        public EntityCache<EntitiesTable, (Guid DrawingId, string EntityHandle)> Entities => _entities;

        /// <summary>
        /// Background cache for CustomProperty entities.
        /// </summary>
        public EntityCache<CustomPropertiesTable, Guid> CustomProperties => _customProperties;

        /// <summary>
        /// Background cache for DeviceType entities.
        /// </summary>
        public EntityCache<DeviceType, Guid> DeviceTypes => _deviceTypes;

        /// <summary>
        /// Background cache for LimitType entities.
        /// </summary>
        public EntityCache<LimitType, Guid> LimitTypes => _limitTypes;

        /// <summary>
        /// Background cache for Cable entities.
        /// </summary>
        public EntityCache<Cable, Guid> Cables => _cables;

        /// <summary>
        /// Background cache for Conduit entities.
        /// </summary>
        public EntityCache<ConduitTable, Guid> Conduits => _conduits;

        /// <summary>
        /// Background cache for Option entities.
        /// </summary>
        public EntityCache<Option, int> Options => _options;

        /// <summary>
        /// Background cache for EntityProperty entities.
        /// </summary>
        public EntityCache<EntityPropertiesTable, Guid> EntityProperties => _entityProperties;

        /// <summary>
        /// Background cache for CircuitLimit entities.
        /// </summary>
        public EntityCache<CircuitLimit, Guid> CircuitLimits => _circuitLimits;

        /// <summary>
        /// Background cache for LockedAddress entities.
        /// </summary>
        public EntityCache<LockedAddress, Guid> LockedAddresses => _lockedAddresses;

        /// <summary>
        /// Background cache for AssemblyConfiguration entities.
        /// </summary>
        public EntityCache<AssemblyConfiguration, Guid> AssemblyConfigurations => _assemblyConfigurations;

        /// <summary>
        /// Background cache for Manufacturer entities.
        /// </summary>
        public EntityCache<Manufacturer, Guid> Manufacturers => _manufacturers;

        /// <summary>
        /// Background cache for Category entities.
        /// </summary>
        public EntityCache<Category, Guid> Categories => _categories;

        /// <summary>
        /// Background cache for ProductLine entities.
        /// </summary>
        public EntityCache<ProductLine, Guid> ProductLines => _productLines;

        /// <summary>
        /// Background cache for BlockDefinition entities.
        /// </summary>
        public EntityCache<DefaultBlockDefinition, Guid> BlockDefinitions => _blockDefinitions;

        /// <summary>
        /// Background cache for Segment entities.
        /// </summary>
        public EntityCache<SegmentTable, Guid> Segments => _segments;

        /// <summary>
        /// Background cache for PreviousSegment entities.
        /// </summary>
        public EntityCache<PreviousSegmentsTable, Guid> PreviousSegments => _previousSegments;

        /// <summary>
        /// Background cache for SegmentCircuit entities.
        /// </summary>
        public EntityCache<SegmentCircuits, Guid> SegmentCircuits => _segmentCircuits;

        /// <summary>
        /// Background cache for SegmentType entities.
        /// </summary>
        public EntityCache<SegmentType, Guid> SegmentTypes => _segmentTypes;

        /// <summary>
        /// Gets the dependency tracker for monitoring cross-entity relationships.
        /// </summary>
        public DependencyTracker Dependencies => _dependencyTracker;

        /// <summary>
        /// Gets the address sequencer for address computation.
        /// </summary>
        public AddressSequencer? AddressSequencer => _addressSequencer;

        /// <summary>
        /// Initializes the address sequencer.
        /// </summary>
        private void SetAddressSequencer(AddressSequencer sequencer)
        {
            // Called by InitializeAsync on every initialization. It replaces any sequencer from a
            // previous run with one bound to this cache and the injected logger.
            _addressSequencer = sequencer;
        }

        /// <summary>
        /// Gets the device address label generator.
        /// </summary>
        public LabelGenerators.DeviceAddressLabelGenerator? DeviceAddressLabels => _deviceAddressLabels;

        /// <summary>
        /// Initializes the device address label generator.
        /// </summary>
        private void SetDeviceAddressLabels(LabelGenerators.DeviceAddressLabelGenerator generator)
        {
            // Assigning a new generator here does not update the generators that were handed the
            // previous instance. Reset therefore recreates the whole chain rather than this
            // generator alone.
            _deviceAddressLabels = generator;
        }

        /// <summary>
        /// Gets the wire path label generator.
        /// </summary>
        public LabelGenerators.WirePathLabelGenerator? WirePathLabels => _wirePathLabels;

        /// <summary>
        /// Initializes the wire path label generator.
        /// </summary>
        private void SetWirePathLabels(LabelGenerators.WirePathLabelGenerator generator)
        {
            _wirePathLabels = generator;
        }

        /// <summary>
        /// Gets the device label provider.
        /// </summary>
        public LabelGenerators.DeviceLabelProvider? DeviceLabels => _deviceLabels;

        /// <summary>
        /// Initializes the device label provider.
        /// </summary>
        private void SetDeviceLabels(LabelGenerators.DeviceLabelProvider provider)
        {
            _deviceLabels = provider;
        }

        /// <summary>
        /// Gets the device validation provider.
        /// </summary>
        public LabelGenerators.DeviceValidationProvider? DeviceValidation => _deviceValidation;

        /// <summary>
        /// Initializes the device validation provider.
        /// </summary>
        private void SetDeviceValidation(LabelGenerators.DeviceValidationProvider provider)
        {
            _deviceValidation = provider;
        }

        /// <summary>
        /// Gets the panel node generator.
        /// </summary>
        public LabelGenerators.PanelNodeGenerator? PanelNode => _panelNode;

        /// <summary>
        /// Initializes the panel node generator.
        /// </summary>
        private void SetPanelNode(LabelGenerators.PanelNodeGenerator generator)
        {
            _panelNode = generator;
        }

        /// <summary>
        /// Gets the wire fill calculator.
        /// </summary>
        public LabelGenerators.WireFillCalculator? WireFillCalc => _wireFillCalc;

        /// <summary>
        /// Initializes the wire fill calculator.
        /// </summary>
        private void SetWireFillCalc(LabelGenerators.WireFillCalculator calculator)
        {
            _wireFillCalc = calculator;
        }

        /// <summary>
        /// Gets the conduit ID generator.
        /// </summary>
        public LabelGenerators.ConduitIdGenerator? ConduitIdGen => _conduitIdGen;

        /// <summary>
        /// Initializes the conduit ID generator.
        /// </summary>
        private void SetConduitIdGen(LabelGenerators.ConduitIdGenerator generator)
        {
            _conduitIdGen = generator;
        }

        /// <summary>
        /// Gets the segment label generator.
        /// </summary>
        public LabelGenerators.SegmentLabelGenerator? SegmentLabels => _segmentLabels;

        /// <summary>
        /// Initializes the segment label generator.
        /// </summary>
        private void SetSegmentLabels(LabelGenerators.SegmentLabelGenerator generator)
        {
            _segmentLabels = generator;
        }

        /// <summary>
        /// Gets the power calculator.
        /// </summary>
        public LabelGenerators.CircuitDevicePowerCalculator? PowerCalculator => _powerCalculator;

        /// <summary>
        /// Initializes the power calculator.
        /// </summary>
        private void SetPowerCalculator(LabelGenerators.CircuitDevicePowerCalculator calculator)
        {
            _powerCalculator = calculator;
        }

        /// <summary>
        /// Gets the circuit device data provider.
        /// </summary>
        public CircuitCalculations.CircuitDeviceDataProvider? CircuitDeviceData => _circuitDeviceData;

        /// <summary>
        /// Initializes the circuit device data provider.
        /// </summary>
        private void SetCircuitDeviceData(CircuitCalculations.CircuitDeviceDataProvider provider)
        {
            _circuitDeviceData = provider;
        }

        /// <summary>
        /// Gets the circuit summary provider.
        /// </summary>
        public CircuitCalculations.CircuitSummaryProvider? CircuitSummary => _circuitSummary;

        /// <summary>
        /// Initializes the circuit summary provider.
        /// </summary>
        private void SetCircuitSummary(CircuitCalculations.CircuitSummaryProvider provider)
        {
            _circuitSummary = provider;
        }

        /// <summary>
        /// Gets the circuit hierarchy builder.
        /// </summary>
        public CircuitCalculations.CircuitHierarchyBuilder? CircuitHierarchy => _circuitHierarchy;

        /// <summary>
        /// Initializes the circuit hierarchy builder.
        /// </summary>
        private void SetCircuitHierarchy(CircuitCalculations.CircuitHierarchyBuilder builder)
        {
            _circuitHierarchy = builder;
        }

        private object EnsurePendingChildLabelRefreshLock()
        {
            // LazyInitializer publishes a single object even when two threads race here, so every
            // caller locks the same monitor; an extra object built by a losing thread is
            // discarded.
            return LazyInitializer.EnsureInitialized(ref _pendingChildLabelRefreshHandlesLock, () => new object());
        }

        /// <summary>
        /// Returns the shared pending list and creates it on first access, so after the first call
        /// the getter never yields null. Callers still lock around reads and writes of its
        /// contents, because List itself is not synchronized.
        /// </summary>
        private List<(Guid DrawingId, string EntityHandle)>? PendingChildLabelRefreshHandles
        {
            get
            {
                if (_pendingChildLabelRefreshHandles == null)
                {
                    lock (EnsurePendingChildLabelRefreshLock())
                    {
                        // Checked again inside the lock because another thread may create the list
                        // between the outer check and acquiring the monitor. Without this check a
                        // second list could replace the first one and lose handles already queued.
                        if (_pendingChildLabelRefreshHandles == null)
                        {
                            _pendingChildLabelRefreshHandles = new List<(Guid DrawingId, string EntityHandle)>();
                        }
                    }
                }
                return _pendingChildLabelRefreshHandles;
            }
        }

        /// <summary>
        /// Indicates whether the cache has been initialized.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Gets and clears all pending child label refresh handles.
        /// </summary>
        /// <returns>List of drawing/entity handle tuples that need label refresh.</returns>
        public List<(Guid DrawingId, string EntityHandle)> GetAndClearPendingChildLabelRefreshHandles()
        {
            try
            {
                // The copy and the clear happen under one lock. A handle queued by a change
                // handler therefore either lands in this result or stays for the next call, and
                // none is dropped between the two steps.
                lock (EnsurePendingChildLabelRefreshLock())
                {
                    var pending = PendingChildLabelRefreshHandles;
                    if (pending.Count == 0)
                    {
                        // An empty queue yields a fresh list rather than the shared one, so
                        // callers always own what they receive.
                        return new List<(Guid DrawingId, string EntityHandle)>();
                    }

                    // ToList copies the entries before Clear empties the shared list; returning
                    // the shared list itself would give the caller an object that is cleared at
                    // once. Duplicates are kept, so a handle queued twice comes back twice.
                    var handles = pending.ToList();
                    pending.Clear();
                    return handles;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged through the static Serilog logger rather than the injected
                // one and reported as an empty result, so callers draining label refreshes get no
                // exception from here.
                Serilog.Log.Warning(ex, "Failed to retrieve pending child label refresh handles");
                return new List<(Guid DrawingId, string EntityHandle)>();
            }
        }

        /// <summary>
        /// Gets and clears pending child label refresh handles for a specific drawing.
        /// </summary>
        public List<(Guid DrawingId, string EntityHandle)> GetAndClearPendingChildLabelRefreshHandlesForDrawing(Guid drawingId)
        {
            try
            {
                lock (EnsurePendingChildLabelRefreshLock())
                {
                    var pending = PendingChildLabelRefreshHandles;
                    if (pending.Count == 0)
                    {
                        return new List<(Guid DrawingId, string EntityHandle)>();
                    }

                    // Only entries for the requested drawing are copied and removed. Example: with
                    // pending (D1,h1), (D2,h2) and (D1,h3), a call for D1 returns (D1,h1) and
                    // (D1,h3) and leaves (D2,h2) queued for its own drawing or for the unfiltered
                    // drain.
                    var handles = pending.Where(h => h.DrawingId == drawingId).ToList();
                    pending.RemoveAll(h => h.DrawingId == drawingId);
                    return handles;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to retrieve pending child label handles for drawing {DrawingId}", drawingId);
                return new List<(Guid DrawingId, string EntityHandle)>();
            }
        }

        #endregion

        #region Initialization and Loading

        /// <summary>
        /// Initializes the cache system asynchronously with data from the working database.
        /// </summary>
        /// <param name="dbContext">Database context to load data from.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        public async Task InitializeAsync(DbContext dbContext, CancellationToken cancellationToken = default)
        {
            // Re-initialization is allowed. An initialized cache is reset first, which empties
            // every table, index and the dependency graph before anything is reloaded, so nothing
            // from the previous load survives.
            if (IsInitialized)
            {
                _logger?.LogWarning("Cache already initialized, resetting...");
                Reset();
            }

            _logger?.LogInformation("Starting cache initialization...");
            _lastInitialized = DateTime.UtcNow;

            // Only the concrete WorkingDbModel exposes the tables loaded below, and any other
            // context throws ArgumentException here. If the cache had been initialized before, it
            // was already reset above, so it is left empty and uninitialized.
            if (dbContext is not WorkingDbModel context)
            {
                throw new ArgumentException("Database context must be JALNENEXWorking_DB", nameof(dbContext));
            }

            try
            {
                // Load entities in dependency order
                if (_configuration.PreloadAllEntities)
                {
                    // With preloading disabled every table stays empty, and the dependency graph,
                    // address computation and validation that follow all run against that empty
                    // state.
                    await LoadAllEntitiesAsync(context, cancellationToken).ConfigureAwait(false);
                }

                // Build dependency relationships
                if (_configuration.EnableDependencyTracking)
                {
                    // Runs after loading because it walks the circuit device and circuit caches
                    // that the load has just filled.
                    BuildDependencyGraph();
                }

                // Compute addresses
                if (!_configuration.SkipAddressComputation)
                {
                    // Failures in address computation are logged and swallowed. Initialization
                    // therefore continues to change tracking and validation and still sets
                    // IsInitialized.
                    try
                    {
                        Serilog.Log.Information("=== STEP 4: Triggering Address Sequencer ===");
                        Serilog.Log.Information("   PreloadAllEntities: {Preload}", _configuration.PreloadAllEntities);
                        Serilog.Log.Information("   CircuitDevices in cache: {Count}", CircuitDevices.GetAll().Count());

                        // The sequencer is stored before it runs, so the AddressSequencer property
                        // exposes the same instance that computed the addresses.
                        SetAddressSequencer(new AddressSequencer(this, _logger));
                        AddressSequencer.ComputeAllAddresses();

                        Serilog.Log.Information("=== STEP 4: Address Sequencer Complete ===");
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "ERROR in Address Sequencer execution");
                    }
                }
                else
                {
                    Serilog.Log.Information("Skipping address computation (SkipAddressComputation = true)");
                    // The sequencer is still created when computation is skipped, so
                    // AddressSequencer holds an instance after any initialization that gets this
                    // far; only the ComputeAllAddresses pass is left out.
                    SetAddressSequencer(new AddressSequencer(this, _logger));
                }

                // Setup change tracking
                if (_configuration.EnableChangeTracking)
                {
                    // A tracker left over from a previous initialization is disposed before its
                    // replacement is created. The new one receives the original DbContext together
                    // with OnChangeDatabaseChanged.
                    _changeTracker?.Dispose();
                    _changeTracker = new ChangeTracker(dbContext, OnChangeDatabaseChanged, _logger);
                }

                // Validate cache if configured
                if (_configuration.ValidateOnInitialization)
                {
                    // Validation problems only produce a warning log entry. They neither stop
                    // initialization nor keep IsInitialized false.
                    var validationResult = Validate();
                    if (!validationResult.IsValid)
                    {
                        _logger?.LogWarning("Cache validation failed: {Errors}", string.Join(", ", validationResult.Errors));
                    }
                }

                // IsInitialized becomes true only here, after every configured step has run. An
                // exception from loading or tracker setup skips this line and is rethrown after
                // logging, which leaves the flag false.
                IsInitialized = true;
                _logger?.LogInformation("Cache initialization completed: {Statistics}", GetStatistics().ToString());
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to initialize cache");
                throw;
            }
        }

        /// <summary>
        /// Loads all entities asynchronously.
        /// </summary>
        private async Task LoadAllEntitiesAsync(WorkingDbModel context, CancellationToken cancellationToken)
        {
            // Tables are read one after another, one awaited query each, in the numbered order
            // below. Every query uses AsNoTracking, so the cached instances are detached from the
            // context and edits made to them are not picked up by it. A cancellation or failure
            // partway through propagates to InitializeAsync with the earlier tables already
            // filled.
            _logger?.LogDebug("Preloading all entities...");

            // 1. CircuitDevice
            var circuitDevices = await context.CircuitDevices.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var cd in circuitDevices)
                CircuitDevices.Add(cd.CircuitDeviceId, cd);
            _logger?.LogDebug("Loaded {Count} CircuitDevices", circuitDevices.Count);

            // 2. Circuit
            var circuits = await context.Circuits.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var c in circuits)
                Circuits.Add(c.CircuitId, c);
            _logger?.LogDebug("Loaded {Count} Circuits", circuits.Count);

            // 3. DeviceTable with related entities
            var deviceTables = await context.DeviceTables
                .Include(d => d.Manufacturer)
                .Include(d => d.Category_CategoryGuid)
                .Include(d => d.ProductLine)
                .AsNoTracking()
                .ToListAsync(cancellationToken);

            // The Include calls load each device's manufacturer, category and product line
            // navigations with it. A cached device therefore carries those related rows where its
            // foreign keys match, independent of the separate Manufacturers, Categories and
            // ProductLines caches loaded next.
            foreach (var d in deviceTables)
                Devices.Add(d.DeviceId, d);
            _logger?.LogDebug("Loaded {Count} Devices", deviceTables.Count);

            // 4. Manufacturer
            var manufacturers = await context.Manufacturers.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var m in manufacturers)
                Manufacturers.Add(m.ManufacturerGuid, m);
            _logger?.LogDebug("Loaded {Count} Manufacturers", manufacturers.Count);

            // 5. Category
            var categories = await context.Categories.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var c in categories)
                Categories.Add(c.CategoryGuid, c);
            _logger?.LogDebug("Loaded {Count} Categories", categories.Count);

            // 6. ProductLine
            var productLines = await context.ProductLines.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var p in productLines)
                ProductLines.Add(p.ProductLineGuid, p);
            _logger?.LogDebug("Loaded {Count} ProductLines", productLines.Count);

            // 7. Default block definitions
            var defaultBlockDefinitions = await context.DefaultBlockDefinitions.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var b in defaultBlockDefinitions)
                BlockDefinitions.Add(b.BlockId, b);
            _logger?.LogDebug("Loaded {Count} DefaultBlockDefinitions", defaultBlockDefinitions.Count);

            // 8. EntitiesTable
            var entities = await context.EntitiesTables.AsNoTracking().ToListAsync(cancellationToken);
            // The composite key is built from the row's own DrawingId and EntityHandle, the same
            // pair the change handlers build for their lookups.
            foreach (var e in entities)
                Entities.Add((e.DrawingId, e.EntityHandle), e);
            _logger?.LogDebug("Loaded {Count} Entities", entities.Count);

            // 9. CustomPropertiesTable
            var customProps = await context.CustomPropertiesTables.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var cp in customProps)
                CustomProperties.Add(cp.CustomPropertyId, cp);
            _logger?.LogDebug("Loaded {Count} CustomProperties", customProps.Count);

            // 10. DeviceType
            var deviceTypes = await context.DeviceTypes.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var dt in deviceTypes)
                DeviceTypes.Add(dt.DeviceTypeId, dt);
            _logger?.LogDebug("Loaded {Count} DeviceTypes", deviceTypes.Count);

            // 11. LimitType
            var limitTypes = await context.LimitTypes.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var lt in limitTypes)
                LimitTypes.Add(lt.TypeId, lt);
            _logger?.LogDebug("Loaded {Count} LimitTypes", limitTypes.Count);

            // 12. Cable
            var cables = await context.Cables.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var cb in cables)
                Cables.Add(cb.CableId, cb);
            _logger?.LogDebug("Loaded {Count} Cables", cables.Count);

            // 13. Conduit
            var conduits = await context.ConduitTables.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var cd in conduits)
                Conduits.Add(cd.ConduitId, cd);
            _logger?.LogDebug("Loaded {Count} Conduits", conduits.Count);

            // 14. Option
            var options = await context.Options.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var opt in options)
                Options.Add(opt.OptionId, opt);
            _logger?.LogDebug("Loaded {Count} Options", options.Count);

            // 15. EntityPropertiesTable
            var entityProps = await context.EntityPropertiesTables.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var ep in entityProps)
                EntityProperties.Add(ep.EntityPropertyId, ep);
            _logger?.LogDebug("Loaded {Count} EntityProperties", entityProps.Count);

            // 16. CircuitLimit
            var circuitLimits = await context.CircuitLimits.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var cl in circuitLimits)
                CircuitLimits.Add(cl.LimitId, cl);
            _logger?.LogDebug("Loaded {Count} CircuitLimits", circuitLimits.Count);

            // 17. LockedAddress
            var lockedAddresses = await context.LockedAddresses.AsNoTracking().ToListAsync(cancellationToken);
            // Locked addresses are keyed by their Guid column; ReloadLockedAddresses uses the same
            // key when it refills this cache.
            foreach (var la in lockedAddresses)
                LockedAddresses.Add(la.Guid, la);
            _logger?.LogDebug("Loaded {Count} LockedAddresses", lockedAddresses.Count);

            // 18. AssemblyConfiguration
            var assemblyConfigs = await context.AssemblyConfigurations.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var ac in assemblyConfigs)
                AssemblyConfigurations.Add(ac.AssemblyConfigurationId, ac);
            _logger?.LogDebug("Loaded {Count} AssemblyConfigurations", assemblyConfigs.Count);

            // 19. SegmentTable
            var segments = await context.SegmentTables.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var s in segments)
                Segments.Add(s.SegmentId, s);
            _logger?.LogDebug("Loaded {Count} Segments", segments.Count);

            // 20. PreviousSegmentsTable
            var previousSegments = await context.PreviousSegmentsTables.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var ps in previousSegments)
                PreviousSegments.Add(ps.Id, ps);
            _logger?.LogDebug("Loaded {Count} PreviousSegments", previousSegments.Count);

            // 21. SegmentCircuit
            var segmentCircuits = await context.SegmentCircuits.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var sc in segmentCircuits)
                SegmentCircuits.Add(sc.SegmentCircuitId, sc);
            _logger?.LogDebug("Loaded {Count} SegmentCircuits", segmentCircuits.Count);

            // 22. SegmentType
            var segmentTypes = await context.SegmentTypes.AsNoTracking().ToListAsync(cancellationToken);
            foreach (var st in segmentTypes)
                SegmentTypes.Add(st.SegmentTypeId, st);
            _logger?.LogDebug("Loaded {Count} SegmentTypes", segmentTypes.Count);
        }

        /// <summary>
        /// Builds dependency relationships between cached entities.
        /// </summary>
        private void BuildDependencyGraph()
        {
            // Each registration names the parent type and key first and the dependent child type
            // and key second. Keys are Guids except for drawing entities, whose key is the
            // (DrawingId, EntityHandle) tuple, so lookups against the tracker must use the same
            // key shapes.
            _logger?.LogDebug("Building dependency graph...");

            // CircuitDevice dependencies
            foreach (var cdCached in CircuitDevices.GetAll())
            {
                // Four edges are registered per circuit device: to its circuit, its drawing
                // entity, its device type and a LimitType keyed by its LimitId. For example, 100
                // circuit devices add 400 registrations before any circuit is visited.
                var cd = cdCached.Entity;

                // CircuitDevice depends on Circuit
                Dependencies.RegisterDependency(typeof(Circuit), cd.CircuitId, typeof(CircuitDevice), cd.CircuitDeviceId);

                // CircuitDevice depends on Entity (via DrawingId/EntityHandle)
                Dependencies.RegisterDependency(typeof(EntitiesTable), (cd.DrawingId, cd.EntityHandle), typeof(CircuitDevice), cd.CircuitDeviceId);

                // CircuitDevice depends on DeviceType
                Dependencies.RegisterDependency(typeof(DeviceType), cd.DeviceTypeId, typeof(CircuitDevice), cd.CircuitDeviceId);

                // CircuitDevice depends on LimitType
                Dependencies.RegisterDependency(typeof(LimitType), cd.LimitId, typeof(CircuitDevice), cd.CircuitDeviceId);
            }

            // Circuit dependencies
            foreach (var circuitCached in Circuits.GetAll())
            {
                var circuit = circuitCached.Entity;

                // Circuits without a cable get no edge; only a circuit with a CableId is linked to
                // the Cable table.
                if (circuit.CableId.HasValue)
                {
                    Dependencies.RegisterDependency(typeof(Cable), circuit.CableId.Value, typeof(Circuit), circuit.CircuitId);
                }
            }

            _logger?.LogInformation("Dependency graph built: {Statistics}", Dependencies.GetStatistics());
        }

        #endregion

        #region Change Tracking Integration

        /// <summary>
        /// Handles change events from the database context and routes them by entity type.
        /// </summary>
        /// <param name="entry">The entity entry that was changed.</param>
        private void OnChangeDatabaseChanged(EntityEntry entry)
        {
            // Dispatch is by the runtime type of the tracked entity. Device types, device tables
            // and the segment tables fall to the default branch here, so their public handlers run
            // only when called directly.
            var entityType = entry.Entity.GetType();
            var state = entry.State;

            _logger?.LogTrace("OnChangeDatabaseChanged: {EntityType} - {State}", entityType.Name, state);

            // Route to appropriate handler based on entity type
            switch (entry.Entity)
            {
                case CircuitDevice circuitDevice:
                    HandleCircuitDeviceChange(circuitDevice, state, entry);
                    break;
                case Circuit circuit:
                    HandleCircuitChange(circuit, state, entry);
                    break;
                case EntitiesTable entity:
                    HandleEntitiesTableChange(entity, state, entry);
                    break;
                case CustomPropertiesTable customProp:
                    HandleCustomPropertiesChange(customProp, state, entry);
                    break;
                case EntityPropertiesTable entityProp:
                    HandleEntityPropertiesChange(entityProp, state, entry);
                    break;
                case AssemblyConfiguration assemblyConfig:
                    HandleAssemblyConfigurationChange(assemblyConfig, state, entry);
                    break;
                case CircuitLimit circuitLimit:
                    HandleCircuitLimitChange(circuitLimit, state, entry);
                    break;
                default:
                    // Entity not cached or no special handling needed
                    break;
            }
        }

        /// <summary>
        /// Reloads segment-filter caches after segment data changes outside the SAVE command flow.
        /// This is intentionally limited to segment-wire memberships and segment type rows.
        /// </summary>
        public void ReloadSegmentFilters(WorkingDbModel context, IReadOnlyCollection<Guid> segmentIds)
        {
            // A null or empty collection returns before either cache is touched.
            if (segmentIds == null || segmentIds.Count == 0)
            {
                return;
            }

            // An ISet is reused as it is; any other collection is copied into a HashSet, so
            // duplicate IDs collapse and each Contains check below is a hash lookup.
            var uniqueSegmentIds = segmentIds as ISet<Guid> ?? new HashSet<Guid>(segmentIds);

            // Cached memberships for the requested segments are removed first. ToList materializes
            // their IDs before removal, so the cache is not changed while GetAll is still being
            // enumerated; rows for other segments are untouched.
            foreach (var segmentCircuitGuid in SegmentCircuits
                .GetAll()
                .Where(segmentCircuit => segmentCircuit.Entity.SegmentId.HasValue && uniqueSegmentIds.Contains(segmentCircuit.Entity.SegmentId.Value))
                .Select(segmentCircuit => segmentCircuit.Entity.SegmentCircuitId)
                .ToList())
            {
                SegmentCircuits.Remove(segmentCircuitGuid);
            }

            // Only the HasValue test runs in the database; the set membership test runs in memory
            // after ToList. Example: for segments {S1}, the cached S1 rows are replaced by the
            // current S1 rows, new ones included, while rows deleted from the database stay gone.
            foreach (var segmentCircuit in context.SegmentCircuits
                .AsNoTracking()
                .Where(segmentCircuit => segmentCircuit.SegmentId.HasValue)
                .ToList()
                .Where(segmentCircuit => uniqueSegmentIds.Contains(segmentCircuit.SegmentId!.Value)))
            {
                SegmentCircuits.Add(segmentCircuit.SegmentCircuitId, segmentCircuit);
            }

            // Segment types are refreshed the same way. The Segments table itself, previous
            // segments and circuit devices are not reloaded by this method.
            foreach (var segmentTypeGuid in SegmentTypes
                .GetAll()
                .Where(segmentType => segmentType.Entity.SegmentId.HasValue && uniqueSegmentIds.Contains(segmentType.Entity.SegmentId.Value))
                .Select(segmentType => segmentType.Entity.SegmentTypeId)
                .ToList())
            {
                SegmentTypes.Remove(segmentTypeGuid);
            }

            foreach (var segmentType in context.SegmentTypes
                .AsNoTracking()
                .Where(segmentType => segmentType.SegmentId.HasValue)
                .ToList()
                .Where(segmentType => uniqueSegmentIds.Contains(segmentType.SegmentId!.Value)))
            {
                SegmentTypes.Add(segmentType.SegmentTypeId, segmentType);
            }
        }

        /// <summary>
        /// Handles CircuitDevice changes.
        /// </summary>
        /// <param name="cd">The changed CircuitDevice.</param>
        /// <param name="state">The entity state.</param>
        /// <param name="entry">The entity entry for advanced change detection.</param>
        public void HandleCircuitDeviceChange(CircuitDevice cd, EntityState state, EntityEntry entry)
        {
            // Added and Deleted rows also mark the devices of the same circuit dirty. Modified
            // replaces the cached instance with the tracked one, marks it dirty and marks its
            // circuit's devices dirty. Any other state changes no table but still runs the index
            // and label invalidation below.
            switch (state)
            {
                case EntityState.Added:
                    CircuitDevices.Add(cd.CircuitDeviceId, cd);
                    MarkCircuitDevicesDirty(cd.CircuitId, "Cache.CircuitDevice.OnChangeDatabaseChanged.Added");
                    break;
                case EntityState.Modified:
                    // Removing before adding leaves the tracked entity from the context, not a
                    // detached copy, as the instance stored under this ID.
                    CircuitDevices.Remove(cd.CircuitDeviceId);
                    CircuitDevices.Add(cd.CircuitDeviceId, cd);
                    CircuitDevices.MarkDirty(cd.CircuitDeviceId, "Cache.CircuitDevice.OnChangeDatabaseChanged.Modified");
                    MarkCircuitDevicesDirty(cd.CircuitId, "Cache.CircuitDevice.OnChangeDatabaseChanged.Modified");
                    break;
                case EntityState.Deleted:
                    CircuitDevices.Remove(cd.CircuitDeviceId);
                    MarkCircuitDevicesDirty(cd.CircuitId, "Cache.CircuitDevice.OnChangeDatabaseChanged.Deleted");
                    break;
            }

            // Rebuild CircuitDevice-by-Circuit secondary index on next access
            lock (_initLock)
            {
                // Clearing the index forces the next GetCircuitDevicesByCircuitId to regroup all
                // devices, and the lock makes this wait for any rebuild already in progress. Lists
                // handed out by earlier lookups keep their old contents.
                _circuitDevicesByCircuitId = null;
            }

            // Invalidate DeviceLabel circuit device index
            DeviceLabels?.InvalidateCircuitDeviceIndex();

            // Invalidate the cached entity for this CircuitDevice's own handle
            var currentCached = Entities.Get((cd.DrawingId, cd.EntityHandle));
            // The device's own drawing entity is found by the device's current DrawingId and
            // EntityHandle.
            currentCached?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");

            // Invalidate devices of circuits originating at this device and queue their label refresh
            InvalidateOriginCircuitChildLabels(cd.DrawingId, cd.EntityHandle, $"Cache.CircuitDevice.OnChangeDatabaseChanged.{state}");
        }

        /// <summary>
        /// Invalidates the devices of all circuits originating at the given entity and
        /// queues their handles for child label refresh.
        /// </summary>
        /// <param name="drawingId">Drawing ID of the origin entity.</param>
        /// <param name="entityHandle">Entity handle of the origin entity.</param>
        /// <param name="reason">Reason used when marking devices dirty.</param>
        private void InvalidateOriginCircuitChildLabels(Guid drawingId, string entityHandle, string reason)
        {
            // A circuit's origin is its own DrawingId and EntityHandle. This scans every cached
            // circuit rather than the by-origin index, so it does not depend on whether that index
            // is currently built.
            var originCircuits = Circuits.GetAll()
                .Where(cachedCircuit => cachedCircuit.Entity.DrawingId == drawingId && cachedCircuit.Entity.EntityHandle == entityHandle)
                .ToList();
            // When no circuit starts at the entity, nothing is invalidated and nothing is queued.
            if (!originCircuits.Any())
            {
                return;
            }

            var allHandlesToRefresh = new List<(Guid DrawingId, string EntityHandle)>();

            foreach (var cachedCircuit in originCircuits)
            {
                var circuitId = cachedCircuit.Entity.CircuitId;
                // Devices are found by scanning all circuit devices for the circuit ID,
                // independent of the by-circuit index that the caller has just cleared.
                var circuitDevices = CircuitDevices.GetAll()
                    .Where(cachedCD => cachedCD.Entity.CircuitId == circuitId)
                    .ToList();
                foreach (var cachedCD in circuitDevices)
                {
                    cachedCD.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCD.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCD.MarkDirty(reason);
                }

                // Distinct collapses devices that share one drawing entity, so each entity is
                // invalidated once per circuit. The combined list is not de-duplicated across
                // circuits: two circuits from the same origin that both reach handle h queue h
                // twice.
                var handlesToRefresh = circuitDevices
                    .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                    .Distinct()
                    .ToList();
                foreach (var handle in handlesToRefresh)
                {
                    var cached = Entities.Get(handle);
                    cached?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                }

                allHandlesToRefresh.AddRange(handlesToRefresh);
            }

            // Batch register all child label refresh requests (thread-safe)
            if (allHandlesToRefresh.Any())
            {
                // Handles from all circuits are appended in one locked call, so a drain running at
                // the same time sees either none or all of this change's handles. A failure is
                // only logged, and the invalidation done above stays in effect.
                try
                {
                    lock (EnsurePendingChildLabelRefreshLock())
                    {
                        PendingChildLabelRefreshHandles.AddRange(allHandlesToRefresh);
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Failed to register origin circuit child label refresh requests");
                }
            }
        }

        /// <summary>
        /// Handles EntitiesTable changes.
        /// </summary>
        public void HandleEntitiesTableChange(EntitiesTable entity, EntityState state, EntityEntry entry)
        {
            // Only Modified rows are handled; added or deleted drawing entities leave this cache
            // as it is.
            if (state == EntityState.Modified)
            {
                Entities.Remove((entity.DrawingId, entity.EntityHandle));
                Entities.Add((entity.DrawingId, entity.EntityHandle), entity);
                Entities.MarkDirty((entity.DrawingId, entity.EntityHandle), "Cache.Entity.OnChangeDatabaseChanged.Modified");

                // The test is an ordinal substring match on the names of modified properties, so
                // any property whose name contains EntityHandle counts. Devices are then matched
                // on the entity's current DrawingId and EntityHandle.
                if (entry.Properties.Where(p => p.IsModified).Select(x => x.Metadata.Name).ToList().Any(x => x.Contains("EntityHandle", StringComparison.Ordinal)))
                {
                    // Mark the CircuitDevices on this entity dirty
                    foreach (var circuitDevice in CircuitDevices.GetAll().Where(cachedCD => cachedCD.Entity.DrawingId == entity.DrawingId && cachedCD.Entity.EntityHandle == entity.EntityHandle))
                    {
                        circuitDevice.MarkDirty("EntityHandle property changed - refresh all circuit device labels");
                    }
                }

                // Runs after the re-add, so it invalidates the instance just stored under this
                // key.
                Entities.Get((entity.DrawingId, entity.EntityHandle))?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
            }
        }

        /// <summary>
        /// Handles AssemblyConfiguration changes.
        /// </summary>
        public void HandleAssemblyConfigurationChange(AssemblyConfiguration assemblyConfig, EntityState state, EntityEntry entry)
        {
            // Clear the by-entity index on any change
            lock (_initLock)
            {
                // The by-entity index is dropped for every state, including states the switch
                // below ignores, so the next GetAssemblyConfigurationsByEntity regroups from the
                // cache.
                _assemblyConfigsByEntity = null;
            }

            switch (state)
            {
                // Adding or deleting a configuration invalidates and dirties the circuit devices
                // placed on the configuration's own entity.
                case EntityState.Added:
                    AssemblyConfigurations.Add(assemblyConfig.AssemblyConfigurationId, assemblyConfig);
                    HandleAssemblyConfigurationParentLabels(assemblyConfig);
                    break;
                case EntityState.Deleted:
                    AssemblyConfigurations.Remove(assemblyConfig.AssemblyConfigurationId);
                    HandleAssemblyConfigurationParentLabels(assemblyConfig);
                    break;
                case EntityState.Modified:
                    AssemblyConfigurations.Remove(assemblyConfig.AssemblyConfigurationId);
                    AssemblyConfigurations.Add(assemblyConfig.AssemblyConfigurationId, assemblyConfig);
                    AssemblyConfigurations.MarkDirty(assemblyConfig.AssemblyConfigurationId, "Cache.AssemblyConfiguration.OnChangeDatabaseChanged.Modified");
                    // Unlike the drawing-entity handler, these checks need an exact property name.
                    // A SubPartDeviceId change reaches the parent devices, an EntityHandle change
                    // reaches the devices of circuits starting at the configuration's entity, and
                    // a change to neither stops after the table update.
                    var modifiedProperties = entry.Properties.Where(p => p.IsModified).Select(p => p.Metadata.Name).ToList();
                    if (modifiedProperties.Contains("SubPartDeviceId"))
                        HandleAssemblyConfigurationParentLabels(assemblyConfig);
                    if (modifiedProperties.Contains("EntityHandle"))
                    {
                        // Circuits originating at the configured entity
                        var circuitIds = Circuits.GetAll()
                            .Where(c => c.Entity.DrawingId == assemblyConfig.DrawingId && c.Entity.EntityHandle == assemblyConfig.EntityHandle)
                            .Select(c => c.Entity.CircuitId)
                            .ToList();
                        var affectedCircuitDevices = CircuitDevices.GetAll().Where(cachedCD => circuitIds.Contains(cachedCD.Entity.CircuitId)).ToList();
                        foreach (var circuitDevice in affectedCircuitDevices)
                        {
                            circuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                            circuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                            circuitDevice.MarkDirty("EntityHandle changed - refresh all circuit device labels");
                        }

                        // Invalidate the cached entities of those devices
                        foreach (var cdTuple in affectedCircuitDevices
                            .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                            .Distinct()
                            .ToList())
                        {
                            var childCached = Entities.Get(cdTuple);
                            childCached?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                        }
                    }
                    break;
            }
        }

        private void HandleAssemblyConfigurationParentLabels(AssemblyConfiguration assemblyConfig)
        {
            // A configuration without an entity handle has no parent device to refresh. Without
            // this return, a null handle would also match circuit devices whose handle is null.
            if (string.IsNullOrEmpty(assemblyConfig.EntityHandle))
            {
                return;
            }

            // Parent devices are the circuit devices placed on the same drawing entity as the
            // configuration. Their entries in the Entities cache are not invalidated by this
            // method.
            var affectedCircuitDevices = CircuitDevices.GetAll()
                .Where(cachedCD => cachedCD.Entity.DrawingId == assemblyConfig.DrawingId &&
                                   cachedCD.Entity.EntityHandle == assemblyConfig.EntityHandle)
                .ToList();

            foreach (var circuitDevice in affectedCircuitDevices)
            {
                circuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                circuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                circuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                circuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                circuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                circuitDevice.MarkDirty("Cache.AssemblyConfiguration.OnChangeDatabaseChanged.Modified");
            }
        }

        /// <summary>
        /// Handles Circuit changes.
        /// </summary>
        /// <param name="circuit">The changed Circuit.</param>
        /// <param name="state">The entity state.</param>
        /// <param name="entry">The entity entry for advanced change detection.</param>
        public void HandleCircuitChange(Circuit circuit, EntityState state, EntityEntry entry)
        {
            // Clear circuits by origin secondary index on any circuit change
            lock (_initLock)
            {
                // The by-origin index is dropped before the switch for any circuit change. The
                // by-circuit device and limit indexes are keyed by circuit ID and are left alone
                // here.
                _circuitsByOriginIndex = null;
            }

            switch (state)
            {
                case EntityState.Added:
                    // Added stores the circuit only; no device or entity is invalidated.
                    Circuits.Add(circuit.CircuitId, circuit);
                    break;
                case EntityState.Modified:
                    Circuits.Remove(circuit.CircuitId);
                    Circuits.Add(circuit.CircuitId, circuit);
                    Circuits.MarkDirty(circuit.CircuitId, "Cache.Circuit.OnChangeDatabaseChanged.Modified");
                    InvalidateCircuitDevices(circuit.CircuitId, "Cache.Circuit.OnChangeDatabaseChanged.Modified");
                    break;
                case EntityState.Deleted:
                    Circuits.Remove(circuit.CircuitId);
                    // Devices of a deleted circuit stay in the cache; they are only marked dirty,
                    // and their drawing entities are invalidated.
                    InvalidateCircuitDevices(circuit.CircuitId, "Cache.Circuit.OnChangeDatabaseChanged.Deleted");
                    break;
            }
        }

        /// <summary>
        /// Handles Circuit changes by invalidating all devices in the circuit.
        /// </summary>
        /// <param name="circuitId">The circuit ID that changed.</param>
        /// <param name="reason">Reason used when marking devices dirty.</param>
        private void InvalidateCircuitDevices(Guid circuitId, string reason)
        {
            // Find all CircuitDevices in the changed circuit
            var affectedDevices = CircuitDevices.GetAll()
                .Where(cachedCD => cachedCD.Entity.CircuitId == circuitId)
                .ToList();

            foreach (var cachedCD in affectedDevices)
            {
                cachedCD.MarkDirty(reason);
            }

            // Invalidate the cached entities of those devices
            var affectedHandles = affectedDevices
                .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                .Distinct()
                .ToList();
            foreach (var handle in affectedHandles)
            {
                var cached = Entities.Get(handle);
                cached?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
            }
        }

        /// <summary>
        /// Handles CircuitLimit changes.
        /// </summary>
        /// <param name="circuitLimit">The changed CircuitLimit.</param>
        /// <param name="state">The entity state.</param>
        /// <param name="entry">The entity entry for advanced change detection.</param>
        public void HandleCircuitLimitChange(CircuitLimit circuitLimit, EntityState state, EntityEntry entry)
        {
            // Clear the CircuitLimit index on any change
            lock (_initLock)
            {
                // Dropping the by-circuit limit index is the only effect besides the table update;
                // no device or entity is invalidated when a limit changes.
                _circuitLimitsByCircuitId = null;
            }

            switch (state)
            {
                case EntityState.Added:
                    CircuitLimits.Add(circuitLimit.LimitId, circuitLimit);
                    break;
                case EntityState.Modified:
                    CircuitLimits.Remove(circuitLimit.LimitId);
                    CircuitLimits.Add(circuitLimit.LimitId, circuitLimit);
                    CircuitLimits.MarkDirty(circuitLimit.LimitId, "Cache.CircuitLimit.OnChangeDatabaseChanged.Modified");
                    break;
                case EntityState.Deleted:
                    CircuitLimits.Remove(circuitLimit.LimitId);
                    break;
            }
        }

        /// <summary>
        /// Handles CustomProperty changes.
        /// </summary>
        /// <param name="customProp">The changed CustomProperty.</param>
        /// <param name="state">The entity state.</param>
        /// <param name="entry">The entity entry for advanced change detection.</param>
        public void HandleCustomPropertiesChange(CustomPropertiesTable customProp, EntityState state, EntityEntry entry)
        {
            // The three states share one block. Modified replaces and marks dirty, Added stores
            // and marks dirty, and Deleted removes; any other state skips everything, device
            // invalidation included.
            switch (state)
            {
                case EntityState.Added:
                case EntityState.Modified:
                case EntityState.Deleted:
                    if (state == EntityState.Modified)
                    {
                        CustomProperties.Remove(customProp.CustomPropertyId);
                        CustomProperties.Add(customProp.CustomPropertyId, customProp);
                        CustomProperties.MarkDirty(customProp.CustomPropertyId, "Cache.CustomProperty.OnChangeDatabaseChanged.Modified");
                    }
                    else if (state != EntityState.Deleted)
                    {
                        CustomProperties.Add(customProp.CustomPropertyId, customProp);
                        CustomProperties.MarkDirty(customProp.CustomPropertyId, "Cache.CustomProperty.OnChangeDatabaseChanged.Modified");
                    }
                    else
                    {
                        CustomProperties.Remove(customProp.CustomPropertyId);
                    }

                    // Invalidate affected devices
                    var affectedDevices = CircuitDevices.GetAll()
                        .Where(cachedCD => cachedCD.Entity.DeviceId == customProp.DeviceId)
                        .ToList();
                    foreach (var cachedCD in affectedDevices)
                    {
                        cachedCD.MarkDirty("Cache.CircuitDevice.MarkDirty.Attribute-cache-custom-properties");
                    }
                    // Clear property value indexes
                    DeviceLabels.InvalidatePropertyIndexes();
                    // Invalidate the cached entities of those devices
                    var labelHandles = affectedDevices
                        .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                        .Distinct()
                        .ToList();
                    foreach (var handle in labelHandles)
                    {
                        var cached = Entities.Get(handle);
                        cached?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles EntityProperties changes and invalidates dependent CircuitDevices.
        /// </summary>
        /// <param name="entityProp">The changed EntityProperties.</param>
        /// <param name="state">The entity state.</param>
        /// <param name="entry">The entity entry for advanced change detection.</param>
        public void HandleEntityPropertiesChange(EntityPropertiesTable entityProp, EntityState state, EntityEntry entry)
        {
            // Update the cache first
            if (state == EntityState.Added)
            {
                EntityProperties.Add(entityProp.EntityPropertyId, entityProp);
            }
            else if (state == EntityState.Modified)
            {
                EntityProperties.Remove(entityProp.EntityPropertyId);
                EntityProperties.Add(entityProp.EntityPropertyId, entityProp);
                EntityProperties.MarkDirty(entityProp.EntityPropertyId, "Cache.EntityProperty.OnChangeDatabaseChanged.Modified");
            }
            else if (state == EntityState.Deleted)
            {
                EntityProperties.Remove(entityProp.EntityPropertyId);
            }

            // A CIRCUITNUMBER change affects the devices of all circuits in that drawing
            if (entityProp.EntityPropertyName?.Equals("CIRCUITNUMBER", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Every cached circuit in the property's drawing is selected, and for each one
                // every circuit device in that same drawing is invalidated and queued; devices are
                // chosen by drawing, not by circuit membership. A drawing with no cached circuits
                // queues nothing, even when it has devices.
                var affectedCircuits = Circuits.GetAll()
                    .Where(ic => ic.Entity.DrawingId == entityProp.DrawingId)
                    .ToList();
                // Store tuples for child label refresh
                var allHandlesToRefresh = new List<(Guid DrawingId, string EntityHandle)>();

                foreach (var cachedCircuit in affectedCircuits)
                {
                    var circuitDevices = CircuitDevices.GetAll()
                        .Where(cachedCD => cachedCD.Entity.DrawingId == cachedCircuit.Entity.DrawingId)
                        .ToList();
                    foreach (var cachedCD in circuitDevices)
                    {
                        cachedCD.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                        cachedCD.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                        cachedCD.MarkDirty($"CIRCUITNUMBER page_l10 change: recalculate circuit device labels, state={state}");
                    }

                    var handlesToRefresh = circuitDevices
                        .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                        .Distinct()
                        .ToList();

                    // Add tuples for child label refresh (batch accumulation)
                    allHandlesToRefresh.AddRange(handlesToRefresh);
                }

                // Batch register all child label refresh requests (thread-safe)
                if (allHandlesToRefresh.Any())
                {
                    // The handles are queued under the pending-list lock in one AddRange. A
                    // failure is logged and does not undo the invalidation done above.
                    try
                    {
                        lock (EnsurePendingChildLabelRefreshLock())
                        {
                            PendingChildLabelRefreshHandles.AddRange(allHandlesToRefresh);
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Failed to register child label refresh requests");
                    }
                }
            }

            // Always invalidate the CircuitDevices on the affected entity
            var affectedDevices = CircuitDevices.GetAll()
                .Where(cachedCD => cachedCD.Entity.DrawingId == entityProp.DrawingId &&
                                   cachedCD.Entity.EntityHandle == entityProp.EntityHandle)
                .ToList();
            foreach (var cachedCD in affectedDevices)
            {
                cachedCD.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCD.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCD.MarkDirty($"EntityPropertyName={entityProp.EntityPropertyName}, state={state}");
            }

            DeviceLabels.InvalidatePropertyIndexes();

            // Invalidate the cached entity the property belongs to
            Entities.Get((entityProp.DrawingId, entityProp.EntityHandle))?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
        }

        /// <summary>
        /// Handles DeviceType changes.
        /// </summary>
        /// <param name="deviceType">The changed DeviceType.</param>
        /// <param name="state">The entity state.</param>
        /// <param name="entry">The entity entry for advanced change detection.</param>
        public void HandleDeviceTypeChange(DeviceType deviceType, EntityState state, EntityEntry entry)
        {
            // Added and Deleted update the table and invalidate every dependent without looking at
            // which columns changed; only Modified is filtered by property name below.
            if (state == EntityState.Added)
            {
                DeviceTypes.Add(deviceType.DeviceTypeId, deviceType);
                InvalidateDeviceTypeDependents(deviceType, "Cache.DeviceType.OnChangeDatabaseChanged.Added");
                return;
            }

            if (state == EntityState.Deleted)
            {
                DeviceTypes.Remove(deviceType.DeviceTypeId);
                InvalidateDeviceTypeDependents(deviceType, "Cache.DeviceType.OnChangeDatabaseChanged.Deleted");
                return;
            }

            if (state != EntityState.Modified)
            {
                return;
            }

            DeviceTypes.Remove(deviceType.DeviceTypeId);
            DeviceTypes.Add(deviceType.DeviceTypeId, deviceType);
            DeviceTypes.MarkDirty(deviceType.DeviceTypeId, "Cache.DeviceType.OnChangeDatabaseChanged.Modified");

            // EntityEntry.Properties lists the entry's scalar properties, and IsModified keeps
            // those the context has marked changed; their metadata names drive both checks below.
            var modifiedProperties = entry.Properties
                .Where(p => p.IsModified)
                .Select(p => p.Metadata.Name)
                .ToList();

            // Both tests are case-insensitive substring matches; for example, a modified property
            // named ShowDTLabelOverride would count as a label visibility change.
            var labelVisibilityChanged = modifiedProperties.Any(name =>
                name.Contains("ShowDTLabel", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("ShowSizeLabel", StringComparison.OrdinalIgnoreCase));

            var behaviorChanged = modifiedProperties.Any(name =>
                name.Contains("IsPassthrough", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("PassthroughPairs", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("PassthroughDeviceTypeId", StringComparison.OrdinalIgnoreCase));

            // A type change that touches neither group is still stored and marked dirty above, but
            // its circuit devices and drawing entities are left as they were.
            if (!labelVisibilityChanged && !behaviorChanged)
            {
                return;
            }

            // Dependents are the circuit devices whose DeviceTypeId equals this type's ID.
            var affectedDevices = CircuitDevices.GetAll()
                .Where(cached => cached.Entity.DeviceTypeId == deviceType.DeviceTypeId)
                .ToList();

            foreach (var cachedCircuitDevice in affectedDevices)
            {
                if (labelVisibilityChanged)
                {
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                }

                if (behaviorChanged)
                {
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                }

                // Each selected device is marked dirty once, whichever of the two groups caused it
                // to be selected.
                cachedCircuitDevice.MarkDirty("Cache.CircuitDevice.DeviceType.OnChangeDatabaseChanged");
            }

            DeviceLabels.InvalidatePropertyIndexes();

            // Invalidate the cached entities of affected devices
            var affectedHandles = affectedDevices
                .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                .Distinct()
                .ToList();
            foreach (var handle in affectedHandles)
            {
                var cached = Entities.Get(handle);
                cached?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
            }
        }

        /// <summary>
        /// Used for added and deleted types. Besides the dependent devices, it also invalidates the
        /// drawing entity the device type points at, when the type has both a DrawingId and a
        /// non-empty EntityHandle.
        /// </summary>
        private void InvalidateDeviceTypeDependents(DeviceType deviceType, string reason)
        {
            var affectedDevices = CircuitDevices.GetAll()
                .Where(cached => cached.Entity.DeviceTypeId == deviceType.DeviceTypeId)
                .ToList();

            foreach (var cachedCircuitDevice in affectedDevices)
            {
                cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedCircuitDevice.MarkDirty(reason);
            }

            // The label provider's property indexes are dropped for every added or deleted type,
            // even when no circuit device uses it.
            DeviceLabels.InvalidatePropertyIndexes();

            var affectedHandles = affectedDevices
                .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                .Distinct()
                .ToList();
            // The nullable tuple stays null unless both parts are present. The final Distinct
            // skips the type's own handle when a dependent device already sits on the same entity,
            // so that entity is invalidated once.
            var deviceTypeHandle = deviceType.DrawingId != null && !string.IsNullOrEmpty(deviceType.EntityHandle)
                ? (deviceType.DrawingId.Value, deviceType.EntityHandle)
                : ((Guid DrawingId, string EntityHandle)?)null;
            if (deviceTypeHandle != null)
            {
                affectedHandles.Add(deviceTypeHandle.Value);
            }

            foreach (var handle in affectedHandles.Distinct())
            {
                var cached = Entities.Get(handle);
                cached?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
            }
        }

        /// <summary>
        /// Handles DeviceTable changes and invalidates dependent CircuitDevices.
        /// </summary>
        /// <param name="device">The changed DeviceTable.</param>
        /// <param name="state">The entity state.</param>
        /// <param name="entry">The entity entry for advanced change detection.</param>
        public void HandleDeviceTableChange(DeviceTable device, EntityState state, EntityEntry entry)
        {
            // Added rows are stored and marked dirty, and Deleted rows are removed without a mark.
            // Both then invalidate every dependent, while Modified does so only for the property
            // groups checked below.
            if (state == EntityState.Added)
            {
                Devices.Add(device.DeviceId, device);
                Devices.MarkDirty(device.DeviceId, "Cache.Device.OnChangeDatabaseChanged.Added");
                InvalidateDeviceTableDependents(device);
                return;
            }

            if (state == EntityState.Deleted)
            {
                Devices.Remove(device.DeviceId);
                InvalidateDeviceTableDependents(device);
                return;
            }

            if (state != EntityState.Modified)
            {
                return;
            }

            Devices.Remove(device.DeviceId);
            Devices.Add(device.DeviceId, device);
            Devices.MarkDirty(device.DeviceId, "Cache.Device.OnChangeDatabaseChanged.Modified");

            var modifiedProperties = entry.Properties
                .Where(p => p.IsModified)
                .Select(p => p.Metadata.Name)
                .ToList();
            // Case-insensitive substring matches: a property named ShortDescription would also
            // count as a Description change. ManufacturerGuid is listed separately because it does
            // not contain ManufacturerId.
            var behaviorChanged = modifiedProperties.Any(name =>
                name.Contains("PartNumber", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("ManufacturerId", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("ManufacturerGuid", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Description", StringComparison.OrdinalIgnoreCase));

            if (behaviorChanged)
            {
                InvalidateDeviceTableDependents(device);
            }
        }

        /// <summary>
        /// Invalidates cached entities affected by a DeviceTable change: devices whose device type
        /// uses the part, and devices whose assembly configuration uses it as sub-part.
        /// </summary>
        /// <param name="device">The changed DeviceTable.</param>
        private void InvalidateDeviceTableDependents(DeviceTable device)
        {
            // A device row reaches placed devices through device types: first every cached type
            // built on this device, then every circuit device of those types. Example: device X
            // used by types T1 and T2 reaches all circuit devices whose DeviceTypeId is T1 or T2.
            var affectedDeviceTypeIds = DeviceTypes.GetAll()
                .Where(cached => cached.Entity.DeviceId == device.DeviceId)
                .Select(cached => cached.Entity.DeviceTypeId)
                .ToHashSet();

            if (affectedDeviceTypeIds.Count > 0)
            {
                // The type pattern skips circuit devices with no device type, so they are never
                // matched.
                var affectedDevices = CircuitDevices.GetAll()
                    .Where(cached => cached.Entity.DeviceTypeId is Guid typeId && affectedDeviceTypeIds.Contains(typeId))
                    .ToList();
                foreach (var cachedCircuitDevice in affectedDevices)
                {
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    cachedCircuitDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                    // Every matched device is marked dirty with the same reason text, whichever
                    // type linked it to the device row.
                    cachedCircuitDevice.MarkDirty("Cache.CircuitDevice.DeviceTable.OnChangeDatabaseChanged");
                }

                var affectedEntityHandles = affectedDevices
                    .Select(cached => (cached.Entity.DrawingId, cached.Entity.EntityHandle))
                    .Distinct()
                    .ToList();
                foreach (var entityHandle in affectedEntityHandles)
                {
                    var cached = Entities.Get(entityHandle);
                    cached?.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                }
            }

            // A device used as a sub-part also affects the parent devices of every configuration
            // that names it. The list is materialized before the loop runs.
            foreach (var cachedAssemblyConfig in AssemblyConfigurations.GetAll()
                .Where(cached => cached.Entity.SubPartDeviceId == device.DeviceId)
                .ToList())
            {
                HandleAssemblyConfigurationParentLabels(cachedAssemblyConfig.Entity);
            }
        }

        /// <summary>
        /// Handles SegmentTable changes.
        /// </summary>
        public void HandleSegmentTableChange(SegmentTable segment, EntityState state, EntityEntry entry)
        {
            // Segment rows have no downstream invalidation: the table is updated, and for Modified
            // the row is marked dirty; nothing else is touched.
            switch (state)
            {
                case EntityState.Added:
                    Segments.Add(segment.SegmentId, segment);
                    break;
                case EntityState.Modified:
                    Segments.Remove(segment.SegmentId);
                    Segments.Add(segment.SegmentId, segment);
                    Segments.MarkDirty(segment.SegmentId, "Cache.SegmentTable.OnChangeDatabaseChanged.Modified");
                    break;
                case EntityState.Deleted:
                    Segments.Remove(segment.SegmentId);
                    break;
            }
        }

        /// <summary>
        /// Handles PreviousSegmentsTable changes.
        /// </summary>
        public void HandlePreviousSegmentsTableChange(PreviousSegmentsTable previousSegment, EntityState state, EntityEntry entry)
        {
            switch (state)
            {
                case EntityState.Added:
                    PreviousSegments.Add(previousSegment.Id, previousSegment);
                    // An empty SegmentId skips the extra mark; otherwise the owning segment is
                    // marked dirty as well.
                    if (previousSegment.SegmentId != Guid.Empty)
                    {
                        Segments.MarkDirty(previousSegment.SegmentId, "Cache.PreviousSegmentsTable.OnChangeDatabaseChanged.Added");
                    }
                    break;
                case EntityState.Modified:
                    PreviousSegments.Remove(previousSegment.Id);
                    PreviousSegments.Add(previousSegment.Id, previousSegment);
                    PreviousSegments.MarkDirty(previousSegment.Id, "Cache.PreviousSegmentsTable.OnChangeDatabaseChanged.Modified");
                    if (previousSegment.SegmentId != Guid.Empty)
                    {
                        Segments.MarkDirty(previousSegment.SegmentId, "Cache.PreviousSegmentsTable.OnChangeDatabaseChanged.Modified");
                    }
                    break;
                case EntityState.Deleted:
                    // The owning segment is marked dirty for deletions too, using the SegmentId
                    // carried by the deleted row.
                    if (previousSegment.SegmentId != Guid.Empty)
                    {
                        Segments.MarkDirty(previousSegment.SegmentId, "Cache.PreviousSegmentsTable.OnChangeDatabaseChanged.Deleted");
                    }
                    PreviousSegments.Remove(previousSegment.Id);
                    break;
            }
        }

        /// <summary>
        /// Handles SegmentCircuits changes.
        /// </summary>
        public void HandleSegmentCircuitsChange(SegmentCircuits segmentCircuit, EntityState state, EntityEntry entry)
        {
            switch (state)
            {
                case EntityState.Added:
                    SegmentCircuits.Add(segmentCircuit.SegmentCircuitId, segmentCircuit);
                    // SegmentId is nullable on wire memberships; a membership without a segment
                    // changes only its own table.
                    if (segmentCircuit.SegmentId.HasValue)
                    {
                        Segments.MarkDirty(segmentCircuit.SegmentId.Value, "Cache.SegmentCircuit.OnChangeDatabaseChanged.Added");
                    }
                    break;
                case EntityState.Modified:
                    SegmentCircuits.Remove(segmentCircuit.SegmentCircuitId);
                    SegmentCircuits.Add(segmentCircuit.SegmentCircuitId, segmentCircuit);
                    SegmentCircuits.MarkDirty(segmentCircuit.SegmentCircuitId, "Cache.SegmentCircuit.OnChangeDatabaseChanged.Modified");
                    if (segmentCircuit.SegmentId.HasValue)
                    {
                        Segments.MarkDirty(segmentCircuit.SegmentId.Value, "Cache.SegmentCircuit.OnChangeDatabaseChanged.Modified");
                    }
                    break;
                case EntityState.Deleted:
                    if (segmentCircuit.SegmentId.HasValue)
                    {
                        Segments.MarkDirty(segmentCircuit.SegmentId.Value, "Cache.SegmentCircuit.OnChangeDatabaseChanged.Deleted");
                    }
                    SegmentCircuits.Remove(segmentCircuit.SegmentCircuitId);
                    break;
            }
        }

        /// <summary>
        /// Handles SegmentType changes.
        /// </summary>
        public void HandleSegmentTypesChange(SegmentType segmentType, EntityState state, EntityEntry entry)
        {
            switch (state)
            {
                case EntityState.Added:
                    SegmentTypes.Add(segmentType.SegmentTypeId, segmentType);
                    // Segment types follow the same pattern as memberships: the owning segment is
                    // marked dirty only when SegmentId has a value.
                    if (segmentType.SegmentId.HasValue)
                    {
                        Segments.MarkDirty(segmentType.SegmentId.Value, "Cache.SegmentType.OnChangeDatabaseChanged.Added");
                    }
                    break;
                case EntityState.Modified:
                    SegmentTypes.Remove(segmentType.SegmentTypeId);
                    SegmentTypes.Add(segmentType.SegmentTypeId, segmentType);
                    SegmentTypes.MarkDirty(segmentType.SegmentTypeId, "Cache.SegmentType.OnChangeDatabaseChanged.Modified");
                    if (segmentType.SegmentId.HasValue)
                    {
                        Segments.MarkDirty(segmentType.SegmentId.Value, "Cache.SegmentType.OnChangeDatabaseChanged.Modified");
                    }
                    break;
                case EntityState.Deleted:
                    if (segmentType.SegmentId.HasValue)
                    {
                        Segments.MarkDirty(segmentType.SegmentId.Value, "Cache.SegmentType.OnChangeDatabaseChanged.Deleted");
                    }
                    SegmentTypes.Remove(segmentType.SegmentTypeId);
                    break;
            }
        }

        /// <summary>
        /// Marks every cached device whose CircuitId matches, including the device that triggered
        /// the call while it is still cached. Devices are only marked, not invalidated.
        /// </summary>
        private void MarkCircuitDevicesDirty(Guid changedCircuitId, string reason)
        {
            // Find all devices in this circuit and mark them dirty
            foreach (var cachedCD in CircuitDevices.GetAll()
                .Where(cd => cd.Entity.CircuitId == changedCircuitId))
            {
                cachedCD.MarkDirty(reason);
            }
        }

        #endregion

        #region ICacheProvider Implementation

        /// <summary>
        /// Gets a cache for the specified entity type.
        /// </summary>
        /// <typeparam name="TEntity">Entity type to get cache for.</typeparam>
        /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
        /// <returns>The cache for the entity type.</returns>
        public IEntityCache<TEntity, TKey> GetCache<TEntity, TKey>() where TEntity : class
        {
            // Eleven tables are exposed here. A request for any other type, such as CircuitLimit,
            // SegmentTable or Manufacturer, throws InvalidOperationException even though those
            // caches exist and have their own properties.
            var entityType = typeof(TEntity);

            // Map entity types to cache instances
            if (entityType == typeof(CircuitDevice))
                return (IEntityCache<TEntity, TKey>)(object)CircuitDevices;
            if (entityType == typeof(Circuit))
                return (IEntityCache<TEntity, TKey>)(object)Circuits;
            if (entityType == typeof(DeviceTable))
                return (IEntityCache<TEntity, TKey>)(object)Devices;
            if (entityType == typeof(EntitiesTable))
                return (IEntityCache<TEntity, TKey>)(object)Entities;
            if (entityType == typeof(CustomPropertiesTable))
                return (IEntityCache<TEntity, TKey>)(object)CustomProperties;
            if (entityType == typeof(DeviceType))
                return (IEntityCache<TEntity, TKey>)(object)DeviceTypes;
            if (entityType == typeof(LimitType))
                return (IEntityCache<TEntity, TKey>)(object)LimitTypes;
            if (entityType == typeof(Cable))
                return (IEntityCache<TEntity, TKey>)(object)Cables;
            if (entityType == typeof(Option))
                return (IEntityCache<TEntity, TKey>)(object)Options;
            if (entityType == typeof(EntityPropertiesTable))
                return (IEntityCache<TEntity, TKey>)(object)EntityProperties;
            if (entityType == typeof(AssemblyConfiguration))
                return (IEntityCache<TEntity, TKey>)(object)AssemblyConfigurations;

            throw new InvalidOperationException($"No cache available for entity type: {entityType.Name}");
        }

        /// <summary>
        /// Gets all dirty entities across the primary caches for database synchronization.
        /// </summary>
        /// <returns>Enumerable of dirty entities with their types.</returns>
        public IEnumerable<(Type EntityType, object Entity)> GetAllDirty()
        {
            // Only the circuit device, circuit, device and drawing entity tables are collected, so
            // rows marked dirty in other caches, such as custom properties or segments, are not
            // returned. The result is a new list built at call time, so marks made later do not
            // appear in it.
            var allDirty = new List<(Type EntityType, object Entity)>();

            allDirty.AddRange(CircuitDevices.GetDirty().Select(cd => (typeof(CircuitDevice), (object)cd.Entity)));
            allDirty.AddRange(Circuits.GetDirty().Select(c => (typeof(Circuit), (object)c.Entity)));
            allDirty.AddRange(Devices.GetDirty().Select(d => (typeof(DeviceTable), (object)d.Entity)));
            allDirty.AddRange(Entities.GetDirty().Select(e => (typeof(EntitiesTable), (object)e.Entity)));

            return allDirty;
        }

        /// <summary>
        /// Clears the dirty flags of the cached entities.
        /// </summary>
        public void ClearDirtyFlags()
        {
            // Flags are cleared on ten caches. The other twelve keep theirs, including assembly
            // configurations, circuit limits and the segment tables that the handlers mark.
            CircuitDevices.ClearDirtyFlags();
            Circuits.ClearDirtyFlags();
            Devices.ClearDirtyFlags();
            Entities.ClearDirtyFlags();
            CustomProperties.ClearDirtyFlags();
            DeviceTypes.ClearDirtyFlags();
            LimitTypes.ClearDirtyFlags();
            Cables.ClearDirtyFlags();
            Options.ClearDirtyFlags();
            EntityProperties.ClearDirtyFlags();

            _logger?.LogDebug("All dirty flags cleared");
        }

        /// <summary>
        /// Validates cache integrity by checking referential consistency.
        /// </summary>
        /// <returns>Validation result with statistics.</returns>
        public CacheValidationResult Validate()
        {
            // Missing circuits count as errors and make the result invalid, while missing devices
            // only add warnings. Example: a circuit device whose circuit is cached but whose
            // DeviceId is not yields IsValid true with one warning.
            var errors = new List<string>();
            var warnings = new List<string>();
            var startTime = DateTime.UtcNow;

            try
            {
                // Check cache initialization
                if (!IsInitialized)
                {
                    errors.Add("Cache is not initialized");
                }

                // Validate referential integrity
                foreach (var cdCached in CircuitDevices.GetAll())
                {
                    var cd = cdCached.Entity;

                    // Check CircuitDevice -> Circuit reference
                    if (!Circuits.ContainsKey(cd.CircuitId))
                    {
                        errors.Add($"CircuitDevice {cd.CircuitDeviceId} references missing Circuit {cd.CircuitId}");
                    }

                    // Check CircuitDevice -> Device reference
                    if (!Devices.ContainsKey(cd.DeviceId))
                    {
                        warnings.Add($"CircuitDevice {cd.CircuitDeviceId} references missing Device {cd.DeviceId}");
                    }
                }

                var duration = DateTime.UtcNow - startTime;

                // ValidationTime is stamped when the result is built, after the scan, while
                // ValidationDuration runs from the start time taken before the checks.
                return errors.Count > 0
                    ? new CacheValidationResult
                    {
                        IsValid = false,
                        Errors = errors,
                        Warnings = warnings,
                        ValidationTime = DateTime.UtcNow,
                        ValidationDuration = duration
                    }
                    : new CacheValidationResult
                    {
                        IsValid = true,
                        Warnings = warnings,
                        ValidationTime = DateTime.UtcNow,
                        ValidationDuration = duration
                    };
            }
            catch (Exception ex)
            {
                // Any exception during the scan becomes a failed result instead of propagating;
                // InitializeAsync then only logs it as a validation warning.
                return CacheValidationResult.Failure($"Validation error: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets comprehensive statistics across all caches.
        /// </summary>
        /// <returns>Combined cache statistics.</returns>
        public CacheStatistics GetStatistics()
        {
            // TotalEntities sums eleven caches, DirtyEntities counts only the four primary ones,
            // and per-type figures are given for circuit devices and circuits alone.
            var totalEntities = CircuitDevices.Count + Circuits.Count + Devices.Count +
                              Entities.Count + CustomProperties.Count + DeviceTypes.Count +
                              LimitTypes.Count + Cables.Count + Options.Count +
                              EntityProperties.Count + AssemblyConfigurations.Count;

            var dirtyCount = CircuitDevices.GetDirty().Count() + Circuits.GetDirty().Count() +
                            Devices.GetDirty().Count() + Entities.GetDirty().Count();

            return new CacheStatistics
            {
                TotalEntities = totalEntities,
                DirtyEntities = dirtyCount,
                CacheHits = _cacheHits,
                CacheMisses = _cacheMisses,
                InitializationTime = _lastInitialized,
                DirtyMarkCount = _dirtyMarkCount,
                EntityTypeStats = new Dictionary<string, EntityTypeStatistics>
                {
                    ["CircuitDevice"] = new EntityTypeStatistics
                    {
                        EntityTypeName = "CircuitDevice",
                        Count = CircuitDevices.Count,
                        DirtyCount = CircuitDevices.GetDirty().Count()
                    },
                    ["Circuit"] = new EntityTypeStatistics
                    {
                        EntityTypeName = "Circuit",
                        Count = Circuits.Count,
                        DirtyCount = Circuits.GetDirty().Count()
                    }
                }
            };
        }

        #endregion

        #region Domain-Specific Access Methods

        /// <summary>
        /// Gets circuits by origin using the secondary index for O(1) lookup.
        /// </summary>
        /// <param name="drawingId">The drawing ID of the origin device.</param>
        /// <param name="entityHandle">The entity handle of the origin device.</param>
        /// <returns>List of circuits from the specified origin.</returns>
        public List<Circuit> GetCircuitsByOrigin(Guid drawingId, string entityHandle)
        {
            // Holds _initLock for both build and lookup; the Ensure method takes the same lock
            // again, which a monitor allows on the thread that owns it. A hit returns the list
            // stored in the index, not a copy, so changing it changes later lookups until the
            // index is rebuilt; a miss returns a new empty list.
            lock (_initLock)
            {
                EnsureCircuitsByOriginIndex();
                return _circuitsByOriginIndex!.TryGetValue((drawingId, entityHandle), out var circuits)
                    ? circuits
                    : new List<Circuit>();
            }
        }

        /// <summary>
        /// Gets circuit limits by circuit ID using the secondary index for O(1) lookup.
        /// </summary>
        /// <param name="circuitId">The circuit ID.</param>
        /// <returns>List of circuit limits for the specified circuit.</returns>
        public List<CircuitLimit> GetCircuitLimitsByCircuitId(Guid circuitId)
        {
            // Same locking and sharing as the origin lookup: a hit returns the index's own list of
            // limits for that circuit.
            lock (_initLock)
            {
                EnsureCircuitLimitsIndex();
                return _circuitLimitsByCircuitId!.TryGetValue(circuitId, out var limits)
                    ? limits
                    : new List<CircuitLimit>();
            }
        }

        /// <summary>
        /// Gets circuit devices by circuit ID using the secondary index for O(1) lookup.
        /// </summary>
        /// <param name="circuitId">The circuit ID.</param>
        /// <returns>List of circuit devices for the specified circuit.</returns>
        public List<CircuitDevice> GetCircuitDevicesByCircuitId(Guid circuitId)
        {
            // The index reflects the cached circuit devices as they stand when it is first needed
            // after an invalidation.
            lock (_initLock)
            {
                EnsureCircuitDevicesIndex();
                return _circuitDevicesByCircuitId!.TryGetValue(circuitId, out var devices)
                    ? devices
                    : new List<CircuitDevice>();
            }
        }

        /// <summary>
        /// Invalidates all secondary indexes.
        /// </summary>
        public void InvalidateSecondaryIndexes()
        {
            // Nothing is rebuilt here; each index is rebuilt by its Ensure method on the next
            // lookup that needs it.
            lock (_initLock)
            {
                _circuitsByOriginIndex = null;
                _circuitLimitsByCircuitId = null;
                _circuitDevicesByCircuitId = null;
                _assemblyConfigsByEntity = null;
            }
        }

        /// <summary>
        /// The unlocked null check lets an already built index return without taking the lock.
        /// </summary>
        private void EnsureCircuitsByOriginIndex()
        {
            // Early return if index already built
            if (_circuitsByOriginIndex != null)
                return;

            lock (_initLock)
            {
                // Double-check after acquiring lock
                if (_circuitsByOriginIndex != null)
                    return;

                _circuitsByOriginIndex = new Dictionary<(Guid DrawingId, string EntityHandle), List<Circuit>>();

                foreach (var circuitCached in Circuits.GetAll())
                {
                    var circuit = circuitCached.Entity;

                    // Circuits without a DrawingId or with an empty EntityHandle have no origin
                    // and are left out. Handles are compared with ordinary string equality, which
                    // is case-sensitive. Example: C1 and C2 from (D, h) and C3 from (D, H) give
                    // two keys, holding two circuits and one.
                    if (circuit.DrawingId.HasValue && !string.IsNullOrEmpty(circuit.EntityHandle))
                    {
                        var key = (circuit.DrawingId.Value, circuit.EntityHandle);
                        if (!_circuitsByOriginIndex.TryGetValue(key, out var list))
                        {
                            list = new List<Circuit>();
                            _circuitsByOriginIndex[key] = list;
                        }
                        list.Add(circuit);
                    }
                }

                _logger?.LogDebug("Built circuits by origin index with {OriginCount} unique origins", _circuitsByOriginIndex.Count);
            }
        }

        /// <summary>
        /// Builds the CircuitLimits secondary index if not already built.
        /// </summary>
        private void EnsureCircuitLimitsIndex()
        {
            if (_circuitLimitsByCircuitId != null)
                return;

            lock (_initLock)
            {
                if (_circuitLimitsByCircuitId != null)
                    return;

                // Every cached limit is grouped under its CircuitId. A circuit with no limits has
                // no key, so lookups for it fall back to an empty list.
                _circuitLimitsByCircuitId = new Dictionary<Guid, List<CircuitLimit>>();

                foreach (var limitCached in CircuitLimits.GetAll())
                {
                    var limit = limitCached.Entity;
                    if (!_circuitLimitsByCircuitId.TryGetValue(limit.CircuitId, out var list))
                    {
                        list = new List<CircuitLimit>();
                        _circuitLimitsByCircuitId[limit.CircuitId] = list;
                    }
                    list.Add(limit);
                }

                _logger?.LogDebug("Built CircuitLimits by CircuitId index with {CircuitCount} circuits",
                    _circuitLimitsByCircuitId.Count);
            }
        }

        /// <summary>
        /// Builds the CircuitDevices secondary index if not already built.
        /// </summary>
        private void EnsureCircuitDevicesIndex()
        {
            if (_circuitDevicesByCircuitId != null)
                return;

            lock (_initLock)
            {
                if (_circuitDevicesByCircuitId != null)
                    return;

                // Devices are grouped by CircuitId in the same way, one list per circuit that has
                // at least one cached device.
                _circuitDevicesByCircuitId = new Dictionary<Guid, List<CircuitDevice>>();

                foreach (var deviceCached in CircuitDevices.GetAll())
                {
                    var device = deviceCached.Entity;
                    if (!_circuitDevicesByCircuitId.TryGetValue(device.CircuitId, out var list))
                    {
                        list = new List<CircuitDevice>();
                        _circuitDevicesByCircuitId[device.CircuitId] = list;
                    }
                    list.Add(device);
                }

                _logger?.LogDebug("Built CircuitDevices by CircuitId index with {CircuitCount} circuits",
                    _circuitDevicesByCircuitId.Count);
            }
        }

        /// <summary>
        /// Gets assembly configurations by entity using the secondary index for O(1) lookup.
        /// </summary>
        /// <param name="drawingId">Drawing ID of the entity.</param>
        /// <param name="entityHandle">Entity handle of the device.</param>
        /// <returns>List of assembly configurations for the specified entity.</returns>
        public List<AssemblyConfiguration> GetAssemblyConfigurationsByEntity(Guid drawingId, string entityHandle)
        {
            lock (_initLock)
            {
                EnsureAssemblyConfigsByEntityIndex();
                // As with the other lookups, a hit shares the index's own list and a miss returns
                // a new empty one.
                return _assemblyConfigsByEntity!.TryGetValue((drawingId, entityHandle), out var configs)
                    ? configs
                    : new List<AssemblyConfiguration>();
            }
        }

        /// <summary>
        /// Resolves the effective device table for a device type: the sub-part device of the
        /// device type's AssemblyConfiguration when one is defined, otherwise the fallback device table.
        /// </summary>
        public DeviceTable? ResolveEffectiveDeviceTable(Guid? deviceTypeId, DeviceTable? fallbackDeviceTable)
        {
            // The chain runs from the device type to its AssemblyConfigurationId and on to the
            // configuration's SubPartDeviceId in the Devices cache. A missing type ID, an uncached
            // type or a type without a configuration all end in the fallback.
            var deviceType = deviceTypeId.HasValue ? DeviceTypes.Get(deviceTypeId.Value)?.Entity : null;
            return ResolveEffectiveDeviceTableForAssemblyConfig(deviceType?.AssemblyConfigurationId, fallbackDeviceTable);
        }

        /// <summary>
        /// Resolves the device whose identity should be reported for a placed device.
        /// </summary>
        public DeviceTable? ResolveIdentityDeviceTable(Guid? deviceTypeId, DeviceTable? placedDeviceTable)
        {
            // Passing a null fallback makes the result null when there is no sub-part, and
            // SubPartIsIdentity then returns the placed device.
            var subPartDevice = ResolveEffectiveDeviceTable(deviceTypeId, null);
            return SubPartIsIdentity(subPartDevice, placedDeviceTable);
        }

        /// <summary>
        /// Applies the configuration identity rule: the placed device is reported when the sub-part
        /// has a non-zero part type and the placed part is not excluded from reports; otherwise the sub-part.
        /// </summary>
        public static DeviceTable? SubPartIsIdentity(DeviceTable? subPart, DeviceTable? placed)
        {
            // Example: sub-part S with PartTypeId 2 and placed P with ExcludeFromReport null
            // returns P. The same S with PartTypeId null or 0 returns S, as does P with
            // ExcludeFromReport true. A null S returns P, and a null P or one sharing S's DeviceId
            // returns S.
            if (subPart == null)
            {
                return placed;
            }
            if (placed == null || subPart.DeviceId == placed.DeviceId)
            {
                return subPart;
            }
            if ((subPart.PartTypeId ?? 0) != 0 && !(placed.ExcludeFromReport ?? false))
            {
                return placed;
            }

            return subPart;
        }

        /// <summary>
        /// Whether a connection device type's passthrough should be followed in a circuit.
        /// When the connecting device carries an assembly configuration, the passthrough is
        /// followed only if that configuration belongs to the circuit being traversed.
        /// </summary>
        public bool PassthroughRoutesThrough(Guid? connectionDeviceTypeId, Guid? circuitAssemblyConfigurationId)
        {
            // Every unknown leads to following the passthrough: a circuit without a configuration,
            // a missing connection type ID, an uncached type or a type without a configuration all
            // return true. Example: type configuration A with circuit configuration A returns
            // true, and with B returns false.
            if (circuitAssemblyConfigurationId == null)
            {
                return true;
            }

            var deviceConfigurationId = connectionDeviceTypeId.HasValue
                ? DeviceTypes.Get(connectionDeviceTypeId.Value)?.Entity?.AssemblyConfigurationId
                : null;
            if (deviceConfigurationId == null)
            {
                return true;
            }

            return deviceConfigurationId.Value == circuitAssemblyConfigurationId.Value;
        }

        /// <summary>
        /// Resolves the effective device table for an assembly configuration ID.
        /// Returns the sub-part device when found, otherwise the fallback device table.
        /// </summary>
        /// <param name="assemblyConfigurationId">The assembly configuration ID.</param>
        /// <param name="fallbackDeviceTable">Fallback device table if not an assembly.</param>
        /// <returns>Effective device table (sub-part or fallback).</returns>
        public DeviceTable? ResolveEffectiveDeviceTableForAssemblyConfig(Guid? assemblyConfigurationId, DeviceTable? fallbackDeviceTable)
        {
            // Each missing link falls back instead of throwing: no ID, an uncached configuration,
            // or a SubPartDeviceId with no cached device all return fallbackDeviceTable.
            if (!assemblyConfigurationId.HasValue)
            {
                return fallbackDeviceTable;
            }

            var assemblyConfigGuid = assemblyConfigurationId.Value;
            var assediConfig = AssemblyConfigurations.Get(assemblyConfigGuid)?.Entity;
            if (assediConfig == null)
            {
                return fallbackDeviceTable;
            }

            // Get sub-part device from Devices cache; fallback if not found
            var subpartDevice = Devices.Get(assediConfig.SubPartDeviceId)?.Entity;
            return subpartDevice ?? fallbackDeviceTable;
        }

        /// <summary>
        /// Builds the AssemblyConfiguration by (DrawingId, EntityHandle) secondary index if not already built.
        /// </summary>
        private void EnsureAssemblyConfigsByEntityIndex()
        {
            // Early return if index already built
            if (_assemblyConfigsByEntity != null)
                return;

            lock (_initLock)
            {
                // Double-check after acquiring lock
                if (_assemblyConfigsByEntity != null)
                    return;

                _assemblyConfigsByEntity = new Dictionary<(Guid DrawingId, string EntityHandle), List<AssemblyConfiguration>>();

                foreach (var assediCached in AssemblyConfigurations.GetAll())
                {
                    var assedi = assediCached.Entity;

                    // Configurations without an entity handle are left out of the index, as
                    // HandleAssemblyConfigurationParentLabels also ignores them. Several
                    // configurations on one entity share that key's list.
                    if (!string.IsNullOrEmpty(assedi.EntityHandle))
                    {
                        var key = (assedi.DrawingId, assedi.EntityHandle);
                        if (!_assemblyConfigsByEntity.TryGetValue(key, out var list))
                        {
                            list = new List<AssemblyConfiguration>();
                            _assemblyConfigsByEntity[key] = list;
                        }
                        list.Add(assedi);
                    }
                }

                _logger?.LogDebug("Built AssemblyConfigurations by EntityHandle index with {EntityCount} unique entities",
                    _assemblyConfigsByEntity.Count);
            }
        }

        /// <summary>
        /// Clears all cached data and resets the cache.
        /// </summary>
        public void Reset()
        {
            // Reset does not touch the change tracker or the address sequencer; only
            // InitializeAsync replaces them.
            _logger?.LogInformation("Resetting cache...");

            // Clear secondary indexes first
            InvalidateSecondaryIndexes();

            // Clear all caches
            CircuitDevices.Clear();
            // The dependency graph is emptied together with the tables, so it stays empty until
            // InitializeAsync runs BuildDependencyGraph again with dependency tracking enabled.
            Dependencies.Clear();
            Circuits.Clear();
            Devices.Clear();
            Entities.Clear();
            CustomProperties.Clear();
            DeviceTypes.Clear();
            LimitTypes.Clear();
            Cables.Clear();
            Options.Clear();
            EntityProperties.Clear();
            CircuitLimits.Clear();
            LockedAddresses.Clear();
            AssemblyConfigurations.Clear();
            Manufacturers.Clear();
            Categories.Clear();
            ProductLines.Clear();
            BlockDefinitions.Clear();
            Conduits.Clear();
            Segments.Clear();
            PreviousSegments.Clear();
            SegmentCircuits.Clear();
            SegmentTypes.Clear();

            // Re-initialize label generators
            SetDeviceAddressLabels(new LabelGenerators.DeviceAddressLabelGenerator(this));
            SetWirePathLabels(new LabelGenerators.WirePathLabelGenerator(this, DeviceAddressLabels));
            SetDeviceLabels(new LabelGenerators.DeviceLabelProvider(this, DeviceAddressLabels, WirePathLabels));
            SetDeviceValidation(new LabelGenerators.DeviceValidationProvider(this));
            SetPanelNode(new LabelGenerators.PanelNodeGenerator(this, DeviceAddressLabels));
            SetWireFillCalc(new LabelGenerators.WireFillCalculator(this));
            SetSegmentLabels(new LabelGenerators.SegmentLabelGenerator(this, WireFillCalc, WirePathLabels));
            SetConduitIdGen(new LabelGenerators.ConduitIdGenerator(this, SegmentLabels));
            SetCircuitDeviceData(new CircuitCalculations.CircuitDeviceDataProvider(this));
            SetCircuitSummary(new CircuitCalculations.CircuitSummaryProvider(this, CircuitDeviceData));
            SetCircuitHierarchy(new CircuitCalculations.CircuitHierarchyBuilder(this, CircuitSummary));

            // From here the cache reports itself uninitialized, and RefreshMasterData and
            // ReloadLockedAddresses refuse to run until InitializeAsync completes again.
            IsInitialized = false;

            _logger?.LogInformation("Cache reset completed");
        }

        /// <summary>
        /// Refreshes master data cache (LimitType, Cable) from database
        /// and invalidates the dependent cached entities.
        /// </summary>
        public void RefreshMasterData(DbContext dbContext)
        {
            // Unlike InitializeAsync, an uninitialized cache or a context of the wrong type is
            // only logged, and the method returns without changing anything.
            if (!IsInitialized)
            {
                _logger?.LogWarning("Cannot refresh master data: cache not initialized");
                return;
            }

            _logger?.LogInformation("Refreshing master data cache (LimitType, Cable)...");

            var context = dbContext as WorkingDbModel;
            if (context == null)
            {
                _logger?.LogError("Cannot refresh master data: DbContext is not WorkingDbModel");
                return;
            }

            // Clear and reload Cable
            Cables.Clear();
            // The reload runs synchronously. The Cables cache is empty from Clear until this loop
            // finishes, and the same holds for LimitTypes below.
            var cables = context.Cables.AsNoTracking().ToList();
            foreach (var cable in cables)
            {
                Cables.Add(cable.CableId, cable);
            }
            _logger?.LogDebug("Refreshed {Count} Cables", cables.Count);

            // Clear and reload LimitType
            LimitTypes.Clear();
            var limitTypes = context.LimitTypes.AsNoTracking().ToList();
            foreach (var limitType in limitTypes)
            {
                LimitTypes.Add(limitType.TypeId, limitType);
            }
            _logger?.LogDebug("Refreshed {Count} LimitTypes", limitTypes.Count);

            // Invalidate dependent entities
            foreach (var cachedCircuit in Circuits.GetAll())
            {
                cachedCircuit.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
            }

            foreach (var cachedDevice in CircuitDevices.GetAll())
            {
                cachedDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
                cachedDevice.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
            }

            foreach (var cachedSegment in Segments.GetAll())
            {
                cachedSegment.InvalidateCache("Cache.Entity.OnChangeDatabaseChanged.Modified");
            }

            _logger?.LogInformation("Master data cache refresh completed (dependent entities invalidated)");
        }

        /// <summary>
        /// Reloads LockedAddresses from the database.
        /// Clears existing LockedAddress cache and loads all records from the database.
        /// </summary>
        /// <param name="dbContext">The working database context.</param>
        public void ReloadLockedAddresses(WorkingDbModel dbContext)
        {
            // Requires a completed initialization; otherwise it logs and returns. The whole table
            // is replaced, so addresses no longer in the database disappear from the cache, and
            // nothing else is invalidated.
            if (!IsInitialized)
            {
                _logger?.LogWarning("Cannot reload LockedAddresses: cache not initialized");
                return;
            }

            // Clear existing LockedAddress cache
            LockedAddresses.Clear();

            // Load all LockedAddress entities from database
            var entities = dbContext.LockedAddresses.AsNoTracking().ToList();
            foreach (var entity in entities)
            {
                LockedAddresses.Add(entity.Guid, entity);
            }

            _logger?.LogDebug("Reloaded {Count} LockedAddresses from database", entities.Count);
        }

        /// <summary>
        /// Synchronous wrapper for initialization.
        /// </summary>
        public void Initialize(DbContext dbContext)
        {
            // Blocks the calling thread until InitializeAsync finishes. GetAwaiter().GetResult
            // rethrows the original exception, such as the ArgumentException for a wrong context,
            // rather than wrapping it in an AggregateException.
            InitializeAsync(dbContext).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Disposes the project cache system and all associated resources.
        /// </summary>
        public void Dispose()
        {
            // Only the change tracker is released; cached tables, indexes and pending handles stay
            // in memory, and later calls return at once.
            if (_disposed) return;

            _changeTracker?.Dispose();
            _disposed = true;

            _logger?.LogInformation("ProjectCache disposed");
        }

        #endregion
    }
}
