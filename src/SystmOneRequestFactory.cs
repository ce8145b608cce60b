/*
 * Builds request templates. Each public member passes a function name and a parameter fragment to
 * BasicRequest, which wraps them in a ClientIntegrationRequest envelope. The @ placeholders are
 * left for SystmOneMessaging.BuildRequest to fill at send time. Only a full patient record request
 * is flagged for throttling. Identifiers, names, reasons and clinic types are XML-escaped as they
 * are inserted, while event and appointment XML goes in verbatim.
 */
using System;
using Common;

namespace TppAdapter
{
    /// <summary>
    /// Factory methods to create basic SystmOne API requests.
    /// </summary>
    public class SystmOneRequestFactory
    {
        /// <summary>
        /// Each of these is a property getter, so every read builds a new request object.
        /// </summary>
        public static SystmOneRequest GetFunctions => BasicRequest("GetFunctions");

        public static SystmOneRequest GetOrganisationMetaData => BasicRequest("GetOrganisationMetaData");

        public static SystmOneRequest GetCurrentActivity => BasicRequest("GetCurrentActivity");
        
        /// <summary>
        /// Throttle is the inverse of demographicsOnly, so only the full-record fetch is throttled.
        /// </summary>
        public static SystmOneRequest GetPatientRecord(string identifier, bool demographicsOnly) =>
            BasicRequest("GetPatientRecord", GetPatientRecordParameters(identifier, demographicsOnly), !demographicsOnly);

        public static SystmOneRequest GetDocument(string identifier, string documentId) =>
            BasicRequest("GetDocument", $"<Identity><NhsNumber>{identifier?.XmlEscape()}</NhsNumber></Identity><DocumentUID>{documentId?.XmlEscape()}</DocumentUID>");

        public static SystmOneRequest UpdatePatientRecord(string identifier, bool isCurrentPatient, string eventXml) =>
            BasicRequest("UpdatePatientRecord", UpdatePatientRecordParameters(identifier, isCurrentPatient, eventXml, false));

        /// <summary>
        /// Appointments are booked with the UpdatePatientRecord function, but the XML is wrapped in
        /// a NonClinical element instead of Clinical.
        /// </summary>
        public static SystmOneRequest MakeAppointment(string identifier, bool isCurrentPatient, string appointmentXml) =>
            BasicRequest("UpdatePatientRecord", UpdatePatientRecordParameters(identifier, isCurrentPatient, appointmentXml, true));

        /// <summary>
        /// Cancellation is sent as a DeletePatientRecord call that names the appointment by its
        /// UID.
        /// </summary>
        public static SystmOneRequest CancelAppointment(string identifier, string appointmentId, string reason) =>
            BasicRequest("DeletePatientRecord", DeleteAppointmentParameters(identifier, appointmentId, reason));

        public static SystmOneRequest GetAppointmentSlots(DateTime date, string clinicType = null) =>
            BasicRequest("GetAppointmentSlots", GetAppointmentSlotParameters(date, clinicType));
            
        private static string GetAppointmentSlotParameters(DateTime date, string clinicType)
        {
            // DateTime.MinValue means "today". Any time of day on the given date is turned into a
            // window from that midnight to the next one.
            if (date == DateTime.MinValue)
                date = DateTime.Now;

            var minDateTime = date.Date;
            var maxDateTime = minDateTime.Date.AddDays(1);
            // A null element is rendered as nothing by the interpolation below, so no ClinicType
            // filter is sent.
            var clinicTypeElement = string.IsNullOrEmpty(clinicType) ? null : $"<ClinicType>{clinicType.XmlEscape()}</ClinicType>";

            // The time part is fixed text in the format, so the window always covers whole days.
            return
                $"<MinDateTime>{minDateTime:yyyy-MM-ddT00:00:00}</MinDateTime>" +
                $"<MaxDateTime>{maxDateTime:yyyy-MM-ddT00:00:00}</MaxDateTime>{clinicTypeElement}";
        }

