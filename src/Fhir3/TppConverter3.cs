/*
 * Turns clinical-system XML strings into serialized FHIR STU3 JSON and turns FHIR JSON back into
 * the system's own forms. The patient paths share ToPatientResource, which skips records without
 * an NHS number and, when handed a set, collects usual-GP user names. AddPractitioners later
 * resolves those names through the session and appends Practitioner entries after the patient and
 * organisation. Slot and appointment paths parse XML through SlotInfo and AppointmentInfo using
 * the version-3 factory methods, and later downcasts to SlotInfo3 and AppointmentInfo3 depend on
 * that. Inbound appointment JSON is read into AppointmentData, which TppAppointment then renders
 * as XML through SlotInfo3.
 */
using System;
using System.Linq;
using Fhir3;
using System.Collections.Generic;
using System.Xml.Linq;
using Common;
using Hl7.Fhir.Model;
using static Fhir3.FhirUtils3;
using Task = System.Threading.Tasks.Task;
using Appointment = Hl7.Fhir.Model.Appointment;

namespace TppAdapter.Fhir3
{
    public class TppConverter3 : JsonConverter3, ITppConverter, IDataConverter
    {
        public static ITppConverter Create()
        {
            return new TppConverter3();
        }
        #region ITppConverter

        public string PatientRecordListToFhir(string xml, object organisation)
        {
            Bundle bundle = EmptyBundle("Tpp");
            // Empty input still yields a serialized bundle with no entries rather than null.
            if (string.IsNullOrEmpty(xml))
            {
                return ToJson(bundle);
            }
            // The organisation arrives untyped; anything other than an STU3 Organization becomes
            // null, and then no organisation entry is added to the bundle.
            Organization organizationResource = organisation as Organization;
            bundle.AddResourceEntry(ToPatientResource(xml.Root(), organizationResource));
            if (organizationResource != null)
            {
                bundle.AddResourceEntry(organizationResource);
            }
            return ToJson(bundle);
        }

        public string PatientSearchToFhir(string xml)
        {
            Bundle bundle = EmptyBundle("Tpp");
            if (string.IsNullOrEmpty(xml))
            {
                return ToJson(bundle);
            }
            // Each Result element is converted on its own, and results without an NHS number come
            // back null and are dropped. No practitioner set is passed, so no practitioners are
            // gathered or added here.
            IEnumerable<Patient> fhirPatients = xml.Elements("Result")
                .Select(xElement => ToPatientResource(xElement, null))
                .Where(patient => patient != null);
            foreach (Patient fhirPatient in fhirPatients)
            {
                bundle.AddResourceEntry(fhirPatient);
            }
            return ToJson(bundle);
        }

        public string PatientDemographicsToFhir(string xml, ClinicalSystemSession session)
        {
            // Filled by ToPatientResource with the usual-GP user name and read afterwards by
            // AddPractitioners; being a set, each name is resolved once.
            HashSet<String> practitioners = new HashSet<string>();
            Bundle bundle = EmptyBundle("Tpp");
            if (string.IsNullOrEmpty(xml))
            {
                return ToJson(bundle);
            }
            // A null session leaves the organisation null, and AddPractitioners then returns
            // without adding anything.
            Organization organizationResource = session?.ThisOrganisationAsFhir as Organization;
            bundle.AddResourceEntry(ToPatientResource(xml.Root(), organizationResource, practitioners));
            if (organizationResource != null) bundle.AddResourceEntry(organizationResource);
            AddPractitioners(bundle, session, practitioners);
            return ToJson(bundle);
        }

        public string PatientRecordToFhir(string xml, ClinicalSystemSession session)
        {
            XElement root = xml.Root();
            HashSet<string> practitioners = new HashSet<string>();
            Bundle bundle = EmptyBundle("Tpp");
            if (string.IsNullOrEmpty(xml))
            {
                return ToJson(bundle);
            }
            Organization organizationResource = session?.ThisOrganisationAsFhir as Organization;
            Patient patientResource = ToPatientResource(root, organizationResource, practitioners);
            // Without an NHS number there is no patient id for the events to reference, so the
            // bundle is returned with no entries.
            if (patientResource == null)
            {
                return ToJson(bundle);
            }
            bundle.AddResourceEntry(patientResource);
            if (organizationResource != null)
            {
                bundle.AddResourceEntry(organizationResource);
            }
            // The same practitioner set is handed to FhirEntries3, and AddPractitioners reads it
            // only afterwards, so that call has to stay after AddToBundle for any names gathered
            // there to be resolved.
            FhirEntries3 fhirEntries = new FhirEntries3(root.Descendants("Event"), patientResource.Id, practitioners);
            fhirEntries.AddToBundle(bundle);
            AddPractitioners(bundle, session, practitioners);
            return ToJson(bundle);
        }

