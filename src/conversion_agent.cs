/*
 * Runs as a Windows service that watches the configured folders, or, given --pair or --check, does
 * a one-off console task and exits. Pairing reads JSON from standard input and checks the server
 * origin and folder. It posts the device code and appends a mapping, with the returned secret
 * protected by machine-scope DPAPI, to connections.json in the data directory. The check option
 * lists those mappings, and the service gets the same directory through AgentPaths.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

string directory = ProgramDataDirectory();
// Created before any mode runs, so that Disk.Write can place connections.json in it.
Directory.CreateDirectory(directory);
if (args.Contains("--pair"))
{
    await Pair(directory);
    return;
}
if (args.Contains("--check"))
{
    await Check(directory);
    return;
}
HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "MediaConvertWatchAgent");
builder.Services.AddSingleton(new AgentPaths(directory));
builder.Services.AddHostedService<WatchAgent>();
await builder.Build().RunAsync();

static async Task Pair(string directory)
{
    try
    {
        PairInput input = JsonSerializer.Deserialize<PairInput>(Console.ReadLine() ?? "") ?? throw new Exception("Missing pairing details.");
        if (!Uri.TryCreate(input.Server, UriKind.Absolute, out Uri? server) || server.Scheme != "https" || server.AbsolutePath != "/" || !string.IsNullOrEmpty(server.UserInfo) || !string.IsNullOrEmpty(server.Query) || !string.IsNullOrEmpty(server.Fragment)) throw new Exception("Use the HTTPS website origin, without a path.");
        string folder = Path.GetFullPath(input.Folder);
        // The reparse-point flag rejects symbolic links and junctions, not just missing folders.
        if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new Exception("Select an existing local folder, not a symbolic link.");
        using HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        HttpResponseMessage response = await client.PostAsJsonAsync(new Uri(server, "api/agent/pair"), new { deviceCode = input.Code.Trim(), deviceName = Environment.MachineName });
        // The body is parsed before the status check so that a server error message can be shown;
        // a non-JSON body throws and is reported by the catch below.
        JsonElement result = await response.Content.ReadFromJsonAsync<JsonElement>();
        if (!response.IsSuccessStatusCode) throw new Exception(result.TryGetProperty("error", out JsonElement message) ? message.GetString() : "Pairing failed.");

        List<Mapping> mappings = Disk.Read<List<Mapping>>(Path.Combine(directory, "connections.json")) ?? new List<Mapping>();
        string secret = result.GetProperty("secret").GetString()!;
        // Only the scheme, host and port are kept. LocalMachine scope lets any account on this PC,
        // such as the service, decrypt the secret. The mapping is appended without checking for an
        // existing entry.
        mappings.Add(new Mapping(server.GetLeftPart(UriPartial.Authority), folder, result.GetProperty("deviceId").GetString()!, Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(secret), null, System.Security.Cryptography.DataProtectionScope.LocalMachine))));
        Disk.Write(Path.Combine(directory, "connections.json"), mappings);
        Console.WriteLine("PC paired. The service will watch: " + folder);
    }
    catch (Exception error)
    {
        Console.Error.WriteLine(error.Message);
        // Failure is signalled through the exit code while the method still returns normally.
        Environment.ExitCode = 1;
    }
}

static Task Check(string directory)
{
    List<Mapping> mappings = Disk.Read<List<Mapping>>(Path.Combine(directory, "connections.json")) ?? new List<Mapping>();
    Console.WriteLine($"Configured watch folders: {mappings.Count}");
    foreach (Mapping mapping in mappings) Console.WriteLine(mapping.Folder + " → " + mapping.Server);
    return Task.CompletedTask;
}

static string ProgramDataDirectory() => Environment.GetEnvironmentVariable("MCS_AGENT_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Vendor", "Media Convert Agent");

record PairInput(string Server, string Folder, string Code);
record Mapping(string Server, string Folder, string DeviceId, string ProtectedSecret);
record AgentPaths(string Directory);
record Stamp(long Size, long Modified);

static class Disk
{
    /// <summary>
    /// A missing file yields null for reference types, which callers replace with an empty list.
    /// </summary>
    public static T? Read<T>(string path) => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
    public static void Write<T>(string path, T value)
    {
        // The data goes to a sibling .new file first, then replaces the target, so an interrupted
        // write leaves the old file whole.
        string temporary = path + ".new";
        using (FileStream file = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(file, value);
            file.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
