/*
 * Wraps appointment data read from XML (a diary entry and an appointment element) and exposes it
 * as FHIR DSTU1 values for a response: slot coding, slot reference, a patient participant, UTC
 * start and end instants, and a mapped appointment status. The shared state is the base class's
 * `AsSlot`, `Status`, `PatientId` and `PatientName`. `FromXml` builds the slot from the
 * appointment element before calling the base constructor. The slot-based properties return null
 * when `AsSlot` is null, so callers must allow for missing slot data.
 */
extern alias Dstu1;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Hl7.Fhir.Model;
using AdditionalFhirResources;
using Common;
using Fhir1;

namespace TppAdapter.Fhir1
{
    using Dstu1::Hl7.Fhir.Model;
    public class AppointmentInfo1 : AppointmentInfo
    {
        public AppointmentInfo1()
        {
        }

        public AppointmentInfo1(SlotInfo slotInfo)
            : base(slotInfo)
        {
        }

        public AppointmentInfo1(XElement diaryEntry, XElement appointment, SlotInfo slotInfo)
            : base(diaryEntry, appointment, slotInfo)
        {
        }

        /// <summary>
        /// The slot is built from the appointment element alone, while the diary entry is only
        /// passed on to the base constructor together with that slot.
        /// </summary>
        public static AppointmentInfo1 FromXml(XElement diaryEntry, XElement appointment)
        {
            var slotInfo = new SlotInfo1(appointment);
            return new AppointmentInfo1(diaryEntry, appointment, slotInfo);
        }

        /// <summary>
        /// add an 'AppointmentStatus' extension to a resource containing the TppStatus
        /// </summary>
        public void AddExtensionsToResource(Resource resource) =>
            resource.AddExtension(new KeyValuePair<string, string>("http://fhir.healthvendor.example/appointmentStatus", Status));

        public CodeableConcept SlotTypeAsCodeableConcept
        {
            // The result is null both when `AsSlot` is null and when it is a `SlotInfo` that is
            // not a `SlotInfo1`.
            get { return (AsSlot as SlotInfo1)?.SlotTypeAsCodeableConcept(); }
        }

        public List<ResourceReference> SlotReferenceList
        {
            // Gives a one-item list when a slot exists and null otherwise, so callers never see an
            // empty list.
            get { return AsSlot == null ? null : new List<ResourceReference> { CreateSlotReference() }; }
        }

        private ResourceReference CreateSlotReference()
        {
            // The reference is named by slot id and description, and the same slot id is then
            // attached to it again as an identifier extension.
            var reference = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Slot, AsSlot.SlotId, AsSlot.SlotDescription);
            var slotIdentifier = FhirUtils.CreateIdentifier("http://galrifen.com/systmone/slotid", AsSlot.SlotId);
            FhirUtils.AddExtension(reference, "http://fhir.mireto.com/slotIdentifier", slotIdentifier);
            return reference;
        }

        public List<AppointmentParticipantComponent> Participant
        {
            get
            {
                // Builds exactly one participant, the patient as "ATND" attender with Accepted
                // status. It depends on `AsSlot` even though it reads only patient fields, so it
                // is null when there is no slot.
                return AsSlot == null ? null : new List<AppointmentParticipantComponent>
                {
                    new AppointmentParticipantComponent
                    {
                        Type = new List<CodeableConcept>
                        {
                            FhirUtils.CreateCodeableConcept("http://hl7.org/fhir/v3/ParticipationType", "ATND", "attender")
                        },
                        Actor = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, PatientId, PatientName),
                        Status = AppointmentParticipantComponent.ParticipantStatus.Accepted
                    }
                };
            }
        }

        public Instant UtcStartTime
        {
            // Wraps the slot's UTC start time in a FHIR `Instant`; `UtcEndTime` below does the
            // same with the end time.
            get { return AsSlot == null ? null : new Instant(AsSlot.UtcStartTime); }
        }

        public Instant UtcEndTime
        {
            get { return AsSlot == null ? null : new Instant(AsSlot.UtcEndTime); }
        }

        public AdditionalFhirResources.Appointment.AppointmentStatus? FhirAppointmentStatus
        {
            get
            {
                // Matching is exact and case-sensitive on the status text. For example, "In
                // Progress" maps to Arrived, while any unlisted text such as "booked" in lower
                // case gives null.
                switch (Status)
                {
                    case "Booked":
                        return AdditionalFhirResources.Appointment.AppointmentStatus.Booked;
                    case "Waiting":
                    case "In Progress":
                    case "Arrived":
                        return AdditionalFhirResources.Appointment.AppointmentStatus.Arrived;
                    case "Did Not Attend":
                    case "Patient Walked Out":
                    case "No Access Visit":
                        return AdditionalFhirResources.Appointment.AppointmentStatus.Noshow;
                    case "Finished":
                        return AdditionalFhirResources.Appointment.AppointmentStatus.Fulfilled;
                    default:
                        return null;
                }
            }
        }
    }
}
