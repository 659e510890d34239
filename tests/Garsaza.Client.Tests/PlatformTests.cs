using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garsaza.Client.Core.Agent;
using Garsaza.Client.Core.Engineering;
using Garsaza.Client.Core.Platform;

namespace Garsaza.Client.Tests;

/// <summary>The device platform stand-in (stubs/platform-server) on a free port, with pairing codes pair-1..pair-9.</summary>
public sealed class PlatformServer : IDisposable
{
    readonly Process process;
    readonly HttpClient http = new();
    int paired;
    public string Endpoint { get; }
    public PlatformServer()
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(StandIns.Repo, "stubs", "platform-server"));
        for (var i = 1; i <= 9; i++) start.ArgumentList.Add("pair-" + i);
        process = Process.Start(start)!;
        Endpoint = "https://127.0.0.1:" + process.StandardOutput.ReadLine();
    }
    public static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    public async Task<DeviceBinding> PairAsync() { using var client = new DeviceClient(Endpoint); return await client.PairAsync(Sha256("pair-" + Interlocked.Increment(ref paired)), "工位"); }
    public async Task<JsonElement> AddAsync(string what, object value) => await (await http.PostAsJsonAsync(Endpoint + "/test/" + what, value)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
    public async Task<string> ProjectAsync(DeviceBinding device) => (await AddAsync("projects", new { deviceId = device.Id, name = "法兰" })).GetProperty("id").GetString()!;
    public void Dispose() { process.Kill(); process.Dispose(); http.Dispose(); }
}

public class PlatformTests(PlatformServer server) : IClassFixture<PlatformServer>
{
    static readonly PlateParameters Plate = new(120, 80, 6, 5, 15);

    [Fact]
    public async Task PairedDeviceClaimsOnlyAQueuedJob()
    {
        var device = await server.PairAsync();
        Assert.True(device.ExpiresAt > DateTimeOffset.UtcNow);
        using var client = new DeviceClient(server.Endpoint, device.Token);
        Assert.Null(await client.ClaimAsync());
        var project = await server.ProjectAsync(device);
        var queued = await server.AddAsync("jobs", new { projectId = project, parameters = Plate });
        var job = await client.ClaimAsync();
        Assert.NotNull(job);
        Assert.Equal((queued.GetProperty("id").GetString(), project, device.Id, Plate), (job.Id, job.ProjectId, job.DeviceId, job.Parameters));
        Assert.Null(await client.ClaimAsync());
    }

    [Fact]
    public async Task ProgressMovesTheClaimedJobInTheDeviceStatus()
    {
        var device = await server.PairAsync();
        using var client = new DeviceClient(server.Endpoint, device.Token);
        await server.AddAsync("jobs", new { projectId = await server.ProjectAsync(device), parameters = Plate });
        var job = (await client.ClaimAsync())!;
        Assert.Equal("awaiting_local_confirmation", (await client.StatusAsync(device.Id)).BlockingJobs.Single(j => j.Id == job.Id).Status);
        await client.ProgressAsync(job, "running", 1);
        Assert.Equal("running", (await client.StatusAsync(device.Id)).BlockingJobs.Single().Status);
        Assert.Equal("PLATFORM_HTTP_409", (await Assert.ThrowsAsync<IOException>(() => client.ProgressAsync(job, "review_required", 1))).Message);
        Assert.Equal("INVALID_DEVICE_STATUS", (await Assert.ThrowsAsync<IOException>(() => client.StatusAsync(new string('0', 64)))).Message);
    }

