using System;

namespace DeviceClasses
{
    /// <summary>
    /// Spectrum values with the settings and conditions of their measurement
    /// </summary>
    public class SpectrumData
    {
        /// <summary>
        /// processing steps applied to the values
        /// </summary>
        [Flags]
        public enum ProcessingValues
        {
            None = 0,
            DarkSubtracted = 1,
            ReferenceApplied = 2,
            SensitivityCalApplied = 4,
        }

        public float[] Values { get; set; }

        public int PixelCount => Values.Length;

        /// <summary>
        /// exposure time in s
        /// </summary>
        public float ExposureTime { get; set; }

        public int Averaging { get; set; }

        /// <summary>
        /// highest signal relative to the sensor's saturation
        /// </summary>
        public float LoadLevel { get; set; }

        /// <summary>
        /// sensor temperature in °C
        /// </summary>
        public float SensorTemperature { get; set; }

        public int ExposureSettings { get; set; }

        public ProcessingValues AppliedProcessing { get; set; }

        public float DarkAvg { get; set; }

        public float ReadoutNoise { get; set; }

        public string Name { get; set; }

        public string IntensityUnit { get; set; }

        public string Sample { get; set; }

        public DateTime TimeStamp { get; set; }
    }
}
