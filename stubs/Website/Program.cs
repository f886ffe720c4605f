// Stand-in for the media conversion website: a server this agent is only a client of, so just the agent API
// it calls is served here. It pairs devices that give the pairing code it was started with, answers status
// from its settings, and takes resumable, hash-checked uploads into its store folder. Devices and transfers
// live in memory; received files go to disk. It serves HTTPS with a self-signed localhost certificate that
// it makes at start and writes as PEM to CertFile, for the agent to trust through SSL_CERT_FILE.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

// Every route but pairing maps the bearer secret to a device id and answers 401 without one, and a
// transfer id is found only for the device that opened it. Starting a transfer either resumes a
// matching open one at its stored offset, or answers complete at once when that device has already
// finished a file with the same hash, so identical content under another path stores nothing. Each
// chunk must carry the current offset in X-Upload-Offset, and completion hashes the partial file
// before moving it into the store and recording device|hash.
WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
IConfiguration settings = builder.Configuration;
string code = settings["PairingCode"] ?? "123456";
string store = Path.GetFullPath(settings["Store"] ?? "received");
string certFile = Path.GetFullPath(settings["CertFile"] ?? "website-cert.pem");
long maxUploadBytes = settings.GetValue("MaxUploadBytes", 4_294_967_296L);

using ECDsa key = ECDsa.Create();
CertificateRequest request = new("CN=localhost", key, HashAlgorithmName.SHA256);
SubjectAlternativeNameBuilder names = new();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(certFile, certificate.ExportCertificatePem());
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

WebApplication app = builder.Build();
object gate = new();
ConcurrentDictionary<string, string> devices = new(); // secret → device id
ConcurrentDictionary<string, Transfer> transfers = new();
HashSet<string> finished = new(); // device id|sha256 of each file it has sent whole

IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);
string? Device(HttpRequest request) =>
    request.Headers.Authorization.ToString() is string header && header.StartsWith("Bearer ") && devices.TryGetValue(header["Bearer ".Length..], out string? id) ? id : null;
Transfer? Find(HttpRequest request, string id) =>
    Device(request) is string device && transfers.TryGetValue(id, out Transfer? transfer) && transfer.Device == device ? transfer : null;

RouteGroupBuilder api = app.MapGroup("/api/agent");
api.MapPost("/pair", (PairRequest pair) =>
{
    if (pair.DeviceCode != code) return Error("The pairing code is not valid.", 403);
    string id = Guid.NewGuid().ToString("N"), secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    devices[secret] = id;
    Console.WriteLine($"Paired {pair.DeviceName} as {id}");
    return Results.Json(new { deviceId = id, secret });
});
api.MapGet("/status", (HttpRequest http) => Device(http) is null ? Error("Not paired.", 401) : Results.Json(new
{
    enabled = settings.GetValue("Enabled", true),
    recursive = settings.GetValue("Recursive", true),
    extensions = settings["Extensions"] ?? "*",
    maxUploadBytes,
    chunkBytes = settings.GetValue("ChunkBytes", 1_048_576),
    schedule = settings["Schedule"] ?? "converted in the next run",
}));
api.MapPost("/transfers", (HttpRequest http, TransferRequest start) =>
{
    if (Device(http) is not string device) return Error("Not paired.", 401);
    if (start.Size > maxUploadBytes) return Error("The file is over the upload limit.", 413);
    lock (gate)
    {
        if (finished.Contains(device + "|" + start.Sha256))
        {
            Console.WriteLine($"Received {start.Path} from {device}: content already held");
            return Results.Json(new { complete = true });
        }
        Transfer transfer = transfers.Values.FirstOrDefault(t => t.Device == device && t.Path == start.Path && t.Size == start.Size && t.Sha256 == start.Sha256)
            ?? new(Guid.NewGuid().ToString("N"), device, start.Path, start.Size, start.Sha256);
        transfers[transfer.Id] = transfer;
        return Results.Json(new { complete = false, id = transfer.Id, offset = transfer.Offset });
    }
});
api.MapPut("/transfers/{id}/chunk", async (HttpRequest http, string id) =>
{
    if (Find(http, id) is not Transfer transfer) return Error("Unknown transfer.", 404);
    MemoryStream chunk = new();
    await http.Body.CopyToAsync(chunk);
    lock (transfer)
    {
        if (http.Headers["X-Upload-Offset"] != transfer.Offset.ToString()) return Error("The offset does not match the transfer.", 409);
        if (transfer.Offset + chunk.Length > transfer.Size) return Error("The bytes exceed the announced size.");
        Directory.CreateDirectory(Path.GetDirectoryName(transfer.Partial)!);
        using (FileStream file = new(transfer.Partial, FileMode.Append)) chunk.WriteTo(file);
        transfer.Offset += chunk.Length;
        return Results.Json(new { offset = transfer.Offset });
    }
});
api.MapPost("/transfers/{id}/complete", (HttpRequest http, string id) =>
{
    if (Find(http, id) is not Transfer transfer) return Error("Unknown transfer.", 404);
    lock (transfer)
    {
        if (transfer.Offset != transfer.Size) return Error("The transfer is missing bytes.");
        using (FileStream file = File.OpenRead(transfer.Partial))
            if (Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant() != transfer.Sha256) return Error("The SHA-256 does not match the announced one.");
        string target = Path.Combine(store, transfer.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(transfer.Partial, target, true);
        lock (gate) { transfers.TryRemove(transfer.Id, out _); finished.Add(transfer.Device + "|" + transfer.Sha256); }
        Console.WriteLine($"Received {transfer.Path} from {transfer.Device}");
        return Results.Json(new { complete = true });
    }
});

await app.StartAsync();
Console.WriteLine("Certificate: " + certFile);
await app.WaitForShutdownAsync();

record PairRequest(string DeviceCode, string DeviceName);
record TransferRequest(string Path, long Size, string Sha256);
record Transfer(string Id, string Device, string Path, long Size, string Sha256)
{
    public long Offset { get; set; }
    public string Partial => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "website-transfers", Id);
}
