/*
 * Stand-in for the FHIR STU3 object model (Hl7.Fhir.Model), which no registry serves in this
 * version: only the types and members that the adapter and its helpers use. Hl7.Fhir.Serialization
 * (FhirJson.cs beside stubs/) writes and reads them as FHIR JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Hl7.Fhir.Model
{
    /// <summary>
    /// Plain property classes that mirror the STU3 model types by name and shape; some enums and
    /// lists differ from the library's, as noted below.
    /// </summary>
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

    public class Integer : Primitive<int?>
    {
        public Integer() { }
        public Integer(int? value) { Value = value; }
    }

    public class FhirDateTime : Primitive<string>
    {
        public FhirDateTime() { }
        public FhirDateTime(string value) { Value = value; }
    }

    public class Markdown : Primitive<string>
    {
        public Markdown() { }
        public Markdown(string value) { Value = value; }
    }

    public class Extension : Element
    {
        public string Url { get; set; }
        public Element Value { get; set; }
    }

    public class Meta : Element
    {
        /// <summary>
        /// This list, like most list properties here, stays null until assigned. The library's list
        /// getters create an empty list on first read instead. Element.Extension,
        /// CodeableConcept.Coding, DomainResource.Contained, Bundle.Entry, Observation.Component
        /// and Appointment.Reason are the lists that start empty here.
        /// </summary>
        public List<string> Profile { get; set; }
    }

    public class Coding : Element
    {
        public Coding() { }
        public Coding(string system, string code, string display) { System = system; Code = code; Display = display; }
        public string System { get; set; }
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
        public string System { get; set; }
        public string Value { get; set; }
    }

    public class ResourceReference : Element
    {
        public string Reference { get; set; }
        public Identifier Identifier { get; set; }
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
        public string Unit { get; set; }
        public string System { get; set; }
        public string Code { get; set; }
    }

    public class SimpleQuantity : Quantity { }

    public class Duration : Quantity { }

    public class Annotation : Element
    {
        public string Text { get; set; }
    }

    public class Attachment : Element
    {
        public string ContentType { get; set; }
        public byte[] Data { get; set; }
        public string Title { get; set; }
    }

    public class HumanName : Element
    {
        public string Family { get; set; }
        public List<string> Given { get; set; }
        public List<string> Prefix { get; set; }
    }

    public class Address : Element
    {
        public enum AddressUse { Home, Work, Temp, Old }
        public AddressUse? Use { get; set; }
        public List<string> Line { get; set; }
        public string City { get; set; }
        public string District { get; set; }
        public string PostalCode { get; set; }
    }

    public class ContactPoint : Element
    {
        /// <summary>
        /// These enums have fewer values than the library's. ContactPointSystem lacks Pager, Url,
        /// Sms and Other, and ContactPointUse lacks Temp and Old, so such contact points cannot be
        /// held here.
        /// </summary>
        public enum ContactPointSystem { Phone, Fax, Email }
        public enum ContactPointUse { Home, Work, Mobile }
        public ContactPointSystem? System { get; set; }
        public string Value { get; set; }
        public ContactPointUse? Use { get; set; }
    }

    public class Dosage : Element
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// PublicationStatus lacks the library's Unknown value. ObservationStatus lacks Corrected,
    /// Cancelled, EnteredInError and Unknown, so observations with those statuses have no value
    /// here.
    /// </summary>
    public enum PublicationStatus { Draft, Active, Retired }
    public enum AdministrativeGender { Male, Female, Other, Unknown }
    public enum ObservationStatus { Registered, Preliminary, Final, Amended }

    public abstract class Resource
    {
        public string Id { get; set; }
        public Meta Meta { get; set; }
    }

    public abstract class DomainResource : Resource, IExtendable
    {
        public List<Resource> Contained { get; set; } = new List<Resource>();
        public List<Extension> Extension { get; set; } = new List<Extension>();
    }

    public class Bundle : Resource
    {
        /// <summary>
        /// BundleType lacks the library's Batch, TransactionResponse, BatchResponse and History
        /// values.
        /// </summary>
        public enum BundleType { Document, Message, Transaction, Searchset, Collection }
        /// <summary>
        /// The entry is a plain class here, not an element, so it carries no extensions. In the
        /// library the entry is a BackboneElement.
        /// </summary>
        public class EntryComponent
        {
            public string FullUrl { get; set; }
            public Resource Resource { get; set; }
        }
        public BundleType? Type { get; set; }
        public int? Total { get; set; }
        public List<EntryComponent> Entry { get; set; } = new List<EntryComponent>();
    }

    public class Patient : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<HumanName> Name { get; set; }
        public List<ContactPoint> Telecom { get; set; }
        public AdministrativeGender? Gender { get; set; }
        public string BirthDate { get; set; }
        public List<Address> Address { get; set; }
        public List<ResourceReference> GeneralPractitioner { get; set; }
        public ResourceReference ManagingOrganization { get; set; }
    }

    public class Organization : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public string Name { get; set; }
        public List<ContactPoint> Telecom { get; set; }
        public List<Address> Address { get; set; }
    }

    public class Practitioner : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<HumanName> Name { get; set; }
    }

    public class Location : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public string Name { get; set; }
        public Address Address { get; set; }
        public ResourceReference ManagingOrganization { get; set; }
    }

    public class CapabilityStatement : DomainResource
    {
        public class SoftwareComponent
        {
            public string Name { get; set; }
            public string Version { get; set; }
        }
        public PublicationStatus? Status { get; set; }
        public string Date { get; set; }
        public string FhirVersion { get; set; }
        public SoftwareComponent Software { get; set; }
    }

    public class Encounter : DomainResource
    {
        /// <summary>
        /// EncounterStatus lacks the library's Triaged, Onleave, EnteredInError and Unknown values.
        /// </summary>
        public enum EncounterStatus { Planned, Arrived, InProgress, Finished, Cancelled }
        public class ParticipantComponent : Element
        {
            public ResourceReference Individual { get; set; }
        }
        public class LocationComponent : Element
        {
            public ResourceReference Location { get; set; }
        }
        public EncounterStatus? Status { get; set; }
        public ResourceReference Subject { get; set; }
        public List<ParticipantComponent> Participant { get; set; }
        public Period Period { get; set; }
        public List<LocationComponent> Location { get; set; }
    }

    public class Condition : DomainResource
    {
        public enum ConditionClinicalStatusCodes { Active, Recurrence, Inactive, Remission, Resolved }
        public ConditionClinicalStatusCodes? ClinicalStatus { get; set; }
        public CodeableConcept Severity { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public string AssertedDate { get; set; }
        public ResourceReference Asserter { get; set; }
        public List<Annotation> Note { get; set; }
    }

    public class AllergyIntolerance : DomainResource
    {
        public enum AllergyIntoleranceClinicalStatus { Active, Inactive, Resolved }
        /// <summary>
        /// VerificationStatus lacks the library's EnteredInError value.
        /// </summary>
        public enum AllergyIntoleranceVerificationStatus { Unconfirmed, Confirmed, Refuted }
        public enum AllergyIntoleranceType { Allergy, Intolerance }
        public enum AllergyIntoleranceCategory { Food, Medication, Environment, Biologic }
        public enum AllergyIntoleranceCriticality { Low, High, UnableToAssess }
        public class ReactionComponent : Element
        {
            public CodeableConcept Substance { get; set; }
            public List<CodeableConcept> Manifestation { get; set; }
        }
        public AllergyIntoleranceClinicalStatus? ClinicalStatus { get; set; }
        public AllergyIntoleranceVerificationStatus? VerificationStatus { get; set; }
        public AllergyIntoleranceType? Type { get; set; }
        public List<AllergyIntoleranceCategory?> Category { get; set; }
        public AllergyIntoleranceCriticality? Criticality { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Patient { get; set; }
        public string AssertedDate { get; set; }
        public ResourceReference Recorder { get; set; }
        public ResourceReference Asserter { get; set; }
        public List<Annotation> Note { get; set; }
        public List<ReactionComponent> Reaction { get; set; }
    }

    public class Observation : DomainResource
    {
        public class ComponentComponent : Element
        {
            public CodeableConcept Code { get; set; }
            public Element Value { get; set; }
        }
        public ObservationStatus? Status { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public DateTimeOffset? Issued { get; set; }
        public List<ResourceReference> Performer { get; set; }
        public Element Value { get; set; }
        public string Comment { get; set; }
        public List<ComponentComponent> Component { get; set; } = new List<ComponentComponent>();
    }

    public class Immunization : DomainResource
    {
        public enum ImmunizationStatusCodes { Completed, EnteredInError }
        public class PractitionerComponent : Element
        {
            public ResourceReference Actor { get; set; }
        }
        public ImmunizationStatusCodes? Status { get; set; }
        public bool? NotGiven { get; set; }
        public CodeableConcept VaccineCode { get; set; }
        public ResourceReference Patient { get; set; }
        public ResourceReference Encounter { get; set; }
        public string Date { get; set; }
        public bool? PrimarySource { get; set; }
        public string LotNumber { get; set; }
        public SimpleQuantity DoseQuantity { get; set; }
        public List<PractitionerComponent> Practitioner { get; set; }
        public List<Annotation> Note { get; set; }
    }

    public class Medication : DomainResource
    {
        public CodeableConcept Code { get; set; }
    }

    public class MedicationRequest : DomainResource
    {
        public enum MedicationRequestStatus { Active, OnHold, Cancelled, Completed, EnteredInError, Stopped, Draft, Unknown }
        public enum MedicationRequestIntent { Proposal, Plan, Order, InstanceOrder }
        public class RequesterComponent : Element
        {
            public ResourceReference Agent { get; set; }
        }
        public class DispenseRequestComponent : Element
        {
            public Period ValidityPeriod { get; set; }
            public int? NumberOfRepeatsAllowed { get; set; }
            public SimpleQuantity Quantity { get; set; }
            public Duration ExpectedSupplyDuration { get; set; }
        }
        public MedicationRequestStatus? Status { get; set; }
        public MedicationRequestIntent? Intent { get; set; }
        public Element Medication { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public string AuthoredOn { get; set; }
        public RequesterComponent Requester { get; set; }
        public ResourceReference Recorder { get; set; }
        public List<Annotation> Note { get; set; }
        public List<Dosage> DosageInstruction { get; set; }
        public DispenseRequestComponent DispenseRequest { get; set; }
    }

    public class DocumentReference : DomainResource
    {
        public class ContentComponent : Element
        {
            public Attachment Attachment { get; set; }
        }
        public Identifier MasterIdentifier { get; set; }
        public CodeableConcept Type { get; set; }
        public ResourceReference Subject { get; set; }
        public string Description { get; set; }
        public List<ContentComponent> Content { get; set; }
        public ResourceReference Context { get; set; }
    }

    public class ValueSet : DomainResource
    {
        public class ConceptReferenceComponent : Element
        {
            public string Code { get; set; }
            public string Display { get; set; }
        }
        public class ConceptSetComponent : Element
        {
            public string System { get; set; }
            public List<ConceptReferenceComponent> Concept { get; set; }
        }
        public class ComposeComponent : Element
        {
            public List<ConceptSetComponent> Include { get; set; }
        }
        public string Name { get; set; }
        public string Title { get; set; }
        public PublicationStatus? Status { get; set; }
        public Markdown Description { get; set; }
        public ComposeComponent Compose { get; set; }
    }

    public class Schedule : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<ResourceReference> Actor { get; set; }
    }

    public class Slot : DomainResource
    {
        /// <summary>
        /// SlotStatus lacks the library's EnteredInError value.
        /// </summary>
        public enum SlotStatus { Busy, Free, BusyUnavailable, BusyTentative }
        public List<Identifier> Identifier { get; set; }
        public List<CodeableConcept> ServiceType { get; set; }
        public ResourceReference Schedule { get; set; }
        public SlotStatus? Status { get; set; }
        public DateTimeOffset? Start { get; set; }
        public DateTimeOffset? End { get; set; }
    }

    public class Appointment : DomainResource
    {
        public enum AppointmentStatus { Proposed, Pending, Booked, Arrived, Fulfilled, Cancelled, Noshow, EnteredInError }
        public enum ParticipationStatus { Accepted, Declined, Tentative, NeedsAction }
        public class ParticipantComponent : Element
        {
            public List<CodeableConcept> Type { get; set; }
            public ResourceReference Actor { get; set; }
            public ParticipationStatus? Status { get; set; }
        }
        public List<Identifier> Identifier { get; set; }
        public AppointmentStatus? Status { get; set; }
        public List<CodeableConcept> ServiceType { get; set; }
        public List<CodeableConcept> Reason { get; set; } = new List<CodeableConcept>();
        public DateTimeOffset? Start { get; set; }
        public DateTimeOffset? End { get; set; }
        public int? MinutesDuration { get; set; }
        public List<ResourceReference> Slot { get; set; }
        public string Comment { get; set; }
        public List<ParticipantComponent> Participant { get; set; }
    }
}
