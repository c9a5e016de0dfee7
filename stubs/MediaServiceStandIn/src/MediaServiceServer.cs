// Stand-in for the media service: the server. One port takes both plain HTTP and HTTPS (a TLS
// handshake is told apart by its first byte), since the program reaches the service by either
// scheme at the same host name. POSTs to /mediaservice/Service.asmx are SOAP calls; requests to
// /mediaservice/benrulz.transfer are the byte transfers of DataTransfer and DiagnosticsUpload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace MediaServiceStandIn
{
    public class MediaServiceServer : IDisposable
    {
        public const string ServicePath = "/mediaservice/Service.asmx";
        public const string TransferPath = "/mediaservice/benrulz.transfer";

        public readonly ServiceData Data = new ServiceData();

        /// <summary>The certificate the HTTPS side shows; made when the server starts.</summary>
        public X509Certificate2 Certificate { get; private set; }

        private readonly IPAddress _address;
        private int _port;
        private TcpListener _listener;
        private Thread _acceptThread;
        private SoapEndpoint _soap;
        private TransferEndpoint _transfers;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private volatile bool _stopping;

        public MediaServiceServer(IPAddress address, int port)
        {
            _address = address;
            _port = port;
        }

        /// <summary>address:port, as the nodes given to the program name the server.</summary>
        public string HostName
        {
            get { return (_address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + _address + "]" : _address.ToString()) + ":" + _port; }
        }

        /// <summary>The SOAP address, for the program's DefaultServiceURL and MediaServiceURL settings.</summary>
        public string ServiceUrl
        {
            get { return "http://" + HostName + ServicePath; }
        }

        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// Starts listening. A stopped server can start again: it keeps its data and its port, so
        /// a test can take the service away and bring it back.
        /// </summary>
        public void Start()
        {
            _stopping = false;
            _listener = new TcpListener(_address, _port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Data.HostName = HostName;
            Certificate = SelfSignedCertificate.Create(_address.ToString());
            _soap = new SoapEndpoint(new MediaServiceMethods(Data));
            _transfers = new TransferEndpoint(Data);
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MediaServiceStandIn" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            _stopping = true;
            if (_listener != null)
                _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
            if (_acceptThread != null)
                _acceptThread.Join(5000);
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop()
        {
            while (!_stopping)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (_stopping)
                        return;
                    continue;
                }
                lock (_clients)
                    _clients.Add(client);
                // A thread of its own, not the pool's: a kept-alive connection waits on it.
                new Thread(Serve) { IsBackground = true, Name = "MediaServiceStandIn connection" }.Start(client);
            }
        }

        private void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                client.ReceiveTimeout = 30000;
                Stream stream = client.GetStream();
                byte[] first = new byte[1];
                if (client.Client.Receive(first, SocketFlags.Peek) != 1)
                    return;
                if (first[0] == 0x16)
                {
                    // A TLS handshake record: this connection is HTTPS.
                    SslStream ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(Certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    stream = ssl;
                }
                while (!_stopping)
                {
                    HttpRequest request = HttpRequest.Read(stream);
                    if (request == null)
                        break;
                    HttpResponse response = Handle(request);
                    bool keepAlive = !string.Equals(request.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase) && request.Version == "HTTP/1.1";
                    response.Write(stream, keepAlive);
                    if (!keepAlive)
                        break;
                }
            }
            catch (Exception)
            {
                // A connection the client dropped or that timed out; nothing to answer.
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        private HttpResponse Handle(HttpRequest request)
        {
            try
            {
                if (request.Path.Equals(ServicePath, StringComparison.OrdinalIgnoreCase) && request.Method == "POST")
                    return _soap.Handle(request, Data.SyncRoot);
                if (request.Path.Equals(TransferPath, StringComparison.OrdinalIgnoreCase))
                    return _transfers.Handle(request);
                return HttpResponse.Text(404, "not found: " + request.Path);
            }
            catch (Exception e)
            {
                return HttpResponse.Text(500, e.ToString());
            }
        }
    }

    public class HttpRequest
    {
        public string Method;
        public string Path;
        public string Version;
        public readonly Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Header(string name)
        {
            string value;
            return Headers.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Reads one request; null when the client closed the connection first.</summary>
        public static HttpRequest Read(Stream stream)
        {
            string line = ReadLine(stream);
            while (line != null && line.Length == 0)
                line = ReadLine(stream);
            if (line == null)
                return null;
            string[] parts = line.Split(' ');
            if (parts.Length < 3)
                throw new InvalidDataException("bad request line: " + line);
            HttpRequest request = new HttpRequest { Method = parts[0], Version = parts[2] };
            string target = parts[1];
            int question = target.IndexOf('?');
            request.Path = question < 0 ? target : target.Substring(0, question);
            if (question >= 0)
            {
                foreach (string pair in target.Substring(question + 1).Split('&'))
                {
                    if (pair.Length == 0)
                        continue;
                    int equals = pair.IndexOf('=');
                    string name = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                    request.Query[name] = equals < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                }
            }
            while ((line = ReadLine(stream)) != null && line.Length > 0)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            if (string.Equals(request.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
                stream.Flush();
            }

            string length = request.Header("Content-Length");
            if (length != null)
            {
                request.Body = ReadExactly(stream, long.Parse(length));
            }
            else if (string.Equals(request.Header("Transfer-Encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
            {
                MemoryStream body = new MemoryStream();
                while (true)
                {
                    string size = ReadLine(stream);
                    int semicolon = size.IndexOf(';');
                    long count = Convert.ToInt64(semicolon < 0 ? size : size.Substring(0, semicolon), 16);
                    if (count == 0)
                    {
                        while (!string.IsNullOrEmpty(ReadLine(stream)))
                        {
                        }
                        break;
                    }
                    byte[] chunk = ReadExactly(stream, count);
                    body.Write(chunk, 0, chunk.Length);
                    ReadLine(stream);
                }
                request.Body = body.ToArray();
            }
            return request;
        }

        private static byte[] ReadExactly(Stream stream, long count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, (int)(count - offset));
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return line.Length == 0 ? null : line.ToString();
                if (b == '\n')
                    return line.ToString().TrimEnd('\r');
                line.Append((char)b);
            }
        }
    }

    public class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "application/octet-stream";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        public byte[] Body = new byte[0];

        public static HttpResponse Text(int status, string text)
        {
            return new HttpResponse { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        }

        public static HttpResponse Xml(string xml)
        {
            return new HttpResponse { ContentType = "text/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes(xml) };
        }

        public void Write(Stream stream, bool keepAlive)
        {
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(Status).Append(' ').Append(Status == 200 ? "OK" : Status == 404 ? "Not Found" : "Internal Server Error").Append("\r\n");
            head.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(Body.Length).Append("\r\n");
            foreach (KeyValuePair<string, string> header in Headers)
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            head.Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(Body, 0, Body.Length);
            stream.Flush();
        }
    }
}
