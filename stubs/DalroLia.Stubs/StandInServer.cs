// Puts a stand-in on the network for the clients that build their own HttpClient (SellenoSyncService's
// SellenoTodayClient): an HTTPS/1.1 listener on 127.0.0.1 that hands every request to the stand-in's handler.
// The certificate is one the machine trusts for localhost (the test mail servers' one, see
// tests/servers/start-mail-servers.sh), so the clients' own TLS checks stay in force; the address is
// https://localhost:<port>, which the tests put into the client's base URL setting.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DalroLia.Stubs;

public sealed class StandInServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly HttpMessageInvoker _handler;
    private readonly X509Certificate2 _certificate;
    private readonly CancellationTokenSource _stop = new();

    private StandInServer(HttpMessageHandler handler, X509Certificate2 certificate)
    {
        _handler = new HttpMessageInvoker(handler, disposeHandler: false);
        _certificate = certificate;
        _listener.Start();
        BaseUrl = $"https://localhost:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = AcceptAsync();
    }

    /// <summary>https://localhost:&lt;port&gt;, without a trailing slash.</summary>
    public string BaseUrl { get; }

    /// <summary>Serves the handler with the PEM certificate and key at these paths.</summary>
    public static StandInServer Start(HttpMessageHandler handler, string certificatePem, string keyPem)
    {
        // Through PKCS#12 so the key is usable by SslStream on every platform.
        using var pem = X509Certificate2.CreateFromPemFile(certificatePem, keyPem);
        return new StandInServer(handler, X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null));
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(_certificate).ConfigureAwait(false);
            // Only one request is read per connection, and the response always ends with
            // Connection: close, so there is no keep-alive as on a usual HTTPS host. The handshake
            // sets no application protocols, so no ALPN is negotiated and clients speak HTTP/1.1
            // only.
            var request = await ReadRequestAsync(tls).ConfigureAwait(false);
            using var response = await _handler.SendAsync(request, _stop.Token).ConfigureAwait(false);
            await WriteResponseAsync(tls, response).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException or OperationCanceledException)
        {
            // The client went away or refused the certificate: nothing to answer.
        }
    }

    private async Task<HttpRequestMessage> ReadRequestAsync(Stream stream)
    {
        var head = await ReadHeadAsync(stream).ConfigureAwait(false);
        var lines = head.Split("\r\n");
        var start = lines[0].Split(' ');
        var request = new HttpRequestMessage(new HttpMethod(start[0]), new Uri(BaseUrl + start[1]));
        var headers = lines.Skip(1).Where(l => l.Length > 0).Select(l => l.Split(':', 2))
            .Select(p => (Name: p[0].Trim(), Value: p.Length > 1 ? p[1].Trim() : string.Empty)).ToList();
        byte[] body;
        if (headers.Any(h => h.Name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && h.Value.Contains("chunked", StringComparison.OrdinalIgnoreCase)))
            body = await ReadChunkedAsync(stream).ConfigureAwait(false);
        else
            body = await ReadExactlyAsync(stream, headers.Where(h => h.Name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                .Select(h => int.Parse(h.Value, System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault()).ConfigureAwait(false);
        request.Content = new ByteArrayContent(body);
        foreach (var (name, value) in headers)
        {
            if (!request.Headers.TryAddWithoutValidation(name, value))
                request.Content.Headers.TryAddWithoutValidation(name, value);
        }
        return request;
    }

    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 4 || bytes[^4] != '\r' || bytes[^3] != '\n' || bytes[^2] != '\r' || bytes[^1] != '\n')
        {
            if (await stream.ReadAsync(one).ConfigureAwait(false) == 0) throw new IOException("Connection closed in the request head.");
            bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray(), 0, bytes.Count - 4);
    }

    private static async Task<byte[]> ReadChunkedAsync(Stream stream)
    {
        var body = new MemoryStream();
        while (true)
        {
            var size = Convert.ToInt32((await ReadLineAsync(stream).ConfigureAwait(false)).Split(';')[0].Trim(), 16);
            if (size == 0)
            {
                await ReadLineAsync(stream).ConfigureAwait(false);
                return body.ToArray();
            }
            body.Write(await ReadExactlyAsync(stream, size).ConfigureAwait(false));
            await ReadLineAsync(stream).ConfigureAwait(false);
        }
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (await stream.ReadAsync(one).ConfigureAwait(false) == 1 && one[0] != '\n')
            if (one[0] != '\r') line.Append((char)one[0]);
        return line.ToString();
    }

    private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer).ConfigureAwait(false);
        return buffer;
    }

    private static async Task WriteResponseAsync(Stream stream, HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var head = new StringBuilder()
            .Append("HTTP/1.1 ").Append((int)response.StatusCode).Append(' ').Append(response.ReasonPhrase).Append("\r\n");
        foreach (var (name, values) in response.Headers.Concat(response.Content.Headers).Where(h => h.Key != "Content-Length"))
            head.Append(name).Append(": ").Append(string.Join(", ", values)).Append("\r\n");
        head.Append("Content-Length: ").Append(body.Length).Append("\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString())).ConfigureAwait(false);
        await stream.WriteAsync(body).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _handler.Dispose();
        _certificate.Dispose();
    }
}
