/*
 * Sends requests to the remote API through an ITpp transport, which defaults to TppSocket, and
 * returns the XML of the Response element. The constructor applies the connection settings through
 * Reset, loads the stored device id and takes the assembly's major version. SendRequest optionally
 * throttles, fills the template's @ placeholders with key, device id, version, a new request id
 * and the output scheme, executes the request, keeps the first response line, logs it with the key
 * masked, and validates it. The device id in each valid response is written back, so later
 * requests send it.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Xml;
using Common;

namespace TppAdapter
{
    /// <summary>
    /// Sends an API request to SystmOne.
    /// </summary>
    public class SystmOneMessaging
    {
        /// <summary>
        /// The setter ignores an unchanged value and never replaces a non-empty id with an empty
        /// one. Any other change is saved to application settings at once.
        /// </summary>
        protected string DeviceId
        {
            get => _deviceId;
            set
            {
                if (_deviceId == value)
                    return;

                if (!string.IsNullOrEmpty(_deviceId) && string.IsNullOrEmpty(value))
                    return; // Don't overwrite a good value with a bad one.

                _deviceId = value;

                Properties.Settings.Default.DeviceId = value;
                Properties.Settings.Default.Save();
            }
        }

        public SystmOneMessaging(string apiKey)
            : this(CreateBasicConnectionSettings(apiKey), null)
        {}

        /// <summary>
        /// Only Key is set, so address, port and timeouts fall back to the defaults in Reset. The
        /// null transport passed on means a TppSocket is created.
        /// </summary>
        private static ConnectionSettings CreateBasicConnectionSettings(string apiKey)
        {
            return new ConnectionSettings(
                new System.Data.Common.DbConnectionStringBuilder { ConnectionString = $"Key={apiKey}" },
                null,
                null,
                SystemType.Tpp);
        }

        public SystmOneMessaging(ConnectionSettings connectionSettings, ITpp tpp)
        {
            _tpp = tpp ?? new TppSocket();
            Reset(connectionSettings);
            InitDeviceId();
            _deviceVersion = typeof(SystmOneMessaging).Assembly.GetName().Version.Major.ToString();
        }

        /// <summary>
        /// A null argument leaves all current settings as they are. A missing Key throws, but only
        /// after the output scheme has already been updated.
        /// </summary>
        public void Reset(ConnectionSettings connectionSettings)
        {
            if (connectionSettings == null)
                return;

            _apiKey = connectionSettings.GetItem("Key");
            SetOutputScheme(connectionSettings.PreferredCoding);
            
            if (string.IsNullOrEmpty(_apiKey))
                throw new ArgumentException("Connection string must contain a value for Key");

            _tpp.Server = connectionSettings.GetItem("Address", "127.0.0.1");
            _tpp.Port = connectionSettings.GetIntegerItem("Port", 40700);
            _tpp.ReadTimeout = connectionSettings.GetIntegerItem("ReadTimeout", TppSocket.ReadTimeoutMsDefault);
            _tpp.ApiTimeout = connectionSettings.GetIntegerItem("ApiTimeout", TppSocket.ApiTimeoutMsDefault);
        }

        private void SetOutputScheme(string scheme) =>
            _outputScheme = scheme == "SNOMED" ? SnomedOutputScheme : null;
     
        public string SendRequest(SystmOneRequest request)
        {
            Throttle(request);

            var functionName = request.FunctionName;
            // This upper-case hyphenated GUID goes into the request and is compared later with the
            // RequestUID in the response, which is also upper-cased.
            var requestId = Guid.NewGuid().ToString("D").ToUpper();
            var apiRequestXml = BuildRequest(request.Template, requestId);
            // The key is masked before anything is logged, so log entries show asterisks in its
            // place. The XML is unchanged when no key is set.
            var loggedRequestXml = MaskApiKey(apiRequestXml);

            try
            {
                var timer = DateTime.Now;
                // Only the first CRLF-delimited line of the transport's output is treated as the
                // response.
                var apiResponseXml = GetFirstResponseMessage(_tpp.Execute(apiRequestXml));
                // Elapsed wall-clock time is truncated to whole milliseconds. The call is logged
                // before validation, so error responses are logged as calls too.
                ApiAccessLogger.ApiCall(requestId, functionName, (int)(DateTime.Now - timer).TotalMilliseconds, loggedRequestXml, apiResponseXml);
                return ExtractResponseElement(apiResponseXml, requestId);
            }
            catch (SocketException ex)
            {
                ApiAccessLogger.ApiException(requestId, functionName, loggedRequestXml, ex);

                // Refused connections are rethrown as InvalidOperationException. Other socket
                // errors are rethrown unchanged by the bare throw, which keeps the stack trace.
                if (ex.SocketErrorCode == SocketError.ConnectionRefused)
                    throw new InvalidOperationException("TPP SystmOne was not found");

                throw;
            }
            catch (Exception ex)
            {
                ApiAccessLogger.ApiException(requestId, functionName, loggedRequestXml, ex);
                throw;
            }
        }

        private string MaskApiKey(string requestXml) =>
            string.IsNullOrEmpty(_apiKey) ? requestXml : requestXml.Replace(_apiKey, "********");

        private void Throttle(SystmOneRequest request)
        {
            if (!request.Throttle)
                return;
                
            // Only requests flagged Throttle reach this point. The returned time is stored and
            // passed to the next flagged call.
            _lastThrottle = DateUtils.Throttle(_lastThrottle, DateTime.Now, 31);
        }

        private string BuildRequest(string requestTemplate, string requestId)
        {
            // Plain text substitution: the values are not XML-escaped here, so each must already
            // be valid inside its element.
            return requestTemplate
                .Replace(@"@APIKey", _apiKey)
                .Replace(@"@DeviceID", DeviceId)
                .Replace(@"@DeviceVersion", _deviceVersion)
                .Replace(@"@RequestUID", requestId)
                .Replace(@"@OutputScheme", _outputScheme);
        }

        private static string GetFirstResponseMessage(string response)
        {
            if (response == null)
                return string.Empty;

            // Empty entries are dropped, so "A\r\n\r\nB" gives "A". Null or blank output gives an
            // empty string, which ExtractResponseElement rejects.
            var lines = response.Split(new [] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);

            return lines.Length == 0 ? string.Empty : lines[0];
        }

        private string ExtractResponseElement(string xml, string requestId)
        {
            if (string.IsNullOrEmpty(xml))
                throw new InvalidOperationException("Response message from SystmOne is empty");

            var xmlDocument = new XmlDocument();

            try
            {
                xmlDocument.LoadXml(xml);
            }
            catch (XmlException)
            {
                // The XmlException is replaced by a plain Exception, and the parser's detail is
                // not kept as an inner exception.
                throw new Exception("Invalid XML returned by SystmOne API");
            }

            if (GetFirstNode(xmlDocument, "ClientIntegrationResponse") == null)
                throw new InvalidOperationException("Response from SystmOne is not a recognised message");

            // The device id is stored before the error and request-id checks, so a response that
            // is rejected below still updates it when it carries a non-empty id.
            DeviceId = GetFirstNodeValue(xmlDocument, "DeviceID");

            var uid = GetFirstNodeValue(xmlDocument, "RequestUID").ToUpper();

            var responseNode = GetFirstNode(xmlDocument, "Response");

            if (responseNode == null)
                throw new InvalidOperationException("Response from SystmOne is missing a response element");

            var errorMessage = GetFirstNodeValue(xmlDocument, "ErrorMessage");

            // Any non-empty ErrorMessage text anywhere in the document becomes the exception
            // message.
            if (errorMessage != string.Empty)
                throw new InvalidOperationException(errorMessage);

            // The id match is checked only when the transport reports that it echoes request ids.
            if (_tpp.ResponseContainsRequestGuid && uid != requestId)
                throw new InvalidOperationException("Response from SystmOne does not match request");

            return responseNode.OuterXml;
        }

        private static XmlNode GetFirstNode(XmlDocument xmlDocument, string name)
        {
            var nodeList = xmlDocument.GetElementsByTagName(name);
            // GetElementsByTagName searches the whole document by name, so the first match in
            // document order is taken, at any depth.
            return nodeList.Count == 0 ? null : nodeList[0];
        }

        private static string GetFirstNodeValue(XmlDocument xmlDocument, string name) =>
            GetFirstNode(xmlDocument, name)?.InnerText ?? string.Empty;
        
        private void InitDeviceId()
        {
            // When the stored id is empty, this calls Upgrade and Save on the settings and reads
            // the id again. It may still be empty; the DeviceId setter fills it later from a
            // response.
            _deviceId = Properties.Settings.Default.DeviceId;
            if (!string.IsNullOrEmpty(_deviceId))
                return;

            Properties.Settings.Default.Upgrade();
            Properties.Settings.Default.Save();
            _deviceId = Properties.Settings.Default.DeviceId;
        }

        private string _apiKey;
        private string _outputScheme;
        private readonly string _deviceVersion;
        private string _deviceId;
        private readonly ITpp _tpp;
        private DateTime _lastThrottle;

        private const string SnomedOutputScheme =
            "<OutputScheme>" +
                "<Drugs>Dmd</Drugs>" +
                "<Codes>Snomed</Codes>" +
            "</OutputScheme>";
    }
}
