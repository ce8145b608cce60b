/*
 * Stand-in for the maker's STU3 helper library (namespace Fhir3): the base of the STU3 converter,
 * turning the session's organisation, users, location and metadata into STU3 JSON, blood-pressure
 * linking and the $asPDF operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using FhirPrecis;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir3
{
    public class JsonConverter3 : IDataConverter
    {
        public static string ToJson(Resource resource) => FhirJson.Serialize(resource);

        public static Resource ToResource(string json) => FhirJson.Parse<Resource>(json);

        protected static ResourceReference IdentifierAsResourceReference(string value, string display) => value.IdentifierAsResourceReference(display);

        public string FromMetadata(IClinicalSystemMetadata metadata) =>
            ToJson(new CapabilityStatement
            {
                Status = PublicationStatus.Active,
                Date = DateTime.Today.ToFhirDateString(),
                FhirVersion = "3.0.1",
                Software = new CapabilityStatement.SoftwareComponent { Name = metadata.ClinicalSystemName, Version = Utils.ClinicalSystemProfile }
            });

        /// <summary>
        /// The organisation, the current user and the patient open in the clinical system.
        /// </summary>
        public string FromSession(ClinicalSystemSession session)
        {
            var bundle = FhirUtils3.EmptyBundle("Session");
            bundle.AddResourceEntry(session.ThisOrganisationAsFhir as Resource ?? (Resource)ToOrganization(session.ThisOrganisation));
            if (session.CurrentUser != null)
                bundle.AddResourceEntry(session.CurrentUser.ToPractitioner());
            if (!string.IsNullOrEmpty(session.CurrentPatientId))
                bundle.AddResourceEntry(new Patient { Id = session.CurrentPatientId, Identifier = FhirUtils3.CreatePatientIdentifiers(session.CurrentPatientId, null, null) });
            return ToJson(bundle);
        }

        public object ToOrganization(Organisation organisation) =>
            new Organization
            {
                Id = organisation.Identifier,
                Identifier = FhirUtils3.CreateBasicIdentifierList("https://fhir.nhs.uk/Id/ods-organization-code", organisation.NationalCode),
                Name = organisation.Name,
                Telecom = FhirUtils3.CreateTelecomList(null, organisation.Telephone, null, null),
                Address = new List<Address> { ToAddress(organisation) }
            };

        public string FromOrganisation(Organisation organisation) => ToJson((Resource)ToOrganization(organisation));

        public string FromUser(User user) => user == null ? null : ToJson(user.ToPractitioner());

        public string FromLocation(Organisation location) =>
            location == null ? null : ToJson(new Location
            {
                Id = location.Identifier,
                Identifier = FhirUtils3.CreateBasicIdentifierList("https://fhir.nhs.uk/Id/ods-site-code", location.NationalCode),
                Name = location.Name,
                Address = ToAddress(location),
                ManagingOrganization = FhirUtils3.ResourceReference(FhirResourceReference.Organization, location.Identifier, location.Name)
            });

        private static Address ToAddress(Organisation organisation) =>
            FhirUtils3.CreateAddress(organisation.HouseNameOrFlat, organisation.NumberAndStreet, organisation.Locality, organisation.Town,
                organisation.County, organisation.PostCode, Address.AddressUse.Work);
    }

    public static class BloodPressureLink3
    {
        public static readonly string[] PanelCodes = { "75367002", "246.." };
        public static readonly string[] SystolicCodes = { "72313002", "2469." };
        public static readonly string[] DiastolicCodes = { "1091811000000102", "246A." };

        public static bool Has(CodeableConcept code, string[] codes) => code?.Coding.Any(c => codes.Contains(c.Code)) == true;

        /// <summary>
        /// A blood-pressure panel, or a systolic or diastolic reading.
        /// </summary>
        public static bool IsBloodPressure(DomainResource resource) =>
            resource is Observation o && (Has(o.Code, PanelCodes) || Has(o.Code, SystolicCodes) || Has(o.Code, DiastolicCodes));
    }

    /// <summary>
    /// Pairs the systolic and diastolic readings of one observation group into one blood-pressure
    /// observation with two components.
    /// </summary>
    public class BloodPressureLinkByGroup3
    {
        private const string GroupUrl = "http://fhir.mireto.com/observationGroup";
        private readonly List<Observation> _waiting = new List<Observation>();

        public DomainResource TryToLinkWith(DomainResource resource)
        {
            if (!(resource is Observation reading) || BloodPressureLink3.Has(reading.Code, BloodPressureLink3.PanelCodes))
                return resource;
            var isSystolic = BloodPressureLink3.Has(reading.Code, BloodPressureLink3.SystolicCodes);
            var group = FhirUtils3.GetStrExtension(reading, GroupUrl);
            var partner = _waiting.FirstOrDefault(o => FhirUtils3.GetStrExtension(o, GroupUrl) == group &&
                                                       BloodPressureLink3.Has(o.Code, BloodPressureLink3.SystolicCodes) != isSystolic);
            if (partner == null)
            {
                _waiting.Add(reading);
                return null;
            }
            _waiting.Remove(partner);
            var systolic = isSystolic ? reading : partner;
            var diastolic = isSystolic ? partner : reading;
            var panel = new Observation
            {
                Meta = systolic.Meta, Id = $"{systolic.Id}-bp", Status = systolic.Status, Subject = systolic.Subject, Context = systolic.Context,
                Issued = systolic.Issued, Performer = systolic.Performer, Comment = systolic.Comment ?? diastolic.Comment,
                Code = FhirUtils3.CreateCodeableConcept("SNOMED", "75367002", "Blood pressure"),
                Extension = systolic.Extension,
                Component = new List<Observation.ComponentComponent>
                {
                    new Observation.ComponentComponent { Code = systolic.Code, Value = systolic.Value },
                    new Observation.ComponentComponent { Code = diastolic.Code, Value = diastolic.Value }
                }
            };
            return panel;
        }

        public IEnumerable<DomainResource> GetOrphans() => _waiting.ToList();
    }

    public static class Fhir3Precis
    {
        /// <summary>
        /// No operation leaves the bundle as it is; $asPDF replaces its resources, but for the
        /// encounter and the patient, with a PDF document summing them up in at most maxLength
        /// characters.
        /// </summary>
        public static Bundle ApplyOperation(Bundle bundle, string operation, int maxLength)
        {
            if (string.IsNullOrEmpty(operation))
                return bundle;
            if (!string.Equals(operation, "$asPDF", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"Operation {operation} is not supported");
            var kept = bundle.ToResourceList().Where(r => r is Encounter || r is Patient).ToList();
            var lines = bundle.ToResourceList().Where(r => !kept.Contains(r)).Select(Describe).ToList();
            var text = string.Join("\n", lines);
            if (text.Length > maxLength)
                lines = text.Substring(0, maxLength).Split('\n').ToList();
            var result = FhirUtils3.EmptyBundle("Precis");
            kept.ForEach(r => result.AddResourceEntry(r));
            result.AddResourceEntry(new DocumentReference
            {
                Id = Guid.NewGuid().ToString("N"),
                MasterIdentifier = new Identifier { Value = "Summary.pdf" },
                Type = FhirUtils3.CreateCodeableConcept("Clinical summary"),
                Description = "Clinical summary",
                Content = new List<DocumentReference.ContentComponent>
                {
                    new DocumentReference.ContentComponent { Attachment = new Attachment { ContentType = "application/pdf", Data = PrecisPdf.Create(lines) } }
                }
            });
            return result;
        }

        private static string Describe(DomainResource resource)
        {
            switch (resource)
            {
                case Condition c: return $"Condition: {c.Code.DisplayValue()}";
                case Observation o: return $"Observation: {o.Code.DisplayValue()} {(o.Value as Quantity).AsString()} {o.Comment}".TrimEnd();
                case AllergyIntolerance a: return $"Allergy: {a.Code.DisplayValue()}";
                case Immunization i: return $"Immunisation: {i.VaccineCode.DisplayValue()}";
                case MedicationRequest m: return $"Medication: {(m.Medication as CodeableConcept ?? m.ContainedMedication()).DisplayValue()}";
                default: return resource.GetType().Name;
            }
        }
    }
}
