using Common;
using ClinicalCodeMapping;
using Hl7.Fhir.Model;
using System.Reflection;
using AdditionalFhirResources;
using System.Collections.Specialized;
using System;

namespace TppAdapter
{
    public partial class TppSystmOneAdapter : IClinicalSystemAdapter, IAppointmentAdapter, IClinicalSystemAdapter2, IAppointmentAdapter2
    {
        private readonly SystmOneMessaging _systmOne;
        private TppSession _session;

        public ITppConverter Converter { get; set; }

        private readonly IClinicalSystemMetadata _metadata = new ClinicalSystemMetadata { ClinicalSystemName = "TPP SystmOne" };
        private readonly ConnectionSettings _connectionSettings;

        public TppSystmOneAdapter(string connectionString) : this(connectionString, null)
        {
        }

        public TppSystmOneAdapter(string connectionString, ITpp tpp)
        {
            // Parses the connection string into key=value pairs; a malformed string throws an
            // ArgumentException here.
            var connectionStringBuilder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
            _connectionSettings = new ConnectionSettings(connectionStringBuilder, ConnectionChanged, ResetConverter, SystemType.TPP);
            Converter = TppConverter.Create(_connectionSettings);
            _systmOne = new SystmOneMessaging(_connectionSettings, tpp);

            // Create and configure the ApiAccessLogger
            ApiAccessLogger.Configure(_connectionSettings);

            Map.InitializeCodeMapping(TppEvents.ConceptMaps, _connectionSettings);

            // Register the MireToModelResources
            MireToModel.RegisterAdditionalTypesWithFhirSerializer();

            // Tell everyone who is using this Adapter
            Utils.AsCinicalSystemProfile(System.Reflection.Assembly.GetExecutingAssembly().GetName(),"Tpp");
        }

        public event LoginDetails RequestLoginDetails;

        /// <summary>
        /// Clearing the session makes the next Connect fetch the organisation metadata again.
        /// Because the session is already null here, ResetConverter skips the organisation refresh.
        /// </summary>
        private void ConnectionChanged()
        {
            _session = null;
            _systmOne.Reset(_connectionSettings);
            ResetConverter();
        }

        /// <summary>
        /// Also used as a settings callback: when a session exists, its cached FHIR organisation is
        /// rebuilt so it matches the new converter.
        /// </summary>
        private void ResetConverter()
        {
            Converter = TppConverter.Create(_connectionSettings);
            if (_session != null)
            {
                _session.ThisOrganisationAsFhir = Converter.ToOrganization(_session.ThisOrganisation);
            }
        }

        public string Metadata => Converter.FromMetadata(_metadata);

        /// <summary>
        /// Every read sends a current-activity request, so the current patient is never cached.
        /// </summary>
        public string CurrentSession
        {
            get
            {
                Connect();
                SetCurrentPatient();

                return Converter.FromSession(_session);
            }
        }

        /// <summary>
        /// Lazy: the organisation metadata request is sent only when there is no session, which
        /// lasts until ConnectionChanged clears it.
        /// </summary>
        private void Connect()
        {
            if (_session != null)
            {
                return;
            }

            var soapMessage = _systmOne.SendRequest(SystmOneRequestFactory.GetOrganisationMetaData);
            _session = new TppSession(soapMessage);
            _session.ThisOrganisationAsFhir = Converter.ToOrganization(_session.ThisOrganisation);
        }

        private void SetCurrentPatient()
        {
            var soapMessage = _systmOne.SendRequest(SystmOneRequestFactory.GetCurrentActivity);
            _session.SetCurrentPatient(soapMessage);
        }

        private bool IsCurrentPatient(string patientId)
        {
            SetCurrentPatient();

            return _session.CurrentPatientId == patientId;
        }

        public string FindPatientByIdentifier(string identifier)
        {
            Connect();
            try
            {
                var requestFactory = SystmOneRequestFactory.GetPatientRecord(identifier, true);
                var soapMessage = _systmOne.SendRequest(requestFactory);
                return Converter.PatientRecordListToFhir(soapMessage, _session.ThisOrganisationAsFhir);
            }
            catch (System.InvalidOperationException e)
            {
                // Only this not-found message becomes an empty result; any other
                // InvalidOperationException is rethrown unchanged. The check matches the start of
                // the message text exactly.
                if (e.Message.StartsWith("No Patient found for NHSNumber"))
                {
                    return Converter.PatientRecordListToFhir(null, null);
                }

                throw;
            }
        }

