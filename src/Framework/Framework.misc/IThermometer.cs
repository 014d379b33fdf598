namespace DeviceClasses
{
    /// <summary>
    /// interface to request temperature readout from a device driver
    /// </summary>
    public interface IThermometer
    {
        /// <summary>
        /// temperature near sensor/target in °C
        /// </summary>
        float ActualTemperature { get; }
    }
}
