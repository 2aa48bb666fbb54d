using System.Net;
using System.Net.Sockets;

// The hosts' and the library's state is static (sessions, the active canvas), as in the real hosts: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyneza.Tests;

/// <summary>
/// Starts the Cyneza service stand-in (stubs/CynezaServer) in this process on a free loopback port the first
/// time BaseUrl is read, and sets CYNEZA_BASE_URL to it, so read BaseUrl before touching CynezaAuth or
/// CynezaAccountComponent. What the stand-in's data file (stubs/CynezaServer/data.json) holds:
/// - account Email / Password (name Name), whose account key is AccountKey;
/// - deployed workflows, one per kind, each with its own key: ImageWorkflowId (text + image from the input
///   image or the prompt; ImageWorkflowKey), ModelWorkflowId (OBJ box from numbers in the prompt;
///   ModelWorkflowKey), SolverWorkflowId (solver suggestions; SolverWorkflowKey), VideoWorkflowId
///   (VideoWorkflowKey).
/// ExecuteUrl(id) gives a workflow's execute URL.
/// </summary>
public static class ServiceStandIn
{
    public const string Email = "demo@cyneza.test";
    public const string Password = "demo-pass";
    public const string Name = "Demo User";
    public const string AccountKey = "ck_demo_account";
    public const string ImageWorkflowId = "wf-image";
    public const string ImageWorkflowKey = "wk_image";
    public const string ModelWorkflowId = "wf-model";
    public const string ModelWorkflowKey = "wk_model";
    public const string SolverWorkflowId = "wf-solver";
    public const string SolverWorkflowKey = "wk_solver";
    public const string VideoWorkflowId = "wf-video";
    public const string VideoWorkflowKey = "wk_video";

    private static readonly Lazy<string> Url = new(() =>
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        CynezaServer.Program.Start(port);
        string url = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("CYNEZA_BASE_URL", url);
        return url;
    });

    public static string BaseUrl => Url.Value;

    public static string ExecuteUrl(string workflowId) => $"{BaseUrl}/api/workflows/{workflowId}/execute";
}