        public string FindPatientByName(string surname, string forenames)
        {
            var soapMessage = _systmOne.SendRequest(SystmOneRequestFactory.PatientSearchByName(surname, forenames));
            return Converter.PatientSearchToFhir(soapMessage);
        }

        public string GetPatientDemographics(string patientId)
        {
            Connect();

            var soapMessage = _systmOne.SendRequest(SystmOneRequestFactory.GetPatientRecord(patientId, true));
            var demographics = Converter.PatientDemographicsToFhir(soapMessage, _session);
            return demographics;
        }

        public string GetPatientRecord(string patientId)
        {
            // A null or empty id is rejected before any connection or request is made.
            if (string.IsNullOrEmpty(patientId))
            {
                throw new System.ArgumentException("A patient identifier was not provided to GetPatientRecord");
            }

            Connect();

            var soapMessage = _systmOne.SendRequest(SystmOneRequestFactory.GetPatientRecord(patientId, false));

            return Converter.PatientRecordToFhir(soapMessage, _session);
        }

        public void AddToPatientRecord(string patientId, string data, string operation = null)
        {
            Connect();

            // The "$astext" operation, in any letter case, is handled as "$asPDF" before the data
            // is converted to events.
            if (operation != null && operation.ToLowerInvariant() == "$astext")
            {
                operation = "$asPDF";
            }

            // Sends its own request to read the current activity, so the flag reflects the record
            // open now; it must follow Connect because it writes to the session.
            var isCurrentPatient = IsCurrentPatient(patientId);

            var tppEvents = Converter.FhirToTppEvents(data, operation);

            _systmOne.SendRequest(SystmOneRequestFactory.UpdatePatientRecord(patientId, isCurrentPatient, tppEvents));

            // Runs only after the update request has returned, so the attachment files listed in
            // the events stay on disk while the request is built and sent.
            FileUtils.DeleteFiles(TppUtils.ListAttachmentFiles(tppEvents));
        }

        public string GetOrganisation(string identifier)
        {
            Connect();

            // Only the connected organisation can be read; the identifier must match exactly,
            // letter case included.
            if (identifier != _session.OrganisationId)
            {
                throw new System.ArgumentException("The provided identifier does not match the current organisation");
            }

            return Converter.FromOrganisation(_session.ThisOrganisation);
        }

        public string GetUser(string identifier)
        {
            Connect();
            return Converter.FromUser(_session.GetPractitioner(identifier, false));
        }

        public string GetLocation(string identifier)
        {
            Connect();
            return Converter.FromLocation(_session.GetLocation(identifier));
        }

        public string GetValueSet(string identifier)
        {
            Connect();
            // "slotType" is the only value set served; any other identifier, including null or
            // empty, gives an empty string rather than an error.
            if (string.IsNullOrEmpty(identifier) || (identifier != "slotType"))
            {
                return string.Empty;
            }

            return Converter.SlotTypesToFhir(_session.SlotTypeList);
        }

        public string GetSchedule(string date)
        {
            Connect();
            return Converter.ClinicTypesToFhir(_session.ClinicTypeList);
        }

        public string GetSlot(string availabilityId, string date)
        {
            Connect();

            // The availability id is the clinic id in URL-safe base64; GetAppointment decodes it
            // the same way.
            var clinicId = FileUtils.UrlSafeBase64Decode(availabilityId);
            // Two requests per call: the slots for this clinic, then the whole diary for the day,
            // which is not filtered by clinic.
            var slots = _systmOne.SendRequest(SystmOneRequestFactory.GetAppointmentSlots(date.FhirDateToDate(), clinicId));
            var diary = _systmOne.SendRequest(SystmOneRequestFactory.GetDiary(date.FhirDateToDate()));

            return Converter.SlotsToFhir(slots, diary, clinicId);
        }

