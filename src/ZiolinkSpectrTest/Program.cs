using System.Timers;

namespace DeviceClasses
{
    public enum SpectrStatus
    {
        Idle = 0,
        WaitingForTrigger = 1,
        TakingSpectrum = 2,
        WaitingForTemperature = 3,

        // errors
        PoweredOff = 8,
        SleepMode = 9,
        NotConnected = 10,
    }

    public enum SpectrIntensityUnits
    {
        Counts, CountsPerMs, Transmittance, Reflectance, Absorbance, Calibrated
    }
}
