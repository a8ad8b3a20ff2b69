/*
 * Identifies a file's format from its first bytes: a TSF signature in either byte order, JSON, or
 * XML with an optional UTF-8 or UTF-16 byte order mark. An instance opens the file, runs the
 * static Read(BinaryReader) check once and keeps the result in DetectedType. The IsOfType and
 * IsHeader properties test that value through the static helpers. Peek runs the same check on an
 * open reader and seeks back afterward. Type values combine a family bit (Tsf, Xml, Json, Error)
 * with a small variant number, so each family test is a single mask.
 */
using System;
using System.IO;

namespace Zendatia.Format
{
    public class Header
    {
        public Header.Type DetectedType { get; private set; }

        /// <summary>
        /// Checks the file at once and drops Read's return value, so callers read DetectedType
        /// instead; exceptions other than a too-short file propagate out of the constructor.
        /// </summary>
        public Header(string fileName)
        {
            Read(fileName);
        }

        /// <summary>
        /// Returns false only when the file exists but reading raised; a missing file sets
        /// ErrorMissingFile yet still returns false via the early exit. A file too short for the
        /// bytes checked is Unknown; other read exceptions are rethrown after marking
        /// ErrorAccessDenied.
        /// </summary>
        public bool Read(string fileName)
        {
            if (false == File.Exists(fileName)) { DetectedType = Type.ErrorMissingFile; return false; }
            DetectedType = Type.Unknown;
            FileStream file = null;
            BinaryReader reader = null;
            try
            {
                file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(file);
                DetectedType = Read(reader);
            }
            catch (EndOfStreamException)
            {
                DetectedType = Type.Unknown;
            }
            catch
            {
                DetectedType = Type.ErrorAccessDenied;
                throw;
            }
            finally
            {
                                // Disposing the BinaryReader also closes the FileStream it wraps;
                                // the else branch covers a failure after the stream opened but
                                // before the reader existed.
                                if (reader != null) { reader.Dispose(); }
                else if (file != null) { file.Dispose(); }
            }
            return (DetectedType != Type.ErrorAccessDenied);
        }

        public bool IsHeaderAvailable { get { return IsAvailable(DetectedType); } }
        public bool IsHeaderUnavailable { get { return IsUnavailable(DetectedType); } }
        public bool IsOfTypeTsfLE { get { return IsTsfLE(DetectedType); } }
        public bool IsOfTypeTsfs { get { return IsTsfs(DetectedType); } }
        public bool IsOfTypeXmls { get { return IsXmls(DetectedType); } }
        public bool IsOfTypeJson { get { return IsJson(DetectedType); } }

        /// <summary>
        /// Classifies from the current position, then seeks back so the caller can read the same
        /// bytes again; the stream must support seeking.
        /// </summary>
        public static Type Peek(BinaryReader reader)
        {
            long position = reader.BaseStream.Position; // Save the read position
            Type type = Read(reader);
            reader.BaseStream.Position = position; // Restore the read position
            return type;
        }

        /// <summary>
        /// Only the 0x8000 Error bit matters, so Unknown (1) and Undefined (0) count as available,
        /// while ErrorMissingFile and ErrorAccessDenied do not.
        /// </summary>
        public static bool IsAvailable(Type type) { return (type & Type.Error) == 0; }
        public static bool IsUnavailable(Type type) { return !IsAvailable(type); }
        public static bool IsTsfLE(Type type) { return type == Type.TsfLe; }
        /// <summary>
        /// Masks the 0x0008 family bit, so Tsf, TsfLe (0x9) and TsfBe (0xA) all pass, whereas
        /// IsTsfLE needs the exact value.
        /// </summary>
        public static bool IsTsfs(Type type) { return ((type & Type.Tsf) != 0); }
        public static bool IsXmls(Type type) { return ((type & Type.Xml) != 0); }
        public static bool IsJson(Type type) { return ((type & Type.Json) != 0); }

        private enum Bom
        {
            None = 0,
            Utf8,
            Utf16Le,
            Utf16Be
        }

        public enum Type
        {
            Undefined = 0,
            Unknown = 1,
            Tsf = 0x0008,
            TsfLe = 0x0009,     // Type = Tsf | 1
            TsfBe = 0x000A,     // Type = Tsf | 2
            Xml = 0x0010,
            XmlUtf8 = 0x0011,   // Type = Xml | 1
            XmlUtf16Le = 0x0012,    // Type = Xml | 2
            XmlUtf16Be = 0x0013,    // Type = Xml | 3
            Json = 0x0020,
            Error = 0x8000,
            ErrorMissingFile = 0x8001,
            ErrorAccessDenied = 0x8002
        }

