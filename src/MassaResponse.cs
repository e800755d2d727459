/*
 * Decodes the scale's five-byte weight reply: byte 0 carries three status flags in its top bits,
 * byte 1 selects a discreteness step, and bytes 2 to 4 hold a 24-bit little-endian magnitude whose
 * top bit marks a negative weight.
 */
using System;

namespace Resto.Front.Api.MassaScalesPlugin
{
    public class MassaResponse
    {
        public bool IsWeightCompleted { get; }

        public bool IsZeroActive { get; }

        public bool IsNetActive { get; }

        public decimal WeightDiscretness { get; }

        public bool IsNegative { get; }

        public decimal Weight { get; }

        public MassaResponse(byte[] bytes)
        {
            if (bytes.Length != 5)
            {
                throw new ArgumentException("Bytes length should equals 5", nameof(bytes));
            }

            IsWeightCompleted = (bytes[0] & 128) != 0;
            IsZeroActive = (bytes[0] & 64) != 0;
            IsNetActive = (bytes[0] & 32) != 0;

            // Code 0 and any unlisted code give a step of 1.0, code 1 gives 0.1, code 4 gives 10.0
            // and code 5 gives 100.0.
            switch (bytes[1])
            {
                case 0:
                    WeightDiscretness = 1.0m;
                    break;
                case 1:
                    WeightDiscretness = 0.1m;
                    break;
                case 4:
                    WeightDiscretness = 10.0m;
                    break;
                case 5:
                    WeightDiscretness = 100.0m;
                    break;
                default:
                    WeightDiscretness = 1.0m;
                    break;
            }

            // The sign bit is cleared in the caller's array before the magnitude is built, so it
            // never adds 0x800000; IsNegative must be set first because CalculateWeight reads it.
            if ((bytes[4] & 128) != 0)
            {
                IsNegative = true;
                bytes[4] = (byte)(bytes[4] & 127);
            }

            Weight = CalculateWeight(new byte[] {bytes[2], bytes[3], bytes[4]});
        }

        private decimal CalculateWeight(byte[] weightBytes)
        {
            if (weightBytes.Length != 3)
            {
                throw new ArgumentException("Weight bytes length should equals 3", nameof(weightBytes));
            }

            // Raw value times step, divided by 1000.0: bytes 0x10, 0x27, 0x00 with step 1.0 give
            // 10000 * 1.0 / 1000.0 = 10.
            var result = ((weightBytes[2] << 16) + (weightBytes[1] << 8) + weightBytes[0]) * WeightDiscretness / 1000.0m;

            return IsNegative ? -result : result;
        }
    }
}
