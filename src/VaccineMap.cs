/*
 * Maps vaccine rows from an embedded CSV file to CTV3, Read and SNOMED codes. Each lookup opens
 * the resource again, reads the rows in file order, and returns the first row accepted by a match
 * delegate, or null if none is.
 */
using CsvHelper;

using System.IO;

namespace TppAdapter
{
    public class VaccineMap
    {
        private const string ResourceName = "VaccineMap.csv";

        public string Vaccine { get; set; }

        public string Part { get; set; }

        public string Ctv3Code { get; set; }

        public string Ctv3Term { get; set; }

        public string PreferredItem { get; set; }

        public string ReadCode { get; set; }

        public string ReadTerm { get; set; }

        public string SnomedCode { get; set; }

        public string SnomedTerm { get; set; }

        /// <summary>
        /// True when a Read or SNOMED code is present; a CTV3 code alone does not count.
        /// </summary>
        public bool IsCoded
        {
            get
            {
                return !string.IsNullOrEmpty(ReadCode) || !string.IsNullOrEmpty(SnomedCode);
            }
        }

        public static VaccineMap FindVaccine(string vaccine, string part)
        {
            return FindFirst(MatchVaccine, vaccine, part);
        }

        public static VaccineMap FindFirstPreferredReadCode(string readCode)
        {
            return FindFirst(MatchReadCode, readCode);
        }

        public static VaccineMap FindFirstPreferredSnomedCode(string snomedCode)
        {
            return FindFirst(MatchSnomedCode, snomedCode);
        }

        private static bool MatchVaccine(VaccineMap data, params string[] searchParam)
        {
            return data.Vaccine == searchParam[0] && data.Part == searchParam[1];
        }

        private static bool MatchCtv3Code(VaccineMap data, params string[] searchParams)
        {
            return data.Ctv3Code == searchParams[0];
        }

        /// <summary>
        /// Only rows whose PreferredItem is exactly Y match, so the first preferred row wins when a
        /// code appears on several rows.
        /// </summary>
        private static bool MatchReadCode(VaccineMap data, params string[] searchStrings)
        {
            return data.ReadCode == searchStrings[0] && data.PreferredItem == "Y";
        }

        private static bool MatchSnomedCode(VaccineMap data, params string[] searchStrings)
        {
            return data.SnomedCode == searchStrings[0] && data.PreferredItem == "Y";
        }

        /// <summary>
        /// A null or empty first parameter returns null without opening the file. Otherwise the
        /// whole file may be parsed on every call. The header row is read first so GetRecord can
        /// map columns to properties by name.
        /// </summary>
        private static VaccineMap FindFirst(Match match, string param1, string param2 = null)
        {
            if (string.IsNullOrEmpty(param1))
                return null;
            using (StreamReader reader = TppUtils.GetLookupFileFromResource(ResourceName))
            using (var csvreader = new CsvReader(reader))
            {
                csvreader.Read();
                csvreader.ReadHeader();
                while (csvreader.Read())
                {
                    var row = csvreader.GetRecord<VaccineMap>();
                    if (match(row, param1, param2))
                        return row;
                }
            }
            return null;
        }

        /// <summary>
        /// Search values arrive as a params array, so matchers read them by position; FindFirst
        /// always passes two, and the second may be null.
        /// </summary>
        delegate bool Match(VaccineMap data, params string[] searchParams);
    }
}
