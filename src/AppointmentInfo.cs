/*
 * Turns diary XML into appointment records. GetAppointmentsFromXml takes each Result element of
 * the diary string, keeps its Appointment children whose ClinicType equals the requested type, and
 * passes each diary-entry/appointment pair to a caller-supplied factory. The three-argument
 * constructor is one such factory body: it reads patient fields from the diary entry and id,
 * status and comments from the appointment, and it keeps the slot it is given. The patient name
 * parts are write-only and are read back only through PatientName.
 */
using System.Xml.Linq;

namespace TppAdapter
{
    using Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class AppointmentInfo
    {
       public const string TppAppointmentIdentifier = "http://systmone-adapter.example/systmone/appointmentid";
    
        public string Id { get; set; }
       	public string PatientId { get; set; }
        public string PatientTitle { private get; set; }
        public string PatientForename { private get; set; }
        public string PatientSurname { private get; set; }
        public string PatientMiddleName { private get; set; }
        public string Status { get; set; }
        public string Reason { get; set; }
        public string Comments { get; set; }

        /// <summary>
        /// Private, so the slot can be set only through a constructor; AsSlot exposes it read-only.
        /// </summary>
        private SlotInfo SlotInfo { get; set; }
        public SlotInfo AsSlot => SlotInfo;
        /// <summary>
        /// String.Join treats null parts as empty, and Replace then collapses one doubled space.
        /// For example, "Mr", "John", null and "Smith" join to "Mr John  Smith", which becomes "Mr
        /// John Smith".
        /// </summary>
        public string PatientName =>
            string.Join(" ", PatientTitle, PatientForename, PatientMiddleName, PatientSurname).Replace("  ", " ");

        public AppointmentInfo()
        {
        }

        public AppointmentInfo(SlotInfo slotInfo)
        {
            SlotInfo = slotInfo;
        }

        public AppointmentInfo(XElement diaryEntry, XElement appointment, SlotInfo slotInfo)
            : this(slotInfo)
        {
            PatientId = diaryEntry.Content("NHSNumber");
            PatientTitle = diaryEntry.Content("Title");
            PatientForename = diaryEntry.Content("FirstName");
            PatientMiddleName = diaryEntry.Content("MiddleNames");
            PatientSurname = diaryEntry.Content("Surname");
            Comments = appointment.Content("Comments");
            Id = appointment.Content("AppointmentUID");
            Status = appointment.Content("Status");
        }

        public static List<AppointmentInfo> GetAppointmentsFromXml(string diaryXml, string requestedClinicType, Func<XElement, XElement, AppointmentInfo> creatorFn) =>
            diaryXml.Elements("Result").SelectMany(diary => AppointmentList(diary, requestedClinicType, creatorFn)).ToList();

        /// <summary>
        /// The filter is an exact, case-sensitive string comparison. The factory receives the
        /// enclosing diary entry, so each appointment can take patient details from it.
        /// </summary>
        private static IEnumerable<AppointmentInfo> AppointmentList(XElement diaryEntry, string requestedClinicType, Func<XElement, XElement, AppointmentInfo> creatorFn) =>
            diaryEntry.Elements("Appointment").Where(appointment => appointment.Content("ClinicType") == requestedClinicType).Select(appointment => creatorFn(diaryEntry, appointment));
    }
}
