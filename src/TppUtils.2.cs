using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using static Common.XmlExtensionMethods;

namespace TppAdapter
{
    public static class TppUtils
    {
        public const string TppSlotIdentifier = "http://galrifen.com/systmone/slotid";
        public const string TppSlotType = "http://galrifen.com/systmone/slottype";
        public const string SessionIdentifierScheme = "http://galrifen.com/systmone/clinictype";
        public const string AppointmentStatus = "http://galrifen.com/systmone/appointmentstatus";

        /// <summary>
        /// Yields one path per Attachment element, as written by DocumentElement.
        /// </summary>
        public static IEnumerable<string> ListAttachmentFiles(this string xml) =>
            Root(xml)
                .Descendants("Attachment")
                .Select(e => Content(e, "DocumentPath"));

        public static StreamReader GetLookupFileFromResource(string resourceName)
        {
            // Resource names are qualified with the assembly's default namespace "TppAdapter.".
            var stream = Assembly
                .GetExecutingAssembly()
                .GetManifestResourceStream($"TppAdapter.{resourceName}");

            if (stream == null)
                throw new InvalidOperationException($"Cannot extract resource: {resourceName}");

            return new StreamReader(stream);
        }

        public static string ToTppUnits(this string units)
        {
            // Only "mm hg" in any case is rewritten, e.g. "MM Hg" becomes "mmHg"; all other units
            // are returned unchanged.
            if ((string.IsNullOrEmpty(units))) return units;

            var lower = units.ToLowerInvariant();
            return lower == "mm hg"
                ? "mmHg"
                : units;
        }
    }
}
