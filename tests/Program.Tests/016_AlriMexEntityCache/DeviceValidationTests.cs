/*
 * Runs the cache's device validation on cache tables filled by hand, with preloading and change
 * tracking off, so only the rows the test adds exist. One test checks that device types are
 * matched by drawing as well as by handle. The other checks that a device with more device types
 * than circuit devices is reported as having an unconnected one, both by the single lookup and by
 * the drawing-wide lookup.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using Xunit;

namespace Program.Tests.EntityCache;

public class DeviceValidationTests
{
    [Fact]
    public void A_symbol_counts_only_the_device_types_of_its_own_drawing()
    {
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration
        {
            PreloadAllEntities = false, EnableChangeTracking = false
        }));
        Guid thisDrawing = Guid.NewGuid(), otherDrawing = Guid.NewGuid();
        // This row has the same handle as the lookup but a different drawing, so it must not count
        // toward the symbol.
        var other = new DeviceType { DeviceTypeId = Guid.NewGuid(), DeviceId = Guid.NewGuid(), DrawingId = otherDrawing, EntityHandle = "1F" };
        cache.DeviceTypes.Add(other.DeviceTypeId, other);

        var validation = cache.DeviceValidation!.GetDeviceValidation(thisDrawing, "1F");

        Assert.True(validation.DynHasNoAssignedDeviceTypes);
    }

    [Fact]
    public void A_device_with_two_inputs_and_one_circuit_device_has_an_open_input()
    {
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration
        {
            PreloadAllEntities = false, EnableChangeTracking = false
        }));
        Guid drawing = Guid.NewGuid(), deviceId = Guid.NewGuid();
        cache.Devices.Add(deviceId, new DeviceTable { DeviceId = deviceId });
        cache.Entities.Add((drawing, "1F"), new EntitiesTable { DrawingId = drawing, EntityHandle = "1F", DeviceId = deviceId });
        // Two device types belong to one device. Only inputs[0] is linked by a circuit device,
        // which leaves inputs[1] open.
        var inputs = new[] { Guid.NewGuid(), Guid.NewGuid() };
        foreach (var id in inputs)
        {
            cache.DeviceTypes.Add(id, new DeviceType { DeviceTypeId = id, DeviceId = deviceId, DrawingId = drawing, EntityHandle = "1F" });
        }
        var connected = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), DrawingId = drawing, EntityHandle = "1F", DeviceTypeId = inputs[0] };
        cache.CircuitDevices.Add(connected.CircuitDeviceId, connected);

        Assert.True(cache.DeviceValidation!.GetDeviceValidation(drawing, "1F").DynHasUnconnectedDeviceTypes);
        // The drawing has only one entity row, so the drawing-wide lookup must return exactly one
        // validation.
        Assert.True(cache.DeviceValidation.GetAllDeviceValidations(drawing).Single().DynHasUnconnectedDeviceTypes);
    }
}
