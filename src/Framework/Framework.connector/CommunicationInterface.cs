using System;

namespace DeviceClasses
{
    /// <summary>
    /// Port to a device: opens the connection and transfers raw data in both directions
    /// </summary>
    public abstract class CommunicationInterface
    {
        /// <summary>
        /// system-specific path of the device
        /// </summary>
        public abstract string DevicePath { get; }

        public abstract bool IsOpen { get; }

        public abstract void Open();

        public abstract void Close();

        /// <summary>
        /// Send the first count bytes of data to the device.
        /// </summary>
        public abstract void Write(byte[] data, int count);

        /// <summary>
        /// Receive up to count bytes from the device into buffer.
        /// </summary>
        /// <returns>Number of bytes received, 0 if no reply came</returns>
        public abstract int Read(byte[] buffer, int count);
    }

    /// <summary>
    /// Failure in the data exchange with a device
    /// </summary>
    public class CommunicationException : Exception
    {
        public CommunicationException(string message) : base(message) { }
    }
}
