/*
 * Walks through the entity cache's lifecycle against a SQL Server working database, writing
 * progress to the console. ConfigureServices builds the service provider, and OpenProjectAsync
 * resolves the cache provider from it, then loads and validates the cache. The example methods
 * then read entities and labels through both fields, and they throw InvalidOperationException when
 * the steps they need have not run. CloseProject disposes the cache provider and clears its field,
 * so those methods fail again until OpenProjectAsync is called once more.
 * FullLifecycleExampleAsync runs configure, open, statistics and close in order, and prints any
 * exception instead of rethrowing it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Extensions;
using AlriMex.EntityCache.LabelGenerators;
using AlriMex.EntityCache.Diagnostics;

namespace CircuitTools
{
    /// <summary>
    /// 实体缓存集成示例 - 主项目启动代码
    /// </summary>
    public class Startup_CacheIntegrationExample
    {
        /// <summary>
        /// Set by ConfigureServices; both the cache provider and the label generators are resolved
        /// from it.
        /// </summary>
        private IServiceProvider? _serviceProvider;
        /// <summary>
        /// Assigned in OpenProjectAsync and reset to null by CloseProject; a null value is what the
        /// guards in the other methods treat as "no cache loaded".
        /// </summary>
        private ICacheProvider? _cacheProvider;

        /// <summary>
        /// 步骤 1: 配置服务 (在应用程序启动时调用)
        /// </summary>
        public void ConfigureServices()
        {
            // Only the entity cache is registered here; the label generators resolved later must
            // come from AddAlriMexEntityCache, or GetRequiredService throws.
            var services = new ServiceCollection();

            // 添加实体缓存服务
            services.AddAlriMexEntityCache(configureOptions: null);

            // 构建服务提供者
            _serviceProvider = services.BuildServiceProvider();
            Console.WriteLine("✓ 服务已配置");
        }

        /// <summary>
        /// 步骤 2: 打开工程并初始化缓存
        /// </summary>
        public async Task OpenProjectAsync(string connectionString)
        {
            // The cache provider is resolved from _serviceProvider, so ConfigureServices must have
            // run first.
            if (_serviceProvider == null)
                throw new InvalidOperationException("请先调用 ConfigureServices()");

            // Any failure below is printed and then rethrown unchanged, so callers still receive
            // the original exception.
            try
            {
                // 创建数据库上下文（或使用 ArchModel）                
                var archModel  = new WorkingDbModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlServer(connectionString).Options);

                // 获取缓存提供者
                _cacheProvider = _serviceProvider.GetRequiredService<ICacheProvider>();

                // 异步初始化缓存（首次加载所有数据到缓存）
                Console.WriteLine("\n正在初始化缓存...");
                // The provider field is assigned before this call, so it stays set even when
                // InitializeAsync throws.
                await _cacheProvider.InitializeAsync(archModel);

                // 显示初始化结果
                var stats = _cacheProvider.GetStatistics();
                // Uptime is read right after initialization, so it is printed as the load time; N0
                // groups digits (12345 prints as 12,345 under an English culture).
                Console.WriteLine($"✓ 缓存初始化完成: 共 {stats.TotalEntities:N0} 个实体, 耗时 {stats.Uptime.TotalSeconds:F2} 秒");
                Console.WriteLine($"  预计内存占用: {stats.ApproximateMemoryUsageMB:F2} MB");

                // 校验缓存
                var validation = _cacheProvider.Validate();
                // A failed validation is only reported; the method still completes normally and
                // the cache stays in use.
                if (!validation.IsValid)
                {
                    Console.WriteLine("✗ 缓存校验失败:");
                    foreach (var error in validation.Errors)
                    {
                        Console.WriteLine("    - " + error);
                    }
                }
                else
                {
                    Console.WriteLine("✓ 缓存校验通过");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\n✗ 初始化失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 示例 C: 使用标签生成器生成设备地址和线路标签
        /// </summary>
        public void GenerateDeviceLabelsExample(Guid circuitId)
        {
            // Both the service provider and a loaded cache are needed, because labels come from
            // generators and circuits and devices come from the cache.
            if (_serviceProvider == null || _cacheProvider == null)
                throw new InvalidOperationException("请先调用 ConfigureServices() 和 OpenProjectAsync()");

            // 获取标签生成器
            var deviceLabelGen = _serviceProvider.GetRequiredService<IDeviceAddressLabelGenerator>();
            var wirePathLabelGen = _serviceProvider.GetRequiredService<IWirePathLabelGenerator>();

            // 从缓存获取 Circuit
            var circuit = _cacheProvider.GetCache<Circuit, Guid>().Get(circuitId);
            // A missing circuit is reported and the method returns instead of throwing.
            if (circuit == null)
            {
                Console.WriteLine($"\n✗ 未找到回路 {circuitId}");
                return;
            }

            // 获取回路上的所有设备（按顺序排序）
            var devices = _cacheProvider.GetCache<CircuitDevice, Guid>().GetAll()
                .Where(d => d.Entity.CircuitId == circuitId)
                .OrderBy(d => d.Entity.BranchNo ?? int.MaxValue)
                .ToList();

            Console.WriteLine($"\n回路 {circuit.Entity.CircuitName}");
            Console.WriteLine(new string('=', 80));

            // Every cached CircuitDevice is scanned and then ordered by BranchNo, and a missing
            // BranchNo sorts last as int.MaxValue (branches 2, null, 1 are listed as 1, 2, null).
            foreach (var deviceCached in devices)
            {
                var deviceId = deviceCached.Entity.CircuitDeviceId;

                // 生成设备地址标签
                var addressLabel = deviceLabelGen.GenerateDeviceAddressLabel(deviceId);

                // 生成线路标签
                var fromLabel = wirePathLabelGen.GenerateWireLabelFromPrevious(deviceId);
                // Each device gets two wire labels: one for the link from the previous device and
                // one for the link to the next. Both generators take only the device id.
                var toLabel = wirePathLabelGen.GenerateWireLabelToNext(deviceId);

                Console.WriteLine($"设备地址: {addressLabel}");
                Console.WriteLine($"  来自: {fromLabel}");
                Console.WriteLine($"  去往: {toLabel}");
                // Prints the cached entry's dirty flag next to its labels.
                Console.WriteLine($"  缓存状态: {deviceCached.IsDirty}");
                Console.WriteLine();
            }
        }

        /// <summary>
        /// 示例 B: 修改设备并检查脏标记
        /// </summary>
        public async Task UpdateDeviceAndObserveDirtyTrackingAsync(WorkingDbModel dbContext, Guid circuitDeviceId, int newBranchNo)
        {
            // Both fields must be set, because the label generator and the device cache are read
            // below.
            if (_serviceProvider == null || _cacheProvider == null)
                throw new InvalidOperationException("请先调用 ConfigureServices()");

            // 获取标签生成器
            var deviceLabelGen = _serviceProvider.GetRequiredService<IDeviceAddressLabelGenerator>();

            // 修改设备前的标签
            var labelBefore = deviceLabelGen.GenerateDeviceAddressLabel(circuitDeviceId);
            // This label is produced before any edit so that it can be compared with the one
            // printed at the end.
            Console.WriteLine($"修改前标签: {labelBefore}");

            // 修改前缓存中的脏标记
            var cache = _cacheProvider.GetCache<CircuitDevice, Guid>();
            // Get can return null, so the flag below reads through ?. and prints empty when no
            // entry exists.
            var cachedEntity = cache.Get(circuitDeviceId);
            Console.WriteLine($"修改前缓存是否标记为脏: {cachedEntity?.IsDirty}");

            // 修改数据库（这将自动触发缓存更新）
            var device = dbContext.CircuitDevices.Find(circuitDeviceId);
            // If the database has no such device, the method returns without saving, after
            // printing only the "before" values.
            if (device == null)
                return;

            // The save persists the new BranchNo, and the entry is then fetched again so the
            // printed flag reflects whatever the save changed in the cache.
            device.BranchNo = newBranchNo;
            await dbContext.SaveChangesAsync();

            // 检查缓存中的脏标记
            cachedEntity = cache.Get(circuitDeviceId);

            Console.WriteLine($"缓存是否标记为脏: {cachedEntity?.IsDirty}");
            // A null entry or null DirtyReasons joins an empty set, which prints an empty reason
            // list.
            Console.WriteLine($"脏原因: {string.Join(", ", cachedEntity?.DirtyReasons ?? new HashSet<string>())}");

            // 标签可能还是旧的（因为标签生成器使用缓存）
            var labelAfter = deviceLabelGen.GenerateDeviceAddressLabel(circuitDeviceId);
            // This is generated from the cache, so it is printed for comparison with labelBefore.
            Console.WriteLine($"修改后标签: {labelAfter}");
        }

        /// <summary>
        /// 示例 D: 显示缓存统计信息
        /// </summary>
        public void ShowCacheStatistics()
        {
            // This covers both a cache that was never opened and one already closed by
            // CloseProject.
            if (_cacheProvider == null)
            {
                Console.WriteLine("\n✗ 缓存未初始化");
                return;
            }

            var stats = _cacheProvider.GetStatistics();

            Console.WriteLine("\n========================================");
            Console.WriteLine("📊 缓存统计信息");
            Console.WriteLine("========================================");
            // The ,10 alignment right-pads each number into a 10-character column so the values
            // line up.
            Console.WriteLine($"总缓存实体数: {stats.TotalEntities,10:N0}               (脏实体不要紧缓存会自动刷新)");
            Console.WriteLine($"脏实体数: {stats.DirtyEntities,10:N0}               (脏实体不要紧缓存会自动刷新)");
            Console.WriteLine($"缓存命中率: {stats.HitRate,10:F2}   (缓存命中多，说明此功能可用)");
            Console.WriteLine($"预计内存占用: {stats.ApproximateMemoryUsageMB,10:F2} MB");
            Console.WriteLine($"运行时间: {stats.Uptime.TotalMinutes,10:F2} 分钟");

            // 显示脏实体详情
            Console.WriteLine("\n脏实体列表:");
            // The list is built once so that Count and Take work on the same items; each item is
            // an (entity type, key) pair.
            var dirtyEntities = _cacheProvider.GetAllDirty().ToList();
            // When nothing is dirty, only the heading above is printed.
            if (dirtyEntities.Any())
            {
                Console.WriteLine($"  共 {dirtyEntities.Count} 个脏实体:");
                // At most 10 entries are shown; with 13 dirty entities, 10 lines print and the
                // line below reports 3 more.
                foreach (var (entityType, key) in dirtyEntities.Take(10))
                {
                    Console.WriteLine($"    - {entityType.Name}: {key}");
                }
                if (dirtyEntities.Count > 10)
                {
                    Console.WriteLine($"    ... 还有 {dirtyEntities.Count - 10} 个");
                }
            }
        }

        /// <summary>
        /// 关闭工程时清理缓存
        /// </summary>
        public void CloseProject()
        {
            if (_cacheProvider != null)
            {
                Console.WriteLine("\n正在关闭并清理缓存...");
                // Clearing the field after Dispose makes a repeated CloseProject do nothing and
                // makes the other methods' guards treat the cache as gone.
                _cacheProvider.Dispose();
                _cacheProvider = null;
                Console.WriteLine("✓ 缓存已清理");
            }
        }

        /// <summary>
        /// 完整的生命周期示例
        /// </summary>
        public async Task FullLifecycleExampleAsync()
        {
            try
            {
                // 1. 配置服务
                Console.WriteLine("===== 步骤 1: 配置服务 =====");
                // The steps must run in this order, because each later step checks for state that
                // the earlier ones set.
                ConfigureServices();

                // 2. 打开工程，初始化缓存
                Console.WriteLine("\n===== 步骤 2: 打开工程 =====");
                // OpenProjectAsync loads the cache from the database this string names.
                await OpenProjectAsync("Server=localhost;Database=FireCAD;Trusted_Connection=true;");

                // 3. 显示缓存统计
                Console.WriteLine("\n（步骤 3、4 需要实际数据，已跳过）");
                // Steps 3 and 4 are skipped, as the message above says, so the numbering jumps
                // from 2 to 5.
                Console.WriteLine("\n===== 步骤 5: 显示缓存统计 =====");
                ShowCacheStatistics();

                // 4. 关闭工程
                Console.WriteLine("\n===== 步骤 6: 关闭工程 =====");
                CloseProject();

            }
            catch (Exception ex)
            {
                // An exception, including one rethrown by OpenProjectAsync, stops the remaining
                // steps, so CloseProject is skipped if opening fails.
                Console.WriteLine($"\n✗ 示例运行出错: {ex.Message}");
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
}
