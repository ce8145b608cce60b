/*
 * Sends each request over a new TCP connection and reads the ASCII reply until it ends with the
 * closing ClientIntegrationResponse tag plus a newline. Execute connects, drains any stale data,
 * writes the request as one line, then polls for the reply. Unset or non-positive settings fall
 * back to defaults: local host, port 40700, and 10 s read and 30 s idle timeouts.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TppAdapter
{
    public class TppSocket: ITpp
    {
        internal const int ReadTimeoutMsDefault = 10000;
        internal const int ApiTimeoutMsDefault = 30000;
        private int _port;
        private int _readTimeout;
        private int _apiTimeout;
        private string _server;
        private readonly string _msgEnd = $"</ClientIntegrationResponse>{Environment.NewLine}";

        public int Port
        {
            get { return _port <= 0 ? 40700 : _port; }
            set { _port = value; }
        }

        public string Server
        {
            get { return string.IsNullOrWhiteSpace(_server) ? "127.0.0.1" : _server; }
            set { _server = value; }
        }

        public int ReadTimeout
        {
            get { return _readTimeout <= 0 ? ReadTimeoutMsDefault : _readTimeout; }
            set { _readTimeout = value; }
        }

        public int ApiTimeout
        {
            get { return _apiTimeout <= 0 ? ApiTimeoutMsDefault : _apiTimeout; }
            set { _apiTimeout = value; }
        }

        public string Execute(string request)
        {
            // A null or empty request returns null without opening a connection.
            if (string.IsNullOrEmpty(request)) return null;

            using (var tcpClient = new TcpClient(Server, Port))
            using (var stream = tcpClient.GetStream())
            {
                Flush(stream);
                WriteRequestToStream(stream, request);
                return ReadFromStream(stream);
            }
        }

        public bool IsListening()
        {
            try
            {
                // This only checks that a connection can be opened; nothing is sent.
                using (new TcpClient(Server, Port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public bool ResponseContainsRequestGuid => true;

        private void Flush(NetworkStream stream)
        {
            // Waiting data is read and discarded so it cannot be mistaken for the reply, though
            // this read waits for a complete response up to ApiTimeout.
            if (stream.DataAvailable) ReadFromStream(stream);
        }

        private static void WriteRequestToStream(Stream stream, string request)
        {
            // Embedded newlines are removed so the request is one line ending in
            // Environment.NewLine; on Windows, "<A>\r\n<B>" becomes "<A><B>\r\n".
            request = $"{request.Replace(Environment.NewLine, string.Empty)}{Environment.NewLine}";

            var data = Encoding.ASCII.GetBytes(request);
            stream.Write(data, 0, data.Length);
        }

        private bool MessageIsComplete(string msg)
        {
            return msg.EndsWith(_msgEnd);
        }

        private string ReadFromStream(NetworkStream stream)
        {
            int apiTimeOut = ApiTimeout;
            stream.ReadTimeout = ReadTimeout;
            var buffer = new Byte[4096];
            var sb = new StringBuilder();
            // dwWait counts only idle milliseconds and resets after each read, so a slow but
            // steady reply may take longer than ApiTimeout overall. With the 30000 ms default,
            // about 3000 idle 10 ms sleeps end in IOException.
            var dwWait = 0;
            do
            {
                if (stream.DataAvailable)
                {
                    var size = stream.Read(buffer, 0, buffer.Length);
                    sb.Append(Encoding.ASCII.GetString(buffer, 0, size));
                    dwWait = 0;

                    var data = sb.ToString();
                    // Completion is checked against all text gathered so far, so an end tag split
                    // across reads is still found.
                    if (MessageIsComplete(data))
                        return data;
                }
                else
                {
                    Thread.Sleep(10);
                    dwWait += 10;
                }
            } while (dwWait < apiTimeOut);

            throw new IOException(
                $"SystmOne API has been unresponsive for {apiTimeOut}ms. Connection has been abandoned.");
        }
       
    }
}
