using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

using SystmOneServer;

using Xunit;

// The converters' preferred coding and the code mapping are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TppAdapter.Tests
{
    /// <summary>
    /// Each test starts its own stand-in server on a free port with a fresh copy of the data set and
    /// builds the adapter from a connection string pointing at it, as the host does.
    /// </summary>
    public class AdapterTests
    {
        /// <summary>
        /// Settings fragments that are appended after the key, address and port in the connection
        /// string built by `Adapter`.
        /// </summary>
        private const string Stu3 = "FhirVersion=STU3";
        private const string Dstu1 = "FhirVersion=DSTU1";
        /// <summary>
        /// The patient the data set's session has open. Tests also use it as the NHS number in
        /// appointment attenders and attachment ids.
        /// </summary>
        private const string Patient = "9000000009";
        /// <summary>
        /// The diary date used for the schedule, slot and appointment queries.
        /// </summary>
        private const string Date = "2027-01-05";
        /// <summary>
        /// Schedule ids are clinic type names run through `Encode`, so this is the id of the GP
        /// clinic diary.
        /// </summary>
        private static readonly string GpClinic = Encode("GP Clinic");

        /// <summary>
        /// Port 0 is passed to the server and `server.Port` is read only after `Start`, so the
        /// connection string carries the port the server actually bound. `settings` must not start
        /// with a separator, because one is already added after the port.
        /// </summary>
        private static TppSystmOneAdapter Adapter(string settings)
        {
            var server = new Server(0, Path.Combine(AppContext.BaseDirectory, "Data.xml"));
            server.Start();
            return new TppSystmOneAdapter($"Key=test;Address=127.0.0.1;Port={server.Port};{settings}");
        }

        /// <summary>
        /// Base64url without padding: it swaps '+' and '/' for '-' and '_' and trims the trailing
        /// '='. For example, the 16-byte `Patient + "|D2001"` would end in two '=' that are dropped
        /// here.
        /// </summary>
        private static string Encode(string text) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Returns only the root element. Any missing property later throws from `GetProperty`
        /// rather than yielding null.
        /// </summary>
        private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        /// <summary>
        /// The resources of a bundle in either form: STU3 entries hold a resource, DSTU1 entries
        /// hold content and the id.
        /// </summary>
        private static (string Id, JsonElement Resource)[] Entries(string bundle, string type) =>
            Json(bundle).TryGetProperty("entry", out var entries)
                ? entries.EnumerateArray()
                    .Select(e => e.TryGetProperty("resource", out var r) ? (r.GetProperty("id").GetString(), r) : (e.GetProperty("id").GetString(), e.GetProperty("content")))
                    .Where(e => e.Item2.GetProperty("resourceType").GetString() == type).ToArray()
                : new (string, JsonElement)[0];

        /// <summary>
        /// Keeps bundle order, so tests that compare with `Assert.Equal` also check the order in
        /// which the adapter emits resources.
        /// </summary>
        private static string[] Ids(string bundle, string type) => Entries(bundle, type).Select(e => e.Id).ToArray();

        /// <summary>
        /// `extra` is spliced in directly before "participant", so it must be empty or end with a
        /// comma. The single participant is typed ATND and points at the patient by identifier. The
        /// cancel test rewrites exactly that actor text with `Replace`, so changing its format here
        /// would make that replacement silently do nothing.
        /// </summary>
        private static string Appointment(string status, string extra) =>
            "{\"resourceType\":\"Appointment\",\"status\":\"" + status + "\"," + extra +
            "\"participant\":[{\"type\":[{\"coding\":[{\"code\":\"ATND\"}]}],\"actor\":{\"identifier\":{\"value\":\"" + Patient + "\"}}}]}";

        /// <summary>
        /// A collection bundle with one Encounter and one SNOMED-coded BMI Observation (24.5
        /// kg/m2). It is written back by both the plain and the `$AsText` write tests.
        /// </summary>
        private const string Stu3Entries =
            "{\"resourceType\":\"Bundle\",\"type\":\"collection\",\"entry\":[" +
            "{\"resource\":{\"resourceType\":\"Encounter\",\"id\":\"enc\",\"status\":\"finished\",\"period\":{\"start\":\"2026-12-20T10:00:00+00:00\"}}}," +
            "{\"resource\":{\"resourceType\":\"Observation\",\"id\":\"bmi\",\"status\":\"final\",\"code\":{\"coding\":[{\"system\":\"http://snomed.info/sct\",\"code\":\"60621009\",\"display\":\"Body mass index\"}]},\"valueQuantity\":{\"value\":24.5,\"unit\":\"kg/m2\"}}}]}";

        [Fact]
        public void MetadataNamesTheClinicalSystem()
        {
            // Only the resource type and the software name are checked, so the rest of the
            // capability statement is free to change.
            var metadata = Json(Adapter(Stu3).Metadata);
            Assert.Equal("CapabilityStatement", metadata.GetProperty("resourceType").GetString());
            Assert.Equal("TPP SystmOne", metadata.GetProperty("software").GetProperty("name").GetString());
        }

        [Fact]
        public void SessionHoldsOrganisationUsersAndOpenPatient()
        {
            // Checked in the DSTU1 form, where ids come from the entry rather than the resource.
            // `Contains` is used for practitioners because the session may list more users than
            // jsmith.
            var session = Adapter(Dstu1).CurrentSession;
            Assert.Equal(new[] { "A81001" }, Ids(session, "Organization"));
            Assert.Contains("jsmith", Ids(session, "Practitioner"));
            Assert.Equal(new[] { Patient }, Ids(session, "Patient"));
        }

        [Fact]
        public void FindPatientByIdentifierReturnsThePatientOrAnEmptyBundle()
        {
            var adapter = Adapter(Stu3);
            // An unknown identifier must still give a parseable bundle. `Entries` treats a bundle
            // with no "entry" as empty, so either form passes.
            Assert.Equal(new[] { "9000000017" }, Ids(adapter.FindPatientByIdentifier("9000000017"), "Patient"));
            Assert.Empty(Ids(adapter.FindPatientByIdentifier("9000000099"), "Patient"));
        }

        [Fact]
        public void FindPatientByNameReturnsEveryMatch()
        {
            // An empty second name part is passed, and both patients named Walker are expected in
            // data-set order.
            Assert.Equal(new[] { Patient, "9000000017" }, Ids(Adapter(Dstu1).FindPatientByName("Walker", ""), "Patient"));
        }

        [Fact]
        public void DemographicsOfAPatientAndAServerErrorForAnUnknownOne()
        {
            var adapter = Adapter(Stu3);
            var patient = Entries(adapter.GetPatientDemographics(Patient), "Patient").Single().Resource;
            Assert.Equal("1970-03-15", patient.GetProperty("birthDate").GetString());
            Assert.Equal("Walker", patient.GetProperty("name")[0].GetProperty("family").GetString());
            // A lookup that finds no patient is reported as an exception here, not as an empty
            // bundle as in `FindPatientByIdentifier`.
            var error = Assert.Throws<InvalidOperationException>(() => adapter.GetPatientDemographics("9000000099"));
            Assert.StartsWith("No Patient found for NHSNumber", error.Message);
        }

        [Fact]
        public void RecordHoldsEachKindOfEvent()
        {
            var record = Adapter(Dstu1).GetPatientRecord(Patient);
            // Encounters are expected in event order. The Observation id shows that ids can be
            // built from more than one part.
            Assert.Equal(new[] { "E100", "E101", "E102" }, Ids(record, "Encounter"));
            Assert.Contains("E100-7-bp", Ids(record, "Observation"));
            foreach (var type in new[] { "Condition", "AllergyIntolerance", "Immunization", "MedicationPrescription" })
                Assert.NotEmpty(Ids(record, type));
        }

        [Fact]
        public void SignedAndGroupedValuesAreReadInBothForms()
        {
            // Each form gets its own server, so the same stored values are read twice and must
            // give the same decimals.
            foreach (var form in new[] { Stu3, Dstu1 })
            {
                var values = Entries(Adapter(form).GetPatientRecord("9000000017"), "Observation")
                    .Select(o => o.Resource.GetProperty("valueQuantity").GetProperty("value").GetDecimal());
                // Exact order and value are required: a sign or a grouping lost in parsing would
                // change either number.
                Assert.Equal(new[] { -2.5m, 1250m }, values);
            }
        }

        [Fact]
        public void RecordWithoutAnNhsNumberHasNoPatientOrEvents()
        {
            // The adapter is built only to reach its converter. The converter is then fed raw
            // response XML directly, with a null second argument.
            var converter = Adapter(Dstu1).Converter;
            // A response with a surname and a coded event but no NHS number element. Neither the
            // record nor the demographics conversion may produce a Patient from it, and the record
            // conversion must drop the event too.
            var record = "<Response><Surname>Walker</Surname><Event><EventUID>E1</EventUID><ClinicalCode><Code Scheme=\"CTV3\" Code=\"H33..\" Term=\"Asthma\"/></ClinicalCode></Event></Response>";
            var bundle = converter.PatientRecordToFhir(record, null);
            Assert.Empty(Entries(bundle, "Patient"));
            Assert.Empty(Entries(bundle, "Condition"));
            Assert.Empty(Entries(converter.PatientDemographicsToFhir(record, null), "Patient"));
        }

        [Fact]
        public void EmptyPatientIdIsRejected()
        {
            var adapter = Adapter(Stu3);
            Assert.Throws<ArgumentException>(() => adapter.GetPatientRecord(""));
            // The encoded attachment id is read as patient|document, here with the patient part
            // left empty, and that must be rejected like an empty patient id.
            Assert.Throws<ArgumentException>(() => adapter.GetAttachment(Encode("|D2001")));
        }

        [Fact]
        public void AttachmentReturnsTheDocumentUnderItsId()
        {
            var id = Encode(Patient + "|D2001");
            // The id is passed still encoded, and the Binary echoes it back unchanged.
            var binary = Json(Adapter(Stu3).GetAttachment(id));
            Assert.Equal(id, binary.GetProperty("id").GetString());
            // The content is compared as the stored base64 text, with no re-encoding.
            Assert.Equal("JVBERi0xLjQKJSVFT0YK", binary.GetProperty("content").GetString());
        }

        [Fact]
        public void AddedEntriesShowInTheNextRecord()
        {
            var adapter = Adapter(Stu3);
            adapter.AddToPatientRecord(Patient, Stu3Entries);
            // `Single` fails if the written BMI shows up as none or as several observations. The
            // new event is expected to be numbered from E0001 on a fresh server.
            var added = Entries(adapter.GetPatientRecord(Patient), "Observation").Single(o => o.Id.StartsWith("E0001")).Resource;
            Assert.Equal("60621009", added.GetProperty("code").GetProperty("coding")[0].GetProperty("code").GetString());
        }

        [Fact]
        public void AsTextIsSentAsAPdfDocument()
        {
            var adapter = Adapter(Stu3);
            // With `$AsText` the entries are not stored as coded observations. The test expects an
            // E0002 observation to be absent and document D0001 to hold bytes that begin with the
            // PDF signature.
            adapter.AddToPatientRecord(Patient, Stu3Entries, "$AsText");
            Assert.DoesNotContain(Ids(adapter.GetPatientRecord(Patient), "Observation"), id => id.StartsWith("E0002"));
            var pdf = Convert.FromBase64String(Json(adapter.GetAttachment(Encode(Patient + "|D0001"))).GetProperty("content").GetString());
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf));
        }

        [Fact]
        public void Dstu1RecordEntriesWrittenBackKeepTheirCodesAndVaccine()
        {
            // `PreferredCoding` is held statically by the converters, which is why the assembly
            // disables parallel runs. This test asks for CTV3 codes when entries are written back.
            var adapter = Adapter(Dstu1 + ";PreferredCoding=CTV3");
            var record = Json(adapter.GetPatientRecord(Patient));
            // Whole DSTU1 entries are copied raw, with their id and content wrapper, so write-back
            // has to accept the same shape the read produces.
            var kept = record.GetProperty("entry").EnumerateArray().Where(e => new[] { "E100", "E100-9", "E101-6" }.Contains(e.GetProperty("id").GetString()));
            adapter.AddToPatientRecord(Patient, "{\"resourceType\":\"Bundle\",\"entry\":[" + string.Join(",", kept.Select(e => e.GetRawText())) + "]}");
            var written = adapter.GetPatientRecord(Patient);
            // `Last` relies on written events appearing after the existing ones in the next
            // record. Together with the count of two immunizations, it shows that exactly one new
            // vaccination was stored.
            Assert.Contains("Xa1JQ", Entries(written, "AllergyIntolerance").Last().Resource.GetRawText());
            Assert.Contains("Influenza", Entries(written, "Immunization").Last().Resource.GetRawText());
            Assert.Equal(2, Ids(written, "Immunization").Length);
        }

        [Fact]
        public void OrganisationIsOnlyTheSessionsOwn()
        {
            var adapter = Adapter(Dstu1);
            Assert.Equal("Riverside Surgery", Json(adapter.GetOrganisation("A81001")).GetProperty("name").GetString());
            // Any organisation id other than the session's own is refused with an
            // `ArgumentException`, not returned as empty.
            Assert.Throws<ArgumentException>(() => adapter.GetOrganisation("B99999"));
        }

        [Fact]
        public void UserIsThePractitionerNamed()
        {
            var user = Json(Adapter(Stu3).GetUser("bjones"));
            Assert.Equal("Jones", user.GetProperty("name")[0].GetProperty("family").GetString());
        }

        [Fact]
        public void HeaderOverloadsCheckTheHeadersFirst()
        {
            // A `Header.` setting names a request header and the value it must carry. The header
            // overloads enforce it before any lookup takes place.
            var adapter = Adapter(Stu3 + ";Header.X-Api-Key=secret");
            // An empty collection counts as a missing header and is refused.
            Assert.Throws<UnauthorizedAccessException>(() => adapter.GetUser("jsmith", new NameValueCollection()));
            Assert.Contains("Smith", adapter.GetUser("jsmith", new NameValueCollection { ["X-Api-Key"] = "secret" }));
        }

        [Fact]
        public void LocationIsTheSite()
        {
            // The location is looked up by the same organisation code and carries the site's name.
            Assert.Equal("Riverside Surgery", Json(Adapter(Dstu1).GetLocation("A81001")).GetProperty("name").GetString());
        }

        [Fact]
        public void ValueSetListsSlotTypesAndOnlyThat()
        {
            var adapter = Adapter(Stu3);
            var concepts = Json(adapter.GetValueSet("slotType")).GetProperty("compose").GetProperty("include")[0].GetProperty("concept");
            Assert.Equal(new[] { "Routine", "Urgent" }, concepts.EnumerateArray().Select(c => c.GetProperty("display").GetString()));
            // Only "slotType" is served. Any other value set name returns an empty string, not an
            // empty resource.
            Assert.Equal(string.Empty, adapter.GetValueSet("clinicType"));
        }

        [Fact]
        public void ScheduleListsClinicTypes()
        {
            // Clinic types come back as Schedule ids in their encoded form, in data-set order.
            Assert.Equal(new[] { GpClinic, Encode("Nurse Clinic") }, Ids(Adapter(Dstu1).GetSchedule(Date), "Schedule"));
        }

        [Fact]
        public void SlotsOfAClinicAreFreeOrBusy()
        {
            // Statuses are compared in slot order, three free slots and then one busy.
            var slots = Entries(Adapter(Stu3).GetSlot(GpClinic, Date), "Slot").Select(s => s.Resource.GetProperty("status").GetString());
            Assert.Equal(new[] { "free", "free", "free", "busy" }, slots);
        }

        [Fact]
        public void AppointmentsOfAClinicAreRead()
        {
            Assert.Equal(new[] { "A1001" }, Ids(Adapter(Dstu1).GetAppointment(GpClinic, Date), "Appointment"));
        }

        [Fact]
        public void BookingShowsInTheNextDiary()
        {
            var adapter = Adapter(Stu3);
            // The first GP clinic slot is booked; its id is passed through as the slot identifier
            // value.
            var slot = Ids(adapter.GetSlot(GpClinic, Date), "Slot")[0];
            var headers = new NameValueCollection();
            var booked = adapter.PostAppointment(Appointment("booked",
                "\"start\":\"2027-01-05T09:00:00+00:00\",\"end\":\"2027-01-05T09:10:00+00:00\",\"slot\":[{\"identifier\":{\"value\":\"" + slot + "\"}}],"), headers);
            // The adapter reports the new appointment's location by filling the caller's header
            // collection, starting from version 0 of A0001.
            Assert.Equal("/Appointment/A0001/_history/0", headers["Location"]);
            Assert.Equal("booked", Json(booked).GetProperty("status").GetString());
            // Sorted first because only membership matters: the new A0001 and the existing A1001.
            Assert.Equal(new[] { "A0001", "A1001" }, Ids(adapter.GetAppointment(GpClinic, Date), "Appointment").OrderBy(i => i));
        }

        [Fact]
        public void CancellingRemovesTheAppointment()
        {
            var adapter = Adapter(Dstu1);
            // Cancels the existing A1001 by its identifier. The attender is switched from an
            // identifier to a reference to the other patient.
            var cancel = Appointment("cancelled", "\"identifier\":[{\"system\":\"http://galrifen.com/systmone/appointmentid\",\"value\":\"A1001\"}],")
                .Replace("{\"identifier\":{\"value\":\"" + Patient + "\"}}", "{\"reference\":\"Patient/9000000017\"}");
            // A cancellation returns null rather than an Appointment, and the diary afterwards is
            // empty.
            Assert.Null(adapter.PostAppointment(cancel, new NameValueCollection()));
            Assert.Empty(Ids(adapter.GetAppointment(GpClinic, Date), "Appointment"));
        }

        [Fact]
        public void BlankInvalidOrAttenderLessAppointmentsAreRefused()
        {
            var adapter = Adapter(Stu3);
            // A whitespace-only body is ignored with null rather than raising an error.
            Assert.Null(adapter.PostAppointment(" ", new NameValueCollection()));
            // These overloads take no header collection. Wrong JSON is wrapped so that the
            // underlying cause stays available as `InnerException`.
            Assert.NotNull(Assert.Throws<ArgumentException>(() => adapter.PostAppointment("{\"resourceType\":\"Patient\"}")).InnerException);
            var noAttender = Assert.Throws<ArgumentException>(() => adapter.PostAppointment("{\"resourceType\":\"Appointment\",\"status\":\"booked\"}"));
            Assert.Contains("attender", noAttender.Message);
        }

        [Fact]
        public void ReplyForAnotherRequestIsRefused()
        {
            // The second constructor argument replaces the network transport, so no port or server
            // is needed.
            var adapter = new TppSystmOneAdapter("Key=test;Address=127.0.0.1", new OtherRequestTpp());
            var error = Assert.Throws<InvalidOperationException>(() => adapter.GetUser("jsmith"));
            Assert.Contains("does not match", error.Message);
        }

        /// <summary>
        /// A transport whose replies carry another request's id.
        /// </summary>
        private class OtherRequestTpp : ITpp
        {
            /// <summary>
            /// These properties are plain holders: the stub never reads them.
            /// </summary>
            public string Server { get; set; }
            public int Port { get; set; }
            public int ReadTimeout { get; set; }
            public int ApiTimeout { get; set; }
            /// <summary>
            /// The stub says replies carry a request id, so each reply's id gets compared.
            /// </summary>
            public bool ResponseContainsRequestGuid => true;
            public bool IsListening() => true;
            /// <summary>
            /// The request is ignored. Each reply wraps an empty Response in a freshly generated
            /// GUID, which cannot equal the id that was sent.
            /// </summary>
            public string Execute(string request) =>
                "<ClientIntegrationResponse><RequestUID>" + Guid.NewGuid() + "</RequestUID><Response/></ClientIntegrationResponse>";
        }
    }
}
