namespace Benning.Bluetooth
{
    /// <summary>
    /// A remote Bluetooth device the program can talk to.
    /// </summary>
    public abstract class BluetoothSocket
    {
        public virtual string Name { get; set; }

        public abstract string Address { get; }

        public abstract bool Connected { get; }

        /// <summary>
        /// True when the program has a protocol for the device.
        /// </summary>
        public abstract bool Compatible { get; }

        public abstract void Connect();

        public abstract void Close();

        public abstract void Send(byte[] buffer, int offset, int size);

        public abstract int Receive(byte[] buffer, int offset, int size);
    }
}
