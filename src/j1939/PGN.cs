/*
 * Represents a J1939 parameter group number, split into its data page, reserved, PDU format and
 * PDU specific fields plus the combined 18-bit value V. Instances are built from an identifier
 * value, from separate fields, from three bytes or by copying. Equality, hashing and hex text use
 * V only, so two instances with the same V are interchangeable.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace MelveNix.src.j1939
{
    /// <summary>SAE J1939</summary>
    public class PGN
    {
        #region Fields & Properties

        /// <summary>Data Page</summary>
        public byte DP { get; }
        /// <summary>
        /// Each field has a shift and mask that locate it in the 18-bit value: PS in bits 0-7, PF
        /// in bits 8-15, DP in bit 16 and R in bit 17.
        /// </summary>
        readonly int DPShift = 16;
        readonly uint DPMask = 0x01;

        /// <summary>PDU Format</summary>
        public byte PF { get; }
        readonly int PFShift = 8;
        readonly uint PFMask = 0xff;

        /// <summary>Reserved</summary>
        public byte R { get; }
        readonly int RShift = 17;
        readonly uint RMask = 0x01;

        /// <summary>PDU Specific</summary>
        public byte PS { get; }
        readonly int PSShift = 0;
        readonly uint PSMask = 0xff;

        /// <summary>Parameter Group Number</summary>
        public uint V { get; }
        readonly int PGNShift = 0;
        readonly uint PGNMask = 0x3ffff;

        /// <summary>SAE J1939-21 PDU formats and the global address</summary>
        public const byte PGN_PF_ACK = 0xE8;
        public const byte PGN_PF_AddressClaim = 0xEE;
        public const byte PGN_PF_TP_CM = 0xEC;
        public const byte PGN_PF_DT = 0xEB;
        public const byte PGN_PS_Global = 0xFF;
        public const byte PGN_PS_ACK = PGN_PS_Global;
        public const byte PGN_PS_AddressClaim = PGN_PS_Global;

        #endregion


        #region Constructors

        /// <summary>SAE J1939's PGN</summary>
        /// <param name="canIDWithoutSA">CanID without SA</param>
        public PGN(uint canIDWithoutSA)
        {
            // The input is read with PS in its lowest byte, so the source address must already be
            // removed. Masking V with 0x3FFFF drops any bits above R.
            DP = (byte)(canIDWithoutSA >> DPShift & DPMask);
            PF = (byte)(canIDWithoutSA >> PFShift & PFMask);
            R = (byte)(canIDWithoutSA >> RShift & RMask);
            PS = (byte)(canIDWithoutSA >> PSShift & PSMask);

            V = canIDWithoutSA >> PGNShift & PGNMask;
        }


        public PGN(uint r = 0, uint dp = 0, uint pf = 0, uint ps = 0)
        {
            DP = (byte)(dp & DPMask);
            PF = (byte)(pf & PFMask);
            PS = (byte)(ps & PSMask);
            R = (byte)(r & RMask);

            // V is assembled from the arguments as given, not from the masked properties. For
            // example, pf 0xEE and ps 0xFF give V 0xEEFF.
            V = (pf << PFShift) | (dp << DPShift) | (ps << PSShift) | (r << RShift);
        }


        /// <summary>Use byte[] 3 of PF, PS, DP</summary>
        /// <param name="pgn">PF, PS, DP</param>
        public PGN(byte[] pgn)
        {
            // Any length other than three throws, including an empty array.
            if (pgn.Length != 3)
            {
                throw new ArgumentException($"Invalid byte[] pgn, {BitConverter.ToString(pgn)} ");
            }

            List<byte> list = pgn.ToList();
            list.Add(0x00);

            // The zero byte pads to four bytes for ToUInt32, which uses machine byte order. On
            // little-endian hardware, bytes FF EE 00 give 0x00EEFF, so the first byte becomes PS
            // and the second PF.
            uint wPGN = BitConverter.ToUInt32(list.ToArray());

            DP = (byte)(wPGN >> DPShift & DPMask);
            PF = (byte)(wPGN >> PFShift & PFMask);
            R = (byte)(wPGN >> RShift & RMask);
            PS = (byte)(wPGN >> PSShift & PSMask);

            V = wPGN >> PGNShift & PGNMask;
        }

        #endregion

        public static bool operator !=(PGN left, PGN right)
        {
            return !(left == right);
        }

        public static bool operator ==(PGN left, PGN right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left is null || right is null) return false;
            return left.V == right.V;
        }

        public override bool Equals(object obj)
        {
            return obj is PGN other && this.V == other.V;
        }

        public override int GetHashCode() => V.GetHashCode();

        public PGN(PGN other)
        {
            DP = other.DP;
            PF = other.PF;
            R = other.R;
            PS = other.PS;
            V = other.V;
        }

        public byte[] ToByte()
        {
            // Keeps the low three bytes of V. On little-endian hardware this matches the
            // byte-array constructor's input order.
            return BitConverter.GetBytes(V).Take(3).ToArray();
        }

        public bool IsPDU1()
        {
            // A PF below 240 (0xF0) marks the PDU1 format, where J1939 uses PS as a destination
            // address.
            return PF < 240;
        }

        /// <summary>
        /// Returns hex representation of PGN
        /// </summary>
        /// <returns></returns>
        public override string ToString() => $"{V:X}";
    }
}