        public string SlotTypesToFhir(IEnumerable<string> slotTypeList)
        {
            // Slot types are serialized as a single ValueSet rather than wrapped in a bundle.
            return ToJson(ToValueSet(slotTypeList));
        }

        public string ClinicTypesToFhir(IEnumerable<string> clinicTypes)
        {
            return ToJson(ToBundle(clinicTypes));
        }

        public string SlotsToFhir(string emptySlotsXml, string busySlotsXml, string clinicType)
        {
            // Free slots come from the first XML and booked ones from the diary XML; both end up
            // in one bundle ordered by start time.
            return ToJson(ToFhirBundle(emptySlotsXml, busySlotsXml, clinicType));
        }

        public string AppointmentsToFhir(string diaryXml, string clinicType)
        {
            return ToJson(ToFhirBundle(diaryXml, clinicType));
        }

        public AppointmentData FhirAppointment(string json)
        {
            // The explicit cast throws if the JSON is not an Appointment. The id comes from the
            // identifier in the appointmentid system, the patient id from GetFirstIdentifier over
            // participants with ATND, and the reason from the first reason's display text, or null
            // when there is none.
            Appointment appointment = (Appointment) ToResource(json);
            return new AppointmentData
            {
                Fhir = appointment,
                Id = GetValue(appointment.Identifier, "http://galrifen.com/systmone/appointmentid"),
                PatientId = GetFirstIdentifier(appointment.Participant, "ATND"),
                IsCancelled = appointment.Status == Appointment.AppointmentStatus.Cancelled,
                Reason = appointment.Reason.FirstOrDefault()?.DisplayValue()
            };
        }

        public string TppAppointment(AppointmentData appointment)
        {
            Appointment fhirAppointment = (Appointment) appointment.Fhir;
            // The XML is built from the first slot identifier, the duration derived from start and
            // end, and the start converted to local time; with no slot identifier, Create uses the
            // constructor without an id.
            string slotId = GetFirstIdentifier(fhirAppointment.Slot);
            int duration = Duration(fhirAppointment.Start, fhirAppointment.End);
            DateTime localStart = ToLocal(fhirAppointment.Start);
            SlotInfo3 slot = SlotInfo3.Create(slotId, localStart, duration);
            return slot.ToXml(appointment.Reason);
        }

        public void UpdateAppointment(AppointmentData appointment, string xml) => appointment.Id = xml.Content("AppointmentUID");
        
        public string SerializeResource(object resource)
        {
            // Anything that is not a DomainResource, null included, yields null.
            return !(resource is DomainResource domainResource) ? null : ToJson(domainResource);
        }

        public string FhirToTppEvents(string json, string operation)
        {
            Bundle result = Fhir3Precis.ApplyOperation(FhirUtils3.ToBundle(json), operation, 5000);
            // An empty result gives null instead of an empty event document.
            if (Utils.IsNullOrEmpty(result.Entry))
            {
                return null;
            }
            Condition condition = result.GetSingleCondition();
            // When GetSingleCondition finds a condition, only that condition is converted;
            // otherwise every resource in the result goes to TppEvents3 as a list.
            return condition == null ? TppEvents3.Create(result.ToResourceList()) : TppEvents3.Create(condition);
        }

        #endregion

        #region FHIR

        /// <summary>
        /// Returns null when the NHS number is missing; otherwise the NHS number serves as both
        /// resource id and identifier. The usual-GP user name goes into the optional practitioner
        /// set even when it is empty or null.
        /// </summary>
        private static Patient ToPatientResource(XElement element, Organization organization, ISet<string> practitioners = null)
        {
            string nhsNumber = element.Content("NHSNumber");
            if (string.IsNullOrEmpty(nhsNumber))
            {
                return null;
            }
            string userName = element.Content("UsualGPUserName");
            // ReSharper disable once PossibleNullReferenceException
            practitioners?.Add(userName);

            Patient patient = new Patient
            {
                Meta = MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Patient-1"),
                Id = nhsNumber,
                Identifier = CreatePatientIdentifiers(nhsNumber, null, null),
                Name = ToHumanName(element),
                Gender = CreateGender(element.Content("Sex")),
                BirthDate = element.Content("DateOfBirth"),
                Address = ToFhirAddress(element.Descendants("Address").FirstOrDefault()),
                Telecom = ToTelecom(element),
                GeneralPractitioner = CreateCareProviderList(userName),
                ManagingOrganization = OrganisationReference(organization)
            };
            return patient;
        }

