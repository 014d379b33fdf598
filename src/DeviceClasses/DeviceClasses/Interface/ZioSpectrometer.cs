/*
 * Controls a USB spectrometer through a command-and-reply protocol. Each operation packs a 16-bit
 * command code and optional little-endian parameters into a message. SendReceiveMessage writes
 * that message to the port, reads the reply into the shared replyBuffer and turns error codes into
 * exceptions. Open must run before any device command: it resets the device and caches the
 * firmware version, pixel count, wavelengths and settings that most getters later return without
 * asking the device. Setters write to the device first and update the cache only if that write
 * succeeds. Bulk replies such as spectra stay in replyBuffer only until the next command
 * overwrites it, so they are decoded or copied out straight away.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace DeviceClasses
{
    /// <summary>
    /// Device class for Zio-Link spectrometers.
    /// </summary>
    public class ZioLinkSpectrometer : Spectrometer, IZioLinkProtocol, IAutoExposure, ICalibrationSpectra
    {
        #region static

        /// <summary>
        /// Interface GUID passed to WinUsbInterface.FindInterfaces to list candidate device paths.
        /// </summary>
        private static Guid DeviceInterfaceGuid = new Guid("{34EC51E0-5052-462B-A5A7-5DC0AF784A71}");

        private enum DeviceType
        {
            Unknown = -1, Default = 0
        }

        // for other PIDs, create additional classes and check PID in FindDevices to return an object of right class
        private int[] devPID = [0x200];

        /// <summary>
        /// Returns array with Zio-Link spectrometers of this driver that are currently connected
        /// </summary>
        public static ZioLinkSpectrometer[] FindDevices()
        {
            List<ZioLinkSpectrometer> spectrometers = [];

            // Paths are then filtered by prefix. An interface whose path does not match is never
            // opened.
            string[] devicePaths = WinUsbInterface.FindInterfaces(DeviceInterfaceGuid);

            // This single try covers the whole loop, so an exception for one path ends the scan.
            // Devices already added are still returned.
            try
            {
                // StartsWith is case-sensitive here. Any path with the vendor prefix and "pid_01"
                // qualifies, for example pid_0101 or pid_0102, but pid_0103 is rejected.
                foreach (string path in devicePaths)
                {
                    // Zio-Link spectrometers have PID 0x0101, but versions without aux interface have PID 0x0103 to be ignored
                    if (path.StartsWith(@"\\?\usb#vid_354f&pid_01") && !path.StartsWith(@"\\?\usb#vid_354f&pid_0103"))
                    {
                        // Construction only reads the descriptor strings; it does not open the
                        // connection.
                        ZioLinkSpectrometer spectrom = new(path);

                        if (spectrom.IsAvailable)
                            spectrometers.Add(spectrom);
                    }
                }
            }
            catch (Exception) { } // unexpected exception for available device is ignored

            return spectrometers.ToArray();
        }

        #endregion

        /// <summary>
        /// Reference day for the device clock. Dates are whole days after this day, so the next day
        /// is 1. Times are tenths of a millisecond since local midnight.
        /// </summary>
        private DateTime date0 = new DateTime(1970, 1, 1);

        // Firmware version limits for commands (not updated with each released firmware version)
        private Version minFirmwareDateTime = new Version(4, 0, 7, 1);
        private Version minFirmwareCalibrSpectra = new Version(4, 1, 3, 0);
        private Version minFirmwareNewTriggering = new Version(4, 1, 7, 0);

        /// <summary>
        /// Besides gating sensor gain, this version decides whether calibration-spectrum indices
        /// are remapped for older firmware.
        /// </summary>
        protected Version minFirmwareSensorGain = new Version(4, 2, 7, 0);
        private Version minFirmwareEvalSpectrum0 = new Version(4, 3, 1, 2);

        /// <summary>
        /// Related commands share a pattern: 0x10xx reads a parameter, 0x11xx sets it, 0x12xx gives
        /// its minimum and 0x13xx its maximum, as with exposure time 0x1000/0x1100/0x1200/0x1300.
        /// </summary>
        protected enum Cmd : int
        {
            Reset = 0x0000,
            StandBy = 0x0001,

            StartExposure = 0x0004,
            CancelExposure = 0x0005,

            GetExposureTime = 0x1000,
            SetExposureTime = 0x1100,
            GetMinExposureTime = 0x1200,
            GetMaxExposureTime = 0x1300,
            GetAveraging = 0x1001,
            SetAveraging = 0x1101,
            GetMaxAveraging = 0x1301,
            GetSensorGain = 0x100D,
            SetSensorGain = 0x110D,
            GetMaxSensorGain = 0x130D,

            GetDeviceID = 0x2000,
            GetSerialNumber = 0x2001,
            GetManufacturer = 0x2002,
            GetModelName = 0x2003,
            GetHardwareVersion = 0x2004,
            GetSoftwareVersion = 0x2005,
            GetPixelCount = 0x2007,

            GetStatus = 0x3000,
            GetTemperature = 0x3001,

            GetSysTick = 0x3003,

            GetSpectrum = 0x4000,
            GetWavelengths = 0x4001,
            GetWavelengthCoefficients = 0x4005,

            GetUserData = 0x4003,
            SetUserData = 0x4103,

            GetTriggerInConfiguration = 0x1004,
            SetTriggerInConfiguration = 0x1104,
            GetTriggerInDelay = 0x1005,
            SetTriggerInDelay = 0x1105,
            MinTriggerInDelay = 0x1205,
            MaxTriggerInDelay = 0x1305,

            GetTriggerInEnable = 0x1006,
            SetTriggerInEnable = 0x1106,

            GetTurnOffLeds = 0x1008,
            SetTurnOffLeds = 0x1108,
        }

        /// <summary>
        /// A separate enum, so its values may repeat Cmd values; GetDateTime and
        /// GetWavelengthCoefficients are both 0x4005. GetWavelengthCoeff0 and
        /// GetOffsetSpectrum/SetOffsetSpectrum serve as base codes: an index is added to them.
        /// </summary>
        protected enum Cmd2 : int
        {
            TakeDarkSpectrum = 0x06,
            TakeReferenceSpectrum = 0x07,
            RestoreFactoryDarkSpectrum = 0x08,
            RestoreFactorySensitivityCal = 0x09,

            GetAutoExposureTime = 0x100A,
            SetAutoExposureTime = 0x110A,
            GetMinAutoExposureTime = 0x120A,
            GetAutoExposureEnable = 0x1009,
            SetAutoExposureEnable = 0x1109,
            GetSubtractDark = 0x100E,
            SetSubtractDark = 0x110E,
            GetIntensityUnit = 0x100F,
            SetIntensityUnit = 0x110F,

            GetWavelengthCoeff0 = 0x201C,

            GetUserDataMaxSize = 0x2014,

            GetSupplyVoltage = 0x3008,

            EnterBootloader = 0xFF,

            GetDateTime = 0x4005,
            SetDateTime = 0x4105,

            GetOffsetSpectrum = 0x4006,
            SetOffsetSpectrum = 0x4106,

            GetAuxVoltageEnable = 0x1002,
            SetAuxVoltageEnable = 0x1102,
        }

        /// <summary>
        /// Member order is part of the protocol. The index is added to
        /// GetOffsetSpectrum/SetOffsetSpectrum, members up to FactorySensCal (0–4) require a
        /// passcode when written, and the remapping for older firmware relies on DarkSpectrum (5)
        /// minus FactoryDark (3) being 2.
        /// </summary>
        public enum CalibrSpectra
        {
            OffsetSpectrum_LowGain, OffsetSpectrum_HighGain, PRNUSpectrum, FactoryDark, FactorySensCal,
            DarkSpectrum, SensitivityCal, RefSpectrum, ReflectionStandard, EvalSpectrum0
        }

        /// <summary>
        /// Byte size of the Name field in SpectrumHeader, including the terminating zero written by
        /// ConvertSpectrumToDevice.
        /// </summary>
        private const int SpectrumHeaderNameMaxLength = 24;

        // fixed-size part of spectrum data (64 bytes)
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SpectrumHeader
        {
            /// <summary>
            /// The fields add up to 64 bytes with Pack = 1: 16 bytes of uints, 8 of floats, 2 of
            /// PixelCount, 6 of small fields, 24 of Name and 8 of floats. In a device reply the
            /// header follows the 4-byte reply code, so Name starts at buffer offset 36 and pixel
            /// data at offset 68.
            /// </summary>
            public uint ExposureTime;
            public uint Averaging;
            public uint Time;
            public uint Date;

            public float LoadLevel;
            public float SensorTemperature;
            public ushort PixelCount;

            public byte DataFormat;
            public byte VersionNumber;
            public ushort ExposureSettings;
            public ushort AppliedProcessing;

            /// <summary>
            /// ByValTStr marshals Name as a fixed 24-byte inline field rather than as a pointer,
            /// which keeps the struct at exactly 64 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SpectrumHeaderNameMaxLength)]
            public string Name;

            public float DarkAvg;
            public float ReadoutNoise;
        }

        /// <summary>
        /// All traffic goes through this port via SendReceiveMessage. The constructor always
        /// assigns a WinUsbInterface.
        /// </summary>
        protected CommunicationInterface port;

        /// <summary>
        /// Single receive buffer shared by every command. Its length is the most that one read
        /// accepts. Calls must not overlap, because each reply overwrites the previous one.
        /// </summary>
        protected byte[] replyBuffer = new byte[16492];

        /// <summary>
        /// Indexed by the low byte of a category-11 reply code; index 0 has no message.
        /// </summary>
        private string[] ProcErrMessages = ["", "Pixel count mismatch", "Dark spectrum missing", "Reference spectrum missing", "Sensitivity calibration missing"];

        protected int pixelCount;

        protected float[] wavelengths;

        protected Version softwareVersion;

        protected bool autoExposure;
        protected float autoExposureTime = 0.2f;
        private float minAutoExposureTime;

        protected float exposureTime;
        protected float minExposureTime;
        protected float maxExposureTime;

        protected int averaging = 1;
        protected int maxAveraging = 1;

        protected int sensorGain;
        protected int maxSensorGain;

        protected bool subtractDark;
        protected SpectrIntensityUnits intensityUnit;

        public enum TriggerModes { FreeRunningTriggerEnd, FreeRunningTriggerStart, HardwareTrigger }
        public enum TriggerEdges { RisingEdge, FallingEdge }
        protected int triggerInConf;

        private string deviceName = "";
        private string manufacturer = "";
        private string serialNumber = "";

        #region constructor

        /// <summary>
        /// ZioLinkSpectrometer object for a USB-connected device
        /// </summary>
        /// <param name="devicePath">system-specific device path, e.g. Hardwareinfo[^].DevicePath</param>
        public ZioLinkSpectrometer(string devicePath)
        {
            // The descriptor strings are cached here, so DeviceName, Manufacturer and SerialNumber
            // work before Open, as the device listing in the test program relies on.
            port = new WinUsbInterface(devicePath);

            // read IUsbInterface properties from device
            IsAvailable = (port as WinUsbInterface).IsAvailable;
            manufacturer = (port as WinUsbInterface).Manufacturer;
            deviceName = (port as WinUsbInterface).Product;
            serialNumber = (port as WinUsbInterface).SerialNumber;
        }

        #endregion

        /// <summary>
        /// indicates if the driver is available for the currently connected device
        /// </summary>
        public bool IsAvailable { get; }

        /// <summary>
        /// open a connection to the device, required before any operations can be performed
        /// </summary>
        public override void Open()
        {
            // Reopening goes through Close first, which also sends StandBy to the device.
            if (IsOpen)
                Close();

            port.Open();

            try
            {
                Write((int)Cmd.Reset);  // make sure device state is powered up and measurement aborted

                // Read first, because the sensor-gain branch below and UpdateTimeInDevice both
                // compare against it.
                softwareVersion = ReadVersion((int)Cmd.GetSoftwareVersion);
                pixelCount = ReadInt((int)Cmd.GetPixelCount);

                // The wavelength of pixel i is the cubic c0 + c1·i + c2·i² + c3·i³, written in
                // Horner form. The coefficients come from four consecutive commands starting at
                // GetWavelengthCoeff0. For example, c = 300, 0.5, 0, 0 gives pixel 10 a wavelength
                // of 305.
                int wavelCoefCount = 4;
                float[] wavelCoef = new float[wavelCoefCount];
                for (int i = 0; i < wavelCoefCount; i++) wavelCoef[i] = ReadFloat((int)Cmd2.GetWavelengthCoeff0 + i);
                // PixelCount already returns the pixelCount read just above.
                wavelengths = new float[PixelCount];
                for (int i = 0; i < pixelCount; i++) wavelengths[i] = wavelCoef[0] + (wavelCoef[1] + (wavelCoef[2] + wavelCoef[3] * i) * i) * i;

                // The device reports microseconds; ×1e-6 gives seconds, so 10 µs becomes 1e-5 s.
                minExposureTime = ReadInt((int)Cmd.GetMinExposureTime) * 1e-6f;
                // For example, a reported 2147483647 µs becomes about 2147.48 s, which is floored
                // to 2147 s. That value converts back through the ExposureTime setter to
                // 2147000000 µs, which still fits an int.
                maxExposureTime = (float)Math.Floor(ReadInt((int)Cmd.GetMaxExposureTime) * 1e-6f); // round down to avoid using INT32 maximum

                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
                maxAveraging = ReadInt((int)Cmd.GetMaxAveraging);
                averaging = ReadInt((int)Cmd.GetAveraging);

                // Older firmware skips both reads, so sensorGain and maxSensorGain stay 0.
                if (softwareVersion >= minFirmwareSensorGain)
                {
                    maxSensorGain = ReadInt((int)Cmd.GetMaxSensorGain);
                    sensorGain = ReadInt((int)Cmd.GetSensorGain);
                }

                // These cached values are what the AutoExposure, SubtractDark, IntensityUnit and
                // trigger properties return until a setter or a later refresh changes them.
                autoExposure = ReadInt((int)Cmd2.GetAutoExposureEnable) != 0;
                autoExposureTime = ReadInt((int)Cmd2.GetAutoExposureTime) * 1e-6f;

                minAutoExposureTime = ReadInt((int)Cmd2.GetMinAutoExposureTime) * 1e-6f;

                subtractDark = ReadInt((int)Cmd2.GetSubtractDark) != 0;
                intensityUnit = (SpectrIntensityUnits)ReadInt((int)Cmd2.GetIntensityUnit);

                triggerInConf = ReadInt((int)Cmd.GetTriggerInConfiguration);

                // The firmware version is known by now, so the device clock can be set before any
                // spectrum is taken.
                UpdateTimeInDevice();

                // The connection is accepted only for a supply voltage between 4.3 and 5.6 V.
                // Outside that range, Open throws after all the settings above have already been
                // read.
                float supplyVoltage = ReadFloat((int)Cmd2.GetSupplyVoltage);
                if (supplyVoltage < 4.3)
                    throw new Exception("Supply voltage is too low (" + supplyVoltage.ToString("0.00") + " V).");
                else if (supplyVoltage > 5.6)
                    throw new Exception("Supply voltage is too high (" + supplyVoltage.ToString("0.00") + " V).");
            }
            catch
            {
                // A failed Open closes the port directly, without sending StandBy, and leaves
                // IsOpen false.
                port.Close();
                throw; // rethrow exception so it can be handled by the caller
            }
        }

        /// <summary>
        /// close connection to device
        /// </summary>
        public override void Close()
        {
            if (port.IsOpen)
            {
                // A failed StandBy is ignored, so the port below is still closed.
                try
                {
                    Write((int)Cmd.StandBy);
                }
                catch (Exception) { }

                port.Close();
            }
        }

        #region properties that don't require open connection to device

        public override bool IsOpen => port.IsOpen;

        // Spectrometer properties
        public override string DevicePath => port.DevicePath;

        public override string DeviceName => deviceName;

        public override string Manufacturer => manufacturer;

        public override string SerialNumber => serialNumber;

        #endregion

        #region Thermometer functions

        /// <summary>
        /// Queries the device on every access, so it needs an open connection.
        /// </summary>
        public override float ActualTemperature => ReadFloat((int)Cmd.GetTemperature);

        #endregion

        #region readonly properties of Spectrometer

        // Spectrometer.PixelCount (readonly)
        public override int PixelCount => pixelCount;

        // Spectrometer.Wavelengths (readonly)
        public override float[] Wavelengths => wavelengths;

        #endregion

        /// <summary>
        /// Cached by Open; it stays null until the first successful Open.
        /// </summary>
        public virtual Version SoftwareVersion => softwareVersion;

        /// <summary>
        /// Not cached; each access sends a command.
        /// </summary>
        public virtual Version HardwareVersion => ReadVersion((int)Cmd.GetHardwareVersion);

        #region IAutoExposure members

        // IAutoExposure.AutoExposure
        public virtual bool AutoExposure
        {
            get => autoExposure;
            set
            {
                // If the device rejects the write, the exception skips the next line and the
                // cached flag keeps its old value.
                WriteInt((int)Cmd2.SetAutoExposureEnable, (value ? 1 : 0));
                autoExposure = value;
            }
        }

        // IAutoExposure.AutoExposureTime
        public virtual float AutoExposureTime
        {
            get => autoExposureTime;
            set
            {
                // Only the value sent is clamped; the getter returns the value as requested. With
                // a 0.05 s minimum, setting 0.01 sends 50000 µs, but AutoExposureTime then reads
                // 0.01.
                float t = value;
                if (t < minAutoExposureTime)
                    t = minAutoExposureTime;

                // Convert.ToUInt32 rounds to the nearest microsecond and throws OverflowException
                // for negative or oversized values before anything is sent. Values above
                // int.MaxValue keep their bit pattern through the int cast.
                WriteInt((int)Cmd2.SetAutoExposureTime, (int)Convert.ToUInt32(t * 1e6f));
                autoExposureTime = value;
            }
        }

        #endregion

        #region IExposure members

        // IExposure.ExposureTime
        public override float ExposureTime
        {
            get => exposureTime;
            set
            {
                // No range check against Min/MaxExposureTime here; the device's reply decides.
                // Setting 0.1 sends 100000 µs.
                WriteInt((int)Cmd.SetExposureTime, (int)Convert.ToUInt32(value * 1e6f));
                exposureTime = value;
            }
        }

        // IExposure.MinExposureTime
        public override float MinExposureTime => minExposureTime;

        // IExposure.MaxExposureTime
        public override float MaxExposureTime => maxExposureTime;

        // IExposure.Averaging
        public override int Averaging
        {
            get => averaging;
            set
            {
                // An unchanged value sends nothing. The cache is kept current with the device by
                // GetSpectrumData and CancelExposure while auto-exposure is on.
                if (value != averaging)
                {
                    WriteInt((int)Cmd.SetAveraging, value);
                    averaging = value;
                }
            }
        }

        // IExposure.MaxAveraging
        public override int MaxAveraging => maxAveraging;

        #endregion

        #region sensor gain

        public virtual int SensorGain
        {
            get => sensorGain;
            set
            {
                // Not gated on minFirmwareSensorGain, unlike the reads in Open.
                WriteInt((int)Cmd.SetSensorGain, value);
                sensorGain = value;
            }
        }

        public virtual int MaxSensorGain => maxSensorGain;

        #endregion

        // Spectrometer.StartExposure
        public override void StartExposure(int NumSpectra)
        {
            // The clock is synced just before the exposure starts, so device timestamps of the new
            // spectra use current local time. NumSpectra goes out as the 32-bit parameter.
            UpdateTimeInDevice();
            WriteInt((int)Cmd.StartExposure, NumSpectra);
        }


        #region ICalibrationSpectra members

        // ICalibrationSpectra.TakeDarkSpectrum
        public virtual void TakeDarkSpectrum()
        {
            // The clock is synced first so that the stored calibration spectrum gets a current
            // timestamp.
            UpdateTimeInDevice();
            Write((int)Cmd2.TakeDarkSpectrum);
        }

        // ICalibrationSpectra.TakeReferenceSpectrum
        public virtual void TakeReferenceSpectrum()
        {
            UpdateTimeInDevice();
            Write((int)Cmd2.TakeReferenceSpectrum);
        }

        #endregion


        // Spectrometer.CancelExposure
        public override void CancelExposure()
        {
            // The cancel command goes out before the re-read, so the values read back are the ones
            // in effect when the exposure stopped.
            Write((int)Cmd.CancelExposure);

            // read exposure settings after potential change by auto-exposure
            if (autoExposure)
            {
                averaging = ReadInt((int)Cmd.GetAveraging);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
            }
        }

        /// <summary>
        /// MinValue makes the first UpdateTimeInDevice call always send the time.
        /// </summary>
        private DateTime nextTimeUpdate = DateTime.MinValue;

        /// <summary>
        /// Sends local date and time at most once a minute, and only to firmware that supports it.
        /// For example, 13:45:30.500 gives 49530500 ms × 10 = 495305000 tenths of a millisecond,
        /// and the date goes out as the day count after date0.
        /// </summary>
        private void UpdateTimeInDevice()
        {
            if (softwareVersion >= minFirmwareDateTime)
            {
                DateTime dt = DateTime.Now;
                if (dt > nextTimeUpdate)
                {
                    uint time = (uint)(dt.TimeOfDay.TotalMilliseconds * 10);
                    uint date = (uint)(dt.Date - date0).TotalDays;
                    WriteTwoInts((int)Cmd2.SetDateTime, (int)time, (int)date);
                    nextTimeUpdate = dt + TimeSpan.FromMinutes(1);
                }
            }
        }

        #region status and spectrum data

        // Spectrometer.GetStatus
        public override SpectrStatus GetStatus(out int AvailableSpectra)
        {
            // A closed connection reports NotConnected without throwing and without sending any
            // command.
            if (!IsOpen)
            {
                AvailableSpectra = 0;
                return SpectrStatus.NotConnected;
            }

            // Bits 0–7 of the status word hold the status and bits 8–23 the number of waiting
            // spectra. For example, 0x00000302 gives AvailableSpectra 3 and status 2,
            // TakingSpectrum.
            var devStatus = ReadInt((int)Cmd.GetStatus);
            AvailableSpectra = (devStatus >> 8) & 0xFFFF;
            devStatus &= 0xFF;

            if (devStatus < 0)
                throw new Exception("Device status " + devStatus.ToString() + " indicates an error.");
            else
                return (SpectrStatus)devStatus;
        }

        // Spectrometer.GetSpectrumData
        public override SpectrumData GetSpectrumData()
        {
            // The returned length includes the 4-byte reply code, and the spectrum is decoded
            // before any further command reuses replyBuffer.
            int len = ReadBulk((int)Cmd.GetSpectrum);

            SpectrumData spd = ConvertSpectrumFromDevice(replyBuffer, len);

            // read back the exposure parameters applied by auto-exposure
            if (autoExposure)
            {
                averaging = ReadInt((int)Cmd.GetAveraging);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
            }

            return spd;
        }


        #endregion

        #region conversion to/from packet format

        /// <summary>
        /// Decodes a bulk reply laid out as a 4-byte reply code, the 64-byte SpectrumHeader, then
        /// pixel data in one of three formats. A version-0 header is required, and its pixel count
        /// must match the one read in Open.
        /// </summary>
        protected SpectrumData ConvertSpectrumFromDevice(byte[] buffer, int length)
        {
            // 68 bytes is the reply code plus a full header, with no pixel data yet.
            if (length < 68)
                throw new Exception("Only " + length.ToString() + " bytes in received spectrum.");

            // Pinning keeps the array from moving while the header is copied out. The header
            // starts after the 4-byte reply code.
            GCHandle gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            SpectrumHeader sh = Marshal.PtrToStructure<SpectrumHeader>(gch.AddrOfPinnedObject() + 4);
            gch.Free();

            if (sh.PixelCount != pixelCount)
                throw new Exception("Unexpected PixelCount in received spectrum.");
            if (sh.VersionNumber != 0)
                throw new NotSupportedException("Spectrum data version " + sh.VersionNumber.ToString() + " not supported.");

            SpectrumData spd = new()
            {
                Values = new float[pixelCount],
                ExposureTime = sh.ExposureTime * 1e-6f,
                Averaging = (int)sh.Averaging,
                LoadLevel = sh.LoadLevel,
                SensorTemperature = sh.SensorTemperature,
                ExposureSettings = sh.ExposureSettings,
                AppliedProcessing = (SpectrumData.ProcessingValues)sh.AppliedProcessing,
                DarkAvg = sh.DarkAvg,
                ReadoutNoise = sh.ReadoutNoise
            };

            // optional strings in name field of header
            int i0 = Array.IndexOf<byte>(buffer, 0, 36);
            // The name field, from buffer offset 36, can hold up to three zero-terminated ASCII
            // strings: Name, IntensityUnit and Sample, parsed in that order. Each needs its
            // terminator before offset 66, and a missing one leaves that string and the ones after
            // it unset. For example, bytes "Abs\0%\0\0" give Name "Abs", IntensityUnit "%" and
            // Sample "".
            if (i0 >= 0 && i0 < 68 - 2)
            {
                spd.Name = Encoding.ASCII.GetString(buffer, 36, i0 - 36);
                i0++;
                int i1 = Array.IndexOf<byte>(buffer, 0, i0);
                if (i1 >= 0 && i1 < 68 - 2)
                {
                    spd.IntensityUnit = Encoding.ASCII.GetString(buffer, i0, i1 - i0);
                    i1++;
                    int i2 = Array.IndexOf<byte>(buffer, 0, i1);
                    if (i2 >= 0 && i2 < 68 - 2)
                    {
                        spd.Sample = Encoding.ASCII.GetString(buffer, i1, i2 - i1);
                    }
                }
            }

            // Format 0 holds raw floats. Formats 1 and 2 hold a float offset and gain at bytes 68
            // and 72, followed by 16-bit little-endian raw values scaled as offset + gain × raw.
            switch (sh.DataFormat)
            {
                case 0:
                    // 4 bytes per pixel, so 2048 pixels need 68 + 8192 = 8260 bytes.
                    if (length != 68 + pixelCount * 4)
                        throw new Exception("Unexpected number of bytes " + length.ToString() + " in received spectrum.");
                    Buffer.BlockCopy(buffer, 68, spd.Values, 0, pixelCount * 4);
                    break;
                case 1:
                    if (length != 76 + pixelCount * 2)
                        throw new Exception("Unexpected number of bytes " + length.ToString() + " in received spectrum.");
                    float offset = BitConverter.ToSingle(buffer, 68);
                    float gain = BitConverter.ToSingle(buffer, 72);
                    int ii = 76;
                    for (int i = 0; i < pixelCount; i++)
                    {
                        // C# evaluates operands left to right, so the first ii++ reads the low
                        // byte. With offset 100, gain 0.5 and bytes 0x10 0x02, raw is 528 and the
                        // value is 364.
                        spd.Values[i] = offset + gain * (buffer[ii++] + (buffer[ii++] << 8));
                    }
                    break;
                case 2:
                    // One 16-bit sample covers each pair of pixels, so N pixels take N/2 × 2 = N
                    // bytes after the 76-byte prefix. Both pixels of a pair get the same value.
                    if (length != 76 + pixelCount)
                        throw new Exception("Unexpected number of bytes " + length.ToString() + " in received spectrum.");
                    offset = BitConverter.ToSingle(buffer, 68);
                    gain = BitConverter.ToSingle(buffer, 72);
                    ii = 76;
                    for (int i = 0; i < pixelCount; i += 2)
                    {
                        float val = offset + gain * (buffer[ii++] + (buffer[ii++] << 8));
                        spd.Values[i] = val;
                        spd.Values[i + 1] = val;
                    }
                    break;
                default:
                    throw new NotSupportedException("Data format " + sh.DataFormat.ToString() + " not supported.");
            }

            // Newer firmware stamps days after date0 plus tenths of a millisecond; Time 495305000
            // gives 13:45:30.5 on that day. Older firmware sends a tick count, which is compared
            // with the current GetSysTick reading to offset the local clock. That extra command is
            // fine here because the buffer has already been decoded.
            if (softwareVersion >= minFirmwareDateTime)
                spd.TimeStamp = date0 + TimeSpan.FromDays(sh.Date) + TimeSpan.FromMilliseconds(sh.Time * 0.1);
            else
            {
                // get time stamp by adding the milliseconds, device timer and local system time are not synchronized
                spd.TimeStamp = DateTime.Now + TimeSpan.FromMilliseconds((long)sh.Time - ReadInt((int)Cmd.GetSysTick));
            }

            return spd;
        }

        /// <summary>
        /// Converts a SpectrumData object to the buffer format needed by the device. Function intended for test and calibration purposes only.
        /// </summary>
        protected byte[] ConvertSpectrumToDevice(SpectrumData spd)
        {
            // Builds the header without the 4-byte reply code and always uses data format 0. The
            // result is the payload that WriteCalibrSpectrum sends.
            byte[] buffer = new byte[64 + spd.PixelCount * 4];

            var sh = new SpectrumHeader
            {
                ExposureTime = Convert.ToUInt32(spd.ExposureTime * 1e6f),
                Averaging = (uint)spd.Averaging,
                LoadLevel = spd.LoadLevel,
                SensorTemperature = spd.SensorTemperature,
                PixelCount = (ushort)spd.PixelCount,
                DataFormat = 0,
                VersionNumber = 0,
                ExposureSettings = (ushort)spd.ExposureSettings,
                AppliedProcessing = (ushort)spd.AppliedProcessing,
                DarkAvg = spd.DarkAvg,
                ReadoutNoise = spd.ReadoutNoise,
            };
            // A null string part adds nothing. For example, Name "D", IntensityUnit "counts" and
            // Sample null give "D\0counts\0". Anything past 23 characters is cut, and a
            // terminating zero is appended.
            string name = spd.Name + '\0' + spd.IntensityUnit + '\0' + spd.Sample;
            if (name.Length > SpectrumHeaderNameMaxLength - 1)
                name = name.Substring(0, SpectrumHeaderNameMaxLength - 1);
            sh.Name = name + '\0';
            // The same encoding as UpdateTimeInDevice, so a spectrum read back yields the same
            // TimeStamp to within a tenth of a millisecond.
            sh.Time = (uint)(spd.TimeStamp.TimeOfDay.TotalMilliseconds * 10);
            sh.Date = (uint)(spd.TimeStamp.Date - date0).TotalDays;

            GCHandle gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            Marshal.StructureToPtr(sh, gch.AddrOfPinnedObject(), true);
            gch.Free();

            // The floats are copied as raw bytes in host byte order, matching what format 0
            // decoding reads.
            Buffer.BlockCopy(spd.Values, 0, buffer, 64, spd.PixelCount * 4);

            return buffer;
        }

        #endregion

        // Spectrometer.GetSpectrum
        public override float[] GetSpectrum()
        {
            // Returns only the pixel values. The header fields are dropped, but the auto-exposure
            // refresh inside GetSpectrumData still happens.
            return GetSpectrumData().Values;
        }

        #region calibration spectra

        public virtual SpectrumData ReadCalibrSpectrum(CalibrSpectra index)
        {
            if (softwareVersion < minFirmwareCalibrSpectra)
                throw new Exception("Currently not supported by the device. Please update the firmware.");
            if (softwareVersion < minFirmwareEvalSpectrum0 && index == CalibrSpectra.EvalSpectrum0)
                throw new Exception("Currently not supported by the device. Please update the firmware.");

            // emulate firmware 4.1.x support for DarkSpectrum commands with firmware 4.2.x new geometry (see WriteCalibrSpectrum)
            if (softwareVersion < minFirmwareSensorGain)
            {
                // Before sensor-gain firmware, only OffsetSpectrum_LowGain among the lower indices
                // is accepted. Indices above PRNUSpectrum are shifted down by 2: DarkSpectrum 5
                // becomes 3, SensitivityCal 6 becomes 4, and FactoryDark 3 becomes 1.
                if (index > CalibrSpectra.PRNUSpectrum)
                    index -= (int)CalibrSpectra.DarkSpectrum - (int)CalibrSpectra.FactoryDark;
                else if (index != CalibrSpectra.OffsetSpectrum_LowGain)
                    throw new Exception("Currently not supported by the device. Please update the firmware.");
            }

            // The command is the base code plus the index; DarkSpectrum (5) on current firmware
            // sends 0x4006 + 5 = 0x400B.
            int length = ReadBulk((int)Cmd2.GetOffsetSpectrum + (int)index);

            // A reply of only the 4-byte code means nothing is stored, and callers get null
            // instead of an exception.
            if (length == 4) // no spectrum stored in device
                return null;

            return ConvertSpectrumFromDevice(replyBuffer, length);
        }

        public virtual void WriteCalibrSpectrum(CalibrSpectra index, SpectrumData spd, int passcode)
        {
            // Decided from the index as passed in, before any remapping below.
            var passcodeNeeded = index <= CalibrSpectra.FactorySensCal;

            if (softwareVersion < minFirmwareCalibrSpectra)
                throw new Exception("Currently not supported by the device. Please update the firmware.");
            if (softwareVersion < minFirmwareEvalSpectrum0 && index == CalibrSpectra.EvalSpectrum0)
                throw new Exception("Currently not supported by the device. Please update the firmware.");

            // emulate firmware >=4.2 compatible behaviour with devices running firmware 4.1.x (support for new geometry)
            // -> preserve the displayed data, but limit the range of accepted index values (and remap them to new ones)
            if (softwareVersion < minFirmwareSensorGain)
            {
                if (index > CalibrSpectra.PRNUSpectrum)
                    index -= (int)CalibrSpectra.DarkSpectrum - (int)CalibrSpectra.FactoryDark;
                else if (index != CalibrSpectra.OffsetSpectrum_LowGain)
                    throw new Exception("Currently not supported by the device. Please update the firmware.");
            }

            // A null spectrum sends an empty payload after the command.
            byte[] buffer = (spd == null) ? [] : ConvertSpectrumToDevice(spd);

            // With a passcode, the message is the 4-byte command, the 4-byte passcode and then the
            // spectrum bytes.
            if (passcodeNeeded)
                WriteBulk(((int)Cmd2.SetOffsetSpectrum) + (int)index, passcode, buffer);
            else
                WriteBulk(((int)Cmd2.SetOffsetSpectrum) + (int)index, buffer);
        }

        public virtual void RestoreFactoryCalibration(CalibrSpectra index)
        {
            // Only DarkSpectrum and SensitivityCal can be restored; any other index throws
            // ArgumentException without contacting the device.
            if (index == CalibrSpectra.DarkSpectrum)
                Write((int)Cmd2.RestoreFactoryDarkSpectrum);
            else if (index == CalibrSpectra.SensitivityCal)
                Write((int)Cmd2.RestoreFactorySensitivityCal);
            else
                throw new ArgumentException();
        }

        #endregion

        #region user data

        public virtual byte[] ReadUserData()
        {
            // The reply length minus the 4-byte reply code. A reply of just the code gives 0 and
            // throws.
            int bytesRecv = ReadBulk((int)Cmd.GetUserData) - 4;
            if (bytesRecv == 0)
                throw new InvalidOperationException("No user data stored in device.");

            byte[] buffer = new byte[bytesRecv];
            // The data is copied out because the next command overwrites replyBuffer.
            Array.Copy(replyBuffer, 4, buffer, 0, bytesRecv);

            return buffer;
        }

        public virtual void WriteUserData(byte[] data)
        {
            // The limit is read from the device on every call, before the data is sent.
            int maxBytes = ReadInt((int)Cmd2.GetUserDataMaxSize);

            if (data.Length > maxBytes)
                throw new ArgumentException("User data exceeds the maximum size of " + maxBytes.ToString() + " bytes.");

            WriteBulk((int)Cmd.SetUserData, data);
        }

        #endregion

        #region settings that take effect for spectra starting immediately, or when exposure is started if it was idle

        // ICalibrationSpectra.SubtractDark
        public virtual bool SubtractDark
        {
            get => subtractDark;
            set
            {
                // Like the other setters in this region, the device write comes first and the
                // cache changes only if it succeeds.
                WriteInt((int)Cmd2.SetSubtractDark, value ? 1 : 0);
                subtractDark = value;
            }
        }

        // ICalibrationSpectra.IntensityUnit
        public virtual SpectrIntensityUnits IntensityUnit
        {
            get => intensityUnit;
            set
            {
                WriteInt((int)Cmd2.SetIntensityUnit, (int)value);
                intensityUnit = value;
            }
        }

        public virtual bool TurnOffLeds
        {
            // Not cached: both get and set talk to the device.
            get => (ReadInt((int)Cmd.GetTurnOffLeds) != 0);
            set => WriteInt((int)Cmd.SetTurnOffLeds, (value ? 1 : 0));
        }

        #endregion

        #region auxiliary functions

        // Supply power to an optional connected sensor
        public virtual int AuxVoltageEnable
        {
            // A raw integer passed straight through to and from the device, with no cache.
            get => ReadInt((int)Cmd2.GetAuxVoltageEnable);
            set => WriteInt((int)Cmd2.SetAuxVoltageEnable, value);
        }

        #endregion

        #region external triggering

        public virtual TriggerModes TriggerMode
        {
            get
            {
                // On older firmware, hardware triggering is signalled by bits 1 and 2 both being
                // set, and the edge is not configurable. Newer firmware keeps the mode number in
                // the low byte.
                if (softwareVersion < minFirmwareNewTriggering)
                {
                    return ((triggerInConf & 0b110) == 0b110) ? TriggerModes.HardwareTrigger : TriggerModes.FreeRunningTriggerEnd;
                }
                else
                {
                    return (TriggerModes)(triggerInConf & 0xFF);
                }
            }
            set
            {
                // Bits above the low byte, such as the edge in bits 8–15, are kept. On new
                // firmware, triggerInConf 0x0100 set to HardwareTrigger becomes 0x0102.
                int triggerInValue = triggerInConf & ~0xFF;
                if (softwareVersion < minFirmwareNewTriggering)
                    triggerInValue |= (value == TriggerModes.HardwareTrigger) ? 0b110 : 0;
                else
                    triggerInValue |= (int)value;
                WriteInt((int)Cmd.SetTriggerInConfiguration, triggerInValue);
                triggerInConf = triggerInValue;
            }
        }

        public virtual TriggerEdges TriggerEdge
        {
            get
            {
                // The edge occupies bits 8–15. Older firmware always reports RisingEdge.
                return softwareVersion < minFirmwareNewTriggering ? TriggerEdges.RisingEdge : (TriggerEdges)((triggerInConf >> 8) & 0xFF);
            }
            set
            {
                // On older firmware, setting the edge is silently ignored and nothing is sent.
                if (softwareVersion < minFirmwareNewTriggering)
                    return;
                // The mode byte and higher bits are kept. For example, 0x0002 set to FallingEdge
                // becomes 0x0102.
                int triggerInValue = triggerInConf & ~0xFF00;
                triggerInValue |= (int)value << 8;
                WriteInt((int)Cmd.SetTriggerInConfiguration, triggerInValue);
                triggerInConf = triggerInValue;
            }
        }

        public bool UseExternalTrigger
        {
            // Read from the device on every access, not from triggerInConf.
            get => (ReadInt((int)Cmd.GetTriggerInEnable) != 0);
            set => WriteInt((int)Cmd.SetTriggerInEnable, (value ? 1 : 0));
        }

        public float TriggerDelay
        {
            // The delay is read as unsigned microseconds, so values of 2^31 µs and above stay
            // positive. For example, 1500 µs reads as 0.0015 s.
            get => (uint)ReadInt((int)Cmd.GetTriggerInDelay) * 1e-6f;
            set => WriteInt((int)Cmd.SetTriggerInDelay, (int)Convert.ToUInt32(value * 1e6f));
        }

        /// <summary>
        /// The device maximum is capped at 0xFFFFFC00 µs before being converted to seconds.
        /// </summary>
        public float MaxTriggerDelay => Math.Min((uint)ReadInt((int)Cmd.MaxTriggerInDelay), 0xFFFFFC00U) * 1e-6f;

        public float MinTriggerDelay => (uint)ReadInt((int)Cmd.MinTriggerInDelay) * 1e-6f;

        #endregion

        #region functions to exchange messages with the device

        protected void Write(int cmd)
        {
            // Parameterless form: the 16-bit code, low byte first, padded with two zero bytes. The
            // reply is only checked for errors.
            byte[] cmdmsg = [(byte)cmd, (byte)(cmd >> 8), 0, 0];
            SendReceiveMessage(cmdmsg, replyBuffer);
        }

        public void WriteInt(int cmd, int value)
        {
            byte[] cmdmsg = new byte[8];
            // Example: WriteInt(0x1100, 100000) sends 00 11 00 00 A0 86 01 00.
            CopyIntToByteArray(cmd, cmdmsg, 0);
            CopyIntToByteArray(value, cmdmsg, 4);
            SendReceiveMessage(cmdmsg, replyBuffer);
        }
        public void WriteTwoInts(int cmd, int value1, int value2)
        {
            byte[] cmdmsg = new byte[12];
            CopyIntToByteArray(cmd, cmdmsg, 0);
            CopyIntToByteArray(value1, cmdmsg, 4);
            CopyIntToByteArray(value2, cmdmsg, 8);
            SendReceiveMessage(cmdmsg, replyBuffer);
        }

        private void WriteFloat(int cmd, float value)
        {
            byte[] cmdmsg = new byte[8];
            CopyIntToByteArray(cmd, cmdmsg, 0);
            // The float goes out as its 4 IEEE bytes in host byte order.
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, cmdmsg, 4, 4);
            SendReceiveMessage(cmdmsg, replyBuffer);
        }

        // IZioLinkProtocol.ReadString
        public string ReadString(int cmd)
        {
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);

            // The string runs from offset 4 to the first zero byte. Without one, it runs to the
            // end of replyBuffer.
            int endind = Array.IndexOf<byte>(replyBuffer, 0, 4);
            if (endind < 0) endind = replyBuffer.Length;
            return Encoding.ASCII.GetString(replyBuffer, 4, endind - 4);
        }

        // IZioLinkProtocol.ReadInt
        public int ReadInt(int cmd)
        {
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);

            // The payload starts after the 4-byte reply code; BitConverter reads it in host byte
            // order.
            return BitConverter.ToInt32(replyBuffer, 4);
        }

        protected float ReadFloat(int cmd)
        {
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);

            return BitConverter.ToSingle(replyBuffer, 4);
        }

        protected Version ReadVersion(int cmd)
        {
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);

            // The most significant part is in the highest byte. Payload bytes 00 01 03 04 give
            // version 4.3.1.0.
            return new Version(replyBuffer[7], replyBuffer[6], replyBuffer[5], replyBuffer[4]);
        }

        protected int ReadBulk(int cmd)
        {
            // Returns the total reply length including the reply code; the data stays in
            // replyBuffer at offset 4.
            return SendReceiveMessage([(byte)cmd, (byte)(cmd >> 8), 0x00, 0x00], replyBuffer);
        }

        protected int ReadBulk(int cmd, int page)
        {
            // Like ReadBulk, but with a 32-bit page number after the command code.
            byte[] cmdmsg = new byte[8];
            CopyIntToByteArray(cmd, cmdmsg, 0);
            CopyIntToByteArray(page, cmdmsg, 4);
            return SendReceiveMessage(cmdmsg, replyBuffer);
        }

        protected void WriteBulk(int cmd, byte[] data)
        {
            // The whole payload goes out in one write, after the 4-byte command.
            byte[] buffer = new byte[data.Length + 4];
            CopyIntToByteArray(cmd, buffer, 0);
            Array.Copy(data, 0, buffer, 4, data.Length);
            SendReceiveMessage(buffer, replyBuffer);
        }

        protected void WriteBulk(int cmd, int param, byte[] data)
        {
            byte[] buffer = new byte[data.Length + 8];
            CopyIntToByteArray(cmd, buffer, 0);
            CopyIntToByteArray(param, buffer, 4);
            Array.Copy(data, 0, buffer, 8, data.Length);
            SendReceiveMessage(buffer, replyBuffer);
        }

        // 32-bit little endian
        protected void CopyIntToByteArray(int integer, byte[] array, int byteOffset)
        {
            array[byteOffset++] = (byte)integer;
            array[byteOffset++] = (byte)(integer >> 8);
            array[byteOffset++] = (byte)(integer >> 16);
            array[byteOffset] = (byte)(integer >> 24);
        }

        // IZioLinkProtocol.SendReceiveMessage
        public virtual int SendReceiveMessage(byte[] sendMessage, byte[] replyBuffer)
        {
            // Checked before each exchange. After Close, or after the auto-close below, every
            // command throws here.
            if (port == null || !port.IsOpen)
                throw new Exception("Interface is closed.");

            port.Write(sendMessage, sendMessage.Length);
            // One write, then one read of up to the buffer length. The code assumes the whole
            // reply arrives in that single read.
            int bytesRecv = port.Read(replyBuffer, replyBuffer.Length);

            if (bytesRecv == 0)
                throw new CommunicationException("No reply from device.");
            if (bytesRecv < 4)
                throw new CommunicationException("Not enough bytes received from device.");

            // Bits 8 and up give the error category; the low byte gives detail. For example,
            // 0x0B02 maps to category 11 with "Dark spectrum missing", and 0x0A01 to a checksum
            // error.
            int replyCode = BitConverter.ToInt32(replyBuffer, 0);
            if ((replyCode >> 8) != 0)
            {
                // The command is printed from the first 4 bytes of the message, so parameters are
                // not shown.
                string info = " (cmd:" + BitConverter.ToInt32(sendMessage, 0).ToString("X4") + " err:" + replyCode.ToString("X4") + ").";

                switch (replyCode >> 8)
                {
                    case 1:
                        throw new ArgumentException("Unknown command code" + info);
                    case 2:
                        throw new ArgumentException("Invalid parameter sent to device" + info);
                    case 4:
                        throw new InvalidOperationException("This operation is currently not allowed" + info);
                    case 5:
                        throw new NotSupportedException("The device does not support this operation" + info);
                    case 6:
                        throw new ArgumentException("Invalid passcode for this operation" + info);
                    case 7:
                        throw new CommunicationException("A communication error occurred" + info);
                    case 8:
                        throw new Exception("Internal error received from device" + info);
                    case 10:
                        throw new Exception("Cannot read from device memory (" + (replyCode == 0x0A01 ? "checksum error" : "is empty") + ").");
                    case 11:
                        throw new Exception("Spectrum processing error: " + ((replyCode & 0xFF) < ProcErrMessages.Length ? ProcErrMessages[replyCode & 0xFF] : info));
                    default:
                        throw new Exception("Error code 0x" + replyCode.ToString("X4") + " received from device" + info);
                }
            }

            // A successful exchange whose first four bytes are 02 00 00 00 or FF 00 00 00
            // (EnterBootloader) closes the port here. IsOpen then turns false.
            if (sendMessage[0] == 0x02 || sendMessage[0] == (byte)Cmd2.EnterBootloader)
            {
                if (sendMessage[1] == 0 && sendMessage[2] == 0 && sendMessage[3] == 0)
                    port.Close();
            }

            return bytesRecv;
        }

        #endregion
    }
}
