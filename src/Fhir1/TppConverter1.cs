extern alias Dstu1;
/*
 * Converts clinical-system XML strings into FHIR JSON, and FHIR JSON back into booking XML and
 * events. Each public method parses its input, builds a `Bundle` (or a `ValueSet`) through the
 * private `ToFhirBundle` overloads, and serializes the result. Patient conversion collects
 * usual-GP user names in a `HashSet` that is shared by `ToPatientResource`, the event entries and
 * `AddPractitioners`. `AddPractitioners` runs last, so it resolves every name gathered so far.
 * Slot search merges free slots with booked appointments turned into slots and orders them by
 * start time.
 */
using Schedule = AdditionalFhirResources.Schedule;
using Slot = AdditionalFhirResources.Slot;
using Appointment = AdditionalFhirResources.Appointment;
using Fhir1;
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System;

namespace TppAdapter.Fhir1
{
    using Dstu1::Hl7.Fhir.Model;
    using Dstu1::Hl7.Fhir.Serialization;
    using Hl7 = Dstu1::Hl7;
    public class TppConverter1 : JsonConverter1, ITppConverter, IDataConverter
    {
        public static ITppConverter Create() => new TppConverter1();

        /// <summary>
        /// An empty string gives an empty bundle. Otherwise the root element becomes a single
        /// patient. If that patient has no NHS number, `ToPatientResource` returns null and the
        /// bundle builder drops it, so the bundle is still empty. An `organisation` that is not an
        /// `Organization` becomes null through the `as` cast.
        /// </summary>
        public string PatientRecordListToFhir(string xml, object organisation)
        {
            var patients = (string.IsNullOrEmpty(xml)) ? new Patient[0] : new Patient[] { ToPatientResource(xml.Root(), organisation as Organization) };

            return FhirSerializer.SerializeBundleToJson(ToFhirBundle(patients));
        }

        /// <summary>
        /// Each `Result` element becomes a patient with no managing organization. Results lacking
        /// an NHS number come back as null and are filtered out when the bundle is built.
        /// </summary>
        public string PatientSearchToFhir(string xml)
        {
            var patients = xml.Elements("Result")
                              .Select(xElement => ToPatientResource(xElement, null))
                              .ToList();

            return FhirSerializer.SerializeBundleToJson(ToFhirBundle(patients));
        }

        /// <summary>
        /// The practitioner set is filled while the patient is converted, and `AddPractitioners`
        /// must run after the bundle exists to append those users. With a null session, the
        /// organization is null and no practitioners are added.
        /// </summary>
        public string PatientDemographicsToFhir(string xml, ClinicalSystemSession session)
        {
            var practitioners = new HashSet<string>();
            var element = xml.Root();
            var organization = session?.ThisOrganisationAsFhir as Organization;
            var bundle = ToFhirBundle(ToPatientResource(element, organization, practitioners), organization);

            AddPractitioners(bundle, session, practitioners);

            return FhirSerializer.SerializeBundleToJson(bundle);
        }

        /// <summary>
        /// Unlike the demographics path, this overload also adds the record's clinical events to
        /// the bundle.
        /// </summary>
        public string PatientRecordToFhir(string xml, ClinicalSystemSession session)
        {
            var element = xml.Root();

            return FhirSerializer.SerializeBundleToJson(ToFhirBundle(element, session));
        }

        /// <summary>
        /// Produces a single `ValueSet` resource rather than a bundle.
        /// </summary>
        public string SlotTypesToFhir(IEnumerable<string> slotTypeList) =>
            FhirSerializer.SerializeResourceToJson(ToValueSet(slotTypeList));

        public string ClinicTypesToFhir(IEnumerable<string> clinicTypeList) =>
            FhirSerializer.SerializeBundleToJson(ToFhirBundle(clinicTypeList));

        /// <summary>
        /// The empty-slot XML feeds the free slots, and the busy-slot XML is read as diary
        /// appointments filtered by clinic type.
        /// </summary>
        public string SlotsToFhir(string emptySlotsXml, string busySlotsXml, string clinicType) =>
             FhirSerializer.SerializeBundleToJson(ToFhirBundle(emptySlotsXml, busySlotsXml, clinicType));

        public string AppointmentsToFhir(string diaryXml, string clinicType) =>
            FhirSerializer.SerializeBundleToJson(ToFhirBundle(diaryXml, clinicType));

