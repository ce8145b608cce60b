/*
 * Picks the converter for the connection's FHIR version and holds the preferred coding scheme as
 * process-wide static state, which other adapter code reads. Create must run before that state is
 * relied on, since it overwrites PreferredCoding.
 */
using Common;
using ConnectionSettings = Common.ConnectionSettings;
using User = Common.User;
using XmlExtensions = Common.XmlExtensionMethods;
using static Common.Utils;
// ReSharper disable UnusedMember.Global

namespace TppAdapter
{
    public static class TppConverter
    {
        public const string ProfileName = "Tpp";
        public static string PreferredCoding = "SNOMED";
        public const string EpisodicityExtension = "http://galrifen.com/systmone#episodicity";
        public const string VaccineNameExtension = "http://galrifen.com/systmone#vaccinationname";
        public const string VaccinePartTypeExtension = "http://galrifen.com/systmone#vaccinationparttype";
        public const string VaccineContentsExtension = "http://galrifen.com/systmone#vaccinationcontents";
        public const string DosageExtension = "http://galrifen.com/systmone#vaccinationdosage";
              
        public static ITppConverter Create(ConnectionSettings connectionSettings)
        {
            // This assignment affects every later reader in the process, so the most recent
            // connection's settings win.
            PreferredCoding = connectionSettings.PreferredCoding;
            return connectionSettings.IsStu3
                ? Fhir3.TppConverter3.Create()
                : Fhir1.TppConverter1.Create();
        }

        public static string CommentNoteCode()
        {
            // Any value other than exactly "SNOMED", null included, selects the second code.
            return PreferredCoding == "SNOMED" ? "37331000000100"
                 : "XaIg6";
        }
    }
}