    [Fact]
    public async Task CloudProjectWorkspaceIsOpenedOnceAndReused()
    {
        using var temp = new TempWorkspace();
        var device = await server.PairAsync();
        var project = await server.ProjectAsync(device);
        using var client = new DeviceClient(server.Endpoint, device.Token);
        Assert.Equal("法兰", (await client.ProjectAsync(device.Id, project)).Project.Name);
        var native = temp.File("solidworks.json", JsonSerializer.Serialize(new { workspaceRoot = temp.Root, partTemplate = "C:/templates/part.prtdot" }));
        var configuration = temp.File("garsaza.json", JsonSerializer.Serialize(new { workspaceRoot = temp.Root, solidWorksConfiguration = native }));
        var first = CloudProjectWorkspace.Open(configuration, server.Endpoint, device.Id, project);
        var second = CloudProjectWorkspace.Open(configuration, server.Endpoint, device.Id, project);
        Assert.Equal((first.Scope.Root, first.Configuration), (second.Scope.Root, second.Configuration));
        var binding = JsonSerializer.Deserialize<HandoffOutboxBinding>(File.ReadAllBytes(first.Scope.Resolve(".garsaza/cloud-binding.json")), PlatePlanStore.Json)!;
        Assert.Equal(new HandoffOutboxBinding(client.Endpoint, device.Id, project), binding);
        var stored = JsonDocument.Parse(File.ReadAllBytes(first.Configuration)).RootElement;
        Assert.Equal(first.Scope.Root, stored.GetProperty("workspaceRoot").GetString());
        var storedNative = stored.GetProperty("solidWorksConfiguration").GetString()!;
        Assert.Equal(first.Scope.Resolve(".garsaza/configuration"), Path.GetDirectoryName(storedNative));
        Assert.Equal(first.Scope.Root, JsonDocument.Parse(File.ReadAllBytes(storedNative)).RootElement.GetProperty("workspaceRoot").GetString());
    }

    [Fact]
    public async Task CompletedPlatePlanIsReportedForItsClaimedJob()
    {
        using var cad = new CadWorkspace();
        var device = await server.PairAsync();
        using var client = new DeviceClient(server.Endpoint, device.Token);
        await server.AddAsync("jobs", new { projectId = await server.ProjectAsync(device), parameters = Plate });
        var job = (await client.ClaimAsync())!;
        var configuration = cad.Temp.File("garsaza.json", JsonSerializer.Serialize(new { workspaceRoot = cad.Temp.Root, solidWorksConfiguration = cad.Settings.SolidWorksConfiguration }));
        var workspace = CloudProjectWorkspace.Open(configuration, server.Endpoint, device.Id, job.ProjectId);
        var solidWorks = JsonDocument.Parse(File.ReadAllBytes(workspace.Configuration)).RootElement.GetProperty("solidWorksConfiguration").GetString()!;
        var engine = new PlateEngine(workspace.Scope, solidWorks, cad.Settings.SolidWorksHost, new NativeRunner(cad.Settings.SolidWorksHost, "plate"));
        var plan = engine.Prepare("create_plate", job.Parameters, null);
        var approval = engine.ApprovalHash(plan.Id);
        CloudCompletionReport.Bind(workspace.Scope, job, plan, approval);
        await client.ProgressAsync(job, "running", 1);
        var receipt = await engine.ExecuteAsync(plan.Id, approval);
        var blocking = (await client.StatusAsync(device.Id)).BlockingJobs.Single();
        Assert.Equal("CLOUD_BINDING_MISMATCH", Assert.Throws<IOException>(() => CloudCompletionReport.Validate(workspace.Scope, solidWorks, cad.Settings.SolidWorksHost, blocking with { InputHash = PlatformServer.Sha256("other") })).Message);
        var report = CloudCompletionReport.Validate(workspace.Scope, solidWorks, cad.Settings.SolidWorksHost, blocking);
        Assert.Equal((job.InputHash, plan.Id, receipt.Revision), (report.InputHash, report.PlanId, report.Revision));
        await client.ReportCompletionAsync(blocking, report);
        Assert.Empty((await client.StatusAsync(device.Id)).BlockingJobs);
        Assert.Equal("PLATFORM_HTTP_409", (await Assert.ThrowsAsync<IOException>(() => client.ReportCompletionAsync(blocking, report))).Message);
    }

    [Fact]
    public async Task AgentCallIsClaimedOnceAndReportedWithoutExecutionAuthority()
    {
        var device = await server.PairAsync();
        var project = await server.ProjectAsync(device);
        using var client = new DeviceClient(server.Endpoint, device.Token);
        Assert.Null(await client.AgentClaimAsync(project));
        var request = new AgentRequest("call-1", 1, PlatformServer.Sha256("input"), "plate.prepare", Plate, "", 1);
        await server.AddAsync("agent-calls", new { projectId = project, runId = PlatformServer.Sha256("run"), request });
        var call = (await client.AgentClaimAsync(project))!;
        Assert.Equal((request, device.Id), (call.Request, call.DeviceId));
        Assert.Null(await client.AgentClaimAsync(project));
        var result = new AgentResult("prepared", Guid.NewGuid().ToString("N"), PlatformServer.Sha256("plan"), Plate);
        var ack = await client.AgentReportAsync(call, result);
        Assert.Equal((call.Id, result, false), (ack.Id, ack.Result, ack.ExecutionAuthorized));
        Assert.Equal("PLATFORM_HTTP_409", (await Assert.ThrowsAsync<IOException>(() => client.AgentReportAsync(call, result))).Message);
    }

