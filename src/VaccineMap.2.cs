using CsvHelper;

namespace TppAdapter
{
    public class VaccineMap
    {
        private const string ResourceName = "VaccineMap.csv";
        private delegate bool Match(VaccineMap data, params string[] searchParams);

        public string Vaccine { get; set; }
        public string Part { get; set; }
        public string Ctv3Code { get; set; }
        public string Ctv3Term { get; set; }
        public string PreferredItem { get; set; }
        public string ReadCode { get; set; }
        public string ReadTerm { get; set; }
        public string SnomedCode { get; set; }
        public string SnomedTerm { get; set; }
        public bool IsCoded => !string.IsNullOrEmpty(ReadCode) || !string.IsNullOrEmpty(SnomedCode);

        public static VaccineMap FindVaccine(string vaccine, string part) =>
            FindFirst(MatchVaccine, vaccine, part);

        public static VaccineMap FindFirstPreferredReadCode(string readCode) =>
            FindFirst(MatchReadCode, readCode);

        public static VaccineMap FindFirstPreferredSnomedCode(string snomedCode) =>
            FindFirst(MatchSnomedCode, snomedCode);

        private static bool MatchVaccine(VaccineMap data, params string[] searchParam)
        {
            // Both vaccine and part must match exactly, including case.
            return data.Vaccine == searchParam[0] && data.Part == searchParam[1];
        }

        private static bool MatchCtv3Code(VaccineMap data, params string[] searchParams)
        {
            return data.Ctv3Code == searchParams[0];
        }

        /// <summary>
        /// Only rows flagged "Y" as preferred are matched, so non-preferred duplicates of a code
        /// are skipped.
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
        /// Re-reads the embedded CSV from the start on every call, and the first matching row wins.
        /// Null or empty param1 returns null without reading.
        /// </summary>
        private static VaccineMap FindFirst(Match match, string param1, string param2 = null)
        {
            if (string.IsNullOrEmpty(param1)) return null; //there's nothing to find! 

            using (var reader = TppUtils.GetLookupFileFromResource(ResourceName))
            using (var csvReader = new CsvReader(reader))
            {
                // The first Read positions the reader on the header row, which ReadHeader then
                // consumes so that GetRecord can map columns by name.
                csvReader.Read();
                csvReader.ReadHeader();
                while (csvReader.Read())
                {
                    var data = csvReader.GetRecord<VaccineMap>(); 
                    var found = match(data, param1, param2);
                    if (found) return data;
                }
            }
            return null;
        }
    }
}
