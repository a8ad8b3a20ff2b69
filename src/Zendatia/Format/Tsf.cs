/*
 * Reads and writes a compact tagged binary format held in one in-memory byte buffer. Each field
 * starts with a tag byte that packs a numeric id in its upper five bits and a type code in its
 * lower three. The tag is followed by fixed-size data, a length-prefixed block, a nested container
 * or an extension array. Writing goes Create, then the Write methods, then ToBytes or WriteFile.
 * Reading goes Open or ReadFile, which detects a four-byte byte-order header, then ReadToken or
 * the Select, ReadArraySize and Skip helpers, then a Read overload for the current value. Both
 * directions share one cursor, the byte-swap flag and a status whose Error value makes the
 * byte-level Write and Read primitives refuse further work until Create or Open resets it.
 */
using System;
using System.IO;

namespace Zendatia.Format
{

  /// <summary>
  /// Holds either a document being built or one being parsed; Create and Open both reset all state
  /// through Init, so an instance can switch from one to the other.
  /// </summary>
  public class Tsf
	{
		#region types

		/// <summary>
		/// Result of ReadToken. End, EndOfStream and Error share the numeric values 1 to 3 with the
		/// Status members of the same names, because ReadToken casts a finished status straight to
		/// a Token; both orders must stay aligned.
		/// </summary>
		public enum Token
		{
			None, End, EndOfStream, Error,
			EndOfArray, EndOfCollection, Data, Collection, Array, Ext
		}

        /// <summary>
        /// Only Create accepts LittleEndian and BigEndian, and it turns them into Normal or Rev for
        /// the running machine. Rev means multi-byte values are byte-swapped against machine order;
        /// None means no header.
        /// </summary>
        public enum HeaderType
        {
            None, Normal, Rev, LittleEndian, BigEndian
        }

        #endregion types

        #region fields

        /// <summary>
        /// Document buffer. When writing, its length is the fixed capacity given to Create and
        /// nothing grows it, so a write past the end sets Error.
        /// </summary>
        byte[] Data = null;
        HeaderType Ht = HeaderType.None;
		/// <summary>
		/// Single cursor shared by both directions: the next free byte when writing, the next
		/// unread byte when reading.
		/// </summary>
		int pos = 0;
		/// <summary>
		/// True when multi-byte numbers must be byte-swapped between buffer and machine order;
		/// applied only through WriteSorted and ReadSorted, never to raw byte blocks or Uuid
		/// values.
		/// </summary>
		bool reverse = false;
		/// <summary>
		/// Error stops the byte-level Write and Read methods. End or EndOfStream makes ReadToken
		/// keep returning that token without reading.
		/// </summary>
		Status status = Status.Data;
		/// <summary>
		/// Reader: byte size of the current data item or extension-array element. Writer: element
		/// width set by the WriteFixedArray header and checked by each WriteFixedArray(value) call.
		/// </summary>
		int dataSize = 0;
		/// <summary>
		/// Elements of the current extension array not yet passed, counting the one under the
		/// cursor; zero outside such arrays.
		/// </summary>
		int dataCount = 0;
		/// <summary>
		/// Extension code of the last Ext token, consulted by SelectNextItem.
		/// </summary>
		byte Ext = 0;

		/// <summary>
		/// Current nesting depth; zero is the document's top level.
		/// </summary>
		int Level = 0;
		/// <summary>
		/// Per-depth bookkeeping. Count is stored at the index of the enclosing level and holds how
		/// many elements of the open array are still to end. CurrId is the last id read at that
		/// depth and enforces strictly increasing ids.
		/// </summary>
		struct LevelData
		{
			public int Count;
			public int CurrId;
		}

		/// <summary>
		/// Init allocates 1024 entries, so ReadToken rejects nesting that would reach depth 1024.
		/// </summary>
		LevelData[] levelData = null;
        int Count = 0; // count of all elements in collection or array
        /// <summary>
        /// Id of the most recent tag, after decoding the escape used for ids of 0x1F and above.
        /// </summary>
        int Id = 0;

        #endregion fields

        #region constructors & destructors

        /// <summary>
        /// Allocates nothing. Create, Open or ReadFile must run before any read or write, since
        /// only they call Init and set up the buffers.
        /// </summary>
        public Tsf() 
		{
		}
        public Tsf(int size, HeaderType ht = HeaderType.Normal, bool writeHeader = true)
        {
            Create(size, ht, writeHeader);
        }
        public Tsf(byte[] data)
        {
            Open(data);
        }
        public Tsf(byte[] data, int offset, int size)
        {
            Open(data, offset, size);
        }
        public Tsf(string fileName)
        {
            Open(fileName);
        }

        /// <summary>
        /// True when numbers in the buffer use the byte order opposite to this machine's.
        /// </summary>
        public bool Reverse { get { return reverse; } }

        #endregion constructors & destructors

        #region status

        /// <summary>
        /// Only Error counts as bad; End and EndOfStream still report Good.
        /// </summary>
        public bool Good
		{
			get
			{
				return status != Status.Error;
			}
		}
		public bool Bad
		{
			get
			{
				return !Good;
			}
		}

		/// <summary>
		/// Returns every field to its empty state and allocates a fresh level table; Create, Open
		/// and ReadFile call it first.
		/// </summary>
		private void Init()
		{
            Data = null;
            Ht = HeaderType.None;
            pos = 0;
			reverse = false;
			status = Status.Data;
			dataSize = 0;
			dataCount = 0;
			Ext = 0;

			Level = 0;
			levelData = new LevelData[1024];
            Count = 0; // count of all elements in collection or array
            Id = 0;
        }

        /// <summary>
        /// Set by ReadToken, SelectNextItem or the WriteFixedArray header.
        /// </summary>
        public int DataSize { get { return dataSize; } }
        public int DataCount { get { return dataCount; } }

		/// <summary>
		/// Select and ReadArraySize rewind through this setter, so that a tag they looked at is
		/// read again by the next call.
		/// </summary>
		public int Pos
		{
			get
			{
				return pos;
			}
			set
			{
				pos = value;
			}
		}

        #endregion status

        #region create

