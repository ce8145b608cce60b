using System.Collections.Generic;
using Hl7.Fhir.Model;
using System.Xml.Linq;
using System;
using Fhir3;


namespace TppAdapter.Fhir3
{
    public class AppointmentInfo3 : AppointmentInfo
    {
        #region constructors

        public AppointmentInfo3() { }
        public AppointmentInfo3(SlotInfo slotInfo) : base(slotInfo) { }
        public AppointmentInfo3(XElement diaryEntry, XElement appointment, SlotInfo slotInfo) :
            base(diaryEntry, appointment, slotInfo)
        { }

        /// <summary>
        /// Hides the base FromXml so the slot is built as a SlotInfo3, which the FHIR slot-type
        /// list needs.
        /// </summary>
        public static new AppointmentInfo3 FromXml(XElement diaryEntry, XElement appointment)
        {
            var slotInfo = new SlotInfo3(appointment);
            return new AppointmentInfo3(diaryEntry, appointment, slotInfo);
        }
        #endregion

        #region properties
        public List<CodeableConcept> SlotTypeAsCodeableConceptList
        {
            get
            {
                // Null when there is no slot or when the slot is not a SlotInfo3, for example when
                // built from a plain SlotInfo.
                return (AsSlot as SlotInfo3)?.SlotTypeAsCodeableConceptList();
            }
        }
        public List<ResourceReference> SlotReferenceList
        {
            get
            {
                if (AsSlot != null)
                {
                    return new List<ResourceReference> { AsSlot.SlotId.IdentifierAsResourceReference(AsSlot.SlotDescription) };
                }
                return null;
            }
        }
        /// <summary>
        /// The only participant is the patient, marked as attender; with no slot this returns null
        /// even though the patient is known.
        /// </summary>
        public List<Appointment.ParticipantComponent> Participant
        {
            get
            {
                if (AsSlot != null)
                {
                    return new List<Appointment.ParticipantComponent> {
                    PatientId.ToParticipant(PatientName, "ATND", "attender"), };
                }
                return null;
            }
        }

        /// <summary>
        /// Null when there is no slot.
        /// </summary>
        public DateTimeOffset? UtcStartTime
        {
            get
            {
                return AsSlot?.UtcStartTime;
            }
        }

        public DateTimeOffset? UtcEndTime
        {
            get
            {
                return AsSlot?.UtcEndTime;
            }
        }

        /// <summary>
        /// Several local statuses collapse onto one FHIR value, so the original text is kept
        /// separately by AddExtensionsToResource. Any status not listed, including null, maps to
        /// null rather than a guessed value.
        /// </summary>
        public Appointment.AppointmentStatus? FhirAppointmentStatus
        {
            get
            {
                switch (this.Status)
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
        /// <summary>
        /// add an 'AppointmentStatus' extension to a resource containing the TppStatus
        /// </summary>
        public void AddExtensionsToResource(DomainResource resource)
        {
            // Records the unmapped local status text so detail lost by FhirAppointmentStatus can
            // still be read from the resource.
            FhirUtils3.TryAddExtension(resource, "http://fhir.healthvendor.example/appointmentStatus", this.Status);
        }
        #endregion
    }
}