        /// <summary>
        /// Consumes bytes and stops at the first decision; a stream that ends mid-check throws
        /// EndOfStreamException from the reader, which Read(string) maps to Unknown.
        /// </summary>
        public static Type Read(BinaryReader reader)
        {
            byte first = reader.ReadByte();
            // TSF needs 1 and 0xE1 followed by a byte pair whose order gives the byte order; any
            // other continuation is Unknown without trying the JSON or XML checks.
            if (first == 1) // Could be TSF
            {
                if (reader.ReadByte() == 0xe1) 
                {
                    first = reader.ReadByte();
                    if (first == 0x74)
                    {
                        if (reader.ReadByte() == 0x73)
                        {
                            return Type.TsfLe;
                        } // LE TSF
                    }
                    else if (first == 0x73)
                    {
                        if (reader.ReadByte() == 0x74)
                        {
                            return Type.TsfBe;
                        } // BE TSF
                    }
                }
                return Type.Unknown; // Not a TSF file
            }
            else if (first == '{')
            {
                // Only '{' as the very first byte counts; leading whitespace or a byte order mark
                // before it gives Unknown.
                return Type.Json;
            } // JSON file

            Bom bom = Bom.None; // Check for byte order mark
            if (first == 0xef)
            {
                // ReadUInt16 is little-endian, so the bytes BB BF after EF read as 0xBFBB,
                // completing the UTF-8 mark EF BB BF.
                if (reader.ReadUInt16() != 0xbfbb)
                    { return Type.Unknown; }
                bom = Bom.Utf8;
                first = reader.ReadByte();
            }
            else if (first == 0xff)
            {
                if (reader.ReadByte() != 0xfe)
                    { return Type.Unknown; }
                bom = Bom.Utf16Le;
                first = reader.ReadByte();
            }
            else if (first == 0xfe)
            {
                if (reader.ReadByte() != 0xff)
                    { return Type.Unknown; }
                bom = Bom.Utf16Be;
                first = reader.ReadByte();
            }

            if (first == '<') // Check for XML identifier
            {
                // A zero after '<' means UTF-16 little-endian layout, with each ASCII character of
                // "?xml" followed by a zero byte; this is accepted only after the FF FE mark.
                first = reader.ReadByte();
                if (first == 0)
                {
                    if (bom == Bom.Utf16Le &&
                        reader.ReadByte() == '?' && reader.ReadByte() == 0 &&
                        reader.ReadByte() == 'x' && reader.ReadByte() == 0 &&
                        reader.ReadByte() == 'm' && reader.ReadByte() == 0 &&
                        reader.ReadByte() == 'l' && reader.ReadByte() == 0)
                        { return Type.XmlUtf16Le; }
                }
                else if (first == '?')
                {
                    // With Bom values 0 to 3, clearing the Utf8 bit leaves zero only for None and
                    // Utf8, so single-byte "<?xml" gives Xml with no mark, XmlUtf8 after the UTF-8
                    // mark, and Unknown after a UTF-16 mark.
                    if ((bom & ~Bom.Utf8) == Bom.None &&
                        reader.ReadByte() == 'x' &&
                        reader.ReadByte() == 'm' &&
                        reader.ReadByte() == 'l')
                        { return (bom != Bom.Utf8) ? Type.Xml : Type.XmlUtf8; }
                }
            }
            else if (first == 0 && bom == Bom.Utf16Be)
            {
                // Big-endian UTF-16 puts the zero byte first, so after FE FF the leading zero is
                // already in first and the rest must be '<' 0 '?' 0 'x' 0 'm' 0 'l'.
                if (reader.ReadByte() == '<' && reader.ReadByte() == 0 &&
                    reader.ReadByte() == '?' && reader.ReadByte() == 0 &&
                    reader.ReadByte() == 'x' && reader.ReadByte() == 0 &&
                    reader.ReadByte() == 'm' && reader.ReadByte() == 0 &&
                    reader.ReadByte() == 'l')
                    { return Type.XmlUtf16Be; }
            }
            return Type.Unknown;
        }
    }
}