        /// <summary>
        /// Allocates a zero-filled buffer of exactly size bytes; this is the hard capacity for
        /// everything written afterwards.
        /// </summary>
        public void Create(int size, HeaderType ht = HeaderType.Normal, bool writeHeader = true)
        {
            Init();

            Data = new byte[size];

            if (ht == HeaderType.LittleEndian || ht == HeaderType.BigEndian)
            {
                // Example on a little-endian machine: LittleEndian gives true ^ true = false, so
                // Normal; BigEndian gives false ^ true = true, so Rev.
                ht = (ht == HeaderType.LittleEndian) ^ BitConverter.IsLittleEndian ?
                    HeaderType.Rev :
                    HeaderType.Normal;
            }

            Ht = ht;
            // Buffers under four bytes get no header and keep reverse false. With writeHeader
            // false the byte order is still chosen but nothing marks it, so Open would later read
            // in machine order.
            if (ht != HeaderType.None && size >= 4)
            {
                if (writeHeader)
                {
                    // Magic 0x01 0xE1, then "ts" when the data is little-endian or "st" when it is
                    // big-endian; ReadHeader maps these back to the reverse flag of the reading
                    // machine.
                    Data[0] = 0x01;
                    Data[1] = 0xE1;
                    if (ht == HeaderType.Rev ^ BitConverter.IsLittleEndian)
                    {
                        Data[2] = (byte)'t';
                        Data[3] = (byte)'s';
                    }
                    else
                    {
                        Data[2] = (byte)'s';
                        Data[3] = (byte)'t';
                    }
                    // The body starts after the header; pos is also what ToBytes and WriteFile
                    // emit.
                    pos = 4;
                }
                reverse = ht == HeaderType.Rev;
            }
        }

        /// <summary>
        /// Copies only the pos bytes written so far, not the whole capacity.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] res = new byte[pos];
            Array.Copy(Data, res, pos);
            return res;
        }

        #endregion create

        #region write methods

        /// <summary>
        /// Lowest-level single-byte append; buffer overflow becomes the Error status here or in
        /// Write(byte[], int, int).
        /// </summary>
        bool Write(byte b)
        {
            if (status == Status.Error) return false;
            if (pos + 1 > Data.Length)
            {
                status = Status.Error;
                return false;
            }
            Data[pos++] = b;
            return true;
        }
        /// <summary>
        /// Runs of 0xFF that WriteNumber uses to escape into its 4-byte form (three 0xFF) and
        /// 8-byte form (seven 0xFF).
        /// </summary>
        static byte[] Prefix = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// Code written after a type-7 tag. FixedArray (17) and VarArray (18) carry element data.
        /// ReadToken also passes any code whose low four bits are zero, with no payload, and
        /// rejects every other code.
        /// </summary>
        public enum Extension
        {
            Default,
            Null,
            Redef,
            FixedArray = 17,
            VarArray
        };

        bool Write(byte[] src)
        {
            return Write(src, 0, src.Length);
        }
        /// <summary>
        /// Raw copy with no byte-order handling. The bounds check comes before the copy, so a
        /// failed write leaves both the buffer and pos unchanged.
        /// </summary>
        bool Write(byte[] src, int srcOffset, int count)
        {
            if (status == Status.Error) return false;
            if (pos + count > Data.Length)
            {
                status = Status.Error;
                return false;
            }

            Array.Copy(src, srcOffset, Data, pos, count);
            pos += count;
            return true;
        }

        bool WriteSorted(byte[] src)
        {
            return WriteSorted(src, 0, src.Length);
        }
        /// <summary>
        /// Swaps the bytes inside the buffer after copying, leaving the caller's array untouched.
        /// Example: UInt16 0x1234 from a little-endian machine arrives as 34 12 and is stored as 12
        /// 34 in a Rev document.
        /// </summary>
        bool WriteSorted(byte[] src, int srcOffset, int count)
        {
            if (reverse)
            {
                if (!Write(src, srcOffset, count)) return false;
                Array.Reverse(Data, pos - count, count);
                return true;
            }
            else return Write(src, srcOffset, count);
        }

        /// <summary>
        /// Variable-length unsigned integer, decoded by GetNumber. Values below 0xFF take one byte.
        /// Otherwise an all-0xFF lead selects a wider form: 0xFF plus 2 bytes, three 0xFF plus 4,
        /// or seven 0xFF plus 8, with the wide part in document byte order. Example: 300 becomes FF
        /// followed by 300 in two bytes, and 255 itself needs the 2-byte form because 0xFF is the
        /// escape.
        /// </summary>
        bool WriteNumber(UInt64 num)
        {
           if(num < 0xFF)
            {
                byte[] bytes = new byte[] { (byte)num };
                return Write(bytes, 0, 1);
            }
            else if (num < 0xFFFF)
            {
                byte[] bytes = BitConverter.GetBytes((UInt16)num);

                if (!Write(0xFF)) return false;
                else return WriteSorted(bytes, 0, 2);
            }
            else if (num < 0xFFFFFFFF)
            {
                // GetNumber reads the three 0xFF back as the 1-byte escape plus a 2-byte 0xFFFF,
                // which is its next escape; byte order does not matter for all-ones values.
                byte[] bytes = BitConverter.GetBytes((UInt32)num);

                if (!Write(Prefix, 0, 3)) return false;
                else return WriteSorted(bytes, 0, 4);
            }
            else if (num < 0xFFFFFFFFFFFFFFFF)
            {
                byte[] bytes = BitConverter.GetBytes(num);

                if (!Write(Prefix, 0, 7)) return false;
                else return WriteSorted(bytes, 0, 8);
            }
            else
            {
                status = Status.Error;
                return false;
            }
        }

        /// <summary>
        /// Tag layout: id in the upper five bits, type code in the lower three. Ids from 0x1F up
        /// store 0x1F as an escape and follow it with the id through WriteNumber. Example: id 5,
        /// type 2 gives (5 &lt;&lt; 3) | 2 = 0x2A; id 40, type 0 gives F8 then 28. Id 0 is refused
        /// because a zero upper part marks a control byte.
        /// </summary>
        bool WriteId(int id, int type)
        {
            if (id == 0)
            {
                status = Status.Error;
                return false;
            }
            byte b = id < 0x1F ? (byte)id : (byte)0x1F;
            b = (byte)((b << 3) | type);
            if (!Write(b)) return false;
            if (id >= 0x1F && !WriteNumber((UInt64)id)) return false;
            return true;
        }
        /// <summary>
        /// Type codes: 0 to 3 are data of 1, 2, 4 or 8 bytes, 4 is length-prefixed data, 5 a
        /// one-element collection, 6 an array with a count, 7 an extension. Each element's fields
        /// follow this call, each element is closed by WriteEnd, so n elements need n WriteEnd
        /// calls. Size 1 is written as type 5 without a count; size 0 returns false without writing
        /// or setting Error.
        /// </summary>
        public bool WriteArray(int id, int size)
        {
            if (size == 0) return false;
            if (!WriteId(id, size == 1 ? 5 : 6)) return false;
            return size <= 1 ? true : WriteNumber((UInt64)size);
        }

