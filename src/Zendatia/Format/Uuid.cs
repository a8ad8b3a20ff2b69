/*
 * Holds a 16-byte UUID in network byte order, built from raw bytes, a System.Guid or a hex string,
 * and converts back to each of these forms. Guid input and output swap the first three fields on
 * little-endian systems, because Guid stores them least significant byte first. An instance counts
 * as valid only when the version nibble, the high four bits of byte 6, is nonzero, so Empty and
 * every failed parse are invalid. Equality, hashing, the operators and ToString treat every
 * invalid instance, and null, as one value.
 */
using System;

namespace Zendatia.Format {
    public class Uuid {
        /// <summary>
        /// All sixteen bytes are zero, so IsValid is false; the string constructor starts from this
        /// array.
        /// </summary>
        public static readonly Uuid Empty = new Uuid(new byte[16]);
        private Byte[] uuid;

        /// <summary>
        /// Gets a value indicating whether this <see cref="Uuid"/> is valid.
        /// </summary>
        public bool IsValid {
            get {
                // Byte 6 holds the version in its high nibble; zero there marks a value that was
                // never set.
                return uuid != null && uuid.Length == 16 && (uuid[6] & 0xf0) > 0;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Uuid"/> class.
        /// </summary>
        /// <param name="bytes">The 16bytes in network byte order (1st byte is MSB)</param>
        public Uuid(byte[] bytes) {
            // Copies the input, so later changes to the caller's array do not reach this instance.
            uuid = (byte[])bytes.Clone();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Uuid"/> class.
        /// </summary>
        /// <param name="guid">The 16bytes in byte order on local system (0th byte can be LSB)</param>
        public Uuid(Guid guid) {
            byte[] g = guid.ToByteArray();
            if (g.Length != 16) {
                g = Empty.uuid;
            }
            else if (BitConverter.IsLittleEndian == true) {
                // Example: Guid 00112233-4455-6677-8899-aabbccddeeff gives bytes 33 22 11 00 55 44
                // 77 66 88 99 ...; reversing 0-3, 4-5 and 6-7 yields 00 11 22 33 44 55 66 77 88 99
                // ..., the text order.
                Array.Reverse(g, 0, 4);
                Array.Reverse(g, 4, 2);
                Array.Reverse(g, 6, 2);
            }
            uuid = g;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Uuid"/> class.
        /// </summary>
        /// <param name="s">Hexdecimal string U in several formats.</param>
        public Uuid(string s) {
            // Any input rejected below leaves this invalid all-zero value.
            uuid = Uuid.Empty.uuid;
            if (string.IsNullOrEmpty(s)) {
                return;
            }

            // The prefix matches in any case and is removed before the bracket check, so
            // "urn:uuid:{...}" also parses.
            if (s.Length >= 9 && s.Substring(0, 9).ToLower() == "urn:uuid:") {
                s = s.Substring(9);
            }

            // Only a matching pair of braces or parentheses is removed; a lone bracket stays and
            // fails the length test.
            if (s.Length >= 2 && ((s[0] == '{' && s[s.Length - 1] == '}')
                || (s[0] == '(' && s[s.Length - 1] == ')'))) {
                s = s.Substring(1, s.Length - 2);
            }

            // Example: "00112233-4455-6677-8899-aabbccddeeff" has dashes at 8, 13, 18 and 23;
            // joining the 8, 4, 4, 4 and 12 character groups leaves 32 hex digits.
            if (s.Length >= 36 && s[8] == '-' && s[13] == '-' && s[18] == '-' && s[23] == '-') {
                s = s.Substring(0, 8) + s.Substring(9, 4) + s.Substring(14, 4) + s.Substring(19, 4) + s.Substring(24, 12);
            }

            // One digit pair per byte; the form without dashes reaches this test unchanged.
            if (s.Length != 32 || !IsHexString(s)) {
                return;
            }

            uuid = HexStringToByteArray(s);
        }


        #region Method Object::Equals implements IEquatable<Uuid>
        public override bool Equals(object obj) {
            if (obj == null) {
                return !IsValid;
            }

            Uuid other = obj as Uuid;

            if ((object)other == null) {
                return !IsValid;
            }

            return Equals(other);
        }

        #endregion Method Object::Equals implements IEquatable<Uuid>

        #region Method IEquatable<Uuid>::Equals implements IEquatable<Uuid>
        public bool Equals(Uuid rhs) {
            if ((object)rhs == null) {
                return !IsValid;
            }

            // Two invalid instances are equal whatever their bytes.
            if (!IsValid) {
                return !rhs.IsValid;
            }

            if (rhs.uuid.Length != uuid.Length) {
                return false;
            }

            for (int i = 0; i < uuid.Length; i++) {
                if (rhs.uuid[i] != uuid[i]) {
                    return false;
                }
            }

            return true;
        }

        #endregion Method IEquatable<Uuid>::Equals implements IEquatable<Uuid>


        /// <summary>
        /// True only for a random version 4 UUID: nibble 4 in byte 6 and the two top bits of byte 8
        /// set to binary 10.
        /// </summary>
        public bool Good() { return this.uuid != null
                && (uuid[6] & 0xf0) == 0x40
                && (uuid[8] & 0xc0) == 0x80; }

        public bool Bad() { return !Good(); }

        #region Method Object::GetHashCode override

        public override int GetHashCode() {
            if (!IsValid) {
                // All invalid instances compare equal, so they share one hash.
                return 0;
            }
            // Folds the four 4-byte words with XOR; invalid instances returned above, so equal
            // instances share a hash.
            return BitConverter.ToInt32(uuid, 0)
                ^ BitConverter.ToInt32(uuid, 4)
                ^ BitConverter.ToInt32(uuid, 8)
                ^ BitConverter.ToInt32(uuid, 12);
        }

        #endregion Method Object::GetHashCode override

        #region Static operators implement IEquatable<Uuid>

        public static bool operator ==(Uuid a, Uuid b) {
            if ((object)a == null) {
                if ((object)b == null) {
                    return true;
                }
                else {
                    // A null operand equals an invalid instance, so null == Uuid.Empty is true.
                    return !b.IsValid;
                }
            }
            return a.Equals(b);
        }

        public static bool operator !=(Uuid a, Uuid b) {
            return (a == b) == false;
        }

        #endregion Static operators implement IEquatable<Uuid>

        #region Method NewUuid

        /// <summary>
        /// Returns a new random Uuid created by System.Guid.NewGuid(),
        /// converted to network byte order.
        /// </summary>
        /// <returns>
        /// Uuid_V4 value in network byte order.
        /// </returns>
        public static Uuid NewUuid() {
            Guid guid = Guid.NewGuid();
            byte[] data = new byte[16];
            Array.Copy(guid.ToByteArray(), data, 16);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(data, 0, 4);
                Array.Reverse(data, 4, 2);
                Array.Reverse(data, 6, 2);
            }
            return new Uuid(data);
        }
        #endregion Method NewUuid

        #region Static Methods

        private static bool IsHexString(string s) {
            foreach (char c in s) {
                // Accepts ASCII digits and A-F or a-f only, as Convert.ToInt16 does.
                if (!(c >= 0x30 && c <= 0x39) && !(c >= 0x41 && c <= 0x46) && !(c >= 0x61 && c <= 0x66)) {
                    return false;
                }
            }
            return true;
        }

        private static string HexString(byte[] data, int startIndex, int length) {
            string hexString = string.Empty;
            for (int i = 0; i < length; i++) {
                // Each byte becomes two lowercase hex digits, e.g. 0xAB gives "ab".
                hexString += data[startIndex + i].ToString("x2");
            }
            return hexString;
        }

        public static byte[] HexStringToByteArray(string s) {
            // Two characters make one byte, so an odd trailing character is ignored.
            byte[] bytes = new byte[s.Length / 2];
            for (int i = 0; i < bytes.Length; i++) {
                // Base 16 parsing turns "ff" into 255; a non-hex pair throws FormatException.
                bytes[i] = (byte)Convert.ToInt16(s.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
        #endregion Static Methods

        #region Override public method Object::ToString

        public override string ToString() {
            // Invalid instances print as the Empty value in 8-4-4-4-12 groups.
            byte[] bytes = IsValid ? uuid : Uuid.Empty.uuid;
            return HexString(bytes, 0, 4) + "-" + HexString(bytes, 4, 2) + "-" + HexString(bytes, 6, 2) + "-" + HexString(bytes, 8, 2) + "-" + HexString(bytes, 10, 6);
        }

        #endregion Override public method Object::ToString

        #region Method ToBytes to export 16bytes

        public byte[] ToBytes() {
            // A copy, so callers cannot change this instance's bytes.
            return (byte[])uuid.Clone();
        }
        #endregion Method ToBytes to export 16bytes

        #region Method ToGuid to export System.Guid

        public Guid ToGuid() {
            byte[] bytes = ToBytes();
            // Undoes the swap made by the Guid constructor, turning network order back into the
            // layout Guid expects.
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(bytes, 0, 4);
                Array.Reverse(bytes, 4, 2);
                Array.Reverse(bytes, 6, 2);
            }
            return new Guid(bytes);
        }
        #endregion Method ToGuid to export System.Guid
    }
}
