// Stand-in for 32feet.NET's InTheHand.Net.BluetoothAddress: only the members the library calls.
using System;

namespace InTheHand.Net
{
    /// <summary>
    /// A 48-bit Bluetooth device address.
    /// </summary>
    public class BluetoothAddress
    {
        private readonly ulong _Value;

        public BluetoothAddress(ulong address)
        {
            _Value = address & 0xFFFFFFFFFFFF;
        }

        /// <summary>
        /// Takes the six address bytes least significant first.
        /// </summary>
        public BluetoothAddress(byte[] address)
        {
            if (address.Length != 6)
            {
                throw new ArgumentException("A Bluetooth address has 6 bytes", "address");
            }
            for (int i = 5; i >= 0; i--)
            {
                _Value = (_Value << 8) | address[i];
            }
        }

        public long ToInt64()
        {
            return (long)_Value;
        }

        public ulong ToUInt64()
        {
            return _Value;
        }

        /// <summary>
        /// 12 upper-case hex digits, most significant first, no separators.
        /// </summary>
        public override string ToString()
        {
            return _Value.ToString("X12");
        }
    }
}