        /// <summary>
        /// A zero byte. It closes one array element, or at top level marks the end of the document
        /// so ReadToken returns Token.End.
        /// </summary>
        public bool WriteEnd()
        {
            return Write(0);
        }

        public bool Write(int id, byte[] src)
        {
            return Write(id, src, 0, src.Length);
        }
        /// <summary>
        /// Uses the smallest tag form. Counts 1, 2, 4 and 8 use type codes 0 to 3 without a length;
        /// any other count uses type 4 plus a WriteNumber length. Bytes are copied unchanged. An
        /// empty block writes nothing, not even the tag, and returns true.
        /// </summary>
        public bool Write(int id, byte[] src, int offset, int count)
        {
            switch (count)
            {
                case 0: return true;
                case 1: if (!WriteId(id, 0)) return false; break;
                case 2: if (!WriteId(id, 1)) return false; break;
                case 4: if (!WriteId(id, 2)) return false; break;
                case 8: if (!WriteId(id, 3)) return false; break;
                default:
                    if (!WriteId(id, 4)) return false;
                    if (!WriteNumber((UInt64)count)) return false;
                    break;
            }
            return Write(src, offset, count);
        }

        public bool Write0(int id, byte[] src)
        {
            return Write0(id, src, 0, src.Length);
        }
        /// <summary>
        /// Same encoding and raw copy as Write(id, src, offset, count).
        /// </summary>
        public bool Write0(int id, byte[] src, int offset, int count)
        {
            switch (count)
            {
                case 0: return true;
                case 1: if (!WriteId(id, 0)) return false; break;
                case 2: if (!WriteId(id, 1)) return false; break;
                case 4: if (!WriteId(id, 2)) return false; break;
                case 8: if (!WriteId(id, 3)) return false; break;
                default:
                    if (!WriteId(id, 4)) return false;
                    if (!WriteNumber((UInt64)count)) return false;
                    break;
            }
            return Write(src, offset, count);
        }

        public bool SortedWrite(int id, byte[] src)
        {
            return SortedWrite(id, src, 0, src.Length);
        }
        /// <summary>
        /// Same layout as Write, but the payload goes through WriteSorted and is byte-swapped in a
        /// Rev document.
        /// </summary>
        public bool SortedWrite(int id, byte[] src, int offset, int count)
        {
            switch (count)
            {
                case 0: return true;
                case 1: if (!WriteId(id, 0)) return false; break;
                case 2: if (!WriteId(id, 1)) return false; break;
                case 4: if (!WriteId(id, 2)) return false; break;
                case 8: if (!WriteId(id, 3)) return false; break;
                default:
                    if (!WriteId(id, 4)) return false;
                    if (!WriteNumber((UInt64)count)) return false;
                    break;
            }
            return WriteSorted(src, offset, count);
        }

