using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Common;

namespace TppAdapter
{
    /// <summary>
    ///     Represents an appointment slot.
    /// </summary>
    public class SlotInfo
    {
        private const string SlotIdDateFormat = "yyyyMMddHHmm";

        /// <summary>
        /// Character used to join slot id fields; a field containing it would shift the decoded
        /// fields.
        /// </summary>
        private const string SlotIdFieldSeparator = "\u001F";
        // ISO 8859-1 "Information Separator One" which is hopefully unlikely to appear in the fields.

        private int _durationInt;

        // This must stay a string as the original is stored
        // in the SlotId which must remain stable.
        // ToFhirDateTime rounds up the seconds which we don't want here.
        private string _startStr;

        // The start time and duration of the slot.
        private DateTime _startDateTime;

        public SlotInfo()
        {
            State = SlotState.Free;
        }

        /// <summary>
        ///     Decodes the slot Id to fill in the fields.
        /// </summary>
        public SlotInfo(string encodedSlotId, DateTime start, int duration)
        {
            var fields = FileUtils.UrlSafeBase64Decode(encodedSlotId).Split(SlotIdFieldSeparator[0]);

            Site = fields.TryGetElement(0);
            User = fields.TryGetElement(1);
            Clinic = fields.TryGetElement(2);
            SlotType = fields.TryGetElement(3);

            Start = start.ToString("yyyy-MM-ddTHH:mm:ssK");
            _startDateTime = start;
            DurationInt = duration;
        }

        /// <summary>
        ///     Initialise instance using minimal information of slot in a slot.
        /// </summary>
        public SlotInfo(DateTime start, int duration)
        {
            Start = start.ToString("yyyy-MM-ddTHH:mm:ssK");
            _startDateTime = start;
            DurationInt = duration;
        }

        /// <summary>
        ///     Initialises instance as a free slot from the API result.
        /// </summary>
        public SlotInfo(XElement clinic, XElement slot)
        {
            User = clinic.Content("UserName");
            Site = clinic.Content("SiteName");
            Clinic = clinic.Content("ClinicType");
            SlotType = slot.Content("SlotType");
            Start = slot.Content("DateTimeStart");
            // Duration is kept as the raw string and parsed lazily by DurationInt.
            Duration = slot.Content("Duration"); // In minutes.
        }

        /// <summary>
        ///     Initialises instance as a busy slot from the diary result.
        /// </summary>
        public SlotInfo(XElement appointment)
        {
            User = appointment.Content("UserName");
            Site = appointment.Content("SiteName");
            Clinic = appointment.Content("ClinicType");
            SlotType = appointment.Content("SlotType");
            Start = appointment.Content("DateTimeStart");
            Duration = appointment.Content("Duration"); // In minutes.
            State = SlotState.Busy;
        }

        public string Site { get; set; }
        public string User { get; set; }
        public string Clinic { get; set; }
        public string SlotType { get; set; }

        public string Start
        {
            get => _startStr;
            // Keeps the first 19 characters, "yyyy-MM-ddTHH:mm:ss", dropping any offset or
            // fraction; null is passed to ToMaxLength as is.
            set => _startStr = value.ToMaxLength(19); // Seconds are ignored.
        }

        public string Duration { get; set; }
        public SlotState State { get; set; }

        /// <summary>
        ///     An ID for the slot that can be used to recreate this class.
        /// </summary>
        public string SlotId {
            // Start is truncated to minutes, so slots differing only in seconds share an id; nulls
            // become empty so field positions stay fixed.
            get {
                var start = StartDateTime.ToString(SlotIdDateFormat);
                return FileUtils.UrlSafeBase64Encode(string.Join(SlotIdFieldSeparator,
                    CheckForNullString(Site),
                    CheckForNullString(User),
                    CheckForNullString(Clinic),
                    CheckForNullString(SlotType),
                    start));
            }
        }

        public string SlotDescription => $"{Clinic} with {User} at {Site}";

        // Avoids possibility of JSON serialiser throwing when field is missing.
        private static string CheckForNullString(string str) => str ?? string.Empty;

        // http://stackoverflow.com/questions/2370806/cast-datetime-to-different-timezones-and-handle-daylight-saving-time-properly

        public DateTimeOffset UtcStartTime => new DateTimeOffset(StartDateTime).ToUniversalTime();

        /// <summary>
        /// An unparsed or zero duration makes end equal to start.
        /// </summary>
        public DateTimeOffset UtcEndTime => new DateTimeOffset(StartDateTime.AddMinutes(DurationInt)).ToUniversalTime();

        public enum SlotState
        {
            Free,
            Busy
        }

        public static List<SlotInfo> GetEmptySlotsFromXml(string slotXml, Func<XElement, XElement, SlotInfo> creatorFn) =>
            slotXml.Elements("Clinic").SelectMany(clinic => SlotList(clinic, creatorFn)).ToList();

        private static IEnumerable<SlotInfo> SlotList(XElement clinic, Func<XElement, XElement, SlotInfo> creatorFn) =>
            clinic.Elements("Slot").Select(slot => creatorFn(clinic, slot));

        public int DurationInt {
            get {
                // Zero doubles as the unparsed marker, so a zero or invalid duration is parsed
                // again on every read.
                if (_durationInt == 0)
                    int.TryParse(Duration, out _durationInt);
                return _durationInt;
            }
            private set {
                _durationInt = value;
                Duration = _durationInt.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public DateTime StartDateTime {
            get
            {
                // MinValue marks the date as not yet parsed from Start.
                if (_startDateTime == DateTime.MinValue)
                    _startDateTime = Start.FhirToDateTime();
                return _startDateTime;
            }
        }

        public string ClinicCode {
            get => FileUtils.UrlSafeBase64Encode(Clinic);
            set => Clinic = FileUtils.UrlSafeBase64Decode(value);
        }
        
        /// <summary>
        /// Builds the Appointment element that MakeAppointment wraps as NonClinical.
        /// </summary>
        public string ToXml(string reason)
        {
            var slot = new XElement("Slot",
                new XElement("SlotType", SlotType),
                new XElement("DateTimeStart", Start), // Local time.
                new XElement("Duration", Duration)); // In minutes.

            var clinic = new XElement("Clinic",
                new XElement("UserName", User),
                new XElement("SiteName", Site),
                new XElement("ClinicType", Clinic),
                slot);

            var appointment = new XElement("Appointment", clinic, new XElement("Comments", reason));

            return appointment.ToString(SaveOptions.DisableFormatting);
        }
    }
}
