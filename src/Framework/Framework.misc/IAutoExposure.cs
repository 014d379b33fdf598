namespace DeviceClasses
{
    /// <summary>
    /// interface to control exposure parameters `Averaging` and `ExposureTime` automatically during measurement
    /// </summary>
    public interface IAutoExposure
    {
        bool AutoExposure { get; set; }

        /// <summary>
        /// In seconds; ZioLinkSpectrometer raises values below the device minimum before sending
        /// them.
        /// </summary>
        float AutoExposureTime { get; set; }
    }

    public interface ICalibrationSpectra
    {
        bool SubtractDark { get; set; }

        SpectrIntensityUnits IntensityUnit { get; set; }
        void TakeDarkSpectrum();
        void TakeReferenceSpectrum();
    }
}
