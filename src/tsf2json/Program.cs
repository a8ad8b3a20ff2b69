/*
 * Command-line converter: Header classifies SOURCE, and one JsonFile turns a TSF source into JSON
 * or a JSON source into TSF at DEST. The exit code is 0 on success, 2 for a wrong argument count,
 * and 1 for a missing, unrecognized or unconvertible source.
 */
using System;
using Zendatia.Format;

namespace tsf2json
{
    class Program
    {
        internal static int Main(string[] args)
        {
            // -be counts only when there are exactly three arguments. With [-be, a, b], first is 1
            // and 3-1=2 passes the count check; with [-be, a, b, c], the run stays little-endian
            // with first 0, and 4-0 fails.
            bool littleEndian = args.Length != 3 || args[0] != "-be";
            int first = littleEndian ? 0 : 1;
            if (args.Length - first != 2)
            {
                Console.Error.WriteLine("usage: tsf2json [-be] SOURCE DEST");
                return 2;
            }
            string source = args[first], dest = args[first + 1];

            var json = new JsonFile();
            json.Load();
            var header = new Header(source);
            bool done;
            if (header.DetectedType == Header.Type.ErrorMissingFile)
            {
                Console.Error.WriteLine("tsf2json: " + source + " does not exist");
                return 1;
            }
            else if (header.IsOfTypeTsfs) { done = json.JsonFromTsf(source, dest); }
            else if (header.IsOfTypeJson) { done = json.TsfFromJson(source, dest, littleEndian); }
            else
            {
                Console.Error.WriteLine("tsf2json: " + source + " is neither TSF nor JSON");
                return 1;
            }
            // The byte order is passed only in the JSON to TSF direction, so -be has no effect
            // when SOURCE is already TSF.
            if (false == done)
            {
                Console.Error.WriteLine("tsf2json: " + source + " could not be converted (is its type in the schema?)");
                return 1;
            }
            return 0;
        }
    }
}
