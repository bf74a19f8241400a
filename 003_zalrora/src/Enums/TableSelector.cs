/*
 * Names twelve tables and views by number, zero to eleven; the Dyn and Vw entries each come as a
 * circuit and a circuit-device pair.
 */
namespace zalrora.Enums;

public enum TableSelector
{
    DynCircuit = 0,
    DynCircuitDevice = 1,
    VwCircuitData = 2,
    VwCircuitDeviceData = 3,
    CircuitDevices = 4,
    Entities = 5,
    Devices = 6,
    EntityProperties = 7,
    Manufacturer = 8,
    ProductLine = 9,
    Category = 10,
    DefaultBlockDefinitions = 11,
}
