/*
 * xUnit tests of the Tsf binary format: documents are built with the Write methods and read back
 * through Select, Read, array and collection navigation, and ReadToken. The tests cover value
 * narrowing, escaped ids and counts, rejection of malformed input, and the rule that a failed
 * write leaves the document Bad for good. The capacity passed to the write constructor includes
 * the four header bytes.
 */
using System;
using System.IO;
using Xunit;
using Zendatia.Format;

namespace Zendatia.Tests
{
    public class TsfTests
    {
        static Tsf Reopen(Tsf written)
        {
            // ToBytes output, which starts with the header, is parsed again by the byte
            // constructor.
            return new Tsf(written.ToBytes());
        }

        static Tsf FromHex(string hex)
        {
            // These byte strings start straight at the first tag with no header, and the same
            // constructor accepts them.
            return new Tsf(Convert.FromHexString(hex));
        }

        [Theory]
        [InlineData(Tsf.HeaderType.LittleEndian, false)]
        [InlineData(Tsf.HeaderType.BigEndian, true)]
        public void WritesADocumentAndReadsItBack(Tsf.HeaderType order, bool viaFile)
        {
            var uuid = Uuid.NewUuid();
            var tsf = new Tsf(256, order);
            tsf.Write(1, -5L);
            tsf.Write(2, 70000);
            tsf.Write(3, 2.5);
            // This starts fixed array 4 with three items of two bytes each; the next three calls
            // supply those items.
            tsf.WriteFixedArray(4, 3, 2);
            tsf.WriteFixedArray((short)1);
            tsf.WriteFixedArray((short)-2);
            tsf.WriteFixedArray((short)300);
            // This starts variable array 5 with two items of different sizes: a byte string and an
            // unsigned value.
            tsf.WriteVarArray(5, 2);
            tsf.WriteVarArray(StringHelper.GetBytes("ab"));
            tsf.WriteVarArray(70000u);
            // Collection array 6 holds one item; each item is closed by its own WriteEnd.
            tsf.WriteArray(6, 1);
            tsf.Write(1, (byte)7);
            tsf.WriteEnd();
            tsf.WriteArray(7, 2);
            tsf.Write(1, (byte)8);
            tsf.WriteEnd();
            tsf.Write(1, (byte)9);
            tsf.WriteEnd();
            tsf.Write(40, uuid);
            tsf.Write(300, StringHelper.GetBytes("last"));
            // This WriteEnd, after the last field, closes the document, which ReadToken reports as
            // End at the end of the test.
            tsf.WriteEnd();
            Assert.True(tsf.Good);

            Tsf doc;
            if (viaFile)
            {
                var path = Path.GetTempFileName();
                tsf.WriteFile(path);
                doc = new Tsf(path);
                File.Delete(path);
            }
            else { doc = Reopen(tsf); }
            Assert.Equal(order == Tsf.HeaderType.BigEndian, doc.Reverse);

            long l = 0;
            Assert.True(doc.Select(1));
            // -5 is stored in one byte even though it was written as a long.
            Assert.Equal(1, doc.DataSize);
            doc.Read(ref l);
            Assert.Equal(-5, l);
            int i = 0;
            Assert.True(doc.Select(2));
            // 70000 needs more than two bytes, and the next width used is 4, not 3.
            Assert.Equal(4, doc.DataSize);
            doc.Read(ref i);
            Assert.Equal(70000, i);
            // Field 3 is passed over by the next Select.
            Assert.True(doc.Select(4));
            Assert.Equal(3, doc.DataCount);
            short s = 0;
            var fixedItems = new short[3];
            for (int n = 0; n < 3; n++)
            {
                doc.Read(ref s);
                fixedItems[n] = s;
                // SelectNextItem is true while another item follows, and false after the third.
                Assert.Equal(n < 2, doc.SelectNextItem());
            }
            Assert.Equal(new short[] { 1, -2, 300 }, fixedItems);
            byte[] bytes = null;
            uint u = 0;
            Assert.True(doc.Select(5));
            doc.Read(ref bytes);
            Assert.Equal("ab", StringHelper.GetString(bytes));
            Assert.True(doc.SelectNextItem());
            doc.Read(ref u);
            Assert.Equal(70000u, u);
            byte b = 0;
            // ReadArraySize enters array 6 and returns its count. Select then works inside its
            // item, and SkipCollection leaves what remains of it.
            Assert.Equal(1, doc.ReadArraySize(6));
            Assert.True(doc.Select(1));
            doc.Read(ref b);
            Assert.Equal(7, b);
            Assert.True(doc.SkipCollection());
            Assert.Equal(2, doc.ReadArraySize(7));
            Assert.True(doc.Select(1));
            doc.Read(ref b);
            Assert.Equal(8, b);
            // SkipArray passes over the rest of array 7, including its whole second item, and
            // stops at field 40.
            Assert.True(doc.SkipArray());
            Uuid read = null;
            Assert.True(doc.Select(40));
            doc.Read(ref read);
            Assert.Equal(uuid, read);
            // Ids 40 and 300 are above 31 and take the escaped form, yet they are selected like
            // small ids.
            Assert.True(doc.Select(300));
            doc.Read(ref bytes);
            Assert.Equal("last", StringHelper.GetString(bytes));
            Assert.Equal(Tsf.Token.End, doc.ReadToken());
            Assert.True(doc.Good);
        }

