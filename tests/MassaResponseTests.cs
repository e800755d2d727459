/*
 * Checks how a five-byte reply is decoded into status flags, a weighing step and a signed weight,
 * and that replies of any other length are refused with ArgumentException. Each case builds the
 * reply by hand, so no port or scale is involved.
 */
using System;
using Xunit;

namespace Resto.Front.Api.MassaScalesPlugin.Tests
{
    public class MassaResponseTests
    {
        /// <summary>
        /// Each flag has its own bit: 0x80 sets only completed, 0x40 only zero and 0x20 only net.
        /// 0x1F sets all five lower bits and none of the three flags.
        /// </summary>
        [Theory]
        [InlineData(0x80, true, false, false)]
        [InlineData(0x40, false, true, false)]
        [InlineData(0x20, false, false, true)]
        [InlineData(0x1F, false, false, false)]
        public void FirstByteCarriesThreeFlags(byte status, bool completed, bool zero, bool net)
        {
            var response = new MassaResponse(new byte[] { status, 0x00, 0x00, 0x00, 0x00 });

            Assert.Equal((completed, zero, net), (response.IsWeightCompleted, response.IsZeroActive, response.IsNetActive));
        }

        /// <summary>
        /// Bytes 0x10, 0x27 read low byte first give 0x2710 = 10000, and the weight is that count
        /// times the step divided by 1000. Code 1: 10000 × 0.1 / 1000 = 1. Code 5: 10000 × 100 /
        /// 1000 = 1000. Code 7 gives the same step as code 0.
        /// </summary>
        [Theory]
        [InlineData(0, "1.0", "10")]
        [InlineData(1, "0.1", "1")]
        [InlineData(4, "10.0", "100")]
        [InlineData(5, "100.0", "1000")]
        [InlineData(7, "1.0", "10")]
        public void SecondByteSelectsDiscreteness(byte code, string step, string weight)
        {
            var response = new MassaResponse(new byte[] { 0x80, code, 0x10, 0x27, 0x00 });

            Assert.Equal(decimal.Parse(step), response.WeightDiscretness);
            Assert.Equal(decimal.Parse(weight), response.Weight);
        }

        [Fact]
        public void TopBitOfLastByteIsTheSign()
        {
            // Only the last byte differs from the code 0 case above, so the magnitude stays 10 and
            // the 0x80 bit makes it negative.
            var response = new MassaResponse(new byte[] { 0x80, 0x00, 0x10, 0x27, 0x80 });

            Assert.True(response.IsNegative);
            Assert.Equal(-10m, response.Weight);
        }

        /// <summary>
        /// Lengths 4 and 6 sit just either side of the accepted five bytes.
        /// </summary>
        [Theory]
        [InlineData(4)]
        [InlineData(6)]
        public void ReplyOfWrongLengthIsRefused(int length)
        {
            Assert.Throws<ArgumentException>(() => new MassaResponse(new byte[length]));
        }
    }
}