        public static SystmOneRequest GetDiary(DateTime date) =>
            BasicRequest("GetDiary", GetDiaryParameters(date));
            
        private static string GetDiaryParameters(DateTime date)
        {
            if (date == DateTime.MinValue)
                date = DateTime.Now;

            var minDateTime = date.Date;
            var maxDateTime = minDateTime.Date.AddDays(1);

            return
                $"<MinDateTime>{minDateTime:yyyy-MM-ddT00:00:00}</MinDateTime>" +
                $"<MaxDateTime>{maxDateTime:yyyy-MM-ddT00:00:00}</MaxDateTime>" +
                "<Appointments></Appointments>"; // Forces returning both clinical and non-clinical records.
        }

        private static string DeleteAppointmentParameters(string identifier, string appointmentId, string reason)
        {
            // The NhsNumber and AppointmentUID values are escaped only when non-null; the reason
            // is escaped unconditionally.
            return
                $"<Identity><NhsNumber>{identifier?.XmlEscape()}</NhsNumber></Identity>" +
                $"<Reason>{reason.XmlEscape()}</Reason>" +
                $"<AppointmentUID>{appointmentId?.XmlEscape()}</AppointmentUID>";
        }

        private static string UpdatePatientRecordParameters(string identifier, bool isCurrentPatient, string eventXml, bool isNonClinical)
        {
            var kindOfEvent = isNonClinical ? "NonClinical" : "Clinical";
            // LeaveRecordOpen is added only for the current patient; otherwise the null renders as
            // nothing.
            var leaveOpen = isCurrentPatient ? "<LeaveRecordOpen></LeaveRecordOpen>" : null;

            return
                $"<Identity><NhsNumber>{identifier?.XmlEscape()}</NhsNumber></Identity>" +
                $"{leaveOpen}" +
                $"<{kindOfEvent}>{eventXml}</{kindOfEvent}>";
        }

        private static string GetPatientRecordParameters(string identifier, bool demographicsOnly)
        {
            var identityParameters = $"<Identity><NhsNumber>{identifier?.XmlEscape()}</NhsNumber></Identity>";

            if (!demographicsOnly)
                return identityParameters; // Get all records.

            // The empty Demographics filter limits the reply to demographic data.
            return $"{identityParameters}<Filter><Demographics></Demographics></Filter>";
        }

        public static SystmOneRequest PatientSearchByName(string surname, string forename) =>
            BasicRequest("PatientSearch", PatientSearchParams(surname, forename));

        private static string PatientSearchParams(string surname, string forename)
        {
            var forenameElement = $"<FirstName>{forename.XmlEscape()}</FirstName>";
            var surnameElement = $"<Surname>{surname.XmlEscape()}</Surname>";

            // Only the forename and surname carry values; the other search fields are sent as
            // empty elements.
            return "<DateOfBirth></DateOfBirth><PostCode></PostCode>" + forenameElement + surnameElement + "<Telephone></Telephone><Gender></Gender>";
        }

        private static SystmOneRequest BasicRequest(string functionName, string parameters = null, bool throttle = false)
        {
            // functionName and parameters are inserted without escaping. The @ tokens must match
            // exactly the names that SystmOneMessaging.BuildRequest replaces.
            var header =
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + // TPP need this or we fail validation on the ClientIntegrationRequest.xsd
                    "<ClientIntegrationRequest>" +
                        "<APIKey>@APIKey</APIKey>" +
                        "<DeviceID>@DeviceID</DeviceID>" +
                        "<DeviceVersion>@DeviceVersion</DeviceVersion>" +
                        "<RequestUID>@RequestUID</RequestUID>" +
                       $"<Function>{functionName}</Function><FunctionVersion>1.0</FunctionVersion>" +
                        "@OutputScheme" +                       // Present for some requests and not for others.
                       $"<FunctionParameters>{parameters}</FunctionParameters>" +
                    "</ClientIntegrationRequest>";

            return new SystmOneRequest
            {
                Throttle = throttle,
                FunctionName = functionName,
                Template = header
            };
        }
    }
}