        /// <summary>
        /// The smallest of 1, 2, 4 or 8 bytes that holds the signed value is used. -128 fits one
        /// byte; 200 is above 127 and needs two; -40000 needs four; 5000000000 needs eight.
        /// </summary>
        [Theory]
        [InlineData(-128L, 1)]
        [InlineData(200L, 2)]
        [InlineData(-40000L, 4)]
        [InlineData(5000000000L, 8)]
        public void SignedValuesNarrowToTheSmallestWidthAndSignExtend(long value, int width)
        {
            var tsf = new Tsf(32, Tsf.HeaderType.BigEndian);
            tsf.Write(1, value);
            var doc = Reopen(tsf);
            long read = 0;
            Assert.True(doc.Select(1));
            Assert.Equal(width, doc.DataSize);
            Assert.True(doc.Read(ref read));
            Assert.Equal(value, read);
        }

        [Fact]
        public void UnsignedValuesNarrowAndZeroExtend()
        {
            var tsf = new Tsf(32, Tsf.HeaderType.LittleEndian);
            // Unsigned values use the same widths: 200 fits one byte, and 0x1FFFFFFFF is above 32
            // bits and takes eight.
            tsf.Write(1, 200u);
            tsf.Write(2, 0x1FFFFFFFFUL);
            var doc = Reopen(tsf);
            ulong read = 0;
            Assert.True(doc.Select(1));
            Assert.Equal(1, doc.DataSize);
            doc.Read(ref read);
            Assert.Equal(200UL, read);
            Assert.True(doc.Select(2));
            Assert.Equal(8, doc.DataSize);
            doc.Read(ref read);
            Assert.Equal(0x1FFFFFFFFUL, read);

            // The same byte read as signed is sign-extended, and a narrower read refuses a value
            // that does not fit.
            doc = Reopen(tsf);
            long signed = 0;
            Assert.True(doc.Select(1));
            doc.Read(ref signed);
            // The single stored byte 200, read as signed, becomes 200-256 = -56.
            Assert.Equal(-56, signed);
            byte narrow = 0;
            Assert.True(doc.Select(2));
            // An eight-byte value does not fit a byte, so Read returns false.
            Assert.False(doc.Read(ref narrow));
        }

        [Theory]
        [InlineData(0xFE, 1)]
        [InlineData(0xFF, 3)]
        [InlineData(0xFFFF, 7)]
        public void NumbersEscapeToWiderWidths(int count, int numberBytes)
        {
            var tsf = new Tsf(32, Tsf.HeaderType.BigEndian);
            tsf.WriteArray(1, count);
            // Pos counts the four header bytes and one tag byte, then the count bytes. 0xFE still
            // fits one byte, 0xFF already takes three, and 0xFFFF takes seven.
            Assert.Equal(4 + 1 + numberBytes, tsf.Pos);
            Assert.Equal(count, Reopen(tsf).ReadArraySize(1));
        }

        [Theory]
        [InlineData("2801" + "1801")]   // id 5, then the lower id 3
        [InlineData("F805" + "01")]     // an escaped id below 31
        [InlineData("01")]              // id 0 with a type other than end or padding
        [InlineData("0C02AABB")]        // explicit length 2, which has its own type code
        [InlineData("1601" + "0801")]   // an array of count 1
        [InlineData("0D" + "0801")]     // a collection that is not closed
        public void MalformedDocumentsSetError(string hex)
        {
            var doc = FromHex(hex);
            Tsf.Token token;
            do
            {
                token = doc.ReadToken();
                if (token == Tsf.Token.Data) { doc.SkipData(); }
            }
            while (token != Tsf.Token.End && token != Tsf.Token.EndOfStream && token != Tsf.Token.Error);
            Assert.Equal(Tsf.Token.Error, token);
            Assert.True(doc.Bad);
        }

