using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zendatia {

    /// <summary>
    /// Coordinated Universal Time in uint, from 1970-01-01T00:00:00Z
    /// </summary>
    public struct Utc {
        public static readonly Utc Zero = new Utc(0);
        public static readonly Utc MinValue = new Utc(1);
        public static readonly Utc MaxValue = new Utc(uint.MaxValue);
        private uint ticks;

        /// <summary>
        /// Gets the seconds from January 1, 1970 00:00:00 UTC.
        /// </summary>
        public uint Ticks {
            get {
                return ticks;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is 1970-01-01T00:00:01Z UTC.
        /// </summary>
        public bool IsMinValue {
            get {
                return ticks == 1;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is 2106-02-07T06:28:15Z UTC.
        /// </summary>
        public bool IsMaxValue {
            get {
                return ticks == uint.MaxValue;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is 1970-01-01T00:00:00Z UTC.
        /// </summary>
        public bool IsZero {
            get {
                return ticks == 0;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Utc"/> struct.
        /// </summary>
        /// <param name='t'>
        /// Ticks from January 1, 1970 00:00:00 UTC
        /// </param>
        public Utc(uint t) {
            ticks = t;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Utc"/> struct.
        /// </summary>
        /// <param name='dt'>
        /// Datetime value to set to this Utc instance.
        /// This value is converted to UTC and rounded to whole seconds from January 1, 1970 00:00:00 UTC.
        /// </param>
        public Utc(DateTime dt) {
            // Subtracting 621355967995000000 (half a second short of the 1970 epoch in .NET ticks)
            // rounds to the nearest second; e.g. 12:00:00.6 becomes 12:00:01, 12:00:00.4 stays
            // 12:00:00.
            long ticks = (dt.ToUniversalTime().Ticks - 621355967995000000L) / TimeSpan.TicksPerSecond;
            // Instants before 1970-01-01T00:00:01Z or after the uint range collapse to Zero rather
            // than wrapping.
            if (ticks < 1 || ticks > uint.MaxValue) {
                this.ticks = 0;
            }
            else {
                this.ticks = (uint)ticks;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Utc"/> struct.
        /// </summary>
        /// <param name='arr'>
        /// Seconds-precision UTC ticks as uint in little endian (x86).
        /// These ticks are the seconds passed from January 1,1970 00:00:00 Z.
        /// </param>
        public Utc(byte[] arr) {
            // Any array that is not exactly 4 bytes yields Zero; a null array throws on Length.
            ticks = (arr.Length == 4) ? BitConverter.ToUInt32(arr, 0) : 0;
        }

        /// <summary>
        /// Gets the Utc value now.
        /// </summary>
        public static Utc Now {
            get {
                return new Utc(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Converts this instance to DateTime.
        /// Return value is always Kind.UTC.
        /// </summary>
        public DateTime ToDateTime() {
            // Ticks 0 maps back to the epoch, 1970-01-01T00:00:00Z.
            return new DateTime(
                (long)ticks * TimeSpan.TicksPerSecond + DateTime.UnixEpoch.Ticks,
                DateTimeKind.Utc);
        }

        /// <summary>
        /// Converts this instance to byte array.
        /// </summary>
        public byte[] ToBytes() {
            return BitConverter.GetBytes(ticks);
        }


        /// <summary>
        /// Converts this instance to UTC notation string.
        /// </summary>
        /// <returns>UTC notation string.</returns>
        public override string ToString() {
            // Zero formats as an empty string, so it never prints as 1970-01-01T00:00:00Z.
            if (IsZero) {
                return string.Empty;
            }
            DateTime dt = ToDateTime();
            return string.Format(
                "{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}Z",
                dt.Year, dt.Month, dt.Day,
                dt.Hour, dt.Minute, dt.Second);
        }

        /// <summary>
        /// Returns the current Utc, raised above the last value stored in the given file,
        /// and stores the returned seconds ticks in that file (4 bytes, little endian).
        /// The file is opened exclusively; while it is locked by another process,
        /// access is retried until the timeout elapses.
        /// </summary>
        /// <param name="fileName">
        /// The state of this method is stored in this file.
        /// </param> 
        /// <param name="timeout">Timeout in milliseconds. 5000ms by default.</param> 
        public static Utc GetNonce(string fileName, uint timeout = 5000) {
            // Read before any file access, so the clock value is fixed even if the lock wait below
            // takes seconds.
            var now = Utc.Now.Ticks;
            // Start of the retry window; TickCount is cast to uint so the elapsed check keeps
            // working after it wraps negative.
            var start = (uint)Environment.TickCount;
            if (File.Exists(fileName)) {
                while (true) {
                    try {
                        using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                            byte[] bytes = new byte[4];
                            var n = fs.Read(bytes, 0, 4);
                            // A file shorter than 4 bytes is treated as having no stored value and
                            // is simply overwritten.
                            if (n == 4) {
                                uint last = BitConverter.ToUInt32(bytes, 0);
                                // Raising to last + 1 keeps results strictly increasing across
                                // calls and processes sharing the file, even within one second or
                                // if the clock steps back.
                                if (now <= last) {
                                    now = last + 1;
                                }
                            }
                            // Rewind so the new value replaces the 4 bytes just read instead of
                            // being appended.
                            fs.Seek(0, SeekOrigin.Begin);
                            fs.Write(BitConverter.GetBytes(now), 0, 4);
                        }
                    }
                    catch (IOException ex) {
                        // Only a sharing violation is retried: HRESULT 0x80070020 on Windows, 11
                        // (EWOULDBLOCK) on Linux. Any other IO error ends the loop and the
                        // unstored value is still returned.
                        var hr = Marshal.GetHRForException(ex);
                        if (hr != unchecked((int)0x80070020) && hr != 11) {
                            break;
                        }
                        // Unchecked subtraction gives the right elapsed milliseconds across a
                        // TickCount wrap; once over timeout the value is returned without being
                        // stored.
                        if (unchecked((uint)Environment.TickCount - start) > timeout) {
                            break;
                        }
                        continue;
                    }
                    catch {
                    }
                    // Reached after a successful write or a non-IO exception, which is swallowed.
                    break;
                }
            }
            else {
                while (true) {
                    try {
                        // CreateNew fails if another process made the file after the Exists check;
                        // the call then starts over and compares with the value stored there.
                        using (var fs = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                            fs.Write(BitConverter.GetBytes(now), 0, 4);
                        }
                    }
                    catch (IOException ex) {
                        if (File.Exists(fileName)) {
                            return GetNonce(fileName, timeout);
                        }
                        var hr = Marshal.GetHRForException(ex);
                        if (hr != unchecked((int)0x80070020) && hr != 11) {
                            break;
                        }
                        if (unchecked((uint)Environment.TickCount - start) > timeout) {
                            break;
                        }
                        continue;
                    }
                    catch {
                    }
                    break;
                }
            }
            // Returned even when the file could not be read or written, so strict increase holds
            // only when storage succeeded.
            return new Utc(now);
        }
    }
}
