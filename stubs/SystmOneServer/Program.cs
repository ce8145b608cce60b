/*
 * Stand-in for TPP SystmOne's client integration socket API, which these machines lack. It listens
 * on 127.0.0.1 at the port given on its command line (default 40700), reads one line of request
 * XML a connection, and answers one ClientIntegrationResponse line built from the request and the
 * data set in Data.xml. Bookings, cancellations, record updates and attached documents are kept in
 * memory, so a later diary or record read shows them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SystmOneServer
{
    public class Server
    {
        private readonly XElement _data;
        private readonly TcpListener _listener;
        private int _nextId = 1;

        public Server(int port, string dataFile)
        {
            _data = XElement.Load(dataFile);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 40700, Path.Combine(AppContext.BaseDirectory, "Data.xml"));
            Console.WriteLine($"SystmOne stand-in listening on 127.0.0.1:{server.Port}");
            server.Run();
        }

        public void Start() => new Thread(Run) { IsBackground = true }.Start();

        public void Run()
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var line = reader.ReadLine();
                    if (string.IsNullOrEmpty(line))
                        continue;
                    var reply = Answer(line) + "\n";
                    var bytes = Encoding.ASCII.GetBytes(reply);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        public string Answer(string requestXml)
        {
            string uid = string.Empty;
            XElement response;
            string error = null;
            try
            {
                var request = XElement.Parse(requestXml);
                uid = Text(request, "RequestUID").ToUpperInvariant();
                lock (_data)
                    response = new XElement("Response", Serve(Text(request, "Function"), request.Element("FunctionParameters") ?? new XElement("FunctionParameters")));
            }
            catch (Exception e) when (e is ArgumentException || e is System.Xml.XmlException)
            {
                response = new XElement("Response");
                error = e.Message;
            }
            var reply = new XElement("ClientIntegrationResponse", new XElement("RequestUID", uid), new XElement("DeviceID", "STANDIN-1"), response);
            if (error != null)
                reply.Add(new XElement("ErrorMessage", error));
            return reply.ToString(SaveOptions.DisableFormatting);
        }

        private static string Text(XElement element, string name) => element?.Element(name)?.Value ?? string.Empty;

        private static string Required(XElement parameters, string name) =>
            parameters.Descendants(name).FirstOrDefault()?.Value is string value && value.Length > 0 ? value : throw new ArgumentException($"Missing field {name}");

        private object Serve(string function, XElement parameters)
        {
            switch (function)
            {
                case "GetOrganisationMetaData": return _data.Element("Organisation").Elements();
                case "GetCurrentActivity": return new XElement("Patient", new XElement("NHSNumber", (string)_data.Attribute("CurrentPatient")));
                case "GetPatientRecord":
                    var patient = FindPatient(Required(parameters, "NhsNumber"));
                    return parameters.Element("Filter")?.Element("Demographics") != null ? Demographics(patient) : patient.Elements();
                case "PatientSearch":
                    var surname = Required(parameters, "Surname");
                    var forename = Text(parameters, "FirstName");
                    return Patients().Where(p => string.Equals(Text(p, "Surname"), surname, StringComparison.OrdinalIgnoreCase) &&
                                                 Text(p, "FirstName").StartsWith(forename, StringComparison.OrdinalIgnoreCase))
                                     .Select(p => new XElement("Result", Demographics(p)));
                case "GetDocument":
                    var owner = Required(parameters, "NhsNumber");
                    var documentId = Required(parameters, "DocumentUID");
                    var document = _data.Element("Documents").Elements("Document").FirstOrDefault(d =>
                        (string)d.Attribute("NHSNumber") == owner && (string)d.Attribute("DocumentUID") == documentId);
                    return new XElement("DocumentFile", document?.Value ?? throw new ArgumentException("No Document found"));
                case "UpdatePatientRecord": return Update(FindPatient(Required(parameters, "NhsNumber")), parameters);
                case "DeletePatientRecord": return Cancel(Required(parameters, "NhsNumber"), Required(parameters, "AppointmentUID"));
                case "GetAppointmentSlots":
                    var type = Text(parameters, "ClinicType");
                    return _data.Element("Clinics").Elements("Clinic").Where(c => type.Length == 0 || Text(c, "ClinicType") == type)
                        .Select(c => new XElement("Clinic", c.Elements().Where(e => e.Name != "Slot"), c.Elements("Slot").Where(s => InRange(s, parameters))));
                case "GetDiary":
                    return _data.Element("Diary").Elements("Appointment").Where(a => InRange(a, parameters)).GroupBy(a => (string)a.Attribute("NHSNumber"))
                        .Select(g => new XElement("Result", Demographics(FindPatient(g.Key)), g.Select(a => new XElement("Appointment", a.Elements()))));
                default: throw new ArgumentException($"Function {function} is not supported");
            }
        }

        private XElement[] Patients() => _data.Element("Patients").Elements("Patient").ToArray();

        private XElement FindPatient(string nhsNumber) =>
            Patients().FirstOrDefault(p => Text(p, "NHSNumber") == nhsNumber) ?? throw new ArgumentException($"No Patient found for NHSNumber {nhsNumber}");

        private static object Demographics(XElement patient) => patient.Elements().Where(e => e.Name != "Event");

        private static bool InRange(XElement item, XElement parameters)
        {
            var start = DateTime.Parse(Text(item, "DateTimeStart"));
            return start >= DateTime.Parse(Required(parameters, "MinDateTime")) && start < DateTime.Parse(Required(parameters, "MaxDateTime"));
        }

        /// <summary>
        /// A clinic is known by its user, site and clinic type, as slots and appointments carry them.
        /// </summary>
        private static bool SameClinic(XElement a, XElement b) =>
            new[] { "UserName", "SiteName", "ClinicType" }.All(n => Text(a, n) == Text(b, n));

        private string NewId(string prefix) => $"{prefix}{_nextId++:D4}";

        private object Update(XElement patient, XElement parameters)
        {
            var nhsNumber = Text(patient, "NHSNumber");
            var clinical = parameters.Element("Clinical");
            if (clinical != null)
            {
                var clinicalEvent = clinical.Element("Event") ?? throw new ArgumentException("Missing field Event");
                var entries = clinicalEvent.Elements().ToList();
                if (entries.Count == 0)
                    throw new ArgumentException("Missing field Event");
                foreach (var attachment in entries.Where(e => e.Name == "Attachment"))
                    _data.Element("Documents").Add(new XElement("Document", new XAttribute("NHSNumber", nhsNumber), new XAttribute("DocumentUID", NewId("D")),
                        Convert.ToBase64String(File.ReadAllBytes(Required(attachment, "DocumentPath")))));
                var eventId = NewId("E");
                patient.Add(new XElement("Event", new XElement("EventUID", eventId), new XElement("DateTime", (string)clinicalEvent.Attribute("DateTime") ?? DateTime.Now.ToString("s")),
                    _data.Element("Organisation").Elements("User").Where(u => u.Element("CurrentUser") != null)
                        .Select(u => new[] { new XElement("DoneBy", $"{Text(u, "Title")} {Text(u, "FirstName")} {Text(u, "Surname")}"), new XElement("UserName", Text(u, "UserName")) }),
                    entries.Where(e => e.Name != "Attachment")));
                return new XElement("EventUID", eventId);
            }
            var appointment = parameters.Element("NonClinical")?.Element("Appointment") ?? throw new ArgumentException("Missing field Clinical or NonClinical");
            var clinic = appointment.Element("Clinic") ?? throw new ArgumentException("Missing field Clinic");
            var wanted = clinic.Element("Slot") ?? throw new ArgumentException("Missing field Slot");
            var slot = _data.Element("Clinics").Elements("Clinic")
                .Where(c => SameClinic(c, clinic))
                .SelectMany(c => c.Elements("Slot"))
                .FirstOrDefault(s => Text(s, "SlotType") == Text(wanted, "SlotType") && DateTime.Parse(Text(s, "DateTimeStart")) == DateTime.Parse(Required(wanted, "DateTimeStart")))
                ?? throw new ArgumentException("The requested slot is not available");
            var id = NewId("A");
            _data.Element("Diary").Add(new XElement("Appointment", new XAttribute("NHSNumber", nhsNumber),
                new XElement("AppointmentUID", id), new XElement("Status", "Booked"), new XElement("Comments", Text(appointment, "Comments")),
                slot.Parent.Elements().Where(e => e.Name != "Slot"), slot.Elements()));
            slot.Remove();
            return new XElement("AppointmentUID", id);
        }

        private object Cancel(string nhsNumber, string appointmentId)
        {
            var appointment = _data.Element("Diary").Elements("Appointment")
                .FirstOrDefault(a => (string)a.Attribute("NHSNumber") == nhsNumber && Text(a, "AppointmentUID") == appointmentId)
                ?? throw new ArgumentException($"No Appointment found for AppointmentUID {appointmentId}");
            appointment.Remove();
            var clinic = _data.Element("Clinics").Elements("Clinic").FirstOrDefault(c => SameClinic(c, appointment));
            clinic?.Add(new XElement("Slot", appointment.Element("SlotType"), appointment.Element("DateTimeStart"), appointment.Element("Duration")));
            return new XElement("AppointmentUID", appointmentId);
        }
    }
}
