/*
 * Runs as a hosted loop that every five seconds reads folder-to-server mappings, asks each server
 * whether watching is enabled and under what limits, and uploads new or changed files from the
 * mapped folder. A file is sent only after its size and write time have matched on two scans at
 * least five seconds apart. Uploads resume from a server-given offset, and chunks go in order with
 * their offset. Confirmed files are saved as per-device receipts so later scans skip them, while
 * one in-memory stability map is shared by all mappings.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

class WatchAgent : BackgroundService
{
    readonly AgentPaths paths;
    /// <summary>
    /// Keyed by device id, a bar and full path; holds the last stamp seen and when it was first
    /// seen unchanged. Scan prunes entries for files no longer listed and removes an entry after a
    /// successful upload.
    /// </summary>
    readonly Dictionary<string, (Stamp Value, DateTime Since)> stable;
    readonly HttpClient client;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches Request and is reported as an error. The
    /// 90-second timeout applies to each request, including each chunk.
    /// </summary>
    public WatchAgent(AgentPaths paths) { this.paths = paths; stable = new(StringComparer.OrdinalIgnoreCase); client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) }; }
    void Log(string text) {
        string path = Path.Combine(paths.Directory, "agent.log");
        // Past 2 MiB the log overwrites the single .previous file, so at most two generations
        // exist.
        if (File.Exists(path) && new FileInfo(path).Length > 2_097_152) File.Move(path, path + ".previous", true);
        File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " " + text + Environment.NewLine);
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        // FileShare.None makes a second agent using the same directory fail here; the handle is
        // held until the loop ends.
        using var single = new FileStream(Path.Combine(paths.Directory, "agent.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Log("Watch service started. Local originals are always retained.");
        while (!stoppingToken.IsCancellationRequested) {
            try {
                var mappings = Disk.Read<List<Mapping>>(Path.Combine(paths.Directory, "connections.json")) ?? new();
                foreach (Mapping mapping in mappings) {
                    // A failing mapping is logged and the next one still runs; only cancellation
                    // from shutdown ends the service.
                    try { await Scan(mapping, stoppingToken); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; } catch (Exception e) { Log(mapping.Folder + ": " + e.Message); }
                }
            } catch (Exception e) { Log("Configuration could not be loaded: " + e.Message); }
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); } catch (OperationCanceledException) { break; }
        }
        Log("Watch service stopped.");
    }
    async Task<JsonElement> Request(Mapping m, string secret, HttpMethod method, string endpoint, HttpContent? content, CancellationToken ct, long? offset = null) {
        using var request = new HttpRequestMessage(method, m.Server + "/api/agent/" + endpoint) { Content = content };
        request.Headers.Authorization = new("Bearer", secret);
        if (offset is not null) request.Headers.Add("X-Upload-Offset", offset.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using var response = await client.SendAsync(request, ct);
        string json = await response.Content.ReadAsStringAsync(ct);
        // Bodies over 16,384 characters are refused before parsing.
        if (json.Length > 16_384) throw new Exception("The server returned an unexpected response. Check the website and upload limits.");
        JsonElement value;
        try { value = JsonSerializer.Deserialize<JsonElement>(json); } catch { throw new Exception("The server did not return an API response (HTTP " + (int)response.StatusCode + ")."); }
        // Error replies are parsed first so the server's own error text can be shown.
        if (!response.IsSuccessStatusCode) throw new Exception("HTTP " + (int)response.StatusCode + ": " + (value.TryGetProperty("error", out var e) ? e.GetString() : "Request failed"));
        return value;
    }
    async Task Scan(Mapping m, CancellationToken ct) {
        // LocalMachine scope means the secret decrypts only on this machine.
        string secret = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(m.ProtectedSecret), null, DataProtectionScope.LocalMachine));
        var status = await Request(m, secret, HttpMethod.Get, "status", null, ct);
        if (!status.GetProperty("enabled").GetBoolean()) return;
        // Checked after the enabled flag, so a disabled mapping is never inspected on disk.
        if (!Directory.Exists(m.Folder) || (File.GetAttributes(m.Folder) & FileAttributes.ReparsePoint) != 0) throw new Exception("Watch folder is missing or is a link.");
        bool recursive = status.GetProperty("recursive").GetBoolean();
        var extensions = status.GetProperty("extensions").GetString()!.Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase);
        long max = status.GetProperty("maxUploadBytes").GetInt64();
        // Caps the server's value; for example, chunkBytes 8388608 gives 4194304-byte chunks.
        int chunkSize = Math.Min(4_194_304, status.GetProperty("chunkBytes").GetInt32());
        string statePath = Path.Combine(paths.Directory, m.DeviceId + ".receipts.json");
        var receipts = Disk.Read<Dictionary<string, Stamp>>(statePath) ?? new(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint, ReturnSpecialDirectories = false };
        // An extension entry of "*" accepts every file. Sorting by creation time, then path, sends
        // older files first in a repeatable order.
        var files = new DirectoryInfo(m.Folder).EnumerateFiles("*", options).Where(f => !f.Name.StartsWith(".studio-", StringComparison.OrdinalIgnoreCase) && !new[] { "bbthumbs.dat", "thumbs.db", "desktop.ini", ".ds_store" }.Contains(f.Name.ToLowerInvariant()) && (extensions.Contains("*") || extensions.Contains(f.Extension.TrimStart('.')))).OrderBy(f => f.CreationTimeUtc).ThenBy(f => f.FullName).ToList();
        var livePaths = files.Select(f => m.DeviceId + "|" + f.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string stalePath in stable.Keys.Where(k => k.StartsWith(m.DeviceId + "|", StringComparison.Ordinal) && !livePaths.Contains(k)).ToArray()) stable.Remove(stalePath);
        foreach (FileInfo file in files) {
            ct.ThrowIfCancellationRequested();
            // Forward slashes make the receipt key and the uploaded path the same whatever the
            // local separator.
            string relative = Path.GetRelativePath(m.Folder, file.FullName).Replace('\\', '/');
            var stamp = new Stamp(file.Length, file.LastWriteTimeUtc.Ticks);
            // Skips empty files, files over the server limit, and files whose receipt matches the
            // current stamp.
            if (stamp.Size <= 0 || stamp.Size > max || (receipts.TryGetValue(relative, out var previous) && previous == stamp)) continue;
            string key = m.DeviceId + "|" + file.FullName;
            // A first sighting or a changed stamp restarts the wait.
            if (!stable.TryGetValue(key, out var watched) || watched.Value != stamp) { stable[key] = (stamp, DateTime.UtcNow); continue; }
            // For example, a stamp first seen at 10:00:00 qualifies on a scan at 10:00:05 or
            // later, provided the last write was also five seconds ago.
            if (DateTime.UtcNow - watched.Since < TimeSpan.FromSeconds(5) || DateTime.UtcNow - file.LastWriteTimeUtc < TimeSpan.FromSeconds(5)) continue;
            try {
                await using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, true);
                // Rechecks after opening because the file may have changed since enumeration.
                // FileShare.Read keeps writers out while hashing and sending.
                if (stream.Length != stamp.Size || File.GetLastWriteTimeUtc(file.FullName).Ticks != stamp.Modified) continue;
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
                var start = await Request(m, secret, HttpMethod.Post, "transfers", JsonContent.Create(new { path = relative, size = stamp.Size, sha256 = hash }), ct);
                // A complete reply means the server already holds these bytes, so only the receipt
                // is written.
                if (!start.GetProperty("complete").GetBoolean()) {
                    string id = start.GetProperty("id").GetString()!;
                    long offset = start.GetProperty("offset").GetInt64();
                    if (offset < 0 || offset > stream.Length) throw new Exception("Server returned an invalid resume offset.");
                    stream.Position = offset;
                    var buffer = new byte[chunkSize];
                    while (offset < stream.Length) {
                        // The read is capped by the bytes remaining, so the last chunk is shorter.
                        int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, stream.Length - offset)), ct);
                        if (read == 0) throw new Exception("Source ended before upload completed.");
                        var chunk = new ByteArrayContent(buffer, 0, read);
                        chunk.Headers.ContentType = new("application/octet-stream");
                        var response = await Request(m, secret, HttpMethod.Put, "transfers/" + id + "/chunk", chunk, ct, offset);
                        long accepted = response.GetProperty("offset").GetInt64();
                        // For example, sending 4194304 bytes at offset 0 must be acknowledged as
                        // 4194304.
                        if (accepted != offset + read) throw new Exception("Unexpected upload acknowledgement.");
                        offset = accepted;
                    }
                    var complete = await Request(m, secret, HttpMethod.Post, "transfers/" + id + "/complete", JsonContent.Create(new { }), ct);
                    if (!complete.GetProperty("complete").GetBoolean()) throw new Exception("Upload was not confirmed.");
                }
                // The receipt is written only after the server confirms the upload, so an
                // interrupted upload is retried on a later scan.
                receipts[relative] = stamp; Disk.Write(statePath, receipts); stable.Remove(key);
                Log("Received by server: " + relative + " → " + status.GetProperty("schedule").GetString());
            } catch (IOException e) {
                Log("File busy or inaccessible; will retry: " + relative + " (" + e.Message + ")");
            }
        }
    }
}
