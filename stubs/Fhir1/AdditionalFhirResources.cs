/*
 * Stand-in for the maker's library of scheduling resources for the DSTU1-era FHIR model
 * (namespace AdditionalFhirResources), which no registry serves: Slot, Schedule and Appointment,
 * and their registration with the model's JSON serializer.
 */
using System.Collections.Generic;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace AdditionalFhirResources
{
    /// <summary>
    /// Scheduling resources held as plain properties, plus one call that registers each of the
    /// three with FhirJson so it can read and write them.
    /// </summary>
    public static class MireToModel
    {
        public static void RegisterAdditionalTypesWithFhirSerializer()
        {
            FhirJson.Register(typeof(Slot));
            FhirJson.Register(typeof(Schedule));
            FhirJson.Register(typeof(Appointment));
        }
    }

    public class Slot : Resource
    {
        public enum SlotFreeBusyType { Busy, Free, BusyUnavailable, BusyTentative }
        public List<Identifier> Identifier { get; set; }
        public CodeableConcept Type { get; set; }
        public ResourceReference Schedule { get; set; }
        public SlotFreeBusyType? FreeBusyType { get; set; }
        public Instant Start { get; set; }
        public Instant End { get; set; }
    }

    public class Schedule : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public ResourceReference Actor { get; set; }
    }

    public class AppointmentParticipantComponent : Element
    {
        public enum ParticipantStatus { Accepted, Declined, Tentative, InProcess, Completed, NeedsAction }
        public List<CodeableConcept> Type { get; set; }
        public ResourceReference Actor { get; set; }
        public ParticipantStatus? Status { get; set; }
    }

    public class Appointment : Resource
    {
        public enum AppointmentStatus { Pending, Booked, Arrived, Fulfilled, Cancelled, Noshow }
        public List<Identifier> Identifier { get; set; }
        public CodeableConcept Type { get; set; }
        public CodeableConcept Reason { get; set; }
        public AppointmentStatus? Status { get; set; }
        public Instant Start { get; set; }
        public Instant End { get; set; }
        public List<ResourceReference> Slot { get; set; }
        public string Comment { get; set; }
        public List<AppointmentParticipantComponent> Participant { get; set; }
    }
}
