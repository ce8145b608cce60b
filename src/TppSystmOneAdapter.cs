/*
 * Serves each interface call by building a request with the request factory, sending it through
 * the messaging object, and handing the returned XML to the converter, which produces the FHIR
 * text returned to the caller. Connect fetches a session with the organisation, user and lookup
 * lists on first use and caches it until the connection settings change; ConnectionChanged then
 * drops it and rebuilds the converter. Before writing to a record or booking an appointment, the
 * adapter asks the clinical system for the current activity to learn whether the target patient is
 * the one open there. Each overload that takes headers checks them against the connection settings
 * and then calls the matching plain method.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;

using AdditionalFhirResources;

using ClinicalCodeMapping;

using Common;

namespace TppAdapter
{
    public class TppSystmOneAdapter : IClinicalSystemAdapter, IAppointmentAdapter, IClinicalSystemAdapter2, IAppointmentAdapter2
    {
        public event LoginDetails RequestLoginDetails;

        /// <summary>
        /// Kept for the adapter's whole lifetime; when the settings change, ConnectionChanged
        /// passes it the new settings through Reset instead of replacing it.
        /// </summary>
        private readonly SystmOneMessaging _systmOne;

        /// <summary>
        /// Null until Connect runs, and null again after ConnectionChanged. ResetConverter guards
        /// against that null, and every other method that reads the session calls Connect first.
        /// </summary>
        private TppSession _session;

        private readonly IClinicalSystemMetadata _metadata;

        private readonly ConnectionSettings _connectionSettings;

        /// <summary>
        /// ResetConverter replaces this whenever the settings change, so a reference held elsewhere
        /// can go stale.
        /// </summary>
        public ITppConverter Converter { get; set; }

        public TppSystmOneAdapter(string connectionString) : this(connectionString, null)
        {
        }

        /// <summary>
        /// Order matters: the converter, the messaging object, the logger and the code mapping are
        /// all built from _connectionSettings, so the settings object must exist first. The
        /// settings also receive ConnectionChanged and ResetConverter as callbacks.
        /// </summary>
        public TppSystmOneAdapter(string connectionString, ITpp tpp)
        {
            _metadata = new ClinicalSystemMetadata { ClinicalSystemName = "TPP SystmOne" };

            // Parses the key=value pairs of the connection string so the settings object can read
            // its entries by name.
            var connectionStringBuilder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };

            _connectionSettings = new ConnectionSettings(connectionStringBuilder, ConnectionChanged, ResetConverter, SystemType.Tpp);

            Converter = TppConverter.Create(_connectionSettings);

            _systmOne = new SystmOneMessaging(_connectionSettings, tpp);

            ApiAccessLogger.Configure(_connectionSettings);
            // Gives code mapping the two concept map names listed in TppUtils.ConceptMaps.
            Map.InitializeCodeMapping(TppUtils.ConceptMaps, _connectionSettings);
            MireToModel.RegisterAdditionalTypesWithFhirSerializer();
            Utils.AsCinicalSystemProfile(Assembly.GetExecutingAssembly().GetName(), "Tpp");
        }

        /// <summary>
        /// Settings callback. Dropping the session makes the next call run Connect again and
        /// re-read the organisation metadata. The messaging object is reset before the converter is
        /// rebuilt.
        /// </summary>
        private void ConnectionChanged()
        {
            _session = null;
            _systmOne.Reset(_connectionSettings);
            ResetConverter();
        }

        /// <summary>
        /// Also registered as a callback on its own. When a session exists, its FHIR organisation
        /// is rebuilt with the new converter, so the cached resource matches that converter's
        /// output.
        /// </summary>
        private void ResetConverter()
        {
            Converter = TppConverter.Create(_connectionSettings);
            if (_session != null)
                _session.ThisOrganisationAsFhir = Converter.ToOrganization(_session.ThisOrganisation);
        }

        public string Metadata
        {
            get
            {
                // Does not call Connect, so metadata can be returned with no session and no
                // request.
                return Converter.FromMetadata(_metadata);
            }
        }

        public string CurrentSession
        {
            get
            {
                // The current patient is requested on every read, while the organisation data
                // comes from the cached session.
                Connect();
                SetCurrentPatient();
                return Converter.FromSession(_session);
            }
        }

        /// <summary>
        /// Only the first call after construction or after ConnectionChanged sends the organisation
        /// metadata request; later calls return at once.
        /// </summary>
        private void Connect()
        {
            if (_session != null)
                return;

            // Get the TPP user ID and organisation GUID
            string xmlString = _systmOne.SendRequest(SystmOneRequestFactory.GetOrganisationMetaData);
            _session = new TppSession(xmlString);
            // Converted once per session and reused by FindPatientByIdentifier for each search.
            _session.ThisOrganisationAsFhir = Converter.ToOrganization(_session.ThisOrganisation);
        }

        /// <summary>
        /// Needs a session to exist. Each call sends a request and overwrites the session's current
        /// patient.
        /// </summary>
        private void SetCurrentPatient()
        {
            // Find the current patient
            string xmlString = _systmOne.SendRequest(SystmOneRequestFactory.GetCurrentActivity);
            _session.SetCurrentPatient(xmlString);
        }

        /// <summary>
        /// Costs one request on every call. The comparison is an exact, case-sensitive string match
        /// against the id the session reports.
        /// </summary>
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
                // Passes true as the second factory argument, as GetPatientDemographics does;
                // GetPatientRecord passes false.
                string xmlString = _systmOne.SendRequest(SystmOneRequestFactory.GetPatientRecord(identifier, true));
                return Converter.PatientRecordListToFhir(xmlString, _session.ThisOrganisationAsFhir);
            }
            catch (InvalidOperationException e)
            {
                // A missing patient arrives as an InvalidOperationException whose message starts
                // with this text. That case returns the converter's result for null inputs, and
                // any other failure is rethrown unchanged.
                if (e.Message.StartsWith("No Patient found for NHSNumber"))
                    return Converter.PatientRecordListToFhir(null, null);
                throw;
            }
        }

        public string FindPatientByBirthDate(string birthdate)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Does not call Connect; the conversion is given no session data.
        /// </summary>
        public string FindPatientByName(string surname, string forenames)
        {
            string xmlString = _systmOne.SendRequest(SystmOneRequestFactory.PatientSearchByName(surname, forenames));
            return Converter.PatientSearchToFhir(xmlString);
        }

        public string GetPatientDemographics(string patientId)
        {
            Connect();
            string xmlString = _systmOne.SendRequest(SystmOneRequestFactory.GetPatientRecord(patientId, true));

            return Converter.PatientDemographicsToFhir(xmlString, _session);
        }

        public string GetPatientRecord(string patientId)
        {
            // Null or empty ids are rejected before any request is sent; other methods pass ids to
            // the request factory as given.
            if (string.IsNullOrEmpty(patientId))
                throw new ArgumentException("A patient identifier was not provided to GetPatientRecord");

            Connect();
            string xmlString = _systmOne.SendRequest(SystmOneRequestFactory.GetPatientRecord(patientId, false));

            return Converter.PatientRecordToFhir(xmlString, _session);
        }

        public string GetAttachment(string binaryId)
        {
            Connect();

            // The combined id is split into a patient part at index 0 and a document part at index
            // 1. An empty patient part throws before any request is sent.
            string[] split = Utils.DecodePatientAndId(binaryId, true);
            if (string.IsNullOrEmpty(split[0]))
                throw new ArgumentException("Patient ID not provided");
            var xml = _systmOne.SendRequest(SystmOneRequestFactory.GetDocument(split[0], split[1]));
            var content = xml.Root().Content("DocumentFile");

            byte[] bytes = FileUtils.ConvertFileToBinary(content);
            // The DocumentFile content is converted to bytes and returned base64-encoded under the
            // caller's original combined id.
            return Utils.BinaryJson(binaryId, Convert.ToBase64String(bytes), "application/binary");
        }

        public void AddToPatientRecord(string patientId, string data, string operation = null)
        {
            Connect();
            // An operation of $astext in any letter case is sent as $asPDF; null and other
            // operation names pass through unchanged.
            if ((operation != null) && (operation.ToLowerInvariant() == "$astext"))
                operation = "$asPDF";
            // The result is passed to the update request along with the converted events.
            bool isCurrentPatient = IsCurrentPatient(patientId);
            string tppEvents = Converter.FhirToTppEvents(data, operation);
            _systmOne.SendRequest(SystmOneRequestFactory.UpdatePatientRecord(patientId, isCurrentPatient, tppEvents));

            // Although cleanup is done at the end of every message, an exception can be thrown here if one of the attached
            // documents is sent in the wrong format so we want to make sure documents are removed straight away to avoid
            // sending them again by mistake.
            FileUtils.DeleteFiles(tppEvents.ListAttachmentFiles());
        }


        public string GetOrganisation(string identifier)
        {
            Connect();
            // Only the session's own organisation can be fetched; any other identifier throws
            // before conversion.
            if (identifier != _session.OrganisationId)
                throw new ArgumentException("The provided identifier does not match the current organisation");
            return Converter.FromOrganisation(_session.ThisOrganisation);
        }

        public string GetUser(string identifier)
        {
            Connect();
            return Converter.FromUser(_session.GetPractitioner(identifier, updateSiteList: false));
        }

        public string GetLocation(string identifier)
        {
            Connect();
            return Converter.FromLocation(_session.GetLocation(identifier));
        }

        public string GetValueSet(string identifier)
        {
            Connect();
            // Only the id slotType is recognised; any other value, empty or null, yields an empty
            // string rather than an error.
            if (!string.IsNullOrEmpty(identifier) && identifier == "slotType")
                return Converter.SlotTypesToFhir(_session.SlotTypeList);
            return string.Empty;
        }

        public string GetSchedule(string date)
        {
            Connect();
            // Built from the session's clinic type list, so no request is sent beyond Connect.
            return Converter.ClinicTypesToFhir(_session.ClinicTypeList);
        }

        public string GetSlot(string availabilityId, string date)
        {
            Connect();
            // The availability id arrives URL-safe base64 encoded and is decoded to the clinical
            // system's own id before use.
            string originalId = FileUtils.UrlSafeBase64Decode(availabilityId);

            // Two requests are sent for the same day, one for the slots of that clinic and one for
            // the diary; the converter combines both with the decoded id.
            string xmlString = _systmOne.SendRequest(
                SystmOneRequestFactory.GetAppointmentSlots(date.FhirDateToDate(), originalId));
            string diaryXmlString = _systmOne.SendRequest(
                SystmOneRequestFactory.GetDiary(date.FhirDateToDate()));

            return Converter.SlotsToFhir(xmlString, diaryXmlString, originalId);
        }

        public string GetAppointment(string availabilityId, string date)
        {
            Connect();
            string originalId = FileUtils.UrlSafeBase64Decode(availabilityId);
            // Only the day's diary is requested; the converter receives it together with the
            // decoded id.
            string diaryXmlString = _systmOne.SendRequest(
                SystmOneRequestFactory.GetDiary(date.FhirDateToDate()));

            return Converter.AppointmentsToFhir(diaryXmlString, originalId);
        }

        public void PostAppointment(string data)
        {
            DoPostAppointment(data);
        }

        private AppointmentData DoPostAppointment(string data)
        {
            // Blank input returns null without contacting the clinical system.
            if (string.IsNullOrWhiteSpace(data))
                return null;
            AppointmentData appointment;
            try
            {
                appointment = Converter.FhirAppointment(data);
            }
            catch (Exception e)
            {
                // Any conversion failure is wrapped as ArgumentException, with the original
                // exception kept as the inner exception.
                throw new ArgumentException("The provided appointment record parameter is not valid", e);
            }
            if (string.IsNullOrEmpty(appointment.PatientId))
                throw new ArgumentException("The provided appointment record parameter did not contain an attender");
            // The parsed record's cancelled flag chooses between cancelling and booking; the same
            // object is returned for the header overload to read Id and Fhir.
            if (appointment.IsCancelled)
                CancelAppointment(appointment);
            else
                MakeNewAppointment(appointment);
            return appointment;
        }

        private void MakeNewAppointment(AppointmentData appointment)
        {
            Connect();
            bool isCurrentPatient = IsCurrentPatient(appointment.PatientId);
            string appointmentXml = Converter.TppAppointment(appointment);
            string result = _systmOne.SendRequest(SystmOneRequestFactory.MakeAppointment(appointment.PatientId, isCurrentPatient, appointmentXml));
            // The booking reply is passed back into the same AppointmentData, which the header
            // overload of PostAppointment then reads.
            Converter.UpdateAppointment(appointment, result);
        }

        private void CancelAppointment(AppointmentData appointment)
        {
            Connect();
            // Cancelling sends only the patient id, appointment id and reason; no current-patient
            // check is made.
            _systmOne.SendRequest(SystmOneRequestFactory.CancelAppointment(
                appointment.PatientId, appointment.Id, appointment.Reason));
        }

        public void PostSlot(string data)
        {
            throw new NotSupportedException();
        }

        public string GetSchedule(string date, NameValueCollection headers)
        {
            // The headers are checked first and the plain overload does the work; the overloads
            // below follow the same pattern.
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
            // Returns null for blank input, for a cancellation, when no FHIR resource was
            // produced, or when headers is null.
            if (appointment == null || appointment.IsCancelled || appointment.Fhir == null || headers == null)
                return null;
            if (!string.IsNullOrEmpty(appointment.Id))
                headers.Add("Location", $"/Appointment/{appointment.Id}/_history/0");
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

        public string GetAppointments(string patientId, NameValueCollection headers)
        {
            throw new NotSupportedException();
        }

        public string GetChangedPatients(string lastUpdated, bool demographicsOnly, NameValueCollection headers)
        {
            throw new NotSupportedException();
        }
    }
}