        public AppointmentData FhirAppointment(string json)
        {
            // The cast throws if the JSON describes any resource other than an appointment.
            var appointment = (Appointment)FhirParser.ParseResourceFromJson(json);

            // The patient is the participant of type ATND. `IsCancelled` is true only for the
            // `Cancelled` status; every other status counts as active.
            return new AppointmentData()
            {
                Fhir = appointment,
                Id = FhirUtils.GetValue(appointment.Identifier, "http://galrifen.com/systmone/appointmentid"),
                PatientId = appointment.Participant.FindParticipant("ATND"),
                IsCancelled = appointment.Status == Appointment.AppointmentStatus.Cancelled,
                Reason = appointment.Reason.DisplayValue()
            };
        }

        public string TppAppointment(AppointmentData appointment)
        {
            var fhirAppointment = (Appointment)appointment.Fhir;
            // The slot reference must exist and contain a '/'. For example, "Slot/abc" splits into
            // "Slot" and "abc", and "abc" is taken as the slot id.
            var slotId = fhirAppointment.Slot[0].Reference.Split('/')[1];
            var duration = FhirUtils.Duration(fhirAppointment.Start, fhirAppointment.End);
            // The start time is converted to local time before it goes into the booking XML. An
            // empty slot id makes `Create` fall back to the constructor based on time and
            // duration.
            var slotInfo = SlotInfo1.Create(slotId, fhirAppointment.Start.ToLocal(), duration);

            return slotInfo.ToXml(appointment.Reason);
        }

        public void UpdateAppointment(AppointmentData appointment, string xml) => appointment.Id = xml.Content("AppointmentUID");

        /// <summary>
        /// Returns null for any object that is not a FHIR `Resource`, instead of throwing.
        /// </summary>
        public string SerializeResource(object resource) => (resource is Resource r) ? FhirSerializer.SerializeResourceToJson(r) : null;

        #region Event

        public string FhirToTppEvents(string json, string operation)
        {
            var bundle = Fhir1Precis.ApplyOperation(json, operation, 5000);

            // A bundle with no entries yields an empty string, so callers get no event output.
            if (bundle.Entries == null || bundle.Entries.Count == 0) return string.Empty;

            var condition = bundle.GetSingleCondition();

            // A single condition takes precedence; otherwise all bundle entries are converted
            // together.
            return (condition != null) ? TppEvents1.Create(condition) : TppEvents1.Create(bundle.Entries);
        }
        #endregion

        #region Patient

        private static Hl7.Fhir.Model.Patient ToPatientResource(XElement element, Organization organization, HashSet<string> practitioners = null)
        {
            // ID is mandatory
            var nhsNumber = element.Content("NHSNumber");
            // Exits before the GP name is recorded, so the practitioner set only holds names from
            // patients that were actually converted.
            if (string.IsNullOrEmpty(nhsNumber)) return null;

            var practitioner = element.Content("UsualGPUserName");

            // The `HashSet` keeps each GP user name once, even across several patients or events.
            practitioners?.Add(practitioner);

            var patient = new Patient();

            // The NHS number serves both as the resource id and, below, as an identifier.
            patient.Id = nhsNumber;
            patient.Identifier = ToNhsIdentifiers(nhsNumber);
            patient.Name = ToHumanName(element);
            patient.Gender = ToFhirGender(element.Content("Sex"));
            patient.BirthDate = element.Content("DateOfBirth");
            // Only the first `Address` element is used; if there is none, the patient gets no
            // address.
            patient.Address = ToFhirAddress(element.Descendants("Address").FirstOrDefault());
            patient.Telecom = FhirUtils.CreateTelecomList(element.Content("HomeTelephone"),
                                                           element.Content("WorkTelephone"),
                                                           element.Content("MobileTelephone"),
                                                           element.Content("EmailAddress"));
            // The GP is referenced by user name only. The full practitioner resource is appended
            // later by `AddPractitioners`.
            patient.CareProvider = CreateCareProviderList(practitioner);
            patient.ManagingOrganization = (ResourceReference)FhirUtils.OrganisationReference(organization);

            return patient;
        }

        /// <summary>
        /// Bundle is used to provide the single patient medical record.  It requires a
        /// patient resource, can optionally contain an Organization resource (which contains
        /// clinic system info) and multiple condition resources for each a clinical event
        /// </summary>
        private static Bundle ToFhirBundle(Resource patient, Organization organization)
        {
            var bundle = new Bundle("SystmOne patient medical record", FhirSystemTime.Now())
            {
                Id = new Uri("http://galrifen.com/medicalrecord")
            };

            // The patient entry, when there is one, comes first, followed by the organization when
            // one is known.
            if (patient != null) bundle.Entries.Add(FhirUtils.CreateResourceEntry(patient, null));
            if (organization != null) bundle.Entries.Add(FhirUtils.CreateResourceEntry(organization, null));

            return bundle;
        }

