/*
 * Stand-in for the DSTU1-era FHIR object model (Hl7.Fhir.Model), which no registry serves: only
 * the types and members that the adapter's Fhir1 files and their helpers use, with the Atom-style
 * bundle of that era (ResourceEntry). The adapter references it under the alias Dstu1.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Hl7.Fhir.Model
{
    public interface IExtendable
    {
        List<Extension> Extension { get; set; }
    }

    public interface IPrimitive
    {
        object ObjectValue { get; set; }
        Type ValueType { get; }
    }

    public abstract class Element : IExtendable
    {
        public List<Extension> Extension { get; set; } = new List<Extension>();
    }

    public abstract class Primitive<T> : Element, IPrimitive
    {
        public T Value { get; set; }
        [JsonIgnore] public object ObjectValue { get => Value; set => Value = (T)value; }
        [JsonIgnore] public Type ValueType => typeof(T);
    }

    public class FhirString : Primitive<string>
    {
        public FhirString() { }
        public FhirString(string value) { Value = value; }
    }

    public class FhirBoolean : Primitive<bool?>
    {
        public FhirBoolean() { }
        public FhirBoolean(bool? value) { Value = value; }
    }

    public class Instant : Primitive<DateTimeOffset?>
    {
        public Instant() { }
        public Instant(DateTimeOffset? value) { Value = value; }
    }

    public class Extension : Element
    {
        public Uri Url { get; set; }
        public Element Value { get; set; }
    }

    public class Coding : Element
    {
        public Uri System { get; set; }
        public string Code { get; set; }
        public string Display { get; set; }
    }

    public class CodeableConcept : Element
    {
        public List<Coding> Coding { get; set; } = new List<Coding>();
        public string Text { get; set; }
    }

    public class Identifier : Element
    {
        public string Label { get; set; }
        public Uri System { get; set; }
        public string Value { get; set; }
    }

    public class ResourceReference : Element
    {
        public string Reference { get; set; }
        public string Display { get; set; }
    }

    public class Period : Element
    {
        public string Start { get; set; }
        public string End { get; set; }
    }

    public class Quantity : Element
    {
        public decimal? Value { get; set; }
        public string Units { get; set; }
        public Uri System { get; set; }
        public string Code { get; set; }
    }

    public class Duration : Quantity { }

    public class HumanName : Element
    {
        public List<string> Family { get; set; }
        public List<string> Given { get; set; }
        public List<string> Prefix { get; set; }
    }

    public class Address : Element
    {
        public enum AddressUse { Home, Work, Temp, Old }
        public AddressUse? Use { get; set; }
        public List<string> Line { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
    }

    public class Contact : Element
    {
        public enum ContactSystem { Phone, Fax, Email, Url }
        public enum ContactUse { Home, Work, Temp, Old, Mobile }
        public ContactSystem? System { get; set; }
        public string Value { get; set; }
        public ContactUse? Use { get; set; }
    }

    public abstract class Resource : IExtendable
    {
        public string Id { get; set; }
        public List<Extension> Extension { get; set; } = new List<Extension>();
    }

    public abstract class BundleEntry
    {
        public string Id { get; set; }
    }

    public class ResourceEntry : BundleEntry
    {
        [JsonPropertyName("content")] public Resource Resource { get; set; }
    }

    public class Bundle : Resource
    {
        public Bundle() { }
        public Bundle(string title, DateTimeOffset updated) { Title = title; Updated = updated; }
        public new Uri Id { get; set; }
        public string Title { get; set; }
        public DateTimeOffset? Updated { get; set; }
        [JsonPropertyName("entry")] public List<BundleEntry> Entries { get; set; } = new List<BundleEntry>();
    }

    public class Binary : Resource
    {
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
    }

    public class Patient : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public List<HumanName> Name { get; set; }
        public List<Contact> Telecom { get; set; }
        public CodeableConcept Gender { get; set; }
        public string BirthDate { get; set; }
        public List<Address> Address { get; set; }
        public List<ResourceReference> CareProvider { get; set; }
        public ResourceReference ManagingOrganization { get; set; }
    }

    public class Organization : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public string Name { get; set; }
        public List<Contact> Telecom { get; set; }
        public List<Address> Address { get; set; }
    }

    public class Practitioner : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public HumanName Name { get; set; }
        public List<CodeableConcept> Role { get; set; }
    }

    public class Location : Resource
    {
        public string Name { get; set; }
        public Address Address { get; set; }
        public ResourceReference ManagingOrganization { get; set; }
    }

    public class Conformance : Resource
    {
        public class ConformanceSoftwareComponent
        {
            public string Name { get; set; }
            public string Version { get; set; }
        }
        public string Date { get; set; }
        public string FhirVersion { get; set; }
        public ConformanceSoftwareComponent Software { get; set; }
    }

    public class Encounter : Resource
    {
        public enum EncounterState { Planned, InProgress, Onleave, Finished, Cancelled }
        public enum EncounterClass { Inpatient, Outpatient, Ambulatory, Emergency }
        public class EncounterParticipantComponent : Element
        {
            public ResourceReference Individual { get; set; }
        }
        public class EncounterLocationComponent : Element
        {
            public ResourceReference Location { get; set; }
        }
        public EncounterState? Status { get; set; }
        public EncounterClass? Class { get; set; }
        public ResourceReference Subject { get; set; }
        public List<EncounterParticipantComponent> Participant { get; set; }
        public Period Period { get; set; }
        public List<EncounterLocationComponent> Location { get; set; }
    }

    public class Condition : Resource
    {
        public ResourceReference Subject { get; set; }
        public ResourceReference Encounter { get; set; }
        public ResourceReference Asserter { get; set; }
        public string DateAsserted { get; set; }
        public CodeableConcept Code { get; set; }
        public CodeableConcept Severity { get; set; }
        public string Notes { get; set; }
    }

    public class AllergyIntolerance : Resource
    {
        public enum Criticality { Fatal, High, Medium, Low }
        public enum SensitivityType { Allergy, Intolerance, Unknown }
        public enum SensitivityStatus { Suspected, Confirmed, Refuted, Resolved }
        public Criticality? Criticality_ { get; set; }
        public SensitivityType? SensitivityType_ { get; set; }
        public string RecordedDate { get; set; }
        public SensitivityStatus? Status { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Recorder { get; set; }
        public ResourceReference Substance { get; set; }
    }

    public class Observation : Resource
    {
        public enum ObservationStatus { Registered, Interim, Final, Amended, Cancelled }
        public enum ObservationReliability { Ok, Ongoing, Early, Questionable, Calibrating, Error, Unknown }
        public enum ObservationRelationshiptypes { HasComponent, HasMember }
        public class ObservationRelatedComponent : Element
        {
            public ObservationRelationshiptypes? Type { get; set; }
            public ResourceReference Target { get; set; }
        }
        public CodeableConcept Name { get; set; }
        public Element Value { get; set; }
        public string Comments { get; set; }
        public DateTimeOffset? Issued { get; set; }
        public ObservationStatus? Status { get; set; }
        public ObservationReliability? Reliability { get; set; }
        public ResourceReference Subject { get; set; }
        public List<ResourceReference> Performer { get; set; }
        public List<ObservationRelatedComponent> Related { get; set; }
    }

    public class Immunization : Resource
    {
        public string Date { get; set; }
        public CodeableConcept VaccineType { get; set; }
        public ResourceReference Subject { get; set; }
        public bool? RefusedIndicator { get; set; }
        public bool? Reported { get; set; }
        public ResourceReference Performer { get; set; }
        public string LotNumber { get; set; }
        public Quantity DoseQuantity { get; set; }
    }

    public class Medication : Resource
    {
        public CodeableConcept Code { get; set; }
    }

    public class MedicationPrescription : Resource
    {
        public enum MedicationPrescriptionStatus { Active, Paused, Completed, EnteredInError, Stopped, Superceded }
        public class MedicationPrescriptionDosageInstructionComponent : Element
        {
            public string Text { get; set; }
        }
        public class MedicationPrescriptionDispenseComponent : Element
        {
            public Period ValidityPeriod { get; set; }
            public int? NumberOfRepeatsAllowed { get; set; }
            public Quantity Quantity { get; set; }
            public Duration ExpectedSupplyDuration { get; set; }
        }
        public string DateWritten { get; set; }
        public MedicationPrescriptionStatus? Status { get; set; }
        public ResourceReference Patient { get; set; }
        public ResourceReference Prescriber { get; set; }
        public ResourceReference Encounter { get; set; }
        public ResourceReference Medication { get; set; }
        public List<MedicationPrescriptionDosageInstructionComponent> DosageInstruction { get; set; }
        public MedicationPrescriptionDispenseComponent Dispense { get; set; }
    }

    public class DocumentReference : Resource
    {
        public Identifier MasterIdentifier { get; set; }
        public ResourceReference Subject { get; set; }
        public CodeableConcept Type { get; set; }
        public string Description { get; set; }
        public Uri Location { get; set; }
    }

    public class ValueSet : Resource
    {
        public enum ValueSetStatus { Draft, Active, Retired }
        public class ValueSetDefineConceptComponent : Element
        {
            public string Code { get; set; }
            public string Display { get; set; }
        }
        public class ValueSetDefineComponent : Element
        {
            public Uri System { get; set; }
            public List<ValueSetDefineConceptComponent> Concept { get; set; }
        }
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ValueSetStatus? Status { get; set; }
        public ValueSetDefineComponent Define { get; set; }
    }
}

namespace Hl7.Fhir.Serialization
{
    public static class FhirSerializer
    {
        public static string SerializeBundleToJson(Hl7.Fhir.Model.Bundle bundle) => FhirJson.Serialize(bundle);

        public static string SerializeResourceToJson(Hl7.Fhir.Model.Resource resource) => FhirJson.Serialize(resource);
    }

    public static class FhirParser
    {
        public static Hl7.Fhir.Model.Resource ParseResourceFromJson(string json) => FhirJson.Parse<Hl7.Fhir.Model.Resource>(json);
    }
}
