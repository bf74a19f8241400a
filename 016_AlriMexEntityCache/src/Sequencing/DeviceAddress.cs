using System;

namespace AlriMex.EntityCache.Sequencing;

/// <summary>
/// Plain data holder with no validation, so nothing here enforces that Address is at most
/// AddressMax or that SubAddress and SubAddressMax are set together. The sequencing logic that
/// fills it owns those rules.
/// </summary>
public class DeviceAddress 
{
    /// <summary>
    /// An explicit parameterless constructor keeps object-initializer and serializer creation
    /// working if other constructors are added later.
    /// </summary>
    public DeviceAddress()
    {            
    }

    /// <summary>
    /// This is the id or primary key for the underlying circuit device/point record. Use it for lookup/association
    /// back to the parent record if needed
    /// </summary>
    public Guid CircuitDeviceId { get; set; }
     
    /// <summary>
    /// The id (primary key) of the parent circuit record
    /// </summary>
    public Guid CircuitId { get; set; }

    /// <summary>
    /// Assists in knowing what type of device this address is for.  This can arguably be determined by looking
    /// up the circuit device record and the type of device it belongs to.  Currently this is the circuit device's
    /// point type id (but could be something else such as model id or catalog number at a future date). It is also
    /// possible the ability to plug in custom addressing logic could take this from a guid to an enumerated type,
    /// whatever you want to call that in your context.
    /// </summary>
    public Guid TypeId { get; set; }
    
    /// <summary>
    /// Address is the current sequence offset address based on calculations performed by higher
    /// level business logic. For example addressing routine, if one was created called AddDevices, it
    /// may start with 1 as the actual address for the device and increment by 1 for each subsequent device
    /// added. Another addressing routine, such as NotificationAppliance would increment by 1 * actual multiplier
    /// with a default of 2.
    /// </summary>
    public int MasterSequence { get; set; }
    

    /// <summary>
    /// Address is the start of the address range reserved for the device.  In many cases it is the only address assigned
    /// but if more than one address is assigned then it is the start of the range.
    /// </summary>
    public int Address { get; set; }
    
    /// <summary>
    /// The last address in the address range reserved for the device. Normally this is the same as the address but if the
    /// device is assigned more than one address it will be 1 less than the address.
    /// </summary>
    public int AddressMax { get; set; }

    /// <summary>
    /// SubAddress is an optional subaddress for the device that is based off the <see cref="Address"/>
    /// Normally used for conventional zone and other device types need for that need an additional address mapping to 
    /// called out the <see cref="Address"/> OR to specify the device protocol/element, where Address is the line and subaddress is
    /// the node address or protocol element. For example 1-1. In a conventional zone, it may be the sub address on
    /// a dual zone module.
    /// </summary>
    public int? SubAddress { get; set; }
    
    /// <summary>
    /// SubAddressMax is the last address in the sub address range reserved for the device based on the <see cref="Address"/>. Normally, 
    /// this is the same as the <see cref="SubAddress"/> but if extended addressing is used for the device, it is 1 less.
    /// </summary>        
    public int? SubAddressMax { get; set; }
}
