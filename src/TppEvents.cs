/*
 * Base class for building the XML that one event is written back as. Subclasses collect child
 * elements through AddEntry, and ToXml wraps them in a single Event element with an optional
 * DateTime attribute. The static helpers build Attachment, Vaccination, Narrative and
 * validity-period elements. Because NewElement returns null for empty content and XElement
 * constructors skip null children, optional fields can be listed unconditionally and simply
 * disappear. The scheme helpers map a coding system or the global preferred coding to the scheme
 * names written into the XML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Common;
using static Common.Utils;

namespace TppAdapter
{
    public class TppEvents
    {
        public const string ConceptMapSnomedCtv3 = "tpp-snomed-ctv3";
        /// <summary>
        /// Entries keep the order they were added in, and ToXml emits them as children in that
        /// order.
        /// </summary>
        private readonly List<XElement> _list = new List<XElement>();
        public static readonly string[] ConceptMaps = {ConceptMapSnomedCtv3};

        protected string ToXml(string encounterDate)
        {
            // _list is not cleared, so repeated calls include every entry added so far.
            var eventElement = new XElement("Event", _list);
            if (!string.IsNullOrEmpty(encounterDate))
            {
                eventElement.SetAttributeValue("DateTime", encounterDate);
            }
            // The result is a single line with no indentation whitespace.
            return eventElement.ToString(SaveOptions.DisableFormatting);
        }

        protected void AddEntry(XElement eventElement)
        {
            AddElement(_list, eventElement);
        }

        protected static void AddElement(List<XElement> list, XElement eventElement) =>
          AddItem(list, eventElement);

        /// <summary>
        /// The content goes to a temporary file whose path is referenced, not embedded; nothing
        /// here removes that file. An empty comment leaves the Attachment with only DocumentPath.
        /// </summary>
        protected static XElement DocumentElement(byte[] content, string filename, string comments)
        {
            var documentPath = FileUtils.CreateTempFileFromBinary(content, filename);

            var items = new List<object>
            {
                NewElement("DocumentPath", documentPath),
                NewElement("Comments", comments),
            };

            return new XElement("Attachment", items.ToArray());
        }

        protected static XElement NewElement(string name, string content)
        {
            // Null is returned for null or empty content so the caller's XElement constructor
            // leaves the child out.
            return string.IsNullOrEmpty(content)
                ? null
                : new XElement(name, content);
        }

        protected static XElement NewElement(string name, decimal? content)
        {
            // Decimal formatting follows the current culture, so the decimal separator depends on
            // the machine's settings.
            return content.HasValue
                ? NewElement(name, content.ToString())
                : null;
        }

        protected static IEnumerable<XElement> ValidityPeriodElements(string startDt, string endDt)
        {
            var list = new List<XElement>();
            AddElement(list, NewElement("StartDate", ToMaxLength(startDt, 10)));
            AddElement(list, NewElement("EndDate", ToMaxLength(endDt, 10)));

            // When neither date produced an element the empty list is returned; otherwise an empty
            // EndReason marker follows only when an end date was given.
            if (list.Count == 0) return list;
            if (!string.IsNullOrEmpty(endDt))
                list.Add(new XElement("EndReason"));
            return list;
        }

        protected static XElement VaccineTextElement(string name, string part, string dosage, string batch, string notes)
        {
            // Missing values get placeholders so the text line is always readable. For example,
            // name empty, part "2", batch "AB1" and dosage "0.5ml" give "Vaccine : Unknown, part
            // 2, batch AB1, dose 0.5ml"; batch comes before dose regardless of parameter order.
            if (string.IsNullOrEmpty(name)) name = "Unknown";
            if (string.IsNullOrEmpty(part)) part = "?";

            var display = $"Vaccine : {name}, part {part}";
            if (!string.IsNullOrEmpty(batch)) display = $"{display}, batch {batch}";
            if (!string.IsNullOrEmpty(dosage)) display = $"{display}, dose {dosage}";

            var items = new List<object>
            {
                NewElement("Line", display),
                NewElement("Line", notes),
            };

            return new XElement("Narrative", items.ToArray());
        }

        /// <summary>
        /// Unlike VaccineTextElement, no placeholders are used here: empty fields are simply
        /// omitted.
        /// </summary>
        protected static XElement VaccineElement(string name, string part, string dosage, string batch, string notes)
        {
            var items = new List<object>
            {
                NewElement("Name", name),
                NewElement("PartType", part),
                NewElement("Dosage", dosage),
                NewElement("BatchNumber", batch),
                NewElement("Notes", notes),
            };

            return new XElement("Vaccination", items.ToArray());
        }

        protected static string VaccineFromCoding(string snomed, string read2, ref string partType)
        {
            // The SNOMED lookup is tried first; the Read code is consulted only when it finds
            // nothing.
            var vaccine = VaccineMap.FindFirstPreferredSnomedCode(snomed) ??
                         VaccineMap.FindFirstPreferredReadCode(read2)
                         ;
            // partType stays as the caller passed it when no mapping is found, and null is
            // returned.
            if (vaccine == null) return null;
            partType = vaccine.Part;
            return vaccine.Vaccine;
        }

        protected static string MedicationScheme() =>
            TppConverter.PreferredCoding == "SNOMED"
                ? "SNOMED"
                : "Multilex";

        protected static string WriteBackScheme(System.Uri codingSystem) =>
            GetWriteBackScheme(CodeScheme.WriteBackScheme(codingSystem));

        protected static string WriteBackScheme(string codingSystem) =>
            GetWriteBackScheme(CodeScheme.WriteBackScheme(codingSystem));

        /// <summary>
        /// Any scheme other than "SNOMED", null included, is written as CTV3.
        /// </summary>
        private static string GetWriteBackScheme(string scheme) =>
            scheme == "SNOMED" ? "Snomed" : "CTV3";

        protected static string MedicationWriteBackScheme(System.Uri codingSystem) =>
            GetMedicationWriteBackScheme(CodeScheme.WriteBackScheme(codingSystem));

        protected static string MedicationWriteBackScheme(string codingSystem) =>
            GetMedicationWriteBackScheme(CodeScheme.WriteBackScheme(codingSystem));

        /// <summary>
        /// Same rule for medications: "SNOMED" maps to Dmd, anything else to Multilex.
        /// </summary>
        private static string GetMedicationWriteBackScheme(string scheme) =>
            scheme == "SNOMED" ? "Dmd" : "Multilex";
        
        protected static XElement NarrativeElement
        (
            string display, string freeText, string episodicity, string quantity
        )
        {
            // Display and free text come first, then optional labelled lines; episodicity "First"
            // becomes "Episodicity: First".
            var items = new List<object>
            {
                NewElement("Line", display),
                NewElement("Line", freeText)
            };
            if (!string.IsNullOrEmpty(episodicity))
            {
                items.Add(NewElement("Line", $"Episodicity: {episodicity}"));
            }
            if (!string.IsNullOrEmpty(quantity))
            {
                items.Add(NewElement("Line", $"Quantity: {quantity}"));
            }
            return new XElement("Narrative", items.ToArray());
        }
    }
}
