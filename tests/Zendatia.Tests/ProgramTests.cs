/*
 * End-to-end tests of tsf2json: every conversion goes through Program.Main on files in a
 * per-instance temp directory, with the schema file beside the program. Tests that need more types
 * convert the shipped schema to JSON, append types 200 and 210, convert it back, and copy it over
 * the schema file; the constructor saves the shipped bytes and Dispose writes them back. xUnit
 * runs the tests of one class one after another, so two tests never edit the shared schema file at
 * the same time.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using tsf2json;
using Xunit;
using Zendatia.Format;

namespace Zendatia.Tests
{
    /// <summary>
    /// Runs tsf2json through Main, with the schema beside the program in the test output.
    /// Tests that install their own schema put the shipped one back when they end.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// This is the shipped schema as exact JSON text, including indentation and the single
        /// trailing newline. Type 136 describes schema documents themselves: a root object holding
        /// id and uuid, and a types array whose objects lists can nest.
        /// </summary>
        const string SchemaJson = """
{
    "root": {
        "id": 136
    },
    "types": [ {
        "id": 136,
        "objects": [ {
            "tag": "root",
            "val": 1,
            "objects": [ {
                "tag": "id",
                "val": 2,
                "type": "Integer"
              }, {
                "tag": "uuid",
                "val": 3,
                "type": "Uuid"
            } ]
          }, {
            "tag": "types",
            "val": 3,
            "array": true,
            "objects": [ {
                "tag": "id",
                "val": 3,
                "type": "Integer"
              }, {
                "tag": "uuid",
                "val": 5,
                "type": "Uuid"
              }, {
                "tag": "objects",
                "val": 7,
                "array": true,
                "objects": [ {
                    "tag": "tag",
                    "val": 3,
                    "type": "String"
                  }, {
                    "tag": "val",
                    "val": 5,
                    "type": "Integer"
                  }, {
                    "tag": "type",
                    "val": 7,
                    "type": "Enum",
                    "enum": [ "Object", "Boolean", "Unsigned", "Integer", "Float", "Enum", "Flags", "String", "ByteString", "Data", "Uuid", "Date" ]
                  }, {
                    "tag": "size",
                    "val": 9,
                    "type": "Integer"
                  }, {
                    "tag": "enum",
                    "val": 11,
                    "type": "String",
                    "array": true
                  }, {
                    "tag": "array",
                    "val": 13,
                    "type": "Boolean"
                  }, {
                    "tag": "objects",
                    "val": 15,
                    "array": true
                  }, {
                    "tag": "reference",
                    "val": 17,
                    "type": "String"
                } ]
            } ]
        } ]
    } ]
}

""";

        /// <summary>
        /// This uuid is the same as the one given in AllKindsType, so TypeIsChosenByRootUuid can
        /// find type 200 without its id.
        /// </summary>
        const string TypeUuid = "3aee21a3-8039-4f7a-8d3b-5222c8ab7a52";

        // Every field kind, a reference to one of its own fields and a val above 31.
        const string AllKindsType = """
{ "id": 200, "uuid": "3aee21a3-8039-4f7a-8d3b-5222c8ab7a52", "objects": [
  { "tag": "root", "val": 1, "reference": "136.1" },
  { "tag": "flag", "val": 2, "type": "Boolean" },
  { "tag": "count", "val": 3, "type": "Unsigned" },
  { "tag": "u16", "val": 4, "type": "Unsigned", "size": 2 },
  { "tag": "u32", "val": 5, "type": "Unsigned", "size": 4 },
  { "tag": "u64", "val": 6, "type": "Unsigned", "size": 8 },
  { "tag": "delta", "val": 7, "type": "Integer" },
  { "tag": "ratio", "val": 8, "type": "Float", "size": 4 },
  { "tag": "exact", "val": 9, "type": "Float", "size": 8 },
  { "tag": "color", "val": 10, "type": "Enum", "enum": [ "none", "red", "blue" ] },
  { "tag": "modes", "val": 11, "type": "Flags", "enum": [ "a", "b", "c" ] },
  { "tag": "name", "val": 12, "type": "String" },
  { "tag": "raw", "val": 13, "type": "ByteString" },
  { "tag": "blob", "val": 14, "type": "Data" },
  { "tag": "key", "val": 15, "type": "Uuid" },
  { "tag": "when", "val": 16, "type": "Date" },
  { "tag": "sizes", "val": 17, "type": "Unsigned", "size": 2, "array": true },
  { "tag": "counts", "val": 18, "type": "Unsigned", "array": true },
  { "tag": "labels", "val": 19, "type": "String", "array": true },
  { "tag": "point", "val": 20, "objects": [
    { "tag": "x", "val": 1, "type": "Integer" }, { "tag": "y", "val": 2, "type": "Integer" } ] },
  { "tag": "points", "val": 21, "array": true, "objects": [
    { "tag": "x", "val": 1, "type": "Integer" }, { "tag": "y", "val": 2, "type": "Integer" } ] },
  { "tag": "origin", "val": 22, "reference": "200.20" },
  { "tag": "note", "val": 40, "type": "String" } ] }
""";

        // A reference whose target type holds a later field with the same val as the target.
        const string ReferenceType = """
{ "id": 210, "objects": [
  { "tag": "root", "val": 1, "reference": "136.1" },
  { "tag": "item", "val": 3, "objects": [
    { "tag": "name", "val": 1, "type": "String" },
    { "tag": "kind", "val": 2, "type": "Integer" },
    { "tag": "code", "val": 3, "type": "Integer" } ] },
  { "tag": "copy", "val": 4, "reference": "210.3" } ] }
""";

        /// <summary>
        /// This is the assembly path of JsonFile with the extension changed to .tsf, the file Main
        /// reads as its schema. Tests that overwrite it depend on Dispose to restore it.
        /// </summary>
        readonly string schemaPath = Path.ChangeExtension(typeof(JsonFile).Assembly.Location, ".tsf");
        /// <summary>
        /// This holds the shipped schema bytes, read before any test touches the file. They are the
        /// reference for the byte-for-byte check and are what Dispose writes back.
        /// </summary>
        readonly byte[] shipped;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory, which
        /// Dispose deletes recursively.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("tsf2json").FullName;

        public ProgramTests()
        {
            shipped = File.ReadAllBytes(schemaPath);
        }

        public void Dispose()
        {
            File.WriteAllBytes(schemaPath, shipped);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The same name always maps to the same path, so a later call overwrites an earlier file.
        /// The text is written only when given, so a name alone yields a path where nothing exists
        /// yet.
        /// </summary>
        string TempFile(string name, string text = null)
        {
            var path = Path.Combine(dir, name);
            if (text != null) { File.WriteAllText(path, text); }
            return path;
        }

        /// <summary>
        /// As a user does: the schema to JSON, the test types added, back to TSF beside the program.
        /// </summary>
        void InstallSchema()
        {
            // The shipped schema, a TSF file, goes to JSON first, so the test types are added to
            // exactly what the program would produce.
            var json = TempFile("schema.json");
            Assert.Equal(0, Program.Main(new[] { schemaPath, json }));
            var schema = JObject.Parse(File.ReadAllText(json));
            ((JArray)schema["types"]).Add(JObject.Parse(AllKindsType));
            ((JArray)schema["types"]).Add(JObject.Parse(ReferenceType));
            // AllKindsType and ReferenceType are now the last entries of types.
            var edited = TempFile("edited.json", schema.ToString());
            var tsf = TempFile("edited.tsf");
            // No -be is given, so the edited schema is written little-endian, like the shipped
            // one.
            Assert.Equal(0, Program.Main(new[] { edited, tsf }));
            // From here on, every Main call in the same test converts with types 200 and 210
            // known.
            File.Copy(tsf, schemaPath, true);
        }

        /// <summary>
        /// Converts the JSON text to TSF and back, and checks that nothing changed.
        /// </summary>
        byte[] RoundTrip(string json, params string[] options)
        {
            var source = TempFile("source.json", json);
            var tsf = TempFile("data.tsf");
            var back = TempFile("back.json");
            // Options come before the paths, so "-be" yields the three-argument form [-be, source,
            // tsf] that Main accepts.
            Assert.Equal(0, Program.Main([.. options, source, tsf]));
            // The reverse direction takes no option; the byte order comes from the TSF file
            // itself.
            Assert.Equal(0, Program.Main(new[] { tsf, back }));
            // The comparison is made on parsed trees, so formatting does not matter, but every
            // string must come back exactly as written. On failure, the text that came back is
            // shown.
            Assert.True(JToken.DeepEquals(JObject.Parse(json), JObject.Parse(File.ReadAllText(back))),
                File.ReadAllText(back));
            // The TSF bytes are returned for checks on the encoding itself.
            return File.ReadAllBytes(tsf);
        }

        [Fact]
        public void ShippedSchemaConvertsToJsonAndBackToTheSameBytes()
        {
            var json = TempFile("schema.json");
            var copy = TempFile("copy.tsf");
            Assert.Equal(0, Program.Main(new[] { schemaPath, json }));
            // The text comparison is exact, so any change in indentation, field order or trailing
            // newline fails this test.
            Assert.Equal(SchemaJson, File.ReadAllText(json));
            // Main writes little-endian without -be, so equality with the shipped bytes also shows
            // that the shipped schema is little-endian.
            Assert.Equal(0, Program.Main(new[] { json, copy }));
            Assert.Equal(shipped, File.ReadAllBytes(copy));
        }

        [Fact]
        public void BigEndianWritesTheStHeaderAndReadsBack()
        {
            var bytes = RoundTrip(SchemaJson, "-be");
            // These are the first four bytes of the file, the header that Header later reads as
            // TsfBe.
            Assert.Equal(new byte[] { 0x01, 0xE1, (byte)'s', (byte)'t' }, bytes[..4]);
            // TempFile returns the same path RoundTrip wrote its TSF to.
            Assert.Equal(Header.Type.TsfBe, new Header(TempFile("data.tsf")).DetectedType);
        }

        [Fact]
        public void EditedSchemaConvertsEveryFieldKindBothWays()
        {
            // Type 200 points its root at 136.1, the id/uuid object of type 136, and its origin at
            // 200.20, its own point. The data below therefore has root id 200 and an origin with x
            // and y.
            InstallSchema();
            // Values that leave the 32-bit range (u64, delta), an array of Data items, and points
            // items that each omit a field all have to survive the round trip. Strings must come
            // back as written: lowercase hex for blob, dashed lowercase for key, and whole seconds
            // ending in Z for when.
            var bytes = RoundTrip("""
{ "root": { "id": 200 }, "flag": true, "count": 300, "u16": 7, "u32": 70000, "u64": 5000000000,
  "delta": -70000, "ratio": 1.5, "exact": 0.1, "color": "blue", "modes": [ "a", "c" ],
  "name": "na\u00efve", "raw": "caf\u00e9",
  "blob": [ "00112233445566778899aabbccddeeff", "fe01" ],
  "key": "0f8fad5b-d9cb-469f-a165-70867728950e", "when": "2026-12-14T05:29:01Z",
  "sizes": [ 1, 700 ], "counts": [ 5, 70000 ], "labels": [ "x", "yz" ],
  "point": { "x": 1, "y": -2 }, "points": [ { "x": 3 }, { "y": 4 } ],
  "origin": { "x": 5, "y": 6 }, "note": "val 40" }
""");
            // raw is a ByteString, stored one byte per character, so é in "café" is a single byte.
            // In name, a String, ï takes two bytes of UTF-8.
            Assert.Contains("636166E9", Convert.ToHexString(bytes)); // "caf" and one byte above 127
        }

        [Fact]
        public void TypeIsChosenByRootUuid()
        {
            InstallSchema();
            // The root carries only the uuid, and the JSON that comes back must carry the same
            // uuid and no id.
            RoundTrip("{ \"root\": { \"uuid\": \"" + TypeUuid + "\" }, \"name\": \"by uuid\" }");
        }

        [Fact]
        public void ReferenceDescendsOnceAtTheFieldWithThatVal()
        {
            InstallSchema();
            // copy refers to 210.3, the item field, and item itself holds code with val 3. The
            // round trip passes only if copy takes item's layout once and reads code as an Integer
            // rather than as another item.
            RoundTrip("""{"root":{"id":210},"item":{"name":"a","kind":1,"code":2},"copy":{"name":"b","kind":3,"code":4}}""");
        }

        [Fact]
        public void MistakenCallsExitNonZero()
        {
            // This builds a TSF shaped like a schema-typed document, a root collection holding id
            // 99. No installed type has that id.
            var unknownTsf = new Tsf(64, Tsf.HeaderType.LittleEndian);
            unknownTsf.WriteArray(1, 1);
            unknownTsf.Write(2, 99);
            unknownTsf.WriteEnd();
            unknownTsf.WriteFile(TempFile("unknown.tsf"));
            var dest = TempFile("dest");

            Assert.NotEqual(0, Program.Main(new string[0]));
            Assert.NotEqual(0, Program.Main(new[] { "-be", "a", "b", "c" }));
            // No text is given, so this path does not exist.
            Assert.NotEqual(0, Program.Main(new[] { TempFile("missing.json"), dest }));
            Assert.NotEqual(0, Program.Main(new[] { TempFile("a.xml", "<?xml version=\"1.0\"?><a/>"), dest }));
            Assert.NotEqual(0, Program.Main(new[] { TempFile("a.txt", "plain text"), dest }));
            // The JSON parses, but its root names a type id that the schema lacks, so conversion
            // fails.
            Assert.NotEqual(0, Program.Main(new[] { TempFile("unknown.json", "{ \"root\": { \"id\": 99 } }"), dest }));
            Assert.NotEqual(0, Program.Main(new[] { TempFile("unknown.tsf"), dest }));
            // None of the failed calls may leave DEST behind.
            Assert.False(File.Exists(dest));
        }
    }
}
