namespace DeviceClasses
{
    /// <summary>
    /// Low level command and data exchange with device via device driver
    /// </summary>
    public interface IZioLinkProtocol
    {
        /// <summary>
        /// Read ASCII string from device.
        /// </summary>
        string ReadString(int commandCode);

        /// <summary>
        /// Read int value from device.
        /// </summary>
        int ReadInt(int commandCode);

        /// <summary>
        /// Transmit a message and wait for reply
        /// </summary>
        /// <param name="sendMessage">message to transmit</param>
        /// <param name="replyBuffer">buffer for reply message</param>
        /// <returns>Number of bytes received</returns>
        int SendReceiveMessage(byte[] sendMessage, byte[] replyBuffer);

        /// <summary>
        /// close connection to device
        /// </summary>
        void Close();
    }
}
