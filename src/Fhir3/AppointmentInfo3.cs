/*
 * Adds FHIR STU3 views to appointment data: slot types, slot references, the attending patient as
 * the only participant, start and end times, and a mapped status. The slot-based properties return
 * null when no slot is attached. FromXml builds a SlotInfo3 from the appointment element and
 * passes it to the three-argument constructor together with both elements.
 */
using Fhir3;

using Hl7.Fhir.Model;

using System;
using System.Collections.Generic;
using System.Xml.Linq;

using static Fhir3.FhirUtils3;

namespace TppAdapter.Fhir3
{
    public partial class AppointmentInfo3 : AppointmentInfo
    {
        public AppointmentInfo3() { }

        public AppointmentInfo3(SlotInfo slotInfo)
            : base(slotInfo)
        {
        }

        public AppointmentInfo3(XElement diaryEntry, XElement appointment, SlotInfo slotInfo)
            : base(diaryEntry, appointment, slotInfo)
        {
        }

        /// <summary>
        /// Hides the base FromXml so the slot is created as SlotInfo3;
        /// SlotTypeAsCodeableConceptList needs that type and gives null for any other slot.
        /// </summary>
        public static new AppointmentInfo3 FromXml(XElement diaryEntry, XElement appointment)
        {
            var slot = new SlotInfo3(appointment);
            return new AppointmentInfo3(diaryEntry, appointment, slot);
        }

        public List<CodeableConcept> SlotTypeAsCodeableConceptList => (AsSlot as SlotInfo3)?.SlotTypeAsCodeableConceptList();

        public List<ResourceReference> SlotReferenceList
        {
            get
            {
                return AsSlot != null
                    ? new List<ResourceReference>
                    {
                        AsSlot.SlotId.IdentifierAsResourceReference(AsSlot.SlotDescription)
                    }
                    : null;
            }
        }

        public List<Appointment.ParticipantComponent> Participant
        {
            get
            {
                // The patient is the only participant, coded ATND with the display attender.
                return AsSlot != null
                           ? new List<Appointment.ParticipantComponent>
                                {
                                    ToParticipant(PatientId, PatientName, "ATND", "attender")
                                }
                    : null;
            }
        }

        public DateTimeOffset? UtcStartTime => AsSlot?.UtcStartTime;

        public DateTimeOffset? UtcEndTime => AsSlot?.UtcEndTime;

        /// <summary>
        /// Maps the clinical system's status text to a FHIR status; e.g. Waiting, In Progress and
        /// Arrived all become Arrived. Matching is exact and case-sensitive, and any other text,
        /// including null, gives null.
        /// </summary>
        public Appointment.AppointmentStatus? FhirAppointmentStatus
        {
            get
            {
                switch (Status)
                {
                    case "Booked":
                        return Appointment.AppointmentStatus.Booked;
                    case "Waiting":
                    case "In Progress":
                    case "Arrived":
                        return Appointment.AppointmentStatus.Arrived;
                    case "Did Not Attend":
                    case "Patient Walked Out":
                    case "No Access Visit":
                        return Appointment.AppointmentStatus.Noshow;
                    case "Finished":
                        return Appointment.AppointmentStatus.Fulfilled;
                    default:
                        return null;
                }
            }
        }
    }
}
