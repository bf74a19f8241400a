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
        var other = new DeviceType { DeviceTypeId = Guid.NewGuid(), DeviceId = Guid.NewGuid(), DrawingId = otherDrawing, EntityHandle = "1F" };
        cache.DeviceTypes.Add(other.DeviceTypeId, other);

        var validation = cache.DeviceValidation!.GetDeviceValidation(thisDrawing, "1F");

        Assert.True(validation.DynHasNoAssignedDeviceTypes);
    }
}