        /// <summary>
        /// Fixed-width forms that always store the full 2, 4 or 8 bytes, unlike the Write overloads
        /// below, which shrink the value.
        /// </summary>
        public bool Write16(int id, UInt16 val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write32(int id, UInt32 val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write64(int id, UInt64 val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }

        public bool Write16(int id, Int16 val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write32(int id, Int32 val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write64(int id, Int64 val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }

        public bool Write(int id, sbyte val)
        {
            byte[] bytes = { (byte)val };
            return Write(id, bytes, 0, 1);
        }
        public bool Write(int id, byte val)
        {
            byte[] bytes = { val };
            return Write(id, bytes, 0, 1);
        }
        /// <summary>
        /// Each overload drops to the next smaller type while the value fits, so the stored width
        /// depends on the value. Example: Write(id, (Int64)100) stores 1 byte and Write(id,
        /// (Int64)40000) stores 4. Whether the value comes back sign- or zero-extended depends on
        /// the Read overload used.
        /// </summary>
        public bool Write(int id, Int16 val)
        {
            if (val >= -128 && val <= 127) return Write(id, (sbyte)val);
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        } 
        /// <summary>
        /// Unsigned counterpart: 200 is stored in 1 byte, 70000 in 4.
        /// </summary>
        public bool Write(int id, UInt16 val)
        {
            if (val >= 0 && val <= 0xFF) return Write(id, (byte)val);
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write(int id, Int32 val)
        {
            if (val >= -32768 && val <= 32767) return Write(id, (Int16)val);
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write(int id, UInt32 val)
        {
            if (val >= 0 && val <= 0xFFFF) return Write(id, (UInt16)val);
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write(int id, Int64 val)
        {
            if (val >= Int32.MinValue && val <= Int32.MaxValue) return Write(id, (Int32)val);
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write(int id, UInt64 val)
        {
            if (val >= UInt32.MinValue && val <= UInt32.MaxValue) return Write(id, (UInt32)val);
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        /// <summary>
        /// Floating-point values keep their full width; nothing is shrunk.
        /// </summary>
        public bool Write(int id, float val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }
        public bool Write(int id, double val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            return SortedWrite(id, bytes);
        }

        /// <summary>
        /// Stored as a 16-byte type-4 block with length 16, without byte swapping.
        /// </summary>
        public bool Write(int id, Uuid uuid)
        {
            return Write(id, uuid.ToBytes(), 0, 16);
        }

        /// <summary>
        /// Throws FormatException when status is Error; otherwise creates or overwrites the file
        /// with the first pos bytes.
        /// </summary>
        public void WriteFile(string fileName)
        {
            if (status == Status.Error)
                throw new FormatException("Invalid TSF document");

            using (FileStream file = new FileStream(fileName, FileMode.Create))
            {
                file.Write(Data, 0, pos);
                file.Flush();
            }
        }

        /// <summary>
        /// Returns false on any exception, including the FormatException for a failed document and
        /// file-system errors.
        /// </summary>
        public bool TryWriteFile(string fileName)
        {
            bool res = true;
            try
            {
                WriteFile(fileName);
            }
            catch
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Header of an extension array whose count elements all take itemSize bytes: a type-7 tag,
        /// code 17, then itemSize and then count, which is the order ReadToken reads them in.
        /// dataSize is set first so the WriteFixedArray(value) calls that follow know the element
        /// width; no WriteEnd belongs after the elements.
        /// </summary>
        public bool WriteFixedArray(int id, int count, int itemSize)
        {
            dataSize = itemSize;
            if (!WriteId(id, 7)) return false;
            if (!Write((byte)Extension.FixedArray)) return false;
            if (!WriteNumber((UInt64)itemSize)) return false;
            return WriteNumber((UInt64)count);
        }

        /// <summary>
        /// Element writers widen or narrow the value to the header's width and set Error when it
        /// does not fit. Signed values widen with their sign, unsigned ones with zeros. Example:
        /// with itemSize 2, (Int32)1000 stores two bytes and (Int32)40000 sets Error.
        /// </summary>
        public bool WriteFixedArray(sbyte data)
        {
            switch (dataSize)
            {
                case 1: return Write((byte)data);
                case 2: return WriteSorted(BitConverter.GetBytes((Int16)data));
                case 4: return WriteSorted(BitConverter.GetBytes((Int32)data));
                case 8: return WriteSorted(BitConverter.GetBytes((Int64)data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        public bool WriteFixedArray(Int16 data)
        {
            switch (dataSize)
            {
                case 1: if (data < -128 || data > 127) goto default; return Write((byte)data);
                case 2: return WriteSorted(BitConverter.GetBytes(data));
                case 4: return WriteSorted(BitConverter.GetBytes((Int32)data));
                case 8: return WriteSorted(BitConverter.GetBytes((Int64)data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        public bool WriteFixedArray(Int32 data)
        {
            switch (dataSize)
            {
                case 1: if (data < -128 || data > 127) goto default; return Write((byte)data);
                case 2: if (data < -32768 || data > 32767) goto default; return WriteSorted(BitConverter.GetBytes((Int16)data));
                case 4: return WriteSorted(BitConverter.GetBytes(data));
                case 8: return WriteSorted(BitConverter.GetBytes((Int64)data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        public bool WriteFixedArray(Int64 data)
        {
            switch (dataSize)
            {
                case 1: if (data < -128 || data > 127) goto default; return Write((byte)data);
                case 2: if (data < -32768 || data > 32767) goto default; return WriteSorted(BitConverter.GetBytes((Int16)data));
                case 4: if (data < Int32.MinValue || data > Int32.MaxValue) goto default; return WriteSorted(BitConverter.GetBytes((Int32)data));
                case 8: return WriteSorted(BitConverter.GetBytes(data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        public bool WriteFixedArray(byte data)
        {
            switch (dataSize)
            {
                case 1: return Write(data);
                case 2: return WriteSorted(BitConverter.GetBytes((UInt16)data));
                case 4: return WriteSorted(BitConverter.GetBytes((UInt32)data));
                case 8: return WriteSorted(BitConverter.GetBytes((UInt64)data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        public bool WriteFixedArray(UInt16 data)
        {
            switch (dataSize)
            {
                case 1: if (data > 0xFF) goto default; return Write((byte)data);
                case 2: return WriteSorted(BitConverter.GetBytes(data));
                case 4: return WriteSorted(BitConverter.GetBytes((UInt32)data));
                case 8: return WriteSorted(BitConverter.GetBytes((UInt64)data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        public bool WriteFixedArray(UInt32 data)
        {
            switch (dataSize)
            {
                case 1: if (data > 0xFF) goto default; return Write((byte)data);
                case 2: if (data > 0xFFFF) goto default; return WriteSorted(BitConverter.GetBytes((UInt16)data));
                case 4: return WriteSorted(BitConverter.GetBytes(data));
                case 8: return WriteSorted(BitConverter.GetBytes((UInt64)data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        public bool WriteFixedArray(UInt64 data)
        {
            switch (dataSize)
            {
                case 1: if (data > 0xFF) goto default; return Write((byte)data);
                case 2: if (data > 0xFFFF) goto default; return WriteSorted(BitConverter.GetBytes((UInt16)data));
                case 4: if (data > 0xFFFFFFFF) goto default; return WriteSorted(BitConverter.GetBytes((UInt32)data));
                case 8: return WriteSorted(BitConverter.GetBytes(data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        /// <summary>
        /// Floating-point elements accept only widths 4 and 8; a double stored at width 4 is
        /// rounded to single precision.
        /// </summary>
        public bool WriteFixedArray(float data)
        {
            switch (dataSize)
            {
                case 4: return WriteSorted(BitConverter.GetBytes(data));
                case 8: return WriteSorted(BitConverter.GetBytes((double)data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        public bool WriteFixedArray(double data)
        {
            switch (dataSize)
            {
                case 4: return WriteSorted(BitConverter.GetBytes((float)data));
                case 8: return WriteSorted(BitConverter.GetBytes(data));
                default:
                    status = Status.Error;
                    return false;
            }
        }

        /// <summary>
        /// Raw 16 bytes with no swapping; the header must have used itemSize 16.
        /// </summary>
        public bool WriteFixedArray(Uuid data)
        {
            if (dataSize != 16)
            {
                status = Status.Error;
                return false;
            }
            else return Write(data.ToBytes(), 0, 16);
        }

        /// <summary>
        /// The array's length must equal the element width exactly; the bytes are copied without
        /// swapping.
        /// </summary>
        public bool WriteFixedArray(byte[] arr)
        {
            if (dataSize != arr.Length)
            {
                status = Status.Error;
                return false;
            }
            else return Write(arr, 0, arr.Length);
        }

        /// <summary>
        /// Header of an extension array whose elements may differ in size: a type-7 tag, code 18,
        /// then the element count. Each element is then written by one WriteVarArray(value) or
        /// WriteVarArraySorted call, which gives it its own length prefix.
        /// </summary>
        public bool WriteVarArray(int id, int count) //count elements in array
        {
            if (!WriteId(id, 7)) return false;
            if (!Write((byte)Extension.VarArray)) return false;
            return WriteNumber((UInt64)count);
        }
        public bool WriteVarArray(byte[] data)
        {
            return WriteVarArray(data, 0, data.Length);
        }
        /// <summary>
        /// Length prefix followed by the raw bytes.
        /// </summary>
        public bool WriteVarArray(byte[] data, int offset, int size)
        {
            if (!WriteNumber((UInt64)size)) return false;
            return Write(data, offset, size);
        }
        public bool WriteVarArraySorted(byte[] data)
        {
            return WriteVarArraySorted(data, 0, data.Length);
        }
        public bool WriteVarArraySorted(byte[] data, int offset, int size)
        {
            if (!WriteNumber((UInt64)size)) return false;
            return WriteSorted(data, offset, size);
        }

        /// <summary>
        /// Element writers shrink like the Write(id, value) overloads, and the length prefix
        /// records the width chosen. Example: WriteVarArray((Int64)5) writes 01 05.
        /// </summary>
        public bool WriteVarArray(sbyte data)
        {
            if (!WriteNumber(1)) return false;
            return Write((byte)data);
        }
        public bool WriteVarArray(Int16 data)
        {
            if (data >= -128 && data <= 127) return WriteVarArray((sbyte)data);
            if (!WriteNumber(2)) return false;
            return WriteSorted(BitConverter.GetBytes(data));
        }
        public bool WriteVarArray(Int32 data)
        {
            if (data >= -32768 && data <= 32767) return WriteVarArray((Int16)data);
            if (!WriteNumber(4)) return false;
            return WriteSorted(BitConverter.GetBytes(data));
        }
        public bool WriteVarArray(Int64 data)
        {
            if (data >= Int32.MinValue && data <= Int32.MaxValue) return WriteVarArray((Int32)data);
            if (!WriteNumber(8)) return false;
            return WriteSorted(BitConverter.GetBytes(data));
        }

        public bool WriteVarArray(byte data)
        {
            if (!WriteNumber(1)) return false;
            return Write(data);
        }
        public bool WriteVarArray(UInt16 data)
        {
            if (data <= 255) return WriteVarArray((byte)data);
            if (!WriteNumber(2)) return false;
            return WriteSorted(BitConverter.GetBytes(data));
        }
        public bool WriteVarArray(UInt32 data)
        {
            if (data <= 65535) return WriteVarArray((UInt16)data);
            if (!WriteNumber(4)) return false;
            return WriteSorted(BitConverter.GetBytes(data));
        }
        public bool WriteVarArray(UInt64 data)
        {
            if (data <= UInt32.MaxValue) return WriteVarArray((UInt32)data);
            if (!WriteNumber(8)) return false;
            return WriteSorted(BitConverter.GetBytes(data));
        }

        /// <summary>
        /// Floating-point elements are never shrunk.
        /// </summary>
        public bool WriteVarArray(float data)
        {
            if (!WriteNumber(4)) return false;
            return WriteSorted(BitConverter.GetBytes(data));
        }
        public bool WriteVarArray(double data)
        {
            if (!WriteNumber(8)) return false;
            return WriteSorted(BitConverter.GetBytes(data));
        }
        public bool WriteVarArray(Uuid data)
        {
            if (!WriteNumber(16)) return false;
            return Write(data.ToBytes(), 0, 16);
        }
        #endregion write methods

        #region read methods

        public void Open(byte[] data)
        {
            Open(data, 0, data.Length);
        }
        /// <summary>
        /// Copies size bytes from offset into a private buffer, so later changes to the caller's
        /// array do not affect reading, then detects the header. Empty input gives a buffer whose
        /// first ReadToken returns EndOfStream.
        /// </summary>
        public void Open(byte[] data, int offset, int size)
        {
            Init();
            if (size >= 0)
            {
                this.Data = new byte[size];
                if (size != 0)
                {
                    Array.Copy(data, offset, this.Data, 0, size);
                }
                ReadHeader();
            }
        }

        public void Open(string fileName)
        {
            ReadFile(fileName);
        }

      /// <summary>
      /// Returns false on any exception from opening or reading the file.
      /// </summary>
      public bool TryOpen(string fileName)
        {
            bool res = true;
            try
            {
                Open(fileName);
            }
            catch
            {
                res = false;
            }
            return res;
        }

        public void Close()
        {
        }

		/// <summary>
		/// Recognises the 0x01 0xE1 magic written by Create. "ts" marks little-endian data, so
		/// reverse is set only on a big-endian machine; "st" is the opposite. Either match skips
		/// the four header bytes. Without the magic, reading starts at byte 0 in machine order.
		/// </summary>
		private void ReadHeader()
		{
            if (Data.Length >= 4 && Data[0] == 0x01 && Data[1] == 0xE1)
            {
                if (Data[2] == (byte)'t' && Data[3] == (byte)'s')
                {
                    reverse = !BitConverter.IsLittleEndian;
                    pos = 4;
                }
                else if (Data[2] == (byte)'s' && Data[3] == (byte)'t')
                {
                    reverse = BitConverter.IsLittleEndian;
                    pos = 4;
                }
                // Runs whenever the first two magic bytes match, even when the next two are
                // neither pair; then reverse stays false and pos stays 0.
                Ht = reverse ? HeaderType.Rev : HeaderType.Normal;
            }
        }

		/// <summary>
		/// Loads the whole file into the buffer, then detects the header as Open does.
		/// </summary>
		public void ReadFile(string fileName)
		{
			Init();
			using (FileStream file = new FileStream(fileName, FileMode.Open))
			{
				Data = new byte[file.Length];
				file.Read(Data, 0, Data.Length);
			ReadHeader();
			}
		}

        public int Available
        {
            get { return Data.Length - pos; }
        }

        /// <summary>
        /// Raw copy out of the buffer with no byte swapping. A short buffer sets Error and copies
        /// nothing. Zero size succeeds without moving pos unless status is already Error.
        /// </summary>
        public bool Read(byte[] data, int offset, int size)
        {
            if (status == Status.Error) return false;
            if (size == 0) return true;
            if (Available < size)
            {
                status = Status.Error;
                return false;
            }
            Array.Copy(Data, pos, data, offset, size);
            pos += size;
            return true;
        }

        /// <summary>
        /// Reads the current item as raw bytes, with the length taken from DataSize, so it belongs
        /// right after ReadToken returned Data or after SelectNextItem.
        /// </summary>
        public bool Read(ref byte[] bytes)
        {
            bytes = new byte[DataSize];
            return Read(bytes, 0, DataSize);
        }

        /// <summary>
        /// When fewer than dataSize bytes remain, pos stays where it is and no Error is set.
        /// </summary>
        public void SkipData()
        {
            if (Available >= dataSize) pos += dataSize;
        }
        public bool ReadSorted(byte[] data)
        {
            return ReadSorted(data, 0, data.Length);
        }
        /// <summary>
        /// Reverses after copying so the caller receives machine byte order.
        /// </summary>
        public bool ReadSorted(byte[] data, int offset, int size)
        {
            if (!Read(data, offset, size)) return false;
            if (reverse) Array.Reverse(data, offset, size);
            return true;
        }
        /// <summary>
        /// Decodes the WriteNumber form: one byte unless it is 0xFF, then 2 bytes unless they are
        /// 0xFFFF, then 4 unless 0xFFFFFFFF, then 8. Example: FF 2C 01 in a little-endian document
        /// gives 300. An all-ones 8-byte value, or running out of bytes, sets Error.
        /// </summary>
        bool GetNumber(ref UInt64 num)
        {
            byte[] data = new byte[8];
            if (!Read(data, 0, 1)) return false;
            if (data[0] != 0xFF)
            {
                num = data[0];
                return true;
            }
            else
            {
                if (!ReadSorted(data, 0, 2)) return false;
                UInt16 val = BitConverter.ToUInt16(data, 0);
                if (val != 0xFFFF)
                {
                    num = val;
                    return true;
                }
                else
                {
                    if (!ReadSorted(data, 0, 4)) return false;
                    UInt32 val1 = BitConverter.ToUInt32(data, 0);
                    if (val1 != 0xFFFFFFFF)
                    {
                        num = val1;
                        return true;
                    }
                    else
                    {
                        if (!ReadSorted(data, 0, 8)) return false;
                        UInt64 val2 = BitConverter.ToUInt64(data, 0);
                        if (val2 != 0xFFFFFFFFFFFFFFFF)
                        {
                            num = val2;
                            return true;
                        }
                    }
                }
            }
            status = Status.Error;
            return false;
        }
        /// <summary>
        /// Order matters: ReadToken and the Select helpers test status &gt;= End to detect a
        /// finished or failed read, and ReadToken casts the status to Token.
        /// </summary>
        public enum Status
		{
			Data, End, EndOfStream, Error
		}
        public bool IsAvailable(int size)
        {
            return Available >= size;
        }
        /// <summary>
        /// Reads the next tag. For Data it sets dataSize and leaves the value bytes for a Read
        /// overload or SkipData. For Ext it consumes the array header and leaves the cursor on the
        /// first element. Collection and Array enter a new level, and each zero byte ends one
        /// element. The per-token fields are cleared first so that a size or count from the
        /// previous token does not carry over.
        /// </summary>
        public Token ReadToken()
		{
            byte[] bytes = new byte[1];
            byte b;
            UInt64 num = 0;

            // Once the document has ended or failed, the same token is returned on every call.
            if (status >= Status.End) return (Token)status;
            dataSize = 0;
            Count = 0;
            Ext = 0;
            dataCount = 0;

            while (true)
            {
                // At top level, running out of bytes is a normal end, and the Error just set by
                // Read is replaced by EndOfStream. Inside an open container it is an error.
                if (!Read(bytes, 0, 1))
                {
                    if (Level != 0) goto _Error;
                    status = Status.EndOfStream;
                    return Token.EndOfStream;
                }
                Id = b = (byte)(bytes[0] >> 3);

                if (b != 0)
                {
                    // The real id follows as a WriteNumber value and must itself be at least 0x1F,
                    // so each id has exactly one encoding.
                    if (b == 0x1F)
                    {
                        if (!GetNumber(ref num)) goto _Error;
                        Id = (int)num;
                        if (Id < 0x1F || num > Int32.MaxValue) goto _Error;
                    }
                    // Ids must strictly increase within a level. Example: ids 3 then 7 pass, but 7
                    // then 7 gives Error.
                    if (Id <= levelData[Level].CurrId) goto _Error;
                    levelData[Level].CurrId = Id;

                    switch (bytes[0] & 7)
                    {
                        case 0:
                            // Fixed sizes are only checked for availability; the value bytes stay
                            // unread.
                            if (!IsAvailable(dataSize = 1)) goto _Error;
                            return Token.Data;

                        case 1:
                            if (!IsAvailable(dataSize = 2)) goto _Error;
                            return Token.Data;
                        case 2:
                            if (!IsAvailable(dataSize = 4)) goto _Error;
                            return Token.Data;
                        case 3:
                            if (!IsAvailable(dataSize = 8)) goto _Error;
                            return Token.Data;
                        case 4:
                            if (!GetNumber(ref num)) goto _Error;
                            if (num > Int32.MaxValue) goto _Error;
                            dataSize = (int)num;
                            // A type-4 length of 1, 2, 4 or 8 is rejected because those sizes have
                            // their own type codes.
                            if (dataSize == 1 || dataSize == 2 || dataSize == 4 || dataSize == 8 || !IsAvailable(dataSize))
                                goto _Error;
                            return Token.Data;
                        // Behaves as an array of count 1; the count is stored at the current level
                        // before descending.
                        case 5://elementary collection
                            levelData[Level].Count = Count = 1;
                            if (++Level == levelData.Length) goto _Error;
                            return Token.Collection;
                        case 6://array
                            if (!GetNumber(ref num)) goto _Error;
                            if (num > Int32.MaxValue) goto _Error;
                            Count = (int)num;
                            // Counts of 0 or 1 are invalid here, since WriteArray writes size 1 as
                            // type 5 and refuses size 0.
                            if (Count <= 1) goto _Error;
                            levelData[Level].Count = Count;
                            // Depth 1024 would run past the level table.
                            if (++Level == levelData.Length) goto _Error;
                            return Token.Array;
                        case 7://extension
                            if (!Read(bytes, 0, 1)) goto _Error;
                            Ext = bytes[0];
                            // Element size, then count; the count must be nonzero and the first
                            // element must fit.
                            if (Ext == (int)Extension.FixedArray)
                            {
                                if (!GetNumber(ref num)) goto _Error;
                                if (num > Int32.MaxValue) goto _Error;
                                dataSize = (int)num;
                                if (!GetNumber(ref num)) goto _Error;
                                if (num > Int32.MaxValue) goto _Error;
                                dataCount = (int)num;
                                if (DataCount == 0 || !IsAvailable(dataSize)) goto _Error;
                                return Token.Ext;
                            }
                            else if (Ext == (int)Extension.VarArray)
                            {
                                // Count first, then the first element's own length prefix, which
                                // lands in dataSize; SelectNextItem reads the later lengths.
                                if (!GetNumber(ref num)) goto _Error;
                                if (num > Int32.MaxValue) goto _Error;
                                dataCount = (int)num;
                                if (DataCount == 0) goto _Error;
                                if (!GetNumber(ref num)) goto _Error;
                                if (num > Int32.MaxValue) goto _Error;
                                dataSize = (int)num;
                                return Token.Ext;
                            }
                            else if ((Ext & 15) == 0)
                            {
                                // No payload is read here; dataCount stays 0, so SelectNextItem
                                // and the skip loops stop at once.
                                return Token.Ext;
                            }
                                else goto _Error;

                        default: goto _Error;
                    }
                }
                else
                {
                    // A tag with zero id: 0 ends a level, 2 is padding that is skipped, anything
                    // else is an Error.
                    switch(bytes[0])
                    {
                        case 0:
                                // Cleared so that the ids of the next element at this level may
                                // start low again.
                                levelData[Level].CurrId = 0;
                                if (Level != 0)
                                {
                                    // Each closed element lowers the parent's remaining count.
                                    // Example: inside an Array of 3, the first two zero bytes give
                                    // EndOfCollection and keep the level, and the third gives
                                    // EndOfArray and returns to the parent level.
                                    if (--levelData[Level - 1].Count == 0)
                                    {
                                        --Level; return Token.EndOfArray;
                                    }
                                    else return Token.EndOfCollection;
                                }
                                else { status = Status.End; return Token.End; }
                        case 2: continue;
                        default:
                            goto _Error;
                    }
                }
            }

        // Every format violation ends here; because the status stays Error, later calls return
        // Error at once.
        _Error:
            status = Status.Error;

            return Token.Error;
        }
        /// <summary>
        /// Moves to the next element of the current extension array after the current one was read
        /// or skipped. dataCount includes the current element, so with 3 elements the calls return
        /// true (2 left), true (1 left), then false. For a variable array it also reads the next
        /// element's length; a short buffer or an oversized length sets Error.
        /// </summary>
        public bool SelectNextItem()
        {
            if (dataCount == 0) return false;
            if (--dataCount == 0) return false;

            switch ((Extension)Ext)
            {
                case Extension.FixedArray:
                    if (IsAvailable(dataSize)) return true;
                    break;
                case Extension.VarArray:
                    UInt64 num = 0;
                    if (GetNumber(ref num) && num <= Int32.MaxValue)
                    {
                        dataSize = (int)num;
                        if (IsAvailable(dataSize)) return true;
                    }
                    break;
            }
            status = Status.Error;
            return false;
        }
        /// <summary>
        /// Narrowing signed readers go through Read(ref Int64) and return false, leaving data
        /// unchanged, when the value does not fit; the bytes are consumed either way.
        /// </summary>
        public bool Read(ref sbyte data)
        {
            Int64 val = 0;
            if (!Read(ref val)) return false;
            if (val > 127) return false;
            if (val < -128) return false;
            data = (sbyte)val;
            return true;
        }
        public bool Read(ref Int16 data)
        {
            Int64 val = 0;
            if (!Read(ref val)) return false;
            if (val > 32767) return false;
            if (val < -32768) return false;
            data = (Int16)val;
            return true;
        }
        public bool Read(ref Int32 data)
        {
            Int64 val = 0;
            if (!Read(ref val)) return false;
            if (val > Int32.MaxValue) return false;
            if (val < Int32.MinValue) return false;
            data = (Int32)val;
            return true;
        }
        /// <summary>
        /// Accepts any of the four integer widths and sign-extends, so a single byte 0xC8 reads as
        /// -56. Any other dataSize skips the item and returns false.
        /// </summary>
        public bool Read(ref Int64 data)
        {
            byte[] bytes = new byte[8];
            if(dataSize == 1)
            {
                Read(bytes, 0, 1);
                data = (sbyte)bytes[0];
                return true;
            }
            if (dataSize == 2)
            {
                ReadSorted(bytes, 0, 2);
                data = BitConverter.ToInt16(bytes, 0);
                return true;
            }
            if (dataSize == 4)
            {
                ReadSorted(bytes, 0, 4);
                data = BitConverter.ToInt32(bytes, 0);
                return true;
            }
            if (dataSize == 8)
            {
                ReadSorted(bytes, 0, 8);
                data = BitConverter.ToInt64(bytes, 0);
                return true;
            }
            SkipData();
            return false;
        }

        /// <summary>
        /// Unsigned narrowing readers go through Read(ref UInt64), which zero-extends, so the same
        /// byte 0xC8 reads as 200 here.
        /// </summary>
        public bool Read(ref byte data)
        {
            UInt64 val = 0;
            if(!Read(ref val)) return false;
            if (val > 255) return false;
            data = (byte)val;
            return true;
        }
        public bool Read(ref UInt16 data)
        {
            UInt64 val = 0;
            if (!Read(ref val)) return false;
            if (val > 65535) return false;
            data = (UInt16)val;
            return true;
        }
        public bool Read(ref UInt32 data)
        {
            UInt64 val = 0;
            if (!Read(ref val)) return false;
            if (val > UInt32.MaxValue) return false;
            data = (UInt32)val;
            return true;
        }
        /// <summary>
        /// Zero-extends 1-, 2- and 4-byte values; other sizes are skipped and give false.
        /// </summary>
        public bool Read(ref UInt64 data)
        {
            byte[] bytes = new byte[8];
            if (dataSize == 1)
            {
                Read(bytes, 0, 1);
                data = bytes[0];
                return true;
            }
            if (dataSize == 2)
            {
                ReadSorted(bytes, 0, 2);
                data = BitConverter.ToUInt16(bytes, 0);
                return true;
            }
            if (dataSize == 4)
            {
                ReadSorted(bytes, 0, 4);
                data = BitConverter.ToUInt32(bytes, 0);
                return true;
            }
            if (dataSize == 8)
            {
                ReadSorted(bytes, 0, 8);
                data = BitConverter.ToUInt64(bytes, 0);
                return true;
            }
            SkipData();
            return false;
        }

        /// <summary>
        /// Reads a 4-byte item as a float bit pattern, narrows an 8-byte double, and takes 1- and
        /// 2-byte items as signed integers.
        /// </summary>
        public bool Read(ref float data)
        {
            byte[] bytes = new byte[8];
            if (dataSize == 4)
            {
                ReadSorted(bytes, 0, 4);
                data = BitConverter.ToSingle(bytes, 0);
                return true;
            }
            if (dataSize == 8)
            {
                ReadSorted(bytes, 0, 8);
                data = (float)BitConverter.ToDouble(bytes, 0);
                return true;
            }
            if (dataSize == 1)
            {
                ReadSorted(bytes, 0, 1);
                data = (sbyte)bytes[0];
                return true;
            }
            if (dataSize == 2)
            {
                ReadSorted(bytes, 0, 2);
                data = BitConverter.ToInt16(bytes, 0);
                return true;
            }
            SkipData();
            return false;
        }

        /// <summary>
        /// Same rules as Read(ref float), with the 8-byte item read as a double and the 4-byte item
        /// widened from float.
        /// </summary>
        public bool Read(ref double data)
        {
            byte[] bytes = new byte[8];
            if (dataSize == 8)
            {
                ReadSorted(bytes, 0, 8);
                data = BitConverter.ToDouble(bytes, 0);
                return true;
            }
            if (dataSize == 4)
            {
                ReadSorted(bytes, 0, 4);
                data = BitConverter.ToSingle(bytes, 0);
                return true;
            }
            if (dataSize == 1)
            {
                ReadSorted(bytes, 0, 1);
                data = (sbyte)bytes[0];
                return true;
            }
            if (dataSize == 2)
            {
                ReadSorted(bytes, 0, 2);
                data = BitConverter.ToInt16(bytes, 0);
                return true;
            }
            SkipData();
            return false;
        }

        /// <summary>
        /// Only a 16-byte item is accepted; its bytes are used as stored, with no swapping,
        /// matching Write(id, Uuid).
        /// </summary>
        public bool Read(ref Uuid data)
        {
            byte[] bytes = new byte[16];
            if (dataSize == 16)
            {
                Read(bytes, 0, 16);
                data = new Uuid(bytes);
                return true;
            }
            SkipData();
            return false;
        }

        /// <summary>
        /// Moves forward at the current level to the data item with this id and returns true with
        /// the cursor on its value. It stops at the first id at least as large. If that id differs,
        /// or the level ends first, it rewinds to the tag just read and returns false, so a later
        /// Select for a higher id still finds it. Ids must therefore be requested in increasing
        /// order. Containers never match here.
        /// </summary>
        public bool Select(int id)
        {
            if (status >= Status.End) return false;

            // Finishes any extension array left half-read, so that the cursor sits on a tag.
            if (DataCount != 0)
            {
                while (SelectNextItem()) SkipData();
            }

            // Depth at the start; tokens at deeper levels belong to nested containers being passed
            // over.
            int lev0 = Level;

            while(true)
            {
                int oldpos = Pos;
                switch (ReadToken())
                {
                    case Token.Data:
                    case Token.Ext:
                        if (Level == lev0 && Id >= id)
                        {
                            if (Id == id) return true;
                            // The rewound tag is read again, so CurrId is cleared to let it pass
                            // the increasing-id check, and dataCount is cleared because the array
                            // header it came from is read again as well.
                            Pos = oldpos;
                            dataCount = 0;
                            levelData[Level].CurrId = 0;
                            return false;
                        }
                        else
                        {
                            // Unwanted items at this or a deeper level are skipped, together with
                            // every element of an extension array.
                            do
                            {
                                SkipData();
                            }
                            while (SelectNextItem());
                        }
                        continue;
                    case Token.Collection:
                    case Token.Array:
                        // A container opened directly from the search level with an id at or past
                        // the target ends the search: the level increase is undone and the cursor
                        // rewinds. A smaller id lets the loop walk through the container's
                        // contents.
                        if (Level == lev0 + 1)
                        {
                            if (Id >= id)
                            {
                                Pos = oldpos;
                                --Level;
                                levelData[Level].CurrId = 0;
                                return false;
                            }
                        }
                        continue;
                    case Token.EndOfCollection:
                        // The current array element ended without the id. The count decrement made
                        // by ReadToken is undone and the cursor rewinds, so the end marker is read
                        // again later.
                        if (Level == lev0)
                        {
                            Pos = oldpos;
                            ++levelData[Level - 1].Count;
                            levelData[Level].CurrId = 0;
                            return false;
                        }
                        continue;
                    case Token.EndOfArray:
                        // The last element of the enclosing array ended and ReadToken already
                        // stepped up a level; both the level and the count are restored before
                        // rewinding.
                        if (Level + 1 == lev0)
                        {
                            Pos = oldpos;
                            ++levelData[Level++].Count;
                            levelData[Level].CurrId = 0;
                            return false;
                        }
                        continue;

                    // End, EndOfStream or Error: nothing is rewound.
                    default: return false;
                }
            }
        }
        public bool SelectObject(int id)
        {
            return Select(id);
        }
        /// <summary>
        /// Counterpart of Select for containers. It returns the element count of the Collection (1)
        /// or Array with this id and leaves the cursor inside it, one level down, on the first
        /// element's fields. It returns 0 after rewinding when a data item or a larger id comes
        /// first or the current level ends.
        /// </summary>
        public int ReadArraySize(int id)
        {
            if (status >= Status.End) return 0;

            if (DataCount != 0)
            {
                while (SelectNextItem()) SkipData();
            }

            int lev0 = Level;

            while (true)
            {
                int oldpos = Pos;
                switch (ReadToken())
                {
                    case Token.Data:
                    case Token.Ext:
                        // A data item is not a container, so even an equal id gives 0.
                        if (Level == lev0 && Id >= id)
                        {
                            Pos = oldpos;
                            dataCount = 0;
                            levelData[Level].CurrId = 0;
                            return 0;
                        }
                        else
                        {
                            do
                            {
                                SkipData();
                            }
                            while (SelectNextItem());
                        }
                        continue;
                    case Token.Collection:
                    case Token.Array:
                        if (Level == lev0 + 1)
                        {
                            if (Id >= id)
                            {
                                if (Id == id) return Count;
                                Pos = oldpos;
                                --Level;
                                levelData[Level].CurrId = 0;
                                return 0;
                            }
                        }
                        continue;
                    case Token.EndOfCollection:
                        if (Level == lev0)
                        {
                            Pos = oldpos;
                            ++levelData[Level - 1].Count;
                            levelData[Level].CurrId = 0;
                            return 0;
                        }
                        continue;
                    case Token.EndOfArray:
                        if (Level + 1 == lev0)
                        {
                            Pos = oldpos;
                            ++levelData[Level++].Count;
                            levelData[Level].CurrId = 0;
                            return 0;
                        }
                        continue;

                    default: return 0;
                }
            }
        }
        /// <summary>
        /// True when a container with this id was entered.
        /// </summary>
        public bool SelectArray(int id)
        {
            return ReadArraySize(id) != 0;
        }
        /// <summary>
        /// Reads forward from inside a container, skipping data and nested containers, until the
        /// current element ends (skipCollectionOnly) or the whole array ends. Returns true once
        /// that end is consumed, false on End, EndOfStream or Error.
        /// </summary>
        private bool SkipCollectionOrArray(bool skipCollectionOnly)
        {
            if (status >= Status.End) return false;

            if (DataCount != 0)
            {
                while (SelectNextItem()) SkipData();
            }

            int lev0 = Level;

            while (true)
            {
                switch (ReadToken())
                {
                    case Token.EndOfArray:
                        // Level + 1 == lev0 means ReadToken just closed the array that held the
                        // starting level; for a collection skip this covers its last element.
                        if (Level + 1 == lev0) return true;
                        continue;
                    case Token.EndOfCollection:
                        // An element end at the starting level that is not the last one; the
                        // cursor is left on the next element's first tag.
                        if (skipCollectionOnly && Level == lev0) return true;
                        continue;
                    case Token.Data:
                    case Token.Ext:
                        do
                        {
                            SkipData();
                        }
                        while (SelectNextItem());
                        continue;
                    case Token.Collection:
                    case Token.Array:
                        // Nested containers are walked through; their ends come at deeper levels
                        // and fail the checks above.
                        continue;
                    default: return false;
                }
            }
        }

        /// <summary>
        /// Skips the rest of the current array element.
        /// </summary>
        public bool SkipCollection()
        {
            return SkipCollectionOrArray(true);
        }
        /// <summary>
        /// Skips every remaining element of the array the cursor is in and returns to the parent
        /// level.
        /// </summary>
        public bool SkipArray()
        {
            return SkipCollectionOrArray(false);
        }

        #endregion read methods

    }
}