        public string GetAppointment(string availabilityId, string date)
        {
            Connect();

            var clinicId = FileUtils.UrlSafeBase64Decode(availabilityId);
            var diary = _systmOne.SendRequest(SystmOneRequestFactory.GetDiary(date.FhirDateToDate()));

            return Converter.AppointmentsToFhir(diary, clinicId);
        }

        public void PostAppointment(string data)
        {
            DoPostAppointment(data);
        }

        /// <summary>
        /// Blank data returns null without sending a request. Any conversion failure becomes an
        /// ArgumentException with the original as its inner exception. A missing attender is
        /// rejected before cancelling or booking.
        /// </summary>
        private AppointmentData DoPostAppointment(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return null;
            }

            AppointmentData appointment;
            try
            {
                appointment = Converter.FhirAppointment(data);
            }
            catch (System.Exception e)
            {
                throw new System.ArgumentException("The provided appointment record parameter is not valid", e);
            }

            if (string.IsNullOrEmpty(appointment.PatientId))
            {
                throw new System.ArgumentException("The provided appointment record parameter did not contain an attender");
            }

            if (appointment.IsCancelled)
            {
                CancelAppointment(appointment);
            }
            else
            {
                MakeNewAppointment(appointment);
            }

            return appointment;
        }

        private void MakeNewAppointment(AppointmentData appointment)
        {
            Connect();

            var isCurrentPatient = IsCurrentPatient(appointment.PatientId);

            var tppEvents = Converter.TppAppointment(appointment);

            var reply = _systmOne.SendRequest(SystmOneRequestFactory.MakeAppointment(appointment.PatientId, isCurrentPatient, tppEvents));

            // The header overload of PostAppointment reads Id and Fhir from the appointment after
            // this call.
            Converter.UpdateAppointment(appointment, reply);
        }

        private void CancelAppointment(AppointmentData appointment)
        {
            Connect();

            _systmOne.SendRequest(SystmOneRequestFactory.CancelAppointment(appointment.PatientId, appointment.Id, appointment.Reason));
        }

        /// <summary>
        /// Each overload below runs the header check before it delegates, so the check comes before
        /// any request to the clinical system.
        /// </summary>
        public string GetSchedule(string date, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetSchedule(date);
        }

        public string GetSlot(string availabilityId, string date, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetSlot(availabilityId, date);
        }

        public string GetAppointment(string availabilityId, string date, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetAppointment(availabilityId, date);
        }

        public string PostAppointment(string data, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);

            var appointment = DoPostAppointment(data);

            // Returns no body for blank input, a cancellation, an appointment with no FHIR
            // resource or null headers.
            if (appointment == null || appointment.IsCancelled || appointment.Fhir == null || headers == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(appointment.Id))
            {
                // Always points at history version 0, e.g. Id "123" gives
                // "/Appointment/123/_history/0".
                headers.Add("Location", $"/Appointment/{appointment.Id}/_history/0");
            }

            return Converter.SerializeResource(appointment.Fhir);
        }

        public void PostSlot(string data, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            PostSlot(data);
        }

        public string GetMetadata(NameValueCollection headers)
        {
            return Metadata;
        }

        public string GetCurrentSession(NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return CurrentSession;
        }

        public string FindPatientByIdentifier(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByIdentifier(identifier);
        }

        public string FindPatientByBirthDate(string birthdate, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByBirthDate(birthdate);
        }

        public string FindPatientByName(string surname, string forenames, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByName(surname, forenames);
        }

        public string GetPatientDemographics(string patientId, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetPatientDemographics(patientId);
        }

        public string GetPatientRecord(string patientId, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetPatientRecord(patientId);
        }

        public string GetAttachment(string binaryId, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetAttachment(binaryId);
        }

        public void AddToPatientRecord(string patientId, string data, string operation, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            AddToPatientRecord(patientId, data, operation);
        }

        public string GetOrganisation(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetOrganisation(identifier);
        }

        public string GetUser(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetUser(identifier);
        }

        public string GetLocation(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetLocation(identifier);
        }

        public string GetValueSet(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetValueSet(identifier);
        }
    }
}
