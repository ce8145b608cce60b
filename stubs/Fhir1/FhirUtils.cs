/*
 * Stand-in for the maker's DSTU1-era FHIR helper library (namespace Fhir1), which no registry
 * serves: the builders and readers of codings, references, identifiers, names, addresses,
 * extensions and bundle entries that the adapter's Fhir1 files call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AdditionalFhirResources;
using Common;
using Hl7.Fhir.Model;

namespace Fhir1
{
    /// <summary>
    /// Helpers that build and read DSTU1-era model objects from plain strings and pass them between
    /// entries, references and extensions. Many builders return null when their key input is null
    /// or empty, so callers can assign the result straight to an optional field. The readers walk
    /// lists with FirstOrDefault and give null when nothing matches. References are written as a
    /// type name from FhirResourceReference, a slash and an id, and are read back by taking the
    /// text after the last slash. Extensions and identifiers are matched by the original string of
    /// their url or system. GetCodeType throws ArgumentException when no coding matches, and
    /// CheckEntriesAndGetEncounter throws it only when an encounter is required and none is found.
    /// </summary>
    public static class FhirResourceReference
    {
        public const string Patient = "Patient";
        public const string Practitioner = "Practitioner";
        public const string GeneralPractitioner = "Practitioner";
        public const string Encounter = "Encounter";
        public const string Medication = "Medication";
        public const string Slot = "Slot";
        public const string Schedule = "Schedule";
        public const string Organization = "Organization";
    }

    public static class FhirSystemTime
    {
        public static DateTimeOffset Now() => DateTimeOffset.Now;
    }

    public static class FhirUtils
    {
        public const string AssociatedEncounterUrl = "http://fhir.vendor.example/associatedEncounter";
        public const string PrescriptionTypeUrl = "http://fhir.vendor.example/prescriptionType";

        private static readonly Dictionary<string, string> Systems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SNOMED"] = "http://snomed.info/sct", ["CTV3"] = "http://read.info/ctv3", ["READ2"] = "http://read.info/readv2"
        };

        public static CodeableConcept CreateCodeableConcept(string text) =>
            string.IsNullOrEmpty(text) ? null : new CodeableConcept { Text = text };

        /// <summary>
        /// A concept with one coding whose system is the scheme as given, read as a URI of the kind.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string scheme, string code, string display, UriKind kind = UriKind.RelativeOrAbsolute)
        {
            if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(display))
                return null;
            var concept = new CodeableConcept { Text = display };
            AddCoding(concept, scheme, code, display, kind);
            return concept;
        }

        public static Coding CreateCoding(string scheme, string code, string display, UriKind kind) =>
            new Coding { System = string.IsNullOrEmpty(scheme) ? null : new Uri(scheme, kind), Code = code, Display = display };

        public static void AddCoding(CodeableConcept concept, string scheme, string code, string display, UriKind kind)
        {
            if (concept != null && !string.IsNullOrEmpty(code))
                concept.Coding.Add(CreateCoding(scheme, code, display, kind));
        }

        /// <summary>
        /// Adds the coding again under the scheme's standard FHIR system, when the scheme has one.
        /// </summary>
        public static void AddGenericFhirCoding(CodeableConcept concept, string scheme, string code, string display)
        {
            if (scheme != null && Systems.TryGetValue(scheme, out var system))
                AddCoding(concept, system, code, display, UriKind.Absolute);
        }

        public static ResourceEntry CreateResourceEntry(Resource resource, string id = null) =>
            resource == null ? null : new ResourceEntry { Id = id ?? resource.Id, Resource = resource };

        public static ResourceReference CreateNameValueResourceReference(string type, string id, string display) =>
            string.IsNullOrEmpty(id) ? null : new ResourceReference { Reference = $"{type}/{id}", Display = display };

        public static ResourceReference SimpleResourceReference(string display) =>
            string.IsNullOrEmpty(display) ? null : new ResourceReference { Display = display };

        public static ResourceReference OrganisationReference(Organization organization) =>
            organization == null ? null : CreateNameValueResourceReference(FhirResourceReference.Organization, organization.Id, organization.Name);

        public static void AddExtension(IExtendable extendable, string url, Element value)
        {
            if (extendable != null && value != null)
                extendable.Extension.Add(new Extension { Url = new Uri(url), Value = value });
        }

        public static void AddExtension(this IExtendable extendable, KeyValuePair<string, string> urlAndValue)
        {
            if (!string.IsNullOrEmpty(urlAndValue.Value))
                AddExtension(extendable, urlAndValue.Key, new FhirString(urlAndValue.Value));
        }

        public static void AddExtensions(this IExtendable extendable, IEnumerable<KeyValuePair<string, string>> urlsAndValues)
        {
            foreach (var urlAndValue in urlsAndValues)
                extendable.AddExtension(urlAndValue);
        }

        public static void AddAssociatedEncounter(this Resource resource, string encounterId) =>
            AddExtension(resource, AssociatedEncounterUrl, CreateNameValueResourceReference(FhirResourceReference.Encounter, encounterId, null));

        private static Element GetExtension(IExtendable extendable, string url) =>
            extendable?.Extension?.FirstOrDefault(e => e.Url?.OriginalString == url)?.Value;

        public static string GetStringExtension(this IExtendable extendable, string url) => (GetExtension(extendable, url) as FhirString)?.Value;

        public static CodeableConcept GetCodeableConceptExtension(this IExtendable extendable, string url) => GetExtension(extendable, url) as CodeableConcept;

        public static Identifier CreateIdentifier(string system, string value, string label = null) =>
            new Identifier { System = new Uri(system, UriKind.RelativeOrAbsolute), Value = value, Label = label };

        public static List<Identifier> CreateIdentifierList(string system, string value) =>
            string.IsNullOrEmpty(value) ? null : new List<Identifier> { CreateIdentifier(system, value) };

        public static string GetValue(List<Identifier> identifiers, string system) =>
            identifiers?.FirstOrDefault(i => i.System?.OriginalString == system)?.Value;

        /// <summary>
        /// The text of the extension of that url on the quantity, else its value and units.
        /// </summary>
        public static string AsString(Quantity quantity, string url) =>
            quantity == null ? null : (url == null ? null : GetStringExtension(quantity, url)) ?? $"{quantity.Value} {quantity.Units}".Trim();

        public static string ToDateOrDateTimeString(Period period, string format)
        {
            var date = (period?.Start ?? period?.End).FhirDateToDate();
            return date == DateTime.MinValue ? null : date.ToString(format, CultureInfo.InvariantCulture);
        }

        public static int Duration(Instant start, Instant end) =>
            start?.Value != null && end?.Value != null ? (int)(end.Value.Value - start.Value.Value).TotalMinutes : 0;

        public static DateTime ToLocal(this Instant instant) => instant?.Value?.LocalDateTime ?? DateTime.MinValue;

        public static HumanName CreateHumanName(string title, string given, string surname) =>
            new HumanName
            {
                Prefix = string.IsNullOrEmpty(title) ? null : new List<string> { title },
                Given = string.IsNullOrEmpty(given) ? null : given.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(),
                Family = string.IsNullOrEmpty(surname) ? null : new List<string> { surname }
            };

        public static Coding CreateGender(string sex)
        {
            switch ((sex ?? string.Empty).ToUpperInvariant())
            {
                case "M": case "MALE": return CreateCoding("http://hl7.org/fhir/v3/AdministrativeGender", "M", "Male", UriKind.Absolute);
                case "F": case "FEMALE": return CreateCoding("http://hl7.org/fhir/v3/AdministrativeGender", "F", "Female", UriKind.Absolute);
                default: return CreateCoding("http://hl7.org/fhir/v3/NullFlavor", "UNK", "Unknown", UriKind.Absolute);
            }
        }

        public static Address CreateAddress(string houseName, string line, string locality, string town, string county, string postcode, Address.AddressUse use) =>
            new Address
            {
                Use = use,
                Line = new[] { houseName, line, locality }.Where(l => !string.IsNullOrEmpty(l)).ToList(),
                City = town,
                State = county,
                Zip = postcode
            };

        public static List<Contact> CreateTelecomList(string home, string work, string mobile, string email)
        {
            var list = new List<Contact>();
            void Add(string value, Contact.ContactSystem system, Contact.ContactUse? use)
            {
                if (!string.IsNullOrEmpty(value))
                    list.Add(new Contact { System = system, Value = value, Use = use });
            }
            Add(home, Contact.ContactSystem.Phone, Contact.ContactUse.Home);
            Add(work, Contact.ContactSystem.Phone, Contact.ContactUse.Work);
            Add(mobile, Contact.ContactSystem.Phone, Contact.ContactUse.Mobile);
            Add(email, Contact.ContactSystem.Email, null);
            return list.Count == 0 ? null : list;
        }

        public static string DisplayValue(this CodeableConcept concept) =>
            concept == null ? null : !string.IsNullOrEmpty(concept.Text) ? concept.Text : concept.Coding.Select(c => c.Display).FirstOrDefault(d => !string.IsNullOrEmpty(d));

        /// <summary>
        /// The first coding whose system writes back under the scheme; null when there is none.
        /// </summary>
        public static Coding FindPreferredScheme(this CodeableConcept concept, string scheme) =>
            concept?.Coding.FirstOrDefault(c => CodeScheme.WriteBackScheme(c.System) == CodeScheme.WriteBackScheme(scheme));

        public static Coding GetCodeType(this CodeableConcept concept, string scheme, string id) =>
            FindPreferredScheme(concept, scheme) ?? throw new ArgumentException($"No {scheme} code found for {id}");

        /// <summary>
        /// The id of the actor of the first participant typed with the code.
        /// </summary>
        public static string FindParticipant(this List<AppointmentParticipantComponent> participants, string typeCode) =>
            participants?.FirstOrDefault(p => p.Type?.Any(t => t.Coding.Any(c => c.Code == typeCode)) == true)?.Actor?.Reference?.Split('/').Last();

        /// <summary>
        /// Resources written to the record: clinical entries and documents, not the encounter,
        /// patient, medications or binaries they refer to.
        /// </summary>
        public static bool ResourcesToTransform(ResourceEntry entry) =>
            entry?.Resource is Condition || entry?.Resource is Observation || entry?.Resource is AllergyIntolerance ||
            entry?.Resource is MedicationPrescription || entry?.Resource is Immunization || entry?.Resource is DocumentReference;

        public static Encounter CheckEntriesAndGetEncounter(List<ResourceEntry> entries, bool required)
        {
            var encounter = entries.Select(e => e?.Resource).OfType<Encounter>().FirstOrDefault();
            if (encounter == null && required)
                throw new ArgumentException("The data to add does not contain an Encounter");
            return encounter;
        }

        /// <summary>
        /// The condition when it is the bundle's only resource; null otherwise.
        /// </summary>
        public static Condition GetSingleCondition(this Bundle bundle) =>
            bundle.Entries.Count == 1 ? (bundle.Entries[0] as ResourceEntry)?.Resource as Condition : null;

        public static bool IsRepeatMaster(this MedicationPrescription prescription) =>
            prescription.GetStringExtension(PrescriptionTypeUrl) == "Master";

        public static Medication MatchedMedication(this MedicationPrescription prescription, List<ResourceEntry> entries)
        {
            var id = prescription.Medication?.Reference?.Split('/').Last();
            return entries.Select(e => e.Resource).OfType<Medication>().FirstOrDefault(m => m.Id == id);
        }

        /// <summary>
        /// The binary named by the document's location, else the only binary among the entries.
        /// </summary>
        public static Binary MatchingBinary(this DocumentReference document, List<ResourceEntry> entries)
        {
            var binaries = entries.Select(e => e.Resource).OfType<Binary>().ToList();
            var id = document.Location?.OriginalString.Split('/').Last();
            return binaries.FirstOrDefault(b => b.Id == id) ?? (binaries.Count == 1 ? binaries[0] : null);
        }

        public static Practitioner ToPractitioner(this User user) =>
            new Practitioner
            {
                Id = user.Id,
                Identifier = user.Identifiers.Select(i => CreateIdentifier(i.Key, i.Value)).ToList(),
                Name = CreateHumanName(user.Title, $"{user.FirstName} {user.MiddleNames}".Trim(), user.Surname),
                Role = string.IsNullOrEmpty(user.RoleName) ? null : new List<CodeableConcept> { CreateCodeableConcept(user.RoleName) }
            };
    }
}
