/*
 * Declares the USB descriptor strings a connection object must expose.
 */
namespace DeviceClasses
{
    public interface IUsbInterface
    {
        string Product { get; }

        string Manufacturer { get; }

        string SerialNumber { get; }
    }
}
