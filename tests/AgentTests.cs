/*
 * Drives the built agent and website as separate dotnet processes and judges them by exit codes,
 * console output, agent.log and the files in the website's store. Start gives every process the
 * same MCS_AGENT_DATA and SSL_CERT_FILE, so the agent trusts the certificate the website writes
 * into the test folder. Watch tests start the website, pair through --pair, then run a long-lived
 * watcher and poll agent.log for its lines. Dispose kills every started process tree before
 * deleting the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

// Each test runs the built agent as a user does, with MCS_AGENT_DATA in a temporary folder, and
// the website stand-in (stubs/Website) on a free localhost port.
public sealed class AgentTests : IDisposable
{
    /// <summary>
    /// Schedule carries the website's default schedule text after an arrow, because the agent's log
    /// line reads "Received by server: name → converted in the next run".
    /// </summary>
    const string Code = "424242", Schedule = " → converted in the next run";
    /// <summary>
    /// BaseDirectory is tests/bin/&lt;configuration&gt;/&lt;framework&gt;/, so four levels up reach
    /// the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// This is the path from the tests folder to the test build, such as
    /// bin/Debug/&lt;framework&gt;, reused so the agent and website are taken from builds of the
    /// same configuration under src and stubs/Website.
    /// </summary>
    static readonly string Output = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
    static readonly string Agent = Path.Combine(Root, "src", Output, "MediaConvertAgent.dll");
    static readonly string Website = Path.Combine(Root, "stubs", "Website", Output, "Website.dll");
    readonly string temp = Directory.CreateTempSubdirectory("agent-tests").FullName;
    readonly List<Process> running = new();
    string Data => Path.Combine(temp, "data");
    string Connections => Path.Combine(Data, "connections.json");
    string Store => Path.Combine(temp, "store");
    string LogText => File.Exists(Path.Combine(Data, "agent.log")) ? File.ReadAllText(Path.Combine(Data, "agent.log")) : "";

    public void Dispose()
    {
        // Kill(true) ends child processes too, and the wait lets them release files before the
        // folder is deleted.
        foreach (Process process in running) { process.Kill(true); process.WaitForExit(); }
        Directory.Delete(temp, true);
    }

    Process Start(string program, params string[] arguments)
    {
        // All three streams are redirected, so every caller must read output and error, as Run,
        // Watch and StartWebsite do, or a full pipe could block the child.
        ProcessStartInfo info = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments.Prepend(program)) info.ArgumentList.Add(argument);
        info.Environment["MCS_AGENT_DATA"] = Data;
        info.Environment["SSL_CERT_FILE"] = Path.Combine(temp, "cert.pem");
        Process process = Process.Start(info)!;
        running.Add(process);
        return process;
    }

    (int Exit, string Output, string Error) Run(string? input, params string[] arguments)
    {
        Process agent = Start(Agent, arguments);
        if (input is not null) agent.StandardInput.WriteLine(input);
        // Closing stdin gives the agent end of input even when nothing was written.
        agent.StandardInput.Close();
        // Both streams are read before the wait so that neither pipe can fill and stall the agent.
        Task<string> output = agent.StandardOutput.ReadToEndAsync(), error = agent.StandardError.ReadToEndAsync();
        Assert.True(agent.WaitForExit(60_000), "The agent did not exit.");
        return (agent.ExitCode, output.Result, error.Result);
    }

    (int Exit, string Output, string Error) Pair(string server, string folder, string code = Code) =>
        Run(JsonSerializer.Serialize(new { Server = server, Folder = folder, Code = code }), "--pair");

    int StartWebsite(params string[] settings)
    {
        // Binding to port 0 lets the system choose a free port; the listener is stopped so the
        // website can take that port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Extra settings such as "--ChunkBytes", "1000" come after the fixed ones as further
        // command-line configuration for the website.
        Process website = Start(Website, ["--urls", $"https://localhost:{port}", "--Store", Store, "--CertFile", Path.Combine(temp, "cert.pem"), "--PairingCode", Code, .. settings]);
        TaskCompletionSource ready = new();
        // The website prints this line only after StartAsync returns and after it has written the
        // certificate, so once it appears the agent can connect and trust the server.
        website.OutputDataReceived += (_, line) => { if (line.Data?.StartsWith("Certificate: ") == true) ready.TrySetResult(); };
        website.BeginOutputReadLine();
        website.BeginErrorReadLine();
        Assert.True(ready.Task.Wait(60_000), "The website stand-in did not start.");
        return port;
    }

    string PairedFolder(params string[] settings)
    {
        string folder = Directory.CreateDirectory(Path.Combine(temp, "watch")).FullName;
        // The assertion shows the agent's error output when pairing fails.
        var (exit, _, error) = Pair($"https://localhost:{StartWebsite(settings)}/", folder);
        Assert.True(exit == 0, error);
        return folder;
    }

    void Watch()
    {
        // With no arguments the agent keeps watching until Dispose kills it; its output is drained
        // but only agent.log is checked.
        Process agent = Start(Agent);
        agent.BeginOutputReadLine();
        agent.BeginErrorReadLine();
    }

    /// <summary>
    /// Splitting on the line gives one more part than it has matches: a log holding it twice splits
    /// into three parts, giving 2.
    /// </summary>
    int Count(string line) => LogText.Split(line).Length - 1;

    void WaitFor(string line, int count = 1)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Polls every half second for up to 60 seconds, and on failure shows the whole log.
        while (Count(line) < count)
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), $"agent.log lacks {line}:\n{LogText}");
            Thread.Sleep(500);
        }
    }

    static void Write(string folder, string name, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
        File.WriteAllBytes(Path.Combine(folder, name), content);
    }

    [Fact]
    public void Check_lists_each_configured_folder()
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Connections, JsonSerializer.Serialize(new[]
        {
            new { Server = "https://one.example", Folder = "/media/one", DeviceId = "d1", ProtectedSecret = "AA==" },
            new { Server = "https://two.example", Folder = "/media/two", DeviceId = "d2", ProtectedSecret = "AA==" },
        }));
        var (exit, output, _) = Run(null, "--check");
        Assert.Equal(0, exit);
        Assert.Contains("Configured watch folders: 2", output);
        Assert.Contains("/media/one → https://one.example", output);
        Assert.Contains("/media/two → https://two.example", output);
    }

    [Fact]
    public void Pair_appends_the_folder_with_its_protected_secret()
    {
        int port = StartWebsite();
        string folder = Directory.CreateDirectory(Path.Combine(temp, "watch")).FullName;
        for (int pairing = 0; pairing < 2; pairing++)
        {
            // The folder is given through data/.., and the output and stored Folder must match the
            // normalized full path. Pairing twice must add a second entry.
            var (exit, output, error) = Pair($"https://localhost:{port}/", Path.Combine(temp, "data", "..", "watch"));
            Assert.True(exit == 0, error);
            Assert.Contains("PC paired. The service will watch: " + folder, output);
        }
        string stored = File.ReadAllText(Connections);
        JsonElement[] mappings = JsonSerializer.Deserialize<JsonElement[]>(stored)!;
        Assert.Equal(2, mappings.Length);
        foreach (JsonElement mapping in mappings)
        {
            // The stored server has no trailing slash although it was given with one.
            Assert.Equal($"https://localhost:{port}", mapping.GetProperty("Server").GetString());
            Assert.Equal(folder, mapping.GetProperty("Folder").GetString());
            Assert.NotEmpty(mapping.GetProperty("DeviceId").GetString()!);
            // The secret must decrypt with the local-machine scope and must not appear in plain
            // text anywhere in the file.
            string secret = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(mapping.GetProperty("ProtectedSecret").GetString()!), null, DataProtectionScope.LocalMachine));
            Assert.NotEmpty(secret);
            Assert.DoesNotContain(secret, stored);
        }
    }

    [Fact]
    public void Pair_refuses_bad_details_and_leaves_connections_as_they_were()
    {
        int port = StartWebsite();
        string folder = Directory.CreateDirectory(Path.Combine(temp, "watch")).FullName;
        Directory.CreateDirectory(Data);
        File.WriteAllText(Connections, "[]");
        foreach (var (server, directory, code, message) in new[]
        {
            ($"http://localhost:{port}/", folder, Code, "Use the HTTPS website origin, without a path."),
            ($"https://localhost:{port}/api/", folder, Code, "Use the HTTPS website origin, without a path."),
            ($"https://localhost:{port}/", Path.Combine(temp, "missing"), Code, "Select an existing local folder, not a symbolic link."),
            ($"https://localhost:{port}/", folder, "000000", "The pairing code is not valid."),
        })
        {
            var (exit, _, error) = Pair(server, directory, code);
            Assert.Equal(1, exit);
            Assert.Contains(message, error);
            // After each failure the file must still be the empty list written above.
            Assert.Equal("[]", File.ReadAllText(Connections));
        }
    }

    [Fact]
    public void Watch_uploads_new_files_in_chunks()
    {
        // The website reports 1000-byte chunks, so each file spans several: 5500 bytes are five
        // full chunks and 500 more, and 2100 bytes are two and 100 more.
        string folder = PairedFolder("--ChunkBytes", "1000");
        byte[] clip = RandomNumberGenerator.GetBytes(5500), nested = RandomNumberGenerator.GetBytes(2100);
        Write(folder, "clip.mp4", clip);
        Write(folder, "sub/nested.mov", nested);
        Watch();
        WaitFor("Received by server: clip.mp4" + Schedule);
        // The file in a subfolder is reported with a forward-slash relative path and must land
        // under the same subfolder in the store.
        WaitFor("Received by server: sub/nested.mov" + Schedule);
        Assert.Equal(clip, File.ReadAllBytes(Path.Combine(Store, "clip.mp4")));
        Assert.Equal(nested, File.ReadAllBytes(Path.Combine(Store, "sub", "nested.mov")));
    }

    [Fact]
    public void Watch_sends_only_new_or_edited_media_and_holds_its_lock()
    {
        string folder = PairedFolder("--Extensions", "mp4,mov,db", "--ChunkBytes", "1000");
        byte[] first = RandomNumberGenerator.GetBytes(3000), edited = RandomNumberGenerator.GetBytes(3000);
        // Only notes.txt falls outside the extension list; the other three match it, so they are
        // kept out by other rules of the agent.
        string[] skipped = ["thumbs.db", "empty.mp4", "notes.txt", ".studio-part.mp4"];
        Write(folder, "edited.mp4", first);
        Write(folder, "kept.mov", RandomNumberGenerator.GetBytes(10));
        foreach (string name in skipped) Write(folder, name, name == "empty.mp4" ? [] : RandomNumberGenerator.GetBytes(10));
        Watch();
        WaitFor("Received by server: edited.mp4" + Schedule);
        WaitFor("Received by server: kept.mov" + Schedule);

        // A second agent started while the watcher runs must mention agent.lock in its output.
        var (_, output, _) = Run(null);
        Assert.Contains("agent.lock", output);

        // copy.mp4 has the same bytes as the first edited.mp4, so the website finds device|hash
        // among finished files and answers complete without storing it, although the agent still
        // logs it as received.
        Write(folder, "copy.mp4", first);
        Write(folder, "edited.mp4", edited);
        WaitFor("Received by server: copy.mp4" + Schedule);
        // The edited file is sent again, giving a second log line, while the unchanged kept.mov
        // must stay at one.
        WaitFor("Received by server: edited.mp4" + Schedule, 2);
        Assert.Equal(edited, File.ReadAllBytes(Path.Combine(Store, "edited.mp4")));
        Assert.False(File.Exists(Path.Combine(Store, "copy.mp4")));
        Assert.Equal(1, Count("Received by server: kept.mov"));
        foreach (string name in skipped)
        {
            Assert.DoesNotContain(name, LogText);
            Assert.False(File.Exists(Path.Combine(Store, name)));
        }
    }
}