    [Fact]
    public async Task HandoffSummariesAreFlushedOnceAndOldOnesArchived()
    {
        using var temp = new TempWorkspace();
        var device = await server.PairAsync();
        var project = await server.ProjectAsync(device);
        using var client = new DeviceClient(server.Endpoint, device.Token);
        var workspace = CloudProjectWorkspace.Open(temp.File("garsaza.json", JsonSerializer.Serialize(new { workspaceRoot = temp.Root })), server.Endpoint, device.Id, project);
        var outbox = new HandoffOutbox(workspace.Scope);
        string Id() => Guid.NewGuid().ToString("N");
        var waiting = new HandoffSummary(project, device.Id, Id(), Id(), Id(), PlatformServer.Sha256("plan"), 1, "awaiting_local_confirmation", null);
        var completed = waiting with { Status = "completed", Result = new(Id(), Id(), PlatformServer.Sha256("receipt"), PlatformServer.Sha256("evidence")) };
        outbox.Enqueue(waiting);
        outbox.Enqueue(completed);
        outbox.Enqueue(completed);
        Assert.Equal(2, await outbox.FlushAsync(client.ReportHandoffAsync));
        Assert.Equal(0, await outbox.FlushAsync(client.ReportHandoffAsync));
        Assert.Empty(outbox.PreviewArchive().Items);
        var first = workspace.Scope.Resolve($".garsaza/handoff-outbox/{waiting.RequestId}-0000001.event.json");
        File.SetLastWriteTimeUtc(first + ".ack", DateTime.UtcNow.AddDays(-HandoffOutbox.ArchiveAfterDays - 1));
        var preview = outbox.PreviewArchive();
        Assert.Equal(Path.GetFileName(first), preview.Items.Single().File);
        Assert.Equal("ARCHIVE_PREVIEW_CHANGED", Assert.Throws<IOException>(() => outbox.Archive(PlatformServer.Sha256("other"), true)).Message);
        Assert.Equal(1, outbox.Archive(preview.Hash, true));
        Assert.False(File.Exists(first));
        Assert.Equal(0, await outbox.FlushAsync(client.ReportHandoffAsync));
    }

    [Fact]
    public async Task EndpointTokenAndBindingRefusals()
    {
        foreach (var endpoint in new[] { "http://127.0.0.1:1/", "https://user:secret@127.0.0.1/", "https://127.0.0.1/?a=1", "https://127.0.0.1/#x", "/v1" })
            Assert.Equal("PLATFORM_ENDPOINT_INVALID", Assert.Throws<IOException>(() => AnalysisClient.ValidateEndpoint(endpoint)).Message);
        Assert.Equal("https://127.0.0.1/api/", AnalysisClient.ValidateEndpoint("https://127.0.0.1/api").AbsoluteUri);

        using (var stranger = new DeviceClient(server.Endpoint, new string('a', 64)))
            Assert.Equal("PLATFORM_HTTP_401", (await Assert.ThrowsAsync<IOException>(() => stranger.ClaimAsync())).Message);
        using (var unpaired = new DeviceClient(server.Endpoint))
            Assert.Equal("PLATFORM_HTTP_403", (await Assert.ThrowsAsync<IOException>(() => unpaired.PairAsync(PlatformServer.Sha256("wrong"), "工位"))).Message);

        using var temp = new TempWorkspace();
        var device = await server.PairAsync();
        var configuration = temp.File("garsaza.json", JsonSerializer.Serialize(new { workspaceRoot = temp.Root }));
        var project = await server.ProjectAsync(device);
        var opened = CloudProjectWorkspace.Open(configuration, server.Endpoint, device.Id, project);
        var bindingFile = opened.Scope.Resolve(".garsaza/cloud-binding.json");
        File.WriteAllText(bindingFile, File.ReadAllText(bindingFile).Replace(project, new string('0', 64)));
        Assert.Equal("CLOUD_PROJECT_BINDING_MISMATCH", Assert.Throws<IOException>(() => CloudProjectWorkspace.Open(configuration, server.Endpoint, device.Id, project)).Message);
        Assert.Equal("CLOUD_SCOPE_ID_INVALID", Assert.Throws<IOException>(() => CloudProjectWorkspace.Open(configuration, server.Endpoint, device.Id, "p1")).Message);
    }
}