        private static List<HumanName> ToHumanName(XElement element)
        {
            string title = element.Content("Title");
            string middleNames = element.Content("MiddleNames");
            // Example: FirstName "Jo" with empty MiddleNames formats to "Jo " and Trim reduces it
            // to "Jo", so no stray space reaches the given names.
            string forenames = string.Format("{0} {1}", element.Content("FirstName"), middleNames).Trim();
            string surname = element.Content("Surname");
            return CreateHumanNameList(title, forenames, surname);
        }

        private static List<Address> ToFhirAddress(XElement element)
        {
            // Only the first Address descendant is used and the result is always a one-item list;
            // house number and road share one line, so "12" and "High Street" give "12 High
            // Street".
            string line = string.Format("{0} {1}", element.Content("HouseNumber"), element.Content("Road")).Trim();
            return new List<Address>
            {
                CreateAddress(element.Content("HouseName"), line, element.Content("Locality"), element.Content("Town"),
                    element.Content("County"), element.Content("Postcode"), Address.AddressUse.Home)
            };
        }

        private static List<ContactPoint> ToTelecom(XElement element)
        {
            return CreateTelecomList(element.Content("HomeTelephone"), element.Content("WorkTelephone"),
                element.Content("MobileTelephone"), element.Content("EmailAddress"));
        }

        private static List<ResourceReference> CreateCareProviderList(string userName)
        {
            // With no usual-GP user name the patient gets no generalPractitioner list at all
            // rather than an empty one.
            return string.IsNullOrEmpty(userName) ? null : new List<ResourceReference> {FhirUtils3.ResourceReference(FhirResourceReference.GeneralPractitioner, userName)};
        }

        #endregion

        #region Practitioners

        private static void AddPractitioners(Bundle bundle, ClinicalSystemSession session, IEnumerable<string> practitioners)
        {
            // A missing bundle, session or name set makes this a no-op.
            if (bundle == null || session == null || practitioners == null)
            {
                return;
            }
            // Each collected name is looked up through the session; names that return no user are
            // skipped, and each found user becomes one Practitioner entry.
            foreach (User user in practitioners.Select(practitioner => session.GetPractitioner(practitioner, true)).Where(user => user != null))
            {
                bundle.AddResourceEntry(user.ToPractitioner());
            }
        }

        #endregion

        #region Slots

        private static ValueSet ToValueSet(IEnumerable<string> slotTypes)
        {
            // Empty type names are dropped and duplicates are kept; each remaining name becomes a
            // concept coded with its URL-safe Base64, the same code SlotInfo3 puts on slot service
            // types.
            List<ValueSet.ConceptReferenceComponent> list = slotTypes.Select(ToConceptReferenceComponent)
                .Where(item => item != null)
                .ToList();
            return new ValueSet
            {
                Name = "slotType",
                Title =  "Appointment slot types",
                Status = PublicationStatus.Active,
                Description = new Markdown("SystmOne appointment slot types"),
                Compose = new ValueSet.ComposeComponent
                {
                    Include = new List<ValueSet.ConceptSetComponent>
                    {
                        new ValueSet.ConceptSetComponent
                        {
                            System = "http://galrifen.com/systmone/slottype",
                            Concept = list
                        }
                    }
                }
            };
        }

        private static ValueSet.ConceptReferenceComponent ToConceptReferenceComponent(string slotType)
        {
            return string.IsNullOrEmpty(slotType)
                ? null
                : new ValueSet.ConceptReferenceComponent
                {
                    Code = FileUtils.UrlSafeBase64Encode(slotType),
                    Display = slotType
                };
        }

        private static Bundle ToBundle(IEnumerable<string> clinicTypeList)
        {
            Bundle bundle = EmptyBundle("Tpp");
            // Empty clinic types are skipped; each other type becomes one Schedule entry.
            IEnumerable<Schedule> schedules = clinicTypeList.Where(s => !string.IsNullOrEmpty(s)).Select(ToSchedule);
            foreach (Schedule schedule in schedules)
            {
                bundle.AddResourceEntry(schedule);
            }
            return bundle;
        }

