namespace DeviceClasses
{
    /// <summary>
    /// Base class of the spectrometer device classes
    /// </summary>
    public abstract class Spectrometer : IThermometer
    {
        #region connection

        /// <summary>
        /// open a connection to the device, required before any operations can be performed
        /// </summary>
        public abstract void Open();

        /// <summary>
        /// close connection to device
        /// </summary>
        public abstract void Close();

        public abstract bool IsOpen { get; }

        #endregion

        #region device information

        public abstract string DevicePath { get; }

        public abstract string DeviceName { get; }

        public abstract string Manufacturer { get; }

        public abstract string SerialNumber { get; }

        // IThermometer.ActualTemperature
        public abstract float ActualTemperature { get; }

        public abstract int PixelCount { get; }

        /// <summary>
        /// wavelength of each pixel in nm
        /// </summary>
        public abstract float[] Wavelengths { get; }

        #endregion

        #region exposure

        /// <summary>
        /// exposure time in s
        /// </summary>
        public abstract float ExposureTime { get; set; }

        public abstract float MinExposureTime { get; }

        public abstract float MaxExposureTime { get; }

        /// <summary>
        /// number of exposures averaged into one spectrum
        /// </summary>
        public abstract int Averaging { get; set; }

        public abstract int MaxAveraging { get; }

        #endregion

        #region measurement

        /// <summary>
        /// start taking NumSpectra spectra
        /// </summary>
        public abstract void StartExposure(int NumSpectra);

        public abstract void CancelExposure();

        /// <summary>
        /// device status and number of spectra ready to be read
        /// </summary>
        public abstract SpectrStatus GetStatus(out int AvailableSpectra);

        /// <summary>
        /// read the next available spectrum with its header
        /// </summary>
        public abstract SpectrumData GetSpectrumData();

        /// <summary>
        /// read the values of the next available spectrum
        /// </summary>
        public abstract float[] GetSpectrum();

        #endregion
    }
}
