/*
 * Stand-in for the host library's XML helpers over reply text and elements. Content reads an
 * attribute or a child element and gives an empty string when neither is there.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml.Linq;

namespace Common
{
    public static class XmlExtensionMethods
    {
        public static XElement Root(this string xml) => string.IsNullOrWhiteSpace(xml) ? null : XElement.Parse(xml);

        /// <summary>
        /// The first element of that name anywhere in the text.
        /// </summary>
        public static string Content(string xml, string name) =>
            Root(xml)?.DescendantsAndSelf(name).FirstOrDefault()?.Value ?? string.Empty;

        public static string Content(XElement element, string name) =>
            element?.Attribute(name)?.Value ?? element?.Element(name)?.Value ?? string.Empty;

        public static IEnumerable<XElement> Elements(string xml, string name) =>
            Root(xml)?.Descendants(name) ?? Enumerable.Empty<XElement>();

        public static bool ElementExists(this XElement element, string name) => element?.Element(name) != null;

        public static int? ContentAsInteger(this XElement element, string name) =>
            int.TryParse(Content(element, name), out var value) ? value : (int?)null;

        /// <summary>
        /// The first element of that name that has a child named property, as text; null when
        /// there is none.
        /// </summary>
        public static string ElementContainingProperty(string xml, string name, string property) =>
            Elements(xml, name).FirstOrDefault(e => e.Element(property) != null)?.ToString();

        public static string[] SimpleStringList(string xml, string name) =>
            Elements(xml, name).Select(e => e.Value).ToArray();

        public static string XmlEscape(this string text) => SecurityElement.Escape(text);
    }

    /// <summary>
    /// The extension forms of the helpers over reply text and elements that callers also use as plain static calls.
    /// </summary>
    public static class XmlExtensions
    {
        public static string Content(this string xml, string name) => XmlExtensionMethods.Content(xml, name);

        public static string Content(this XElement element, string name) => XmlExtensionMethods.Content(element, name);

        public static IEnumerable<XElement> Elements(this string xml, string name) => XmlExtensionMethods.Elements(xml, name);
    }
}
