/*
 * Holds shared constants and helpers: the concept map names given to code mapping, identifier
 * system strings for slots, clinic types, appointment status and events, and extension methods for
 * attachment paths, embedded lookup files and units.
 */
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using Common;

namespace TppAdapter
{
    public static class TppUtils
    {
        public const string ConceptMapSnomedCtv3 = "tpp-snomed-ctv3";
        public const string ConceptMapEncounterDoneAt = "tpp-encounter-class";
        public static readonly string[] ConceptMaps =
        {
            ConceptMapSnomedCtv3,
            ConceptMapEncounterDoneAt
        };

        public const string TppSlotIdentifier = "http://vendor.example/systmone/slotid";
        public const string TppSlotType = "http://vendor.example/systmone/slottype";
        public const string SessionIdentifierScheme = "http://vendor.example/systmone/clinictype";
        public const string AppointmentStatus = "http://vendor.example/systmone/appointmentstatus";

        public const string EventIdentifierScheme = "http://vendor.example/systmone/eventuid";

        /// <summary>
        /// Takes the DocumentPath text of every Attachment element at any depth below the root; the
        /// adapter deletes these files once an update has been sent.
        /// </summary>
        public static IEnumerable<string> ListAttachmentFiles(this string xml)
        {
            return xml.Root().Descendants("Attachment").Select(e => e.Content("DocumentPath"));
        }
        public static StreamReader GetLookupFileFromResource(string resourceName)
        {
            // Resources are looked up under the TppAdapter. prefix, so a lookup file must be
            // embedded under that namespace. The caller owns the returned reader and must dispose
            // it.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"TppAdapter.{resourceName}");
            if (stream == null)
                throw new InvalidOperationException($"Cannot extract resource: {resourceName}");
            return new StreamReader(stream);
        }

        /// <summary>
        /// Only mm hg in any letter case becomes mmHg, e.g. MM HG gives mmHg. Any other unit comes
        /// back in its original case, and null or empty comes back as given.
        /// </summary>
        public static string ToTppUnits(this string units)
        {
            if (string.IsNullOrEmpty(units))
                return units;
            return units.ToLowerInvariant() == "mm hg"
                ? "mmHg"
                : units;
        }

    }
}
