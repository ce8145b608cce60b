/*
 * Stand-in for the maker's DSTU1-era FHIR helper library (namespace Fhir1), which no registry
 * serves: the base of the DSTU1 converter, turning the session's organisation, users, location and
 * metadata into DSTU1 JSON, blood-pressure linking and the $asPDF operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using FhirPrecis;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir1
{
    public class JsonConverter1 : IDataConverter
    {
        public string FromMetadata(IClinicalSystemMetadata metadata) =>
            FhirSerializer.SerializeResourceToJson(new Conformance
            {
                Date = DateTime.Today.ToFhirDateString(),
                FhirVersion = "0.0.82",
                Software = new Conformance.ConformanceSoftwareComponent { Name = metadata.ClinicalSystemName, Version = Utils.ClinicalSystemProfile }
            });

        /// <summary>
        /// The organisation, the current user and the patient open in the clinical system.
        /// </summary>
        public string FromSession(ClinicalSystemSession session)
        {
            var bundle = new Bundle("Session", FhirSystemTime.Now());
            bundle.Entries.Add(FhirUtils.CreateResourceEntry(session.ThisOrganisationAsFhir as Resource ?? (Resource)ToOrganization(session.ThisOrganisation)));
            if (session.CurrentUser != null)
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(session.CurrentUser.ToPractitioner()));
            if (!string.IsNullOrEmpty(session.CurrentPatientId))
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(new Patient { Id = session.CurrentPatientId }));
            return FhirSerializer.SerializeBundleToJson(bundle);
        }

        public object ToOrganization(Organisation organisation) =>
            new Organization
            {
                Id = organisation.Identifier,
                Identifier = FhirUtils.CreateIdentifierList("https://fhir.nhs.uk/Id/ods-organization-code", organisation.NationalCode),
                Name = organisation.Name,
                Telecom = FhirUtils.CreateTelecomList(null, organisation.Telephone, null, null),
                Address = new List<Address> { ToAddress(organisation) }
            };

        public string FromOrganisation(Organisation organisation) => FhirSerializer.SerializeResourceToJson((Resource)ToOrganization(organisation));

        public string FromUser(User user) => user == null ? null : FhirSerializer.SerializeResourceToJson(user.ToPractitioner());

        public string FromLocation(Organisation location) =>
            location == null ? null : FhirSerializer.SerializeResourceToJson(new Location
            {
                Id = location.Identifier,
                Name = location.Name,
                Address = ToAddress(location),
                ManagingOrganization = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Organization, location.Identifier, location.Name)
            });

        private static Address ToAddress(Organisation organisation) =>
            FhirUtils.CreateAddress(organisation.HouseNameOrFlat, organisation.NumberAndStreet, organisation.Locality, organisation.Town,
                organisation.County, organisation.PostCode, Address.AddressUse.Work);
    }

    public static class BloodPressureLink
    {
        public static readonly string[] PanelCodes = { "75367002", "246.." };
        public static readonly string[] SystolicCodes = { "72313002", "2469." };
        public static readonly string[] DiastolicCodes = { "1091811000000102", "246A." };

        public static bool Has(CodeableConcept code, string[] codes) => code?.Coding.Any(c => codes.Contains(c.Code)) == true;

        /// <summary>
        /// A blood-pressure panel, or a systolic or diastolic reading.
        /// </summary>
        public static bool IsBloodPressure(ResourceEntry entry) =>
            entry?.Resource is Observation o && (Has(o.Name, PanelCodes) || Has(o.Name, SystolicCodes) || Has(o.Name, DiastolicCodes));
    }

    /// <summary>
    /// Pairs the systolic and diastolic readings of one observation group under a new
    /// blood-pressure panel observation that lists both as its components.
    /// </summary>
    public class BloodPressureLinkByGroup
    {
        private const string GroupUrl = "http://fhir.vendor.example/observationGroup";
        private readonly List<ResourceEntry> _waiting = new List<ResourceEntry>();

        private static Observation Reading(ResourceEntry entry) => (Observation)entry.Resource;

        public ICollection<ResourceEntry> TryToLinkWith(ResourceEntry entry)
        {
            var reading = Reading(entry);
            if (BloodPressureLink.Has(reading.Name, BloodPressureLink.PanelCodes))
                return new List<ResourceEntry> { entry };
            var isSystolic = BloodPressureLink.Has(reading.Name, BloodPressureLink.SystolicCodes);
            var group = reading.GetStringExtension(GroupUrl);
            var partner = _waiting.FirstOrDefault(e => Reading(e).GetStringExtension(GroupUrl) == group &&
                                                       BloodPressureLink.Has(Reading(e).Name, BloodPressureLink.SystolicCodes) != isSystolic);
            if (partner == null)
            {
                _waiting.Add(entry);
                return null;
            }
            _waiting.Remove(partner);
            var systolic = isSystolic ? reading : Reading(partner);
            var panel = new Observation
            {
                Id = $"{systolic.Id}-bp",
                Name = FhirUtils.CreateCodeableConcept("SNOMED", "75367002", "Blood pressure", UriKind.Relative),
                Issued = systolic.Issued, Status = systolic.Status, Reliability = systolic.Reliability,
                Subject = systolic.Subject, Performer = systolic.Performer,
                Related = new[] { partner, entry }.Select(e => new Observation.ObservationRelatedComponent
                {
                    Type = Observation.ObservationRelationshiptypes.HasComponent,
                    Target = new ResourceReference { Reference = $"Observation/{e.Resource.Id}" }
                }).ToList()
            };
            panel.Extension.AddRange(systolic.Extension);
            return new List<ResourceEntry> { FhirUtils.CreateResourceEntry(panel), partner, entry };
        }

        public IEnumerable<ResourceEntry> GetOrphans() => _waiting.ToList();
    }

    /// <summary>
    /// Holds the readings of a blood-pressure panel until the panel that lists them and every
    /// reading it lists have been seen, then hands on the readings; the panel itself is not
    /// written back.
    /// </summary>
    public class BloodPressureLinkByParent
    {
        private readonly List<ResourceEntry> _readings = new List<ResourceEntry>();
        private readonly List<Observation> _panels = new List<Observation>();

        public IEnumerable<ResourceEntry> TryToLinkWith(ResourceEntry entry)
        {
            if (entry.Resource is Observation o && o.Related?.Count > 0)
                _panels.Add(o);
            else
                _readings.Add(entry);
            foreach (var panel in _panels)
            {
                var ids = panel.Related.Select(r => r.Target?.Reference?.Split('/').Last()).ToList();
                var linked = _readings.Where(r => ids.Contains(r.Resource.Id)).ToList();
                if (linked.Count != ids.Count)
                    continue;
                _panels.Remove(panel);
                linked.ForEach(r => _readings.Remove(r));
                return linked;
            }
            return null;
        }

        public IEnumerable<ResourceEntry> GetOrphans() => _readings.ToList();
    }

    public static class Fhir1Precis
    {
        /// <summary>
        /// Reads the bundle; no operation leaves it as it is, while $asPDF replaces its resources,
        /// but for the encounter and the patient, with a PDF document summing them up in at most
        /// maxLength characters.
        /// </summary>
        public static Bundle ApplyOperation(string json, string operation, int maxLength)
        {
            var bundle = FhirJson.Parse<Bundle>(json);
            if (string.IsNullOrEmpty(operation))
                return bundle;
            if (!string.Equals(operation, "$asPDF", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"Operation {operation} is not supported");
            var resources = bundle.Entries.OfType<ResourceEntry>().Select(e => e.Resource).ToList();
            var kept = resources.Where(r => r is Encounter || r is Patient).ToList();
            var text = string.Join("\n", resources.Where(r => !kept.Contains(r)).Select(Describe));
            var lines = (text.Length > maxLength ? text.Substring(0, maxLength) : text).Split('\n');
            var result = new Bundle("Precis", FhirSystemTime.Now());
            var binary = new Binary { Id = Guid.NewGuid().ToString("N"), ContentType = "application/pdf", Content = PrecisPdf.Create(lines) };
            kept.Add(new DocumentReference
            {
                Id = Guid.NewGuid().ToString("N"),
                MasterIdentifier = new Identifier { Label = "Summary.pdf" },
                Type = FhirUtils.CreateCodeableConcept("Clinical summary"),
                Description = "Clinical summary",
                Location = new Uri($"Binary/{binary.Id}", UriKind.Relative)
            });
            kept.Add(binary);
            result.Entries.AddRange(kept.Select(r => FhirUtils.CreateResourceEntry(r)));
            return result;
        }

        private static string Describe(Resource resource)
        {
            switch (resource)
            {
                case Condition c: return $"Condition: {c.Code.DisplayValue()}";
                case Observation o: return $"Observation: {o.Name.DisplayValue()} {FhirUtils.AsString(o.Value as Quantity, null)} {o.Comments}".TrimEnd();
                case AllergyIntolerance a: return $"Allergy: {a.Substance?.Display}";
                case Immunization i: return $"Immunisation: {i.VaccineType.DisplayValue()}";
                case MedicationPrescription m: return $"Medication: {m.Medication?.Display}";
                default: return resource.GetType().Name;
            }
        }
    }
}
