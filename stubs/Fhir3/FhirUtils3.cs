/*
 * Stand-in for the maker's STU3 FHIR helper library (namespace Fhir3), which no registry serves:
 * the builders and readers of codings, references, identifiers, names, extensions, annotations
 * and bundles that the adapter's Fhir3 files call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir3
{
    public static class FhirResourceReference
    {
        public const string Patient = "Patient";
        public const string Practitioner = "Practitioner";
        public const string GeneralPractitioner = "Practitioner";
        public const string Encounter = "Encounter";
        public const string Organization = "Organization";
    }

    public static class FhirUtils3
    {
        public const string AssociatedEncounterUrl = "http://fhir.healthvendor.example/associatedEncounter";
        public const string PrescriptionTypeUrl = "http://fhir.healthvendor.example/prescriptionType";
        public const string RepeatInformationUrl = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-MedicationRepeatInformation-1";
        public const string NhsNumberSystem = "https://fhir.nhs.uk/Id/nhs-number";

        private static readonly Dictionary<string, string> Systems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SNOMED"] = "http://snomed.info/sct", ["Dmd"] = "http://snomed.info/sct", ["CTV3"] = "http://read.info/ctv3",
            ["READ2"] = "http://read.info/readv2", ["Multilex"] = "http://multilex.example/drug"
        };

        /// <summary>
        /// A scheme name (SNOMED, CTV3, READ2, Multilex) becomes its FHIR system; anything else is
        /// kept as given.
        /// </summary>
        public static string SystemFor(string scheme) =>
            scheme != null && Systems.TryGetValue(scheme, out var system) ? system : scheme;

        public static CodeableConcept CreateCodeableConcept(string text) =>
            string.IsNullOrEmpty(text) ? null : new CodeableConcept { Text = text };

        public static CodeableConcept CreateCodeableConcept(string scheme, string code, string display)
        {
            if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(display))
                return null;
            var concept = new CodeableConcept { Text = display };
            concept.AddCoding(scheme, code, display);
            return concept;
        }

        public static List<CodeableConcept> CreateCodeableConceptList(string text, bool nullIfEmpty) =>
            string.IsNullOrEmpty(text) ? (nullIfEmpty ? null : new List<CodeableConcept>()) : new List<CodeableConcept> { CreateCodeableConcept(text) };

        public static List<CodeableConcept> CreateCodeableConceptList(string system, string code, string display) =>
            new List<CodeableConcept> { CreateCodeableConcept(system, code, display) };

        public static void AddCoding(this CodeableConcept concept, string scheme, string code, string display)
        {
            if (concept != null && !string.IsNullOrEmpty(code))
                concept.Coding.Add(new Coding(SystemFor(scheme), code, display));
        }

        public static string DisplayValue(this CodeableConcept concept) =>
            concept == null ? null : !string.IsNullOrEmpty(concept.Text) ? concept.Text : concept.Coding.Select(c => c.Display).FirstOrDefault(d => !string.IsNullOrEmpty(d));

        /// <summary>
        /// The first coding whose system writes back under the scheme; null when there is none.
        /// </summary>
        public static Coding FindPreferredScheme(CodeableConcept concept, string scheme) =>
            concept?.Coding.FirstOrDefault(c => CodeScheme.WriteBackScheme(c.System) == CodeScheme.WriteBackScheme(scheme));

        public static Coding GetCodeForScheme(this CodeableConcept concept, string scheme, string id) =>
            FindPreferredScheme(concept, scheme) ?? throw new ArgumentException($"No {scheme} code found for {id}");

        public static ResourceReference ResourceReference(string type, string id, string display = null) =>
            string.IsNullOrEmpty(id) ? null : new ResourceReference { Reference = $"{type}/{id}", Display = display };

        public static ResourceReference SimpleResourceReference(string display) =>
            string.IsNullOrEmpty(display) ? null : new ResourceReference { Display = display };

        public static List<ResourceReference> SimpleResourceReferenceAsList(string display) =>
            string.IsNullOrEmpty(display) ? null : new List<ResourceReference> { SimpleResourceReference(display) };

        public static ResourceReference IdentifierAsResourceReference(this string value, string display) =>
            new ResourceReference { Identifier = new Identifier { Value = value }, Display = display };

        public static ResourceReference OrganisationReference(Organization organization) =>
            organization == null ? null : ResourceReference(FhirResourceReference.Organization, organization.Id, organization.Name);

        public static Meta MetaProfile(string profile) => new Meta { Profile = new List<string> { profile } };

        public static List<Identifier> CreateBasicIdentifierList(string system, string value) =>
            string.IsNullOrEmpty(value) ? null : new List<Identifier> { new Identifier { System = system, Value = value } };

        public static List<Identifier> CreatePatientIdentifiers(string nhsNumber, string system, string value)
        {
            var identifiers = CreateBasicIdentifierList(NhsNumberSystem, nhsNumber) ?? new List<Identifier>();
            if (!string.IsNullOrEmpty(value))
                identifiers.Add(new Identifier { System = system, Value = value });
            return identifiers;
        }

        public static string GetValue(List<Identifier> identifiers, string system) =>
            identifiers?.FirstOrDefault(i => i.System == system)?.Value;

        /// <summary>
        /// The id of the actor of the first participant typed with the code, from its identifier
        /// or else from the last part of its reference.
        /// </summary>
        public static string GetFirstIdentifier(List<Appointment.ParticipantComponent> participants, string typeCode) =>
            GetFirstIdentifier(participants?.Where(p => p.Type?.Any(t => t.Coding.Any(c => c.Code == typeCode)) == true)
                .Select(p => p.Actor).ToList());

        public static string GetFirstIdentifier(List<ResourceReference> references)
        {
            var reference = references?.FirstOrDefault(r => r != null);
            return reference?.Identifier?.Value ?? reference?.Reference?.Split('/').Last();
        }

        public static Appointment.ParticipantComponent ToParticipant(string patientId, string name, string typeCode, string typeDisplay) =>
            new Appointment.ParticipantComponent
            {
                Type = CreateCodeableConceptList("http://hl7.org/fhir/v3/ParticipationType", typeCode, typeDisplay),
                Actor = new ResourceReference { Reference = $"{FhirResourceReference.Patient}/{patientId}", Identifier = new Identifier { System = NhsNumberSystem, Value = patientId }, Display = name },
                Status = Appointment.ParticipationStatus.Accepted
            };

        public static int Duration(DateTimeOffset? start, DateTimeOffset? end) =>
            start.HasValue && end.HasValue ? (int)(end.Value - start.Value).TotalMinutes : 0;

        public static DateTime ToLocal(DateTimeOffset? time) => time?.LocalDateTime ?? DateTime.MinValue;

        public static List<HumanName> CreateHumanNameList(string title, string forenames, string surname) =>
            new List<HumanName>
            {
                new HumanName
                {
                    Prefix = string.IsNullOrEmpty(title) ? null : new List<string> { title },
                    Given = string.IsNullOrEmpty(forenames) ? null : forenames.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(),
                    Family = surname
                }
            };

        public static AdministrativeGender? CreateGender(string sex)
        {
            switch ((sex ?? string.Empty).ToUpperInvariant())
            {
                case "M": case "MALE": return AdministrativeGender.Male;
                case "F": case "FEMALE": return AdministrativeGender.Female;
                case "": return null;
                default: return AdministrativeGender.Unknown;
            }
        }

        public static Address CreateAddress(string houseName, string line, string locality, string town, string county, string postcode, Address.AddressUse use) =>
            new Address
            {
                Use = use,
                Line = new[] { houseName, line, locality }.Where(l => !string.IsNullOrEmpty(l)).ToList(),
                City = town,
                District = county,
                PostalCode = postcode
            };

        public static List<ContactPoint> CreateTelecomList(string home, string work, string mobile, string email)
        {
            var list = new List<ContactPoint>();
            void Add(string value, ContactPoint.ContactPointSystem system, ContactPoint.ContactPointUse? use)
            {
                if (!string.IsNullOrEmpty(value))
                    list.Add(new ContactPoint { System = system, Value = value, Use = use });
            }
            Add(home, ContactPoint.ContactPointSystem.Phone, ContactPoint.ContactPointUse.Home);
            Add(work, ContactPoint.ContactPointSystem.Phone, ContactPoint.ContactPointUse.Work);
            Add(mobile, ContactPoint.ContactPointSystem.Phone, ContactPoint.ContactPointUse.Mobile);
            Add(email, ContactPoint.ContactPointSystem.Email, null);
            return list.Count == 0 ? null : list;
        }

        public static List<Annotation> AsAnnotationList(string text, string title) =>
            string.IsNullOrEmpty(text) ? null : new List<Annotation> { new Annotation { Text = text } };

        public static List<Annotation> AsAnnotationList(ICollection<string> lines, bool skipEmpty) =>
            (lines ?? new List<string>()).Where(l => !skipEmpty || !string.IsNullOrEmpty(l)).Select(l => new Annotation { Text = l }).ToList();

        public static void AddAnnotation(this List<Annotation> notes, string name, string text)
        {
            if (!string.IsNullOrEmpty(text))
                notes.Add(new Annotation { Text = $"{name}: {text}" });
        }

        public static string AsText(this List<Annotation> notes) =>
            notes == null || notes.Count == 0 ? null : string.Join(Environment.NewLine, notes.Select(n => n.Text));

        public static string GetStrExtension(IExtendable extendable, string url) =>
            (extendable?.Extension?.FirstOrDefault(e => e.Url == url)?.Value as FhirString)?.Value;

        public static string GetStringExtension(this DomainResource resource, string url) => GetStrExtension(resource, url);

        public static void TryAddExtension(this IExtendable extendable, string url, string value)
        {
            if (!string.IsNullOrEmpty(value))
                TryAddExtension(extendable, url, new FhirString(value));
        }

        public static void TryAddExtension(this IExtendable extendable, string url, Element value)
        {
            if (extendable != null && value != null)
                extendable.Extension.Add(new Extension { Url = url, Value = value });
        }

        public static void AddAssociatedEncounter(this DomainResource resource, string encounterId) =>
            TryAddExtension(resource, AssociatedEncounterUrl, ResourceReference(FhirResourceReference.Encounter, encounterId));

        public static void AddAllergyType(this AllergyIntolerance allergy, bool isDrugAllergy) =>
            allergy.Category = new List<AllergyIntolerance.AllergyIntoleranceCategory?>
            {
                isDrugAllergy ? AllergyIntolerance.AllergyIntoleranceCategory.Medication : AllergyIntolerance.AllergyIntoleranceCategory.Environment
            };

        public static bool IsDrugAllergy(this AllergyIntolerance allergy) =>
            allergy.Category?.Contains(AllergyIntolerance.AllergyIntoleranceCategory.Medication) == true;

        public static List<CodeableConcept> DrugAllergyConcept() =>
            new List<CodeableConcept> { CreateCodeableConcept("SNOMED", "419511003", "Propensity to adverse reactions to drug") };

        /// <summary>
        /// "0.5 ml" gives value 0.5 with unit ml, "2" gives value 2; text that does not start with a
        /// number gives null.
        /// </summary>
        public static SimpleQuantity ToSimpleQuanity(string text)
        {
            var parts = (text ?? string.Empty).Trim().Split(new[] { ' ' }, 2);
            if (!decimal.TryParse(parts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                return null;
            return new SimpleQuantity { Value = value, Unit = parts.Length > 1 ? parts[1] : null };
        }

        public static string AsString(this Quantity quantity) =>
            quantity == null ? null : GetStrExtension(quantity, "http://fhir.mireto.com/asText") ?? $"{quantity.Value} {quantity.Unit}".Trim();

        public static string ToDateOrDateTimeString(this Period period, string format)
        {
            var date = (period?.Start ?? period?.End).FhirDateToDate();
            return date == DateTime.MinValue ? null : date.ToString(format, CultureInfo.InvariantCulture);
        }

        public static Medication ToMedication(this CodeableConcept concept, string id) =>
            concept == null ? null : new Medication { Id = id, Code = concept };

        public static ResourceReference AsContainedReference(this Medication medication) =>
            new ResourceReference { Reference = $"#{medication.Id}", Display = medication.Code.DisplayValue() };

        public static CodeableConcept ContainedMedication(this MedicationRequest request)
        {
            var id = (request.Medication as ResourceReference)?.Reference?.TrimStart('#');
            return request.Contained.OfType<Medication>().FirstOrDefault(m => m.Id == id)?.Code;
        }

        public static MedicationRequest.RequesterComponent AsRequesterComponent(this ResourceReference agent) =>
            agent == null ? null : new MedicationRequest.RequesterComponent { Agent = agent };

        public static void AddPrescriptionTypeExtension(this MedicationRequest request) =>
            TryAddExtension(request, PrescriptionTypeUrl,
                request.Intent == MedicationRequest.MedicationRequestIntent.Plan ? "Repeat"
                : request.Intent == MedicationRequest.MedicationRequestIntent.InstanceOrder ? "Repeat Issue" : "Acute");

        public static void AddCareConnectRepeatInfoExtension(this MedicationRequest request, int? allowed, int? issued, DateTime reviewDate)
        {
            var repeat = new Extension { Url = RepeatInformationUrl };
            if (allowed.HasValue)
                repeat.Extension.Add(new Extension { Url = "numberOfRepeatPrescriptionsAllowed", Value = new Integer(allowed) });
            if (issued.HasValue)
                repeat.Extension.Add(new Extension { Url = "numberOfRepeatPrescriptionsIssued", Value = new Integer(issued) });
            if (reviewDate != DateTime.MinValue)
                repeat.Extension.Add(new Extension { Url = "authorisationExpiryDate", Value = new FhirDateTime(reviewDate.ToFhirDateString()) });
            if (repeat.Extension.Count > 0)
                request.Extension.Add(repeat);
        }

        public static bool Invalid(this DocumentReference document) =>
            document.Content == null || document.Content.Count == 0 || document.Content[0].Attachment?.Data == null;

        public static Bundle EmptyBundle(string id) =>
            new Bundle { Id = $"{id}-{Guid.NewGuid():N}", Type = Bundle.BundleType.Searchset, Entry = new List<Bundle.EntryComponent>() };

        public static void AddResourceEntry(this Bundle bundle, Resource resource, string fullUrl = null)
        {
            if (resource != null)
                bundle.Entry.Add(new Bundle.EntryComponent { FullUrl = fullUrl, Resource = resource });
        }

        public static Bundle ToBundle(string json) => FhirJson.Parse<Bundle>(json);

        public static List<DomainResource> ToResourceList(this Bundle bundle) =>
            bundle.Entry.Select(e => e.Resource).OfType<DomainResource>().ToList();

        /// <summary>
        /// The condition when it is the bundle's only resource; null otherwise.
        /// </summary>
        public static Condition GetSingleCondition(this Bundle bundle) =>
            bundle.Entry.Count == 1 ? bundle.Entry[0].Resource as Condition : null;

        public static Encounter CheckEntriesAndGetEncounter(List<DomainResource> entries, bool required)
        {
            var encounter = entries.OfType<Encounter>().FirstOrDefault();
            if (encounter == null && required)
                throw new ArgumentException("The data to add does not contain an Encounter");
            return encounter;
        }

        public static Practitioner ToPractitioner(this User user) =>
            new Practitioner
            {
                Id = user.Id,
                Identifier = user.Identifiers.Select(i => new Identifier { System = i.Key, Value = i.Value }).ToList(),
                Name = CreateHumanNameList(user.Title, $"{user.FirstName} {user.MiddleNames}".Trim(), user.Surname)
            };
    }
}
