/*
 * Stand-in for the integration host's shared library "Common", which no registry serves. It holds
 * only the types and members that the adapter calls: connection settings, the clinical session
 * with its organisation and users, the adapter and converter interfaces, the API access log and
 * the conversion helpers for dates, identifiers, base64, files and XML.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Common
{
    public enum SystemType
    {
        Tpp
    }

    public delegate void LoginDetails(object sender, EventArgs e);

    /// <summary>
    /// The parsed connection string. Entries named Header.NAME must be matched by the caller's
    /// header NAME; changing an entry runs the converter callback for PreferredCoding and
    /// FhirVersion and the connection callback for any other entry.
    /// </summary>
    public class ConnectionSettings
    {
        private const string HeaderPrefix = "Header.";
        private readonly DbConnectionStringBuilder _builder;
        private readonly Action _changed;
        private readonly Action _resetConverter;

        public ConnectionSettings(DbConnectionStringBuilder builder, Action changed, Action resetConverter, SystemType systemType)
        {
            _builder = builder ?? new DbConnectionStringBuilder();
            _changed = changed;
            _resetConverter = resetConverter;
            SystemType = systemType;
        }

        public SystemType SystemType { get; }

        public string GetItem(string name, string defaultValue = null) =>
            _builder.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value?.ToString()) ? value.ToString() : defaultValue;

        public int GetIntegerItem(string name, int defaultValue) =>
            int.TryParse(GetItem(name), out var value) ? value : defaultValue;

        public void SetItem(string name, string value)
        {
            if (GetItem(name) == value)
                return;
            _builder[name] = value;
            var converterOnly = name.Equals("PreferredCoding", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("FhirVersion", StringComparison.OrdinalIgnoreCase);
            (converterOnly ? _resetConverter : _changed)?.Invoke();
        }

        public string PreferredCoding => GetItem("PreferredCoding", "SNOMED");

        public bool IsStu3 => !string.Equals(GetItem("FhirVersion", "STU3"), "DSTU1", StringComparison.OrdinalIgnoreCase);

        public void CheckHeaders(NameValueCollection headers)
        {
            foreach (string key in _builder.Keys)
            {
                if (!key.StartsWith(HeaderPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                var name = key.Substring(HeaderPrefix.Length);
                if (headers?[name] != GetItem(key))
                    throw new UnauthorizedAccessException($"Header {name} does not match the connection settings");
            }
        }
    }

    public class Organisation
    {
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string HouseNameOrFlat { get; set; }
        public string NumberAndStreet { get; private set; }
        public string Locality { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string PostCode { get; set; }
        public string NationalCode { get; set; }
        public string Telephone { get; set; }
        public string Fax { get; set; }

        public void SetHouseNumberAndSteet(string houseNumber, string street) =>
            NumberAndStreet = $"{houseNumber} {street}".Trim();
    }

    public class User
    {
        public string Title { get; set; }
        public string FirstName { get; private set; }
        public string MiddleNames { get; private set; }
        public string Surname { get; set; }
        public string Id { get; set; }
        public string Role { get; set; }
        public string RoleCode { get; private set; }
        public string RoleName { get; private set; }
        public Dictionary<string, string> Identifiers { get; } = new Dictionary<string, string>();

        /// <summary>
        /// A GMC number makes the user a doctor; otherwise the role text decides, and anything
        /// unrecognised is an administrative (ict) role.
        /// </summary>
        public static string GetPractitionerRole(string role, string nationalCode, string gmcCode)
        {
            var text = (role ?? string.Empty).ToLowerInvariant();
            if (!string.IsNullOrEmpty(gmcCode) || text.Contains("doctor") || text.Contains("gp") || text.Contains("general practitioner"))
                return "doctor";
            if (text.Contains("nurse"))
                return "nurse";
            if (text.Contains("pharmacist"))
                return "pharmacist";
            return "ict";
        }

        public void SetFirstAndMiddleNames(string firstName, string middleNames)
        {
            FirstName = firstName;
            MiddleNames = middleNames;
        }

        public void AddIdentifier(string system, string value)
        {
            if (!string.IsNullOrEmpty(value))
                Identifiers[system] = value;
        }

        public void SetRole(string roleCode, string role)
        {
            RoleCode = roleCode;
            RoleName = role;
        }

        public void SetIdentifierFromName() =>
            Id = new string($"{FirstName}{Surname}".Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    public class ClinicalSystemSession
    {
        private readonly List<User> _users = new List<User>();

        public Organisation ThisOrganisation { get; } = new Organisation();
        public object ThisOrganisationAsFhir { get; set; }
        public User CurrentUser { get; set; }
        public string CurrentPatientId { get; set; }
        public bool SupportsPractitioner { get; set; }
        public string OrganisationId => ThisOrganisation.Identifier;
        public IEnumerable<User> Users => _users;

        public void AddUser(User user)
        {
            if (user != null)
                _users.Add(user);
        }

        /// <summary>
        /// Finds a user by id; null when practitioners are not supported or none matches. With
        /// updateSiteList the user is listed as working at this organisation.
        /// </summary>
        public User GetPractitioner(string identifier, bool updateSiteList)
        {
            if (!SupportsPractitioner || string.IsNullOrEmpty(identifier))
                return null;
            var user = _users.FirstOrDefault(u => string.Equals(u.Id, identifier, StringComparison.OrdinalIgnoreCase));
            if (user != null && updateSiteList)
                user.AddIdentifier("Organisation", OrganisationId);
            return user;
        }

        /// <summary>
        /// The organisation's site is its only location.
        /// </summary>
        public Organisation GetLocation(string identifier) =>
            string.Equals(identifier, OrganisationId, StringComparison.OrdinalIgnoreCase) ? ThisOrganisation : null;
    }

    public interface IClinicalSystemMetadata
    {
        string ClinicalSystemName { get; }
    }

    public class ClinicalSystemMetadata : IClinicalSystemMetadata
    {
        public string ClinicalSystemName { get; set; }
    }

    public interface IDataConverter
    {
        string FromMetadata(IClinicalSystemMetadata metadata);
        string FromSession(ClinicalSystemSession session);
        object ToOrganization(Organisation organisation);
        string FromOrganisation(Organisation organisation);
        string FromUser(User user);
        string FromLocation(Organisation location);
    }

    public interface IClinicalSystemAdapter
    {
        event LoginDetails RequestLoginDetails;
        string Metadata { get; }
        string CurrentSession { get; }
        string FindPatientByIdentifier(string identifier);
        string FindPatientByBirthDate(string birthdate);
        string FindPatientByName(string surname, string forenames);
        string GetPatientDemographics(string patientId);
        string GetPatientRecord(string patientId);
        string GetAttachment(string binaryId);
        void AddToPatientRecord(string patientId, string data, string operation = null);
        string GetOrganisation(string identifier);
        string GetUser(string identifier);
        string GetLocation(string identifier);
        string GetValueSet(string identifier);
    }

    public interface IClinicalSystemAdapter2
    {
        string GetMetadata(NameValueCollection headers);
        string GetCurrentSession(NameValueCollection headers);
        string FindPatientByIdentifier(string identifier, NameValueCollection headers);
        string FindPatientByBirthDate(string birthdate, NameValueCollection headers);
        string FindPatientByName(string surname, string forenames, NameValueCollection headers);
        string GetPatientDemographics(string patientId, NameValueCollection headers);
        string GetPatientRecord(string patientId, NameValueCollection headers);
        string GetAttachment(string binaryId, NameValueCollection headers);
        void AddToPatientRecord(string patientId, string data, string operation, NameValueCollection headers);
        string GetOrganisation(string identifier, NameValueCollection headers);
        string GetUser(string identifier, NameValueCollection headers);
        string GetLocation(string identifier, NameValueCollection headers);
        string GetValueSet(string identifier, NameValueCollection headers);
        string GetAppointments(string patientId, NameValueCollection headers);
        string GetChangedPatients(string lastUpdated, bool demographicsOnly, NameValueCollection headers);
    }

    public interface IAppointmentAdapter
    {
        string GetSchedule(string date);
        string GetSlot(string availabilityId, string date);
        string GetAppointment(string availabilityId, string date);
        void PostAppointment(string data);
        void PostSlot(string data);
    }

    public interface IAppointmentAdapter2
    {
        string GetSchedule(string date, NameValueCollection headers);
        string GetSlot(string availabilityId, string date, NameValueCollection headers);
        string GetAppointment(string availabilityId, string date, NameValueCollection headers);
        string PostAppointment(string data, NameValueCollection headers);
        void PostSlot(string data, NameValueCollection headers);
    }

    /// <summary>
    /// Writes one line a call and one a failure to the file named by the ApiLogFile setting;
    /// nothing is written when the setting is absent.
    /// </summary>
    public static class ApiAccessLogger
    {
        private static readonly object Lock = new object();
        private static string _path;

        public static void Configure(ConnectionSettings settings) => _path = settings?.GetItem("ApiLogFile");

        public static void ApiCall(string requestId, string functionName, int milliseconds, string request, string response) =>
            Write($"{requestId}\t{functionName}\t{milliseconds}ms\t{request}\t{response}");

        public static void ApiException(string requestId, string functionName, string request, Exception exception) =>
            Write($"{requestId}\t{functionName}\tERROR {exception.GetType().Name}: {exception.Message}\t{request}");

        private static void Write(string line)
        {
            if (string.IsNullOrEmpty(_path))
                return;
            lock (Lock)
                File.AppendAllText(_path, $"{DateTime.Now:O}\t{line}{Environment.NewLine}");
        }
    }

    public static class CodeScheme
    {
        /// <summary>
        /// The scheme name a coding system is written back under: SNOMED, CTV3, READ2 or
        /// Multilex, else the system text itself.
        /// </summary>
        public static string WriteBackScheme(string codingSystem)
        {
            var system = (codingSystem ?? string.Empty).ToLowerInvariant();
            if (system.Contains("snomed") || system.Contains("dmd")) return "SNOMED";
            if (system.Contains("ctv3")) return "CTV3";
            if (system.Contains("read")) return "READ2";
            if (system.Contains("multilex")) return "Multilex";
            return codingSystem;
        }

        public static string WriteBackScheme(Uri codingSystem) => WriteBackScheme(codingSystem?.OriginalString);
    }

    public static class Utils
    {
        private const char PatientAndIdSeparator = '|';

        public static string ClinicalSystemProfile { get; private set; }

        public static void AsCinicalSystemProfile(AssemblyName assembly, string profile) =>
            ClinicalSystemProfile = $"{profile}/{assembly?.Name} {assembly?.Version}";

        /// <summary>
        /// Splits a combined "patient|document" id, URL-safe base64 encoded when urlSafe, into
        /// its two parts; a missing part comes back empty.
        /// </summary>
        public static string[] DecodePatientAndId(string combinedId, bool urlSafe)
        {
            var text = urlSafe ? FileUtils.UrlSafeBase64Decode(combinedId) : combinedId ?? string.Empty;
            var parts = text.Split(new[] { PatientAndIdSeparator }, 2);
            return new[] { parts[0], parts.Length > 1 ? parts[1] : string.Empty };
        }

        public static string BinaryJson(string id, string base64Content, string contentType) =>
            System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["resourceType"] = "Binary",
                ["id"] = id,
                ["contentType"] = contentType,
                ["content"] = base64Content
            });

        public static bool IsNullOrEmpty<T>(this ICollection<T> collection) => collection == null || collection.Count == 0;

        /// <summary>
        /// Adds the item unless it is null.
        /// </summary>
        public static void AddItem<T>(IList<T> list, T item)
        {
            if (item != null)
                list.Add(item);
        }

        public static string ToMaxLength(string text, int length) =>
            text == null || text.Length <= length ? text : text.Substring(0, length);

        public static string TryGetElement(this string[] array, int index) =>
            array != null && index >= 0 && index < array.Length ? array[index] : null;

        public static decimal? NullableDecimal(this string text) =>
            decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : (decimal?)null;
    }

    /// <summary>
    /// The extension forms of the Utils helpers that callers also use as plain static calls.
    /// </summary>
    public static class UtilsExtensions
    {
        public static void AddItem<T>(this List<T> list, T item) => Utils.AddItem(list, item);

        public static string ToMaxLength(this string text, int length) => Utils.ToMaxLength(text, length);
    }

    public static class FileUtils
    {
        /// <summary>
        /// The DocumentFile content of a reply is base64 text; a path to an existing file is read
        /// from disk instead.
        /// </summary>
        public static byte[] ConvertFileToBinary(string content)
        {
            if (string.IsNullOrEmpty(content))
                return new byte[0];
            return File.Exists(content) ? File.ReadAllBytes(content) : Convert.FromBase64String(content);
        }

        public static string CreateTempFileFromBinary(byte[] content, string filename)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, string.IsNullOrEmpty(filename) ? "attachment" : Path.GetFileName(filename));
            File.WriteAllBytes(path, content ?? new byte[0]);
            return path;
        }

        public static void DeleteFiles(IEnumerable<string> paths)
        {
            foreach (var path in paths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    continue;
                File.Delete(path);
                var folder = Path.GetDirectoryName(path);
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
        }

        public static string UrlSafeBase64Encode(string text) =>
            text == null ? null : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static string UrlSafeBase64Decode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
                return string.Empty;
            var base64 = encoded.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