        [Fact]
        public void PaddingIsSkippedAndId31IsEscaped()
        {
            // A padding byte comes before the field, and id 31 is written in its escaped form.
            // Together with the escaped-id-below-31 case above, this shows 31 is the first id that
            // must be escaped.
            var doc = FromHex("02" + "F81F07");
            byte b = 0;
            Assert.True(doc.Select(31));
            doc.Read(ref b);
            Assert.Equal(7, b);
            Assert.True(doc.Good);
        }

        [Fact]
        public void SelectThatMissesRestoresThePosition()
        {
            var tsf = new Tsf(64, Tsf.HeaderType.LittleEndian);
            tsf.Write(2, (byte)1);
            tsf.WriteArray(5, 1);
            tsf.Write(3, (byte)2);
            tsf.WriteEnd();
            tsf.Write(8, (byte)3);
            var doc = Reopen(tsf);
            byte b = 0;

            // A Select that finds nothing must return with Pos unchanged.
            int pos = doc.Pos;
            Assert.False(doc.Select(1));
            Assert.Equal(pos, doc.Pos);
            Assert.True(doc.Select(2));
            doc.Read(ref b);
            // Ids ascend, so the search for 4 stops at the first larger id, 5, and leaves the
            // document there.
            Assert.False(doc.Select(4));   // stops before the collection 5
            Assert.False(doc.Select(5));   // a collection is no data field
            Assert.Equal(1, doc.ReadArraySize(5));
            Assert.True(doc.Select(3));
            doc.Read(ref b);
            Assert.Equal(2, b);
            // Inside a collection, Select does not look past that collection's end.
            Assert.False(doc.Select(9));   // stops at the end of the collection
            Assert.True(doc.SkipCollection());
            // Array 7 is absent, so ReadArraySize returns 0 and Select(8) still finds the next
            // field.
            Assert.Equal(0, doc.ReadArraySize(7));
            Assert.True(doc.Select(8));
            doc.Read(ref b);
            Assert.Equal(3, b);
            Assert.True(doc.Good);
        }

        [Fact]
        public void FixedListsRejectItemsThatDoNotFit()
        {
            var tsf = new Tsf(64, Tsf.HeaderType.LittleEndian);
            tsf.WriteFixedArray(1, 2, 1);
            // The item size is 1, so 255 fits and 256 does not.
            Assert.True(tsf.WriteFixedArray(255u));
            Assert.False(tsf.WriteFixedArray(256u));
            Assert.True(tsf.Bad);

            tsf = new Tsf(64, Tsf.HeaderType.LittleEndian);
            tsf.WriteFixedArray(1, 1, 2);
            // A float is rejected for two-byte items.
            Assert.False(tsf.WriteFixedArray(1.5f));
            Assert.True(tsf.Bad);
        }

        [Fact]
        public void WritesThatCannotBeMadeSetError()
        {
            var tsf = new Tsf(8, Tsf.HeaderType.LittleEndian);
            // With capacity 8, the four header bytes plus a tag and four value bytes exceed the
            // buffer.
            Assert.False(tsf.Write(1, 70000));
            Assert.True(tsf.Bad);
            // The error sticks: even a one-byte write that would fit fails now.
            Assert.False(tsf.Write(1, (byte)1));
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A Bad document is never saved: WriteFile throws, TryWriteFile returns false, and no
            // file appears.
            Assert.Throws<FormatException>(() => tsf.WriteFile(path));
            Assert.False(tsf.TryWriteFile(path));
            Assert.False(File.Exists(path));

            tsf = new Tsf(8, Tsf.HeaderType.LittleEndian);
            // Id 0 is not allowed for a data field.
            Assert.False(tsf.Write(0, (byte)1));
            Assert.True(tsf.Bad);

            // Writes that fill the buffer to its last byte fit.
            tsf = new Tsf(6, Tsf.HeaderType.LittleEndian);
            Assert.True(tsf.Write(1, (byte)7));
            // Four header bytes, a tag and the value use exactly the six bytes given.
            Assert.Equal("01E174730807", Convert.ToHexString(tsf.ToBytes()));
            tsf = new Tsf(5, Tsf.HeaderType.LittleEndian);
            Assert.True(tsf.WriteEnd());
        }
    }
}
