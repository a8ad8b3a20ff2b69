/*
 * Converts between JSON documents and TSF files using a schema of record types loaded from a .tsf
 * file beside the assembly. Load must run first: it fills Types, and both conversions pick a type
 * from it by numeric id or Uuid, then walk that type's JsonObject field list. TsfFromJson walks
 * the list against a parsed JObject and writes each present, non-default value under its numeric
 * tag, recursing into nested objects. JsonFromTsf walks the same list against a Tsf reader,
 * selecting each tag and writing indented JSON text by hand. GetObjects supplies each field's
 * children, following a Reference path into another type's fields when a field has none of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Zendatia;
using Zendatia.Format;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace tsf2json
{
    /// <summary>
    /// One field of a record schema: Tag is the JSON key, Val the numeric TSF tag, Objects the
    /// child fields, Reference a dotted path to another type's fields.
    /// </summary>
    class JsonObject
    {
        public string Tag;
        public int Val;
        public ObjectType Type;
        /// <summary>
        /// Byte width: for Unsigned and Integer, 2, 4 or 8 selects a fixed-width write and any
        /// other value a variable-length one; for Float, 1 to 4 means float and anything else means
        /// double.
        /// </summary>
        public int Size;
        /// <summary>
        /// Names are indexed by position: for Enum the index is the stored value, and for Flags it
        /// is the bit number.
        /// </summary>
        public string[] Enum;
        /// <summary>
        /// Data and Flags are forced to true by LoadObject, so both always take the list branches
        /// of the converters.
        /// </summary>
        public bool Array;
        public JsonObject[] Objects;
        public string Reference;

        /// <summary>
        /// LoadObject casts the schema's type byte straight to this enum, so the numeric order here
        /// must match the schema file (0 Object, 1 Boolean, and so on).
        /// </summary>
        public enum ObjectType
        {
            Object = 0,
            Boolean,
            Unsigned,
            Integer,
            Float,
            Enum,
            Flags,
            String,
            ByteString,
            Data,
            Uuid,
            Date,
        }
    }

    class JsonType
    {
        /// <summary>
        /// A type matches a document by this Id or by Uuid; when matching, JsonFromTsf ignores an
        /// Id of 0 and an invalid Uuid.
        /// </summary>
        public int Id;
        public Uuid Uuid;
        public JsonObject[] Objects;
    }

    class JsonFile
    {
        /// <summary>
        /// Filled only by Load; both conversions search it, so Load must have run first.
        /// </summary>
        JsonType[] Types;

        /// <summary>
        /// Writes one record's fields in schema order and returns false only when a nested object
        /// fails. A JSON key missing for a field is simply skipped, and the result stays true.
        /// </summary>
        private bool TsfFromJson(JObject jObj, JsonObject[] objects, Tsf tsf)
        {
            for (int i = 0; i < objects.Length; i++)
            {
                JsonObject obj = objects[i];
                // Computed for every field but used only by Object fields, which recurse with it.
                JsonObject[] objs = GetObjects(objects, i);
                if (obj.Type == JsonObject.ObjectType.Object)
                {
                    if (false == obj.Array)
                    {
                        JObject o = (JObject)jObj[obj.Tag];
                        if(o != null)
                        {
                            // A single nested object is written as a one-element array; each
                            // element, single or from a list, is closed by its own WriteEnd after
                            // its fields.
                            tsf.WriteArray(obj.Val, 1);
                            if (false == TsfFromJson(o, objs, tsf)) { return false; }
                            tsf.WriteEnd();
                        }
                    }
                    else
                    {
                        JArray o = (JArray)jObj[obj.Tag];
                        if (o != null)
                        {
                            tsf.WriteArray(obj.Val, o.Count);
                            for (int j = 0; j < o.Count; j++)
                            {
                                if (false == TsfFromJson((JObject)o[j], objs, tsf)){ return false; }
                                tsf.WriteEnd();
                            }
                        }
                    }
                }
                else
                {
                    // For scalar fields, a continue inside the switch jumps to the next field
                    // without writing, so zero, false, empty strings and unparsable values leave
                    // the tag out entirely.
                    if (false == obj.Array)
                    {
                        JValue o = (JValue)jObj[obj.Tag];
                        if(o == null) { continue; }
                        switch(obj.Type)
                        {
                            case JsonObject.ObjectType.Boolean:
                            if ((bool)o == false) { continue; }
                            tsf.Write(obj.Val, (byte)1);
                            break;

                            case JsonObject.ObjectType.Unsigned:
                            // Size 0 and unlisted sizes use the variable-length Write and omit
                            // zero; sizes 2, 4 and 8 always write, e.g. a Size 4 field holding 0
                            // still emits Write32(tag, 0).
                            if (obj.Size == 0) {
                                if ((ulong)o == 0) { continue; }
                                tsf.Write(obj.Val, (ulong)o);
                                break;
                            }
                            switch(obj.Size)
                            {
                                case 2: tsf.Write16(obj.Val, (ushort)o); break;
                                case 4: tsf.Write32(obj.Val, (uint)o); break;
                                case 8: tsf.Write64(obj.Val, (ulong)o); break;
                                default: {
                                    if((ulong)o == 0) { continue; }
                                    tsf.Write(obj.Val, (ulong)o); break;
                                }
                            }
                            break;

                            case JsonObject.ObjectType.Integer:
                            if (obj.Size == 0) {
                                if ((long)o == 0) { continue; }
                                tsf.Write(obj.Val, (long)o);
                                break;
                            }
                            switch(obj.Size)
                            {
                                case 2: tsf.Write16(obj.Val, (short)o); break;
                                case 4: tsf.Write32(obj.Val, (int)o); break;
                                case 8: tsf.Write64(obj.Val, (long)o); break;
                                default: {
                                    if((long)o == 0) { continue; }
                                    tsf.Write(obj.Val, (long)o); break;
                                }
                            }
                            break;

                            case JsonObject.ObjectType.Float:
                            // Example: Size 4 writes a float, while Size 0 or 8 writes a double;
                            // in either case 0 is omitted.
                            if(obj.Size > 0 && obj.Size <= 4) {
                                if((float)o == 0) { continue; }
                                tsf.Write(obj.Val, (float)o);
                            } else {
                                if((double)o == 0) { continue; }
                                tsf.Write(obj.Val, (double)o);
                            }
                            break;

                            case JsonObject.ObjectType.String:
                            if(String.IsNullOrEmpty((string)o)) { continue; }
                            tsf.Write(obj.Val, StringHelper.GetBytes((string)o));
                            break;

                            case JsonObject.ObjectType.Enum:
                            {
                                // The value is the name's index in Enum. A name that isn't listed
                                // and the name at index 0 both give 0 and are omitted: with
                                // ["none","red","blue"], only "red" (1) and "blue" (2) are
                                // written.
                                uint e = 0;
                                string s = (string)o;
                                for(int j = 0; j < obj.Enum.Length; j++)
                                {
                                    if(obj.Enum[j] == s)
                                    {
                                        e = (uint)j;
                                        break;
                                    }
                                }
                                if(e == 0) { continue; }
                                tsf.Write(obj.Val, e);
                            }
                            break;

                            case JsonObject.ObjectType.Date:
                            // Parsed with invariant culture and treated as UTC when the text
                            // carries no offset; text that doesn't parse drops the field.
                            if(false == DateTime.TryParse((string)o, System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)) { continue; }
                            var utc = new Utc(dt);
                            tsf.Write(obj.Val, utc.Ticks);
                            break;

                            case JsonObject.ObjectType.ByteString:
                            if (String.IsNullOrEmpty((string)o)) { continue; }
                            tsf.Write(obj.Val, StringHelper.ConvertByteString((string)o));
                            break;

                            case JsonObject.ObjectType.Uuid:
                            if(String.IsNullOrEmpty((string)o)) { continue; }
                            var uuid = new Uuid((string)o);
                            // An empty or invalid Uuid string writes nothing for this field.
                            if(uuid != null && uuid.IsValid) {
                                tsf.Write(obj.Val, uuid.ToBytes());
                            }
                            break;
                        }
                    }
                    else
                    {
                        // List fields: an absent or empty JSON array writes nothing, and list
                        // types without a case below write nothing either.
                        JArray o = (JArray)jObj[obj.Tag];
                        if(o == null || o.Count == 0) { continue; }
                        switch(obj.Type)
                        {
                            case JsonObject.ObjectType.Unsigned:
                            // A nonzero Size gives fixed-width items and zero gives
                            // variable-length ones; in both cases each element is converted to
                            // uint before writing.
                            if(obj.Size != 0)
                            {
                                tsf.WriteFixedArray(obj.Val, o.Count, obj.Size);
                                for(int j = 0; j < o.Count; j++)
                                {
                                    uint e = (uint)o[j];
                                    tsf.WriteFixedArray(e);
                                }
                            } else {
                                tsf.WriteVarArray(obj.Val, o.Count);
                                for (int j = 0; j < o.Count; j++)
                                {
                                    uint e = (uint)o[j];
                                    tsf.WriteVarArray(e);
                                }
                            }
                            break;

                            case JsonObject.ObjectType.String:
                            tsf.WriteVarArray(obj.Val, o.Count);
                            for(int j = 0; j < o.Count; j++)
                            {
                                tsf.WriteVarArray(StringHelper.GetBytes((string)o[j]));
                            }
                            break;

                            case JsonObject.ObjectType.Data:
                            {
                                // All strings are decoded by StringHelper.ConvertData and
                                // concatenated into one byte array, which is written as a single
                                // value; this is the reverse of JsonFromTsf's 16-byte chunking.
                                var bytes = new List<byte>();
                                for (int j = 0; j < o.Count; j++)
                                {
                                    var b = StringHelper.ConvertData((string)o[j]);
                                    foreach (var d in b) { bytes.Add(d); }
                                }
                                tsf.Write0(obj.Val, bytes.ToArray());
                            }
                            break;

                            case JsonObject.ObjectType.Flags:
                            {
                                // Each listed name sets the bit at its Enum index, and unknown
                                // names are ignored: with names ["a","b","c"], the list ["a","c"]
                                // gives 1 | 4 = 5. The value is written even when it is 0.
                                ulong flags = 0;
                                for(int j = 0; j < o.Count; j++)
                                {
                                    var str = (string)o[j];
                                    for(int k = 0; k < objects[i].Enum.Length; k++)
                                    {
                                        if (str == objects[i].Enum[k])
                                        {
                                            flags |= (ulong)1 << k;
                                            break;
                                        }
                                    }
                                }
                                tsf.Write(obj.Val, flags);
                            }
                            break;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false when the source is missing, no schema type matches, or the field walk
        /// fails; otherwise it reports whether the TSF file was written.
        /// </summary>
        public bool TsfFromJson(string source, string dest, bool useLittleEndian = true)
        {
            if(false == File.Exists(source)) { return false; }

            var info = new FileInfo(source);
            // The first argument is the JSON file's length times eight, e.g. 8,000 for a
            // 1,000-byte file.
            var tsf = new Tsf((int)info.Length * 8, 
                useLittleEndian ? Tsf.HeaderType.LittleEndian : Tsf.HeaderType.BigEndian, true);

            var jObj = JObject.Parse(File.ReadAllText(source));
            // A root.id present in the JSON takes priority, and root.uuid is compared only when id
            // is absent; with neither, the loop finds no type and false is returned.
            var id = (int?)jObj.SelectToken("root.id");
            var uuid = (string)jObj.SelectToken("root.uuid");
            var typeUuid = new Uuid(uuid);
            
            int i;
            for (i = 0; i < Types.Length; i++)
            {
                if(id.HasValue) {
                    if(id == Types[i].Id) { break; }
                } else if(uuid != null) {
                    if(typeUuid == Types[i].Uuid) { break; }
                }
            }
            if(i >= Types.Length) { return false; }
            JsonObject[] objects = Types[i].Objects;

            if (false == TsfFromJson(jObj, objects, tsf)) { return false; }

            return tsf.TryWriteFile(dest);
        }

        private bool HasReference(JsonObject[] objs)
        {
            if(objs != null)
            {
                for (int i = 0; i < objs.Length; i++)
                {
                    if(objs[i].Reference != null) { return true; }
                    if(HasReference(objs[i].Objects)) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a field's child list: its own Objects when non-empty, else the parent list
        /// itself when it has no Reference, else the fields its Reference path leads to, or an
        /// empty array when that path fails. Relies on Objects being non-null, which LoadObject
        /// guarantees.
        /// </summary>
        private JsonObject[] GetObjects(JsonObject[] parent, int idx)
        {
            if(parent[idx].Objects.Length != 0) { return parent[idx].Objects; }
            if(parent[idx].Reference == null) { return parent; }

            JsonObject[] references = null;
            // The path is a type key followed by numeric Val parts. For example, "12.5.7" selects
            // the type with Id 12, descends into its field with Val 5, then into that field's
            // child with Val 7, and returns that child's Objects.
            var split = parent[idx].Reference.Split('.');
            if (split.Length > 0)
            {
                uint typeId = 0;
                Uuid typeUuid = Uuid.Empty;
                // A first part shorter than 16 characters is read as a numeric Id, and a longer
                // one as a Uuid string.
                if (split[0].Length < 16) { uint.TryParse(split[0], out typeId); } else { typeUuid = new Uuid(split[0]); }

                int i;
                for (i = 0; i < Types.Length; i++)
                {
                    if (typeId != 0)
                    {
                        if (Types[i].Id == typeId) { break; }
                    } else {
                        if (Types[i].Uuid == typeUuid) { break; }
                    }
                }
                if(i < Types.Length)
                {
                    references = Types[i].Objects;
                    if (references != null)
                    {
                        for(i = 1; i < split.Length; i++)
                        {
                            uint val = 0;
                            uint.TryParse(split[i], out val);
                            // A part that isn't a positive integer abandons the whole path.
                            if (val == 0)
                            {
                                references = null;
                                break;
                            }
                            for (int j = 0; j < references.Length; j++)
                            {
                                if (references[j].Val == val)
                                {
                                    references = references[j].Objects;
                                    // Each part descends once, at the first field with this val;
                                    // a null child list then stops the walk with an empty list.
                                    break;
                                }
                            }
                            if (references == null) { break; }
                        }
                    }
                }
            }

            // A resolved list that contains any Reference, at any depth, is discarded, so one
            // reference never leads through another.
            if (HasReference(references))
            {
                references = null;
            }
            if (references == null) { references = new JsonObject[0]; }

            return references;
        }

        /// <summary>
        /// Spaces added per nesting level of the generated JSON.
        /// </summary>
        private const int IndentLevel = 4;

        /// <summary>
        /// Writes the present fields of one record as "key": value lines at the given indent,
        /// omitting fields whose tag the TSF lacks. The first flag controls the comma before each
        /// field, so no trailing comma appears. Returns false on a float of unexpected width or an
        /// enum index outside Enum, leaving partial output in sw.
        /// </summary>
        private bool JsonFromTsf(int indent, JsonObject[] objects, Tsf tsf, StreamWriter sw)
        {
            bool anyWritten = false;
            bool first = true;
            for (int i = 0; i < objects.Length; i++)
            {
                string tag = new string(' ', indent);
                int nextIndent = indent + IndentLevel;
                bool written = false;

                if (objects[i].Type == JsonObject.ObjectType.Object)
                {
                    var objs = GetObjects(objects, i);
                    if(objects[i].Array)
                    {
                        // Each array element is written as an object body, separated by "}, {"
                        // lines, and skipped past with SkipCollection before the next element.
                        int size = tsf.ReadArraySize(objects[i].Val);
                        if(size != 0)
                        {
                            if (!first) { sw.WriteLine(","); }
                            sw.Write(tag + "\"" + objects[i].Tag + "\": ");
                            sw.WriteLine("[ {");
                            for (int j = 0; j < size; j++)
                            {
                                if (!JsonFromTsf(nextIndent, objs, tsf, sw)) { return false; }
                                if (j < (size - 1)) { sw.WriteLine(tag + "  }, {"); }
                                tsf.SkipCollection();
                            }
                            sw.Write(tag + "} ]");
                            written = true;
                        }
                    } else {
                        // A single nested object: its fields are read inside the selected array,
                        // then SkipArray moves past it.
                        if (tsf.SelectArray(objects[i].Val))
                        {
                            if (!first) { sw.WriteLine(","); }
                            sw.Write(tag + "\"" + objects[i].Tag + "\": ");
                            sw.WriteLine("{");
                            if (!JsonFromTsf(nextIndent, objs, tsf, sw)) { return false; }
                            sw.Write(tag + "}");
                            tsf.SkipArray();
                            written = true;
                        }
                    }
                }
                else
                {
                    if(tsf.Select(objects[i].Val))
                    {
                        if (!first) { sw.WriteLine(","); }
                        sw.Write(tag + "\"" + objects[i].Tag + "\": ");

                        int count = tsf.DataCount;
                        // A DataCount of 0 is treated as a single value, so scalars go through the
                        // loop once.
                        if (count == 0) { count = 1; }
                        // Flags writes its own brackets inside the loop, so the outer brackets are
                        // left off for it.
                        if(objects[i].Array && objects[i].Type != JsonObject.ObjectType.Flags) { sw.Write("[ "); }
                        for (int j = 0; j < count; j++)
                        {
                            switch (objects[i].Type)
                            {
                                case JsonObject.ObjectType.Boolean:
                                byte bo = 0;
                                tsf.Read(ref bo);
                                sw.Write(bo != 0 ? "true" : "false");
                                break;

                                case JsonObject.ObjectType.Unsigned:
                                ulong u = 0;
                                tsf.Read(ref u);
                                sw.Write(JsonConvert.ToString(u));
                                break;

                                case JsonObject.ObjectType.Integer:
                                long integer = 0;
                                tsf.Read(ref integer);
                                sw.Write(JsonConvert.ToString(integer));
                                break;

                                case JsonObject.ObjectType.Float:
                                // The width stored in the file decides: 4 bytes are read as float,
                                // 8 as double, and any other width fails the conversion.
                                if(tsf.DataSize == 4)
                                {
                                    float f = 0;
                                    tsf.Read(ref f);
                                    sw.Write(JsonConvert.ToString(f));
                                } else if(tsf.DataSize == 8) {
                                    double d = 0;
                                    tsf.Read(ref d);
                                    sw.Write(JsonConvert.ToString(d));
                                } else { return false; }
                                break;

                                case JsonObject.ObjectType.Enum:
                                uint index = 0;
                                tsf.Read(ref index);
                                // Enum values outside the name list abort with false.
                                if (objects[i].Enum == null || index >= objects[i].Enum.Length) { return false; }
                                sw.Write("\"" + objects[i].Enum[index] + "\"");
                                break;

                                case JsonObject.ObjectType.String:
                                {
                                    byte[] str = null;
                                    tsf.Read(ref str);
                                    sw.Write(JsonConvert.ToString(StringHelper.GetString(str)));
                                }
                                break;

                                case JsonObject.ObjectType.Data:
                                {
                                    byte[] data = null;
                                    tsf.Read(ref data);
                                    var firstLine = true;
                                    var offset = 0;
                                    if (data.Length != 0)
                                    {
                                        // Up to 16 bytes stay on the key's line; longer data puts
                                        // each 16-byte chunk on its own line, two spaces past the
                                        // indent. For example, 40 bytes become three strings of
                                        // 16, 16 and 8 bytes.
                                        int size = data.Length;
                                        if(size > 16)
                                        {
                                            sw.WriteLine("");
                                            sw.Write(tag + "  ");
                                        }
                                        while (size != 0)
                                        {
                                            int chunk = (size > 16) ? 16 : size;
                                            if (!firstLine)
                                            {
                                                sw.WriteLine(", ");
                                                sw.Write(tag + "  ");
                                            }
                                            firstLine = false;
                                            sw.Write(JsonConvert.ToString(StringHelper.ConvertData(data, offset, chunk)));
                                            offset += chunk;
                                            size -= chunk;
                                        }
                                        if(data.Length > 16)
                                        {
                                            sw.WriteLine("");
                                            sw.Write(tag);
                                        }
                                    }
                                }
                                break;

                                case JsonObject.ObjectType.Date:
                                // Read as a uint tick count and formatted through Utc.ToString.
                                uint ticks = 0;
                                tsf.Read(ref ticks);
                                var utc = new Utc(ticks);
                                sw.Write(JsonConvert.ToString(utc.ToString()));
                                break;

                                case JsonObject.ObjectType.ByteString:
                                byte[] bstr = null;
                                tsf.Read(ref bstr);
                                sw.Write(JsonConvert.ToString(StringHelper.ConvertByteString(bstr)));
                                break;

                                case JsonObject.ObjectType.Uuid:
                                byte[] uuidb = null;
                                tsf.Read(ref uuidb);
                                var uuid = new Uuid(uuidb);
                                if(uuid != null && uuid.IsValid) {
                                    sw.Write(JsonConvert.ToString(uuid.ToString()));
                                } else {
                                    sw.Write("\"\"");
                                }
                                break;

                                case JsonObject.ObjectType.Flags:
                                {
                                    ulong flags = 0;
                                    bool firstItem = true;
                                    tsf.Read(ref flags);
                                    sw.Write("[ ");
                                    // Bit f names Enum[f], and the loop stops once no set bits
                                    // remain or the names run out; e.g. 5 with ["a","b","c"]
                                    // writes [ "a", "c" ].
                                    for(int f = 0; (flags != 0) && (f < objects[i].Enum.Length); flags >>= 1, f++)
                                    {
                                        if ((flags & 1) != 0)
                                        {
                                            if (!firstItem) { sw.Write(", "); }
                                            firstItem = false;
                                            sw.Write(JsonConvert.ToString(objects[i].Enum[f]));
                                        }
                                    }
                                    sw.Write(" ]");
                                }
                                break;

                                // Reached only for type bytes outside the named ObjectType values;
                                // the data is skipped and a placeholder string keeps the JSON well
                                // formed.
                                default: // Unknown
                                tsf.SkipData();
                                sw.Write("\"...\"");
                                break;
                            }
                            if (j < (count - 1)) { sw.Write(", "); }
                            // List items advance with SelectNextItem after each value is read.
                            if (objects[i].Array) { tsf.SelectNextItem(); }
                        }
                        if(objects[i].Array && objects[i].Type != JsonObject.ObjectType.Flags) { sw.Write(" ]"); }
                        written = true;
                    }
                }
                if (written) // Something has been written
                {
                    first = false;
                    anyWritten = true;
                }
            }
            // Ends the last field's line; the caller then writes the closing brace.
            if (anyWritten) { sw.WriteLine(""); }
            return true;
        }

        /// <summary>
        /// Reads the record's type key from header array 1 (Id at tag 2, Uuid at tag 3), finds the
        /// schema type whose nonzero Id or valid Uuid matches, then writes the JSON. Returns false
        /// when nothing matches or the field walk fails.
        /// </summary>
        public bool JsonFromTsf(string source, string dest)
        {
            var tsf = new Tsf(source);

            int id = 0;
            Uuid typeUuid = null;
            if (tsf.SelectArray(1))
            {
                if (tsf.Select(2)) { tsf.Read(ref id); }
                if (tsf.Select(3)) { tsf.Read(ref typeUuid); }
            }

            int i;
            for (i = 0; i < Types.Length; i++)
            {
                if ((Types[i].Id != 0 && Types[i].Id == id) ||
                    (Types[i].Uuid != null && Types[i].Uuid.IsValid && Types[i].Uuid == typeUuid)) { break; }
            }
            if (i >= Types.Length) { return false; }

            // The file is opened again, so the schema walk starts with a new reader rather than
            // the one left inside the header array.
            tsf = new Tsf(source);
            bool written;
            using(var sw = File.CreateText(dest))
            {
                sw.WriteLine("{");
                written = JsonFromTsf(IndentLevel, Types[i].Objects, tsf, sw);
                // The closing brace is written even when the walk returned false, and the using
                // block closes the file either way.
                sw.WriteLine("}");
            }
            return written;
        }

        /// <summary>
        /// Fills a schema field from the current TSF collection: name at tag 3, Val at 5, type byte
        /// at 7, Size at 9, enum names at 11, array flag byte at 13, child fields at 15 and
        /// reference path at 17. Missing tags leave defaults, and Objects is always a non-null
        /// array, possibly empty.
        /// </summary>
        public void LoadObject(Tsf tsf, ref JsonObject obj)
        {
            obj = new JsonObject();

            byte[] tag = null;
            if (tsf.Select(3)) {
                tsf.Read(ref tag);
                obj.Tag = StringHelper.GetString(tag);
            }

            if (tsf.Select(5)) { tsf.Read(ref obj.Val); }
            byte type;
            if (tsf.Select(7)) {
                type = 0;
                tsf.Read(ref type);
                obj.Type = (JsonObject.ObjectType)type;
            }
            if (tsf.Select(9)) { tsf.Read(ref obj.Size); }
            int i;
            if (tsf.Select(11)) {
                // Each name is read, then SelectNextItem advances to the next item.
                i = tsf.DataCount;
                obj.Enum = new string[i];
                for(int n = 0; n < i; n++) {
                    tsf.Read(ref tag);
                    tsf.SelectNextItem();
                    obj.Enum[n] = StringHelper.GetString(tag);
                }
            }
            if (tsf.Select(13)) {
                type = 0;
                tsf.Read(ref type);
                obj.Array = type != 0;
            }
            i = tsf.ReadArraySize(15);
            obj.Objects = new JsonObject[i];
            // Children load recursively; SkipCollection after each one moves the reader to the
            // next element.
            for(int j = 0; j < i; j++)
            {
                LoadObject(tsf, ref obj.Objects[j]);
                tsf.SkipCollection();
            }
            if(tsf.Select(17)) {
                tsf.Read(ref tag);
                obj.Reference = StringHelper.GetString(tag);
            }

            // Data and Flags are handled only in the list branches of both converters, so they are
            // forced to be arrays whatever the schema says.
            if(obj.Type == JsonObject.ObjectType.Data || obj.Type == JsonObject.ObjectType.Flags) {
                obj.Array = true;
            }
        }

        public void Load()
        {
            // The schema sits beside the assembly with a .tsf extension, e.g. an assembly at
            // dir/app.exe reads dir/app.tsf.
            var tsf = new Tsf(Path.ChangeExtension(new Uri(typeof(JsonFile).Assembly.CodeBase).LocalPath, ".tsf"));
            int id = 0;
            if (tsf.SelectArray(1)) {
                if (tsf.Select(2)) { tsf.Read(ref id); }
                tsf.SkipArray();
            }
            // Any header id other than 136 leaves Types unset, so neither conversion can run
            // afterward.
            if(id != 136) { return; }

            // At this level tag 3 is the list of types; inside each element, tag 3 is the type Id,
            // tag 5 its Uuid and tag 7 its fields.
            int size = tsf.ReadArraySize(3);
            Types = new JsonType[size];
            if (size != 0)
            {
                for (int i = 0; i < size; i++)
                {
                    Types[i] = new JsonType();
                    if (tsf.Select(3)) { tsf.Read(ref Types[i].Id); }
                    if (tsf.Select(5)) { tsf.Read(ref Types[i].Uuid); }
                    int objsSize = tsf.ReadArraySize(7);
                    Types[i].Objects = new JsonObject[objsSize];
                    for (int j = 0; j < objsSize; j++)
                    {
                        Types[i].Objects[j] = new JsonObject();
                        LoadObject(tsf, ref Types[i].Objects[j]);
                        tsf.SkipCollection();
                    }
                    tsf.SkipCollection();
                }
            }
        }
    }
}