        private static Bundle ToFhirBundle(IEnumerable<Hl7.Fhir.Model.Patient> patients)
        {
            var bundle = new Bundle("SystmOne patient matches", FhirSystemTime.Now())
            {
                Id = new Uri("http://galrifen.com/patientmatches")
            };

            // Null patients, produced by records lacking an NHS number, are skipped rather than
            // added as empty entries.
            foreach (var patient in patients.Where(patient => patient != null))
            {
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(patient, null));
            }

            return bundle;
        }

        /// <summary>
        /// Partner bundle to above, this is the bundle that 
        /// contains the events
        /// </summary>
        private static Bundle ToFhirBundle(XElement element, ClinicalSystemSession session)
        {
            var practitioners = new HashSet<string>();
            var organization = session?.ThisOrganisationAsFhir as Organization;
            var patient = ToPatientResource(element, organization, practitioners);
            var bundle = ToFhirBundle(patient, organization);
            // Without an NHS number there is no patient id for the events to reference, so none
            // are added.
            if (patient == null) return bundle;
            // The same practitioner set is handed to the event entries before `AddPractitioners`
            // reads it. Calling `AddPractitioners` earlier would miss names gathered here.
            var entries = new FhirEntries1(element.Descendants("Event"), patient.Id, practitioners);

            entries.AddToList(bundle.Entries);
            AddPractitioners(bundle, session, practitioners);

            return bundle;
        }

        private static List<Identifier> ToNhsIdentifiers(string nhsNumber) => (string.IsNullOrEmpty(nhsNumber)) ?
                    null : new List<Identifier>()
                    {
                        FhirUtils.CreateIdentifier("http://www.datadictionary.nhs.uk/data_dictionary/attributes/n/nhs/nhs_number_de.asp", nhsNumber, "NHS")
                    };

        private static List<HumanName> ToHumanName(XElement element)
        {
            // Joins first and middle names and trims the result. For example, "Anne" and "Marie"
            // give "Anne Marie", while "Anne" with no middle name gives "Anne" with no trailing
            // space.
            var given = $"{element.Content("FirstName")} {element.Content("MiddleNames")}".Trim();

            return new List<HumanName>()
            {
                FhirUtils.CreateHumanName(element.Content("Title"), given, element.Content("Surname"))
            };
        }

        private static CodeableConcept ToFhirGender(string gender) => new CodeableConcept()
        {
            Coding = new List<Coding>() { FhirUtils.CreateGender(gender) }
        };

        private static List<Address> ToFhirAddress(XElement element)
        {
            if (element == null) return null;

            // House number and road form one line. For example, "12" and "High Street" give "12
            // High Street". Trimming removes the leading space when the number is missing.
            var line = $"{element.Content("HouseNumber")} {element.Content("Road")}".Trim();

            return new List<Address>()
            {
                FhirUtils.CreateAddress(element.Content("HouseName"), line, element.Content("Locality"), element.Content("Town"), element.Content("County"), element.Content("Postcode"), Address.AddressUse.Home)
            };
        }

