using System;

namespace MelveNix.src.j1939
{
    /// <summary>
    /// SAE J1939-81 NAME: identity number bits 0-20, manufacturer code 21-31, ECU instance 32-34,
    /// function instance 35-39, function 40-47, reserved 48, vehicle system 49-55, vehicle system
    /// instance 56-59, industry group 60-62, arbitrary address capable 63. On the bus it is the 8
    /// data bytes of an address claim, little-endian.
    /// </summary>
    public class Name
    {
        public ulong Value { get; }

        public ushort ManufacturerCode => (ushort)(Value >> 21 & 0x7FF);

        public byte Function => (byte)(Value >> 40 & 0xFF);

        public byte ArbitraryAddressCapable => (byte)(Value >> 63);

        public Name(ulong value)
        {
            Value = value;
        }

        /// <summary>The 8 data bytes of an address claim.</summary>
        public Name(byte[] data) : this(BitConverter.ToUInt64(data))
        {
        }

        public byte[] GetBytes()
        {
            return BitConverter.GetBytes(Value);
        }

        /// <summary>In address arbitration the lower NAME has the higher priority.</summary>
        public static bool operator <(Name left, Name right) => left.Value < right.Value;

        public static bool operator >(Name left, Name right) => left.Value > right.Value;

        public static bool operator ==(Name? left, Name? right) => left?.Value == right?.Value;

        public static bool operator !=(Name? left, Name? right) => !(left == right);

        public override bool Equals(object? obj) => obj is Name other && Value == other.Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"{Value:X}";
    }
}
