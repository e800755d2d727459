/*
 * Checks MeasureWeight against a VirtualScale on port 21. Incomplete replies are passed over until
 * a completed one arrives. Replies that never complete time out, a truncated reply fails, and a
 * scale that was never started refuses.
 */
using System;
using System.Diagnostics;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Resto.Front.Api.MassaScalesPlugin.Tests
{
    public class WeighTests
    {
        /// <summary>
        /// Lacks the 0x80 completed bit but carries the same 10000 count as the stable replies, so
        /// only the status byte keeps it from counting.
        /// </summary>
        private static readonly byte[] Unstable = { 0x00, 0x00, 0x10, 0x27, 0x00 };

        [Fact]
        public void StableReplyGivesWeightWithSign()
        {
            // Replies are served in order, with the last one repeated. The first measurement sees
            // Unstable and then the completed reply, giving 10. The second gets the sign-bit
            // reply, giving -10.
            using var virtualScale = new VirtualScale(21, Unstable, new byte[] { 0x80, 0x00, 0x10, 0x27, 0x00 }, new byte[] { 0x80, 0x00, 0x10, 0x27, 0x80 });
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(21, autorun: true));

            Assert.Equal(10m, scale.MeasureWeight().Weight);
            Assert.Equal(-10m, scale.MeasureWeight().Weight);
            scale.RemoveDevice();
        }

        [Fact]
        public void OnlyUnstableRepliesTimeOut()
        {
            using var virtualScale = new VirtualScale(21, Unstable);
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(21, autorun: true));
            var stopwatch = Stopwatch.StartNew();

            Assert.Equal("Scale weight timeout", Assert.Throws<DeviceException>(() => scale.MeasureWeight()).Message);
            // At least five seconds must pass before the timeout, with up to four seconds of slack
            // on top.
            Assert.InRange(stopwatch.ElapsedMilliseconds, 5000, 9000);
            scale.RemoveDevice();
        }

        [Fact]
        public void ShortReplyFails()
        {
            // Three bytes instead of five. Only the start of the resulting message is fixed.
            using var virtualScale = new VirtualScale(21, new byte[] { 0x80, 0x00, 0x10 });
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(21, autorun: true));

            Assert.StartsWith("Scale weight failed.", Assert.Throws<DeviceException>(() => scale.MeasureWeight()).Message);
            scale.RemoveDevice();
        }

        [Fact]
        public void MeasureBeforeStartThrows()
        {
            // No VirtualScale and no autorun, so Create never opens port 21 and the scale stays
            // unstarted.
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(21));

            Assert.Equal("Scale not started.", Assert.Throws<DeviceException>(() => scale.MeasureWeight()).Message);
        }
    }
}
