/*
 * Stand-in for the maker's code-mapping library, which no registry serves. It loads the named
 * concept maps from ConceptMaps.csv beside it and maps a coding from one system to another
 * through them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;

namespace ClinicalCodeMapping
{
    public class CodeInfo
    {
        public string Scheme { get; private set; }
        public string Code { get; private set; }
        public string Display { get; private set; }

        public static CodeInfo Create(string scheme, string code, string display) =>
            new CodeInfo { Scheme = scheme, Code = code, Display = display };
    }

    public static class Map
    {
        private static readonly object Lock = new object();
        private static Dictionary<(string map, string scheme, string code), CodeInfo> _maps =
            new Dictionary<(string, string, string), CodeInfo>();

        /// <summary>
        /// Loads the rows of the named maps; rows of other maps are skipped. The ConceptMapFile
        /// setting names a file to read instead of the one shipped.
        /// </summary>
        public static void InitializeCodeMapping(string[] conceptMaps, ConnectionSettings settings)
        {
            var file = settings?.GetItem("ConceptMapFile");
            using (var reader = string.IsNullOrEmpty(file)
                ? new StreamReader(typeof(Map).Assembly.GetManifestResourceStream("ClinicalCodeMapping.ConceptMaps.csv"))
                : new StreamReader(file))
            {
                var maps = new Dictionary<(string, string, string), CodeInfo>();
                reader.ReadLine();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var fields = line.Split(',');
                    if (fields.Length < 6 || !conceptMaps.Contains(fields[0]))
                        continue;
                    maps[(fields[0], fields[1], fields[2])] = CodeInfo.Create(fields[3], fields[4], fields[5]);
                }
                lock (Lock)
                    _maps = maps;
            }
        }

        /// <summary>
        /// The mapped coding, or the same instance when the map has no entry for it.
        /// </summary>
        public static CodeInfo TryGetMappedCoding(string conceptMap, CodeInfo from)
        {
            if (from == null)
                return null;
            lock (Lock)
                return _maps.TryGetValue((conceptMap, from.Scheme, from.Code), out var to) ? to : from;
        }
    }
}

namespace ClinicalCodeMapping.Vaccine
{
    public enum PrescriptionType
    {
        Master,
        Issue,
        RepeatIssue
    }
}
