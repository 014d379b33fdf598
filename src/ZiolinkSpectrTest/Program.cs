/*
 * Declares the status and intensity-unit enums that the spectrometer class casts device integers
 * into, plus a console entry point that exercises that class. Main lists the devices found, opens
 * the first one, prints its ranges, sets the exposure time and starts a run of spectra. It then
 * polls from a one-shot timer until the requested number of spectra has been printed. The timer
 * callback and the main thread communicate only through a TaskCompletionSource: success or the
 * first exception completes it, and the main thread blocks on it. Finally, Close puts the device
 * into standby.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace DeviceClasses
{
    /// <summary>
    /// GetStatus casts the low byte of the device status word to this enum. It returns NotConnected
    /// itself when the port is closed.
    /// </summary>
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

    /// <summary>
    /// Cast from the device integer in Open and sent as an integer by the IntensityUnit setter, so
    /// member order fixes the values: Counts is 0 and Calibrated is 5.
    /// </summary>
    public enum SpectrIntensityUnits
    {
        Counts, CountsPerMs, Transmittance, Reflectance, Absorbance, Calibrated
    }

    /// <summary>
    /// Console test program: finds the connected Zio-Link spectrometers, opens the first and prints its spectra
    /// </summary>
    public static class Program
    {
        /// <param name="args">optional: exposure time in ms (default 100), number of spectra (default 3)</param>
        public static int Main(string[] args)
        {
            ZioLinkSpectrometer[] spectrometers = ZioLinkSpectrometer.FindDevices();
            foreach (ZioLinkSpectrometer device in spectrometers)
                Console.WriteLine("Found " + device.DeviceName + ", serial number " + device.SerialNumber + ", by " + device.Manufacturer);

            if (spectrometers.Length == 0)
            {
                Console.WriteLine("No Zio-Link spectrometer found.");
                return 1;
            }

            // Only the first device found is opened; the others are never used.
            ZioLinkSpectrometer spectrometer = spectrometers[0];
            try
            {
                spectrometer.Open();
                Console.WriteLine("Software version: " + spectrometer.SoftwareVersion + ", hardware version: " + spectrometer.HardwareVersion);
                Console.WriteLine("Pixels: " + spectrometer.PixelCount + ", wavelengths " + spectrometer.Wavelengths[0].ToString("0.0") + " to " + spectrometer.Wavelengths[^1].ToString("0.0") + " nm");
                Console.WriteLine("Exposure time " + spectrometer.MinExposureTime + " to " + spectrometer.MaxExposureTime + " s, temperature " + spectrometer.ActualTemperature.ToString("0.0") + " °C");

                // The first argument is in milliseconds with invariant culture, so "50" gives 0.05
                // s below. A parse error throws, is caught below and returns 1, and the finally
                // block still closes the device.
                float exposureTime = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 100;
                int numSpectra = args.Length > 1 ? int.Parse(args[1]) : 3;
                spectrometer.ExposureTime = exposureTime * 1e-3f;
                spectrometer.StartExposure(numSpectra);

                // poll the device, one call at a time: the timer is restarted after each poll
                var done = new TaskCompletionSource();
                int received = 0;
                // AutoReset = false makes each Start fire Elapsed once. The callback restarts the
                // timer only when it finishes, so polls never overlap on the shared reply buffer.
                using var timer = new Timer(20) { AutoReset = false };
                timer.Elapsed += (sender, e) =>
                {
                    try
                    {
                        spectrometer.GetStatus(out int available);
                        // Reads no more than the device reports waiting and stops once numSpectra
                        // have been printed.
                        for (; available > 0 && received < numSpectra; available--)
                        {
                            SpectrumData spd = spectrometer.GetSpectrumData();
                            Console.WriteLine("Spectrum " + ++received + " at " + spd.TimeStamp.ToString("HH:mm:ss.fff") + ": exposure time " + spd.ExposureTime * 1e3f
                                + " ms, averaging " + spd.Averaging + ", maximum " + spd.Values.Max().ToString("0.0"));
                        }

                        // If the count is not reached, the timer is restarted for another poll 20
                        // ms later; otherwise Main is released.
                        if (received < numSpectra)
                            timer.Start();
                        else
                            done.SetResult();
                    }
                    catch (Exception ex)
                    {
                        // A faulted task makes GetResult below rethrow the exception, which the
                        // outer catch prints.
                        done.SetException(ex);
                    }
                };
                timer.Start();
                // Blocks the main thread until the callback completes or faults the task.
                done.Task.GetAwaiter().GetResult();
                timer.Stop();
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            finally
            {
                // Runs on success, on error and after a failed Open. Close sends StandBy only if
                // the port is still open.
                spectrometer.Close();
            }
        }
    }
}