        /// <summary>
        /// An empty user name gives no care-provider list instead of a reference with an empty
        /// name.
        /// </summary>
        private static List<ResourceReference> CreateCareProviderList(string userName) =>
            (string.IsNullOrEmpty(userName)) ? null : new List<ResourceReference>()
            {
                FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Practitioner, userName, null)
            };

        #endregion

        #region Appointment

        private static void AddPractitioners(Bundle bundle, ClinicalSystemSession session,
            IEnumerable<string> practitioners)
        {
            // Any null argument makes this a no-op, which lets callers pass a null session freely.
            if (bundle == null || session == null || practitioners == null) return;

            // Each collected user name is looked up in the session. Names with no matching user
            // are skipped silently.
            foreach (var practitionerUser in from practitioner in practitioners
                                             let user = session.GetPractitioner(practitioner, true)
                                             where user != null
                                             select user)
            {
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(practitionerUser.ToPractitioner(), null));
            }
        }

        private static ValueSet ToValueSet(IEnumerable<string> slotTypes) =>
            new ValueSet
            {
                Identifier = "slotType",
                Name = "Appointment slot types",
                Description = "SystmOne appointment slot types",
                Status = ValueSet.ValueSetStatus.Active,
                Define = new ValueSet.ValueSetDefineComponent()
                {
                    System = new Uri("http://galrifen.com/systmone/slottype"),
                    Concept = (from slotType in slotTypes
                               where !string.IsNullOrEmpty(slotType)
                               select new ValueSet.ValueSetDefineConceptComponent()
                               {
                                   Code = FileUtils.UrlSafeBase64Encode(slotType),
                                   Display = slotType
                               }
                              ).ToList()
                }
            };

        private static Bundle ToFhirBundle(string slotXml, string diaryXml, string requestedClinicType)
        {
            var bundle = new Bundle("Slot search result on SystmOne api", FhirSystemTime.Now());
            // Free slots are read first into a list, so the booked slots can be appended to it.
            var emptySlots = SlotInfo.GetEmptySlotsFromXml(slotXml, SlotInfo1.FromXml);
            var booked = AppointmentInfo.GetAppointmentsFromXml(diaryXml, requestedClinicType, AppointmentInfo1.FromXml);

            // Booked appointments are turned into slots, so the result shows both free and
            // occupied time. The sort below interleaves the two kinds by start time.
            emptySlots.AddRange(booked.Select(a => a.AsSlot));

            foreach (var slot in emptySlots.OrderBy(s => s.StartDateTime))
            {
                // The slot id also becomes the bundle entry id.
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(CreateSlot(slot as SlotInfo1), slot.SlotId));
            }

            return bundle;
        }

        /// <summary>
        /// The schedule reference is named by clinic code, with the slot description as its
        /// display. The start and end are given in UTC.
        /// </summary>
        private static Slot CreateSlot(SlotInfo1 slotInfo) => new Slot()
        {
            Identifier = FhirUtils.CreateIdentifierList("http://galrifen.com/systmone/slotid", slotInfo.SlotId),
            Type = slotInfo.SlotTypeAsCodeableConcept(),
            Schedule = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Schedule, slotInfo.ClinicCode, slotInfo.SlotDescription),
            FreeBusyType = FhirFreeBusyType(slotInfo.State),
            Start = new Instant(slotInfo.UtcStartTime),
            End = new Instant(slotInfo.UtcEndTime)
        };

        private static Bundle ToFhirBundle(IEnumerable<string> clinicTypeList)
        {
            var bundle = new Bundle("Schedule search result on SystmOne api", FhirSystemTime.Now());

            foreach (var clinicType in clinicTypeList)
            {
                // Empty clinic types are skipped. The URL-safe base64 of the name serves as both
                // the schedule identifier and the entry id, while `Actor.Display` keeps the
                // readable name.
                if (!string.IsNullOrEmpty(clinicType))
                {
                    var encodedClinicType = FileUtils.UrlSafeBase64Encode(clinicType);
                    var clinicSchedule = new Schedule()
                    {
                        Identifier = new List<Identifier>()
                        {
                            new Identifier()
                            {
                                System = new Uri("http://galrifen.com/systmone/clinictype"),
                                Value = encodedClinicType
                            }
                        },
                        Actor = new ResourceReference() { Display = clinicType }
                    };

                    bundle.Entries.Add(FhirUtils.CreateResourceEntry(clinicSchedule, encodedClinicType));
                }
            }

            return bundle;
        }

        private static Bundle ToFhirBundle(string diaryXml, string requestedClinicType)
        {
            var bundle = new Bundle("Appointment search result on SystmOne api", FhirSystemTime.Now());
            // The same diary reader is used as in the slot search, filtered by the requested
            // clinic type.
            var appointmentsToBook = AppointmentInfo.GetAppointmentsFromXml(diaryXml, requestedClinicType, AppointmentInfo1.FromXml);

            foreach (var apptInfo in appointmentsToBook)
            {
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(CreateAppointment(apptInfo as AppointmentInfo1), apptInfo.Id));
            }

            return bundle;
        }

        private static AdditionalFhirResources.Appointment CreateAppointment(AppointmentInfo1 apptInfo)
        {
            var appointment = new AdditionalFhirResources.Appointment()
            {
                Identifier = FhirUtils.CreateIdentifierList("http://galrifen.com/systmone/appointmentid", apptInfo.Id),
                Type = apptInfo.SlotTypeAsCodeableConcept,
                Reason = FhirUtils.CreateCodeableConcept(apptInfo.Reason),
                Status = apptInfo.FhirAppointmentStatus,
                Start = apptInfo.UtcStartTime,
                End = apptInfo.UtcEndTime,
                Slot = apptInfo.SlotReferenceList,
                Comment = apptInfo.Comments,
                Participant = apptInfo.Participant
            };

            // Extensions are added after the core fields are set, onto the finished appointment
            // object.
            apptInfo.AddExtensionsToResource(appointment);

            return appointment;
        }

        private static Slot.SlotFreeBusyType FhirFreeBusyType(SlotInfo.SlotState state)
        {
            switch (state)
            {
                // Only the `Free` state maps to `Free`; every other state, including any added
                // later, is reported as `Busy`.
                case SlotInfo.SlotState.Free: return Slot.SlotFreeBusyType.Free;
                default: return Slot.SlotFreeBusyType.Busy;
            }
        }
        #endregion
    }
}