        private static Schedule ToSchedule(string clinicType)
        {
            string id = FileUtils.UrlSafeBase64Encode(clinicType); // the original value used to generate the Id may not conform to .Net base64 character set "ReduceToId"
            // The encoded value serves as both the id and the clinictype identifier, while the
            // actor reference is built from the raw clinic type text.
            return new Schedule
            {
                Id = id,
                Identifier = CreateBasicIdentifierList("http://galrifen.com/systmone/clinictype", id),
                Actor = SimpleResourceReferenceAsList(clinicType)
            };
        }

        private static Bundle ToFhirBundle(string slotXml, string diaryXml, string requestedClinicType)
        {
            Bundle bundle = EmptyBundle("Tpp");

            // The slot XML yields free slots, and the diary supplies appointments for the
            // requested clinic type, each turned into its slot form; the free-slot list is then
            // extended in place with the booked ones.
            List<SlotInfo> emptySlots = SlotInfo.GetEmptySlotsFromXml(slotXml, SlotInfo3.FromXml);
            List<SlotInfo> busySlotsFromDiary = AppointmentInfo
                .GetAppointmentsFromXml(diaryXml, requestedClinicType, AppointmentInfo3.FromXml)
                .Select(a => a.AsSlot)
                .ToList();
            emptySlots.AddRange(busySlotsFromDiary);
            // Sorting after the merge interleaves free and booked slots by start time; LINQ
            // OrderBy is stable, so slots with equal starts keep free-before-booked order.
            IOrderedEnumerable<SlotInfo> orderedSlots = emptySlots.OrderBy(s => s.StartDateTime);
            foreach (SlotInfo slot in orderedSlots)
            {
                // CreateSlot expects SlotInfo3 instances, which is why both lists are built with
                // the version-3 factories.
                bundle.AddResourceEntry(CreateSlot(slot as SlotInfo3));
            }
            return bundle;
        }

        private static Slot CreateSlot(SlotInfo3 slotInfo)
        {
            Slot slot = new Slot
            {
                Id = slotInfo.SlotId,
                Identifier = CreateBasicIdentifierList("http://galrifen.com/systmone/slotid", slotInfo.SlotId),
                ServiceType = slotInfo.SlotTypeAsCodeableConceptList(),
                Schedule = IdentifierAsResourceReference(slotInfo.ClinicCode, slotInfo.SlotDescription),
                Status = FhirFreeBusyType(slotInfo.State),
                Start = slotInfo.UtcStartTime,
                End = slotInfo.UtcEndTime
            };
            return slot;
        }
        

        private static Slot.SlotStatus FhirFreeBusyType(SlotInfo.SlotState state)
        {
            // Only Busy maps to busy; every other state is reported as free.
            return state == SlotInfo.SlotState.Busy ? Slot.SlotStatus.Busy : Slot.SlotStatus.Free;
        }

        #endregion

        #region appointments

        private static Bundle ToFhirBundle(string diaryXml, string requestedClinicType)
        {
            Bundle bundle = EmptyBundle("Tpp");
            // Only appointments for the requested clinic type come back from the diary, each built
            // by the version-3 factory so the downcast below gets an AppointmentInfo3.
            List<AppointmentInfo> appointments = AppointmentInfo.GetAppointmentsFromXml(diaryXml, requestedClinicType, AppointmentInfo3.FromXml);
            foreach (AppointmentInfo appointment in appointments)
            {
                bundle.AddResourceEntry(CreateAppointment(appointment as AppointmentInfo3));
            }
            return bundle;
        }

        private static Appointment CreateAppointment(AppointmentInfo3 apptInfo)
        {
            Appointment appointment = new Appointment
            {
                Id = apptInfo.Id,
                Identifier = CreateBasicIdentifierList("http://galrifen.com/systmone/appointmentid", apptInfo.Id),
                Status = apptInfo.FhirAppointmentStatus,
                ServiceType = apptInfo.SlotTypeAsCodeableConceptList,
                Reason = CreateCodeableConceptList(apptInfo.Reason, true),
                Start = apptInfo.UtcStartTime,
                End = apptInfo.UtcEndTime,
                MinutesDuration = apptInfo.AsSlot.DurationInt == 0 ? (int?)null : apptInfo.AsSlot.DurationInt,
                Slot = apptInfo.SlotReferenceList,
                Comment = apptInfo.Comments,
                Participant = apptInfo.Participant
            };
            // Extensions are applied once the object is built, because the call needs the finished
            // appointment resource to attach them to.
            apptInfo.AddExtensionsToResource(appointment);
            return appointment;
        }

        #endregion
    }
}
