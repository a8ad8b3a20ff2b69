/*
 * xUnit tests of Header: each test writes bytes to a temporary file and checks the detected kind
 * and the grouped IsOfType flags, checks the missing-file result, and checks that Peek on an open
 * BinaryReader reads from the current position without moving it.
 */
using System;
using System.IO;
using Xunit;
using Zendatia.Format;

namespace Zendatia.Tests
{
    public class HeaderTests
    {
        /// <summary>
        /// Some rows change a single byte or the byte order of a recognized prefix and expect
        /// Unknown. For example, 01E17474 differs from both TSF rows only in its last byte, and the
        /// last FEFF row carries the little-endian layout after a big-endian start.
        /// </summary>
        [Theory]
        [InlineData("01E17473", Header.Type.TsfLe)]
        [InlineData("01E17374", Header.Type.TsfBe)]
        [InlineData("01E17474", Header.Type.Unknown)]
        [InlineData("3C3F786D6C", Header.Type.Xml)]
        [InlineData("EFBBBF3C3F786D6C", Header.Type.XmlUtf8)]
        [InlineData("FFFE3C003F0078006D006C00", Header.Type.XmlUtf16Le)]
        [InlineData("FEFF003C003F0078006D006C", Header.Type.XmlUtf16Be)]
        [InlineData("FEFF3C003F0078006D006C00", Header.Type.Unknown)]
        [InlineData("7B7D", Header.Type.Json)]
        [InlineData("68656C6C6F", Header.Type.Unknown)]
        public void DetectsAFilesKind(string hex, Header.Type type)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, Convert.FromHexString(hex));
            var header = new Header(path);
            // The file is deleted before any property is read, so detection must be complete once
            // the constructor returns.
            File.Delete(path);
            Assert.Equal(type, header.DetectedType);
            // A readable file counts as having a header even when its kind is Unknown; only a
            // missing file is unavailable.
            Assert.True(header.IsHeaderAvailable);
            Assert.Equal(type == Header.Type.TsfLe || type == Header.Type.TsfBe, header.IsOfTypeTsfs);
            Assert.Equal(type == Header.Type.Json, header.IsOfTypeJson);
            // Plain Xml and all three encoded Xml kinds share the name prefix, and IsOfTypeXmls
            // must be true for exactly those.
            Assert.Equal(type.ToString().StartsWith("Xml"), header.IsOfTypeXmls);
        }

        [Fact]
        public void MissingFileIsAnError()
        {
            // A fresh Guid as the file name gives a path in the temp folder that does not exist.
            var header = new Header(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Assert.Equal(Header.Type.ErrorMissingFile, header.DetectedType);
            Assert.True(header.IsHeaderUnavailable);
            Assert.False(header.IsOfTypeTsfs);
        }

        [Fact]
        public void PeekLeavesTheStreamWhereItWas()
        {
            // Two filler bytes are read first, so Peek has to look at the TSF prefix from position
            // 2 and leave the stream there.
            var reader = new BinaryReader(new MemoryStream(Convert.FromHexString("AAAA" + "01E17473")));
            reader.ReadUInt16();
            Assert.Equal(Header.Type.TsfLe, Header.Peek(reader));
            Assert.Equal(2, reader.BaseStream.Position);
        }
    }
}
