/*
 * xUnit tests of Uuid: parsing of the accepted text forms, invalid input becoming a value equal to
 * Empty and to null, conversion to and from Guid and bytes, and the Good check, which passes only
 * version 4 values.
 */
using System;
using Xunit;
using Zendatia.Format;

namespace Zendatia.Tests
{
    public class UuidTests
    {
        const string Dashed = "0f8fad5b-d9cb-469f-a165-70867728950e";

        /// <summary>
        /// Case, dashes, braces or parentheses, and a URN:UUID: prefix are all accepted. Output is
        /// always lowercase and dashed.
        /// </summary>
        [Theory]
        [InlineData("0f8fad5bd9cb469fa16570867728950e")]
        [InlineData("0F8FAD5B-D9CB-469F-A165-70867728950E")]
        [InlineData("{0f8fad5b-d9cb-469f-a165-70867728950e}")]
        [InlineData("(0f8fad5bd9cb469fa16570867728950e)")]
        [InlineData("URN:UUID:{0f8fad5b-d9cb-469f-a165-70867728950e}")]
        public void ParsesTheTextForms(string text)
        {
            var uuid = new Uuid(text);
            Assert.True(uuid.IsValid);
            Assert.True(uuid.Good());
            Assert.Equal(Dashed, uuid.ToString());
            Assert.True(uuid == new Uuid(Dashed));
            // ToBytes gives the bytes in the order they appear in the text.
            Assert.Equal(Convert.FromHexString(Dashed.Replace("-", "")), uuid.ToBytes());
        }

        /// <summary>
        /// The rows cover null, one digit short, a non-hex digit, an unclosed brace, and a version
        /// digit of 0 in place of 4.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("0f8fad5b-d9cb-469f-a165-70867728950")]
        [InlineData("0f8fad5bd9cb469fa16570867728950g")]
        [InlineData("{0f8fad5bd9cb469fa16570867728950e")]
        [InlineData("0f8fad5bd9cb069fa16570867728950e")]
        public void BadTextGivesAnInvalidValue(string text)
        {
            var uuid = new Uuid(text);
            Assert.False(uuid.IsValid);
            Assert.Equal("00000000-0000-0000-0000-000000000000", uuid.ToString());
            Assert.True(uuid == Uuid.Empty);
            // The == operator treats null as equal to an invalid value.
            Assert.True(uuid == null);
            Assert.True(uuid != new Uuid(Dashed));
        }

        [Fact]
        public void ConvertsToAndFromGuid()
        {
            var guid = Guid.Parse(Dashed);
            var uuid = new Uuid(guid);
            Assert.Equal(Dashed, uuid.ToString());
            Assert.Equal(guid, uuid.ToGuid());
            Assert.True(uuid.Equals((object)new Uuid(Dashed)));
            // Equal values must give equal hash codes, so Uuid can serve as a dictionary key.
            Assert.Equal(uuid.GetHashCode(), new Uuid(Dashed).GetHashCode());
        }

        [Fact]
        public void NewValuesAreVersion4AndDiffer()
        {
            var a = Uuid.NewUuid();
            Assert.True(a.Good());
            Assert.NotEqual(a, Uuid.NewUuid());
            Assert.Equal(a.ToString(), new Uuid(a.ToGuid()).ToString());
            // A valid version 1 value is not Good.
            var v1 = new Uuid("6ba7b810-9dad-11d1-80b4-00c04fd430c8");
            Assert.True(v1.IsValid);
            Assert.True(v1.Bad());
        }
    }
}
