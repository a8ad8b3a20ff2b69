/*
 * xUnit tests of Utc: a time held as whole seconds since 1970 in an unsigned 32-bit count, rounded
 * to the nearest second and zero when out of range. The tests cover its byte and DateTime forms,
 * and GetNonce, which returns a value larger than both the last stored one and roughly the current
 * time, and writes it back to a file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Zendatia.Tests
{
    public class UtcTests
    {
        /// <summary>
        /// .4 of a second rounds down and .5 rounds up. A second before 1970 or one past
        /// uint.MaxValue seconds gives 0, which prints as an empty string.
        /// </summary>
        [Theory]
        [InlineData("2026-12-14T05:29:01.4Z", 1797226141u, "2026-12-14T05:29:01Z")]
        [InlineData("2026-12-14T05:29:01.5Z", 1797226142u, "2026-12-14T05:29:02Z")]
        [InlineData("1969-12-31T23:59:59Z", 0u, "")]
        [InlineData("2106-02-07T06:28:16Z", 0u, "")]
        [InlineData("2106-02-07T06:28:15Z", uint.MaxValue, "2106-02-07T06:28:15Z")]
        public void ConvertsDateTimeToRoundedSeconds(string text, uint ticks, string utcText)
        {
            var dt = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            var utc = new Utc(dt);
            Assert.Equal(ticks, utc.Ticks);
            Assert.Equal(utcText, utc.ToString());
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ticks), utc.ToDateTime());
            Assert.Equal(DateTimeKind.Utc, utc.ToDateTime().Kind);
        }

        [Fact]
        public void ConvertsToAndFromBytes()
        {
            var utc = new Utc(0x01020304u);
            // The bytes are little-endian: 0x01020304 becomes 4, 3, 2, 1.
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, utc.ToBytes());
            Assert.Equal(utc.Ticks, new Utc(utc.ToBytes()).Ticks);
            // Three bytes are not a valid length and give a zero value.
            Assert.True(new Utc(new byte[] { 4, 3, 2 }).IsZero);
        }

        static uint Stored(string file)
        {
            // The file holds the last nonce as four little-endian bytes at its start.
            return BitConverter.ToUInt32(File.ReadAllBytes(file), 0);
        }

        [Fact]
        public void NonceRisesAndIsStored()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var first = Utc.GetNonce(file);
            var second = Utc.GetNonce(file);
            var third = Utc.GetNonce(file);
            // The first nonce may lag the clock read afterwards by at most one second.
            Assert.True(first.Ticks >= Utc.Now.Ticks - 1);
            Assert.True(second.Ticks > first.Ticks);
            Assert.True(third.Ticks > second.Ticks);
            Assert.Equal(third.Ticks, Stored(file));
            File.Delete(file);
        }

        [Fact]
        public async Task NonceWaitsWhileAnotherHolderHasTheFileLocked()
        {
            var file = Path.GetTempFileName();
            // The stored value is ahead of the clock, so the nonce has to come from the file
            // rather than from the current time.
            var stored = Utc.Now.Ticks + 1000;
            File.WriteAllBytes(file, BitConverter.GetBytes(stored));
            // FileShare.None keeps GetNonce out until the delayed task disposes this stream about
            // 300 ms later.
            var holder = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var release = Task.Delay(300).ContinueWith(_ => holder.Dispose());

            // The second argument bounds how long GetNonce keeps trying; it has to outlast the
            // lock.
            var nonce = Utc.GetNonce(file, 5000);
            await release;
            // The result is exactly one above the stored value, and it was written back.
            Assert.Equal(stored + 1, nonce.Ticks);
            Assert.Equal(nonce.Ticks, Stored(file));
            File.Delete(file);
        }
    }
}
