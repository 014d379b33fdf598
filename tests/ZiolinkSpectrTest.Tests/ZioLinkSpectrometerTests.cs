using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceClasses;
using Xunit;
using static DeviceClasses.ZioLinkSpectrometer;

namespace ZiolinkSpectrTest.Tests
{
    /// <summary>
    /// Runs on the devices of the stand-in in stubs/, listed in ZIOLINK_DEVICES as the README gives it:
    /// ZL1001 (firmware 4.3.1.2), ZL1003 (firmware 4.1.5.0) and ZL1002 (PID 0103). The devices keep their state for the whole run.
    /// </summary>
    public class ZioLinkSpectrometerTests
    {
        private static void WithDevice(string serialNumber, Action<ZioLinkSpectrometer> test)
        {
            ZioLinkSpectrometer spectrometer = FindDevices().Single(s => s.SerialNumber == serialNumber);
            spectrometer.Open();
            try
            {
                test(spectrometer);
            }
            finally
            {
                if (spectrometer.IsOpen)
                {
                    spectrometer.SubtractDark = false;
                    spectrometer.IntensityUnit = SpectrIntensityUnits.Counts;
                    spectrometer.AutoExposure = false;
                }
                spectrometer.Close();
            }
        }

        private static SpectrumData Measure(ZioLinkSpectrometer spectrometer)
        {
            spectrometer.StartExposure(1);
            var watch = Stopwatch.StartNew();
            while (spectrometer.GetStatus(out int available) != SpectrStatus.Idle || available == 0)
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "no spectrum");
                Thread.Sleep(5);
            }
            return spectrometer.GetSpectrumData();
        }

        private static (int, string) RunMain(params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void FindDevices_ListsZioLinkDevicesWithTheirDescriptors()
        {
            ZioLinkSpectrometer[] spectrometers = FindDevices();

            Assert.Equal(["ZL1001", "ZL1003"], spectrometers.Select(s => s.SerialNumber));
            Assert.Equal(@"\\?\usb#vid_354f&pid_0101#zl1001#{34ec51e0-5052-462b-a5a7-5dc0af784a71}", spectrometers[0].DevicePath);
            Assert.Equal(("Zio-Link Spectrometer", "Zio-Link"), (spectrometers[0].DeviceName, spectrometers[0].Manufacturer));
            Assert.False(spectrometers[0].IsOpen);
        }

        [Fact]
        public void FindDevices_LeavesOutDeviceHeldOpen()
        {
            WithDevice("ZL1001", s => Assert.Equal(["ZL1003"], FindDevices().Select(d => d.SerialNumber)));
        }

        [Fact]
        public void OpenAndClose()
        {
            ZioLinkSpectrometer spectrometer = null;
            WithDevice("ZL1001", s =>
            {
                spectrometer = s;
                Assert.True(s.IsOpen);
                Assert.Equal(2048, s.PixelCount);
                float[] c = Enumerable.Range(0x201C, 4).Select(cmd => BitConverter.Int32BitsToSingle(s.ReadInt(cmd))).ToArray();
                Assert.Equal(c[0] + 1000 * (c[1] + 1000 * (c[2] + 1000 * c[3])), s.Wavelengths[1000], 0.01);
            });
            Assert.False(spectrometer.IsOpen);
            Assert.Equal("Interface is closed.", Assert.Throws<Exception>(() => spectrometer.ReadInt(0x2007)).Message);
        }

        [Fact]
        public void DeviceInformation()
        {
            WithDevice("ZL1001", s =>
            {
                Assert.Equal((new Version(4, 3, 1, 2), new Version(1, 2, 0, 0)), (s.SoftwareVersion, s.HardwareVersion));
                Assert.InRange(((IThermometer)s).ActualTemperature, 20, 40);
            });
        }

        [Fact]
        public void ExposureSettings()
        {
            WithDevice("ZL1001", s =>
            {
                s.ExposureTime = 0.05f;
                s.Averaging = 3;
                s.SensorGain = 2;
                s.Open(); // read back from the device
                Assert.Equal((0.05f, 3, 2), (s.ExposureTime, s.Averaging, s.SensorGain));
                Assert.Equal((1e-5f, 60f, 1000, 3), (s.MinExposureTime, s.MaxExposureTime, s.MaxAveraging, s.MaxSensorGain));
                s.Averaging = 1;
                s.SensorGain = 0;
            });
        }

        [Fact]
        public void AutoExposure_SendsAtLeastMinimumAndReadsBackSettings()
        {
            WithDevice("ZL1001", s =>
            {
                s.AutoExposure = true;
                s.AutoExposureTime = 1e-6f;
                Assert.Equal((1, 1000), (s.ReadInt(0x1009), s.ReadInt(0x100A)));

                s.WriteInt(0x1100, 20000); // exposure time changed on the device, as by auto-exposure
                s.CancelExposure();
                Assert.Equal(0.02f, s.ExposureTime);
            });
        }

        [Fact]
        public void Measure_ReadsSpectraWithHeader()
        {
            WithDevice("ZL1001", s =>
            {
                s.ExposureTime = 0.05f;
                s.Averaging = 2;
                s.StartExposure(2);
                Assert.Equal(SpectrStatus.TakingSpectrum, s.GetStatus(out _));
                Thread.Sleep(400);
                Assert.Equal(SpectrStatus.Idle, s.GetStatus(out int available));
                Assert.Equal(2, available);

                SpectrumData spd = s.GetSpectrumData();
                Assert.Equal((0.05f, 2, 2048, "Spectrum", "counts", ""), (spd.ExposureTime, spd.Averaging, spd.PixelCount, spd.Name, spd.IntensityUnit, spd.Sample));
                Assert.Equal(spd.Values.Max() / 65535, spd.LoadLevel, 1e-6);
                Assert.InRange(spd.TimeStamp, DateTime.Now.AddSeconds(-2), DateTime.Now);
                Assert.Equal(2048, s.GetSpectrum().Length);

                s.StartExposure(5);
                s.CancelExposure();
                Assert.Equal(SpectrStatus.Idle, s.GetStatus(out available));
                Assert.Equal(0, available);
                s.Averaging = 1;
            });
        }

        [Fact]
        public void Processing_SubtractsDarkAndAppliesReference()
        {
            WithDevice("ZL1001", s =>
            {
                s.ExposureTime = 0.05f;
                s.TakeDarkSpectrum();
                s.SubtractDark = true;
                SpectrumData spd = Measure(s);
                Assert.Equal(SpectrumData.ProcessingValues.DarkSubtracted, spd.AppliedProcessing);
                Assert.InRange(spd.Values[0], -20, 20);

                s.TakeReferenceSpectrum();
                s.IntensityUnit = SpectrIntensityUnits.Transmittance;
                spd = Measure(s);
                Assert.Equal(SpectrumData.ProcessingValues.DarkSubtracted | SpectrumData.ProcessingValues.ReferenceApplied, spd.AppliedProcessing);
                Assert.InRange(spd.Values[1024], 0.9, 1.1);
            });
        }

        [Fact]
        public void DeviceErrors_BecomeExceptionsWithMessages()
        {
            WithDevice("ZL1001", s =>
            {
                Assert.Contains("Invalid parameter", Assert.Throws<ArgumentException>(() => s.ExposureTime = 100).Message);
                Assert.Throws<InvalidOperationException>(() => s.GetSpectrumData());

                var spd = new SpectrumData { Values = new float[s.PixelCount] };
                Assert.Contains("Invalid passcode", Assert.Throws<ArgumentException>(() => s.WriteCalibrSpectrum(CalibrSpectra.FactoryDark, spd, 1234)).Message);

                s.WriteCalibrSpectrum(CalibrSpectra.DarkSpectrum, null, 0);
                s.SubtractDark = true;
                Assert.Equal("Spectrum processing error: Dark spectrum missing", Assert.Throws<Exception>(() => Measure(s)).Message);
                s.SubtractDark = false;
                s.WriteCalibrSpectrum(CalibrSpectra.RefSpectrum, null, 0);
                s.IntensityUnit = SpectrIntensityUnits.Absorbance;
                Assert.Equal("Spectrum processing error: Reference spectrum missing", Assert.Throws<Exception>(() => Measure(s)).Message);
            });
        }

        [Fact]
        public void CalibrationSpectra_WriteReadClearAndRestore()
        {
            WithDevice("ZL1001", s =>
            {
                var spd = new SpectrumData
                {
                    Values = Enumerable.Range(0, s.PixelCount).Select(i => (float)i).ToArray(),
                    ExposureTime = 0.1f, Averaging = 4, Name = "White", IntensityUnit = "counts", Sample = "Tile", TimeStamp = DateTime.Now
                };
                s.WriteCalibrSpectrum(CalibrSpectra.ReflectionStandard, spd, 0);
                SpectrumData read = s.ReadCalibrSpectrum(CalibrSpectra.ReflectionStandard);
                Assert.Equal(spd.Values, read.Values);
                Assert.Equal((0.1f, 4, "White", "counts", "Tile"), (read.ExposureTime, read.Averaging, read.Name, read.IntensityUnit, read.Sample));

                s.WriteCalibrSpectrum(CalibrSpectra.ReflectionStandard, null, 0);
                Assert.Null(s.ReadCalibrSpectrum(CalibrSpectra.ReflectionStandard));

                s.WriteCalibrSpectrum(CalibrSpectra.DarkSpectrum, spd, 0);
                s.RestoreFactoryCalibration(CalibrSpectra.DarkSpectrum);
                Assert.Equal("Dark", s.ReadCalibrSpectrum(CalibrSpectra.DarkSpectrum).Name);
                Assert.Throws<ArgumentException>(() => s.RestoreFactoryCalibration(CalibrSpectra.RefSpectrum));
            });
        }

        [Fact]
        public void CalibrationSpectra_OldFirmwareRemapsIndex()
        {
            WithDevice("ZL1003", s =>
            {
                s.TakeDarkSpectrum();
                Assert.Equal("Dark", s.ReadCalibrSpectrum(CalibrSpectra.DarkSpectrum).Name);

                s.WriteCalibrSpectrum(CalibrSpectra.DarkSpectrum, null, 0);
                s.SubtractDark = true;
                Assert.Equal("Spectrum processing error: Dark spectrum missing", Assert.Throws<Exception>(() => Measure(s)).Message);

                Assert.Contains("not supported", Assert.Throws<Exception>(() => s.ReadCalibrSpectrum(CalibrSpectra.PRNUSpectrum)).Message);
            });
        }

        [Fact]
        public void UserData_WriteReadAndLimits()
        {
            WithDevice("ZL1001", s =>
            {
                s.WriteUserData([1, 2, 3]);
                Assert.Equal([1, 2, 3], s.ReadUserData());

                s.WriteUserData([]);
                Assert.Throws<InvalidOperationException>(() => s.ReadUserData());
                Assert.Throws<ArgumentException>(() => s.WriteUserData(new byte[s.ReadInt(0x2014) + 1]));
            });
        }

        [Fact]
        public void DeviceControls()
        {
            WithDevice("ZL1001", s =>
            {
                s.TurnOffLeds = true;
                s.AuxVoltageEnable = 1;
                Assert.Equal((true, 1), (s.TurnOffLeds, s.AuxVoltageEnable));
                s.TurnOffLeds = false;
                s.AuxVoltageEnable = 0;
                Assert.Equal((false, 0), (s.TurnOffLeds, s.AuxVoltageEnable));
            });
        }

        [Fact]
        public void Trigger_NewAndOldEncoding()
        {
            WithDevice("ZL1001", s =>
            {
                s.TriggerMode = TriggerModes.HardwareTrigger;
                s.TriggerEdge = TriggerEdges.FallingEdge;
                s.UseExternalTrigger = true;
                s.TriggerDelay = 0.5f;
                Assert.Equal((0x0102, true, 0.5f), (s.ReadInt(0x1004), s.UseExternalTrigger, s.TriggerDelay));
                Assert.Equal((0f, 1f), (s.MinTriggerDelay, s.MaxTriggerDelay));

                s.Open();
                Assert.Equal((TriggerModes.HardwareTrigger, TriggerEdges.FallingEdge), (s.TriggerMode, s.TriggerEdge));
                s.TriggerMode = TriggerModes.FreeRunningTriggerEnd;
                s.TriggerEdge = TriggerEdges.RisingEdge;
                s.UseExternalTrigger = false;
            });
            WithDevice("ZL1003", s =>
            {
                s.TriggerMode = TriggerModes.HardwareTrigger;
                s.TriggerEdge = TriggerEdges.FallingEdge;
                Assert.Equal(0b110, s.ReadInt(0x1004));
                Assert.Equal((TriggerModes.HardwareTrigger, TriggerEdges.RisingEdge), (s.TriggerMode, s.TriggerEdge));
                s.TriggerMode = TriggerModes.FreeRunningTriggerEnd;
            });
        }

        [Fact]
        public void Protocol_ErrorsAndBootloaderCommand()
        {
            WithDevice("ZL1001", s =>
            {
                IZioLinkProtocol protocol = s;
                Assert.Equal(("ZL1001", 2048), (protocol.ReadString(0x2001), protocol.ReadInt(0x2007)));
                Assert.Contains("Unknown command code (cmd:7777 err:0100)", Assert.Throws<ArgumentException>(() => protocol.ReadInt(0x7777)).Message);

                Assert.Equal(4, protocol.SendReceiveMessage([0xFF, 0, 0, 0], new byte[16]));
                Assert.False(s.IsOpen);
            });
        }

        [Fact]
        public void Program_PrintsSpectraOfFirstDevice()
        {
            (int exitCode, string output) = RunMain("10", "2");

            Assert.Equal(0, exitCode);
            Assert.Contains("Found Zio-Link Spectrometer, serial number ZL1003, by Zio-Link", output);
            Assert.Contains("Software version: 4.3.1.2", output);
            Assert.Contains("Spectrum 2 at", output);
            Assert.Contains("exposure time 10 ms, averaging 1", output);
            Assert.Equal(2, FindDevices().Length); // closed again
        }

        [Fact]
        public void Program_ErrorsEndWithMessageAndExitCode1()
        {
            (int exitCode, string output) = RunMain("100000");
            Assert.Equal(1, exitCode);
            Assert.EndsWith("Invalid parameter sent to device (cmd:1100 err:0200)." + Environment.NewLine, output);

            ZioLinkSpectrometer[] spectrometers = FindDevices();
            foreach (ZioLinkSpectrometer spectrometer in spectrometers)
                spectrometer.Open();
            try
            {
                Assert.Equal((1, "No Zio-Link spectrometer found." + Environment.NewLine), RunMain());
            }
            finally
            {
                foreach (ZioLinkSpectrometer spectrometer in spectrometers)
                    spectrometer.Close();
            }
        }
    }
}
