using System.Drawing;
using System.Text.Json;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using static Cyneza.Tests.RhinoPanelHost;

namespace Cyneza.Tests;

/// <summary>The Rhino plug-in as Rhino loads it, its panel as the command opens it, driven from the page side.</summary>
public class RhinoPanelTests
{
    /// <summary>
    /// GetProperty throws when the property is absent, so a missing field fails the test.
    /// </summary>
    private static string Text(JsonElement m, string name) => m.GetProperty(name).GetString()!;

    [Fact]
    public void Load_CommandTogglesThePanel_WhosePageGetsTheState()
    {
        Assert.Equal(LoadReturnCode.Success, Loaded);
        Assert.Contains("chrome.webview.postMessage", Page.Html);
        // Mark 0 searches from the first message ever posted, so this finds the state sent when
        // the panel opened.
        var first = WaitFor(0, "state");
        Assert.False(first.GetProperty("isLoggedIn").GetBoolean());
        // The host seeded 40 earlier messages; the first state carries 30 of them, and hasMore is
        // set because more remain.
        Assert.Equal(30, first.GetProperty("messages").GetArrayLength());
        Assert.True(first.GetProperty("hasMore").GetBoolean());

        // The host's load already opened the panel, so one more run of the command is expected to
        // hide it and the next to show it again. Because of &&, the result is true only when the
        // command reports success.
        Assert.False(OnUi(() => RhinoApp.RunScript("CynezaPanel", false) && Panels.IsPanelVisible(PanelId)));
        Assert.True(OnUi(() => RhinoApp.RunScript("CynezaPanel", false) && Panels.IsPanelVisible(PanelId)));
    }

    [Fact]
    public void SignIn_ListsWorkflows_WrongPasswordIsShown_LogoutClears()
    {
        var state = SignIn();
        Assert.Equal(ServiceStandIn.Email, Text(state, "loggedInEmail"));
        Assert.Equal(new[] { ServiceStandIn.ImageWorkflowId, ServiceStandIn.ModelWorkflowId, ServiceStandIn.SolverWorkflowId, ServiceStandIn.VideoWorkflowId },
            state.GetProperty("workflows").EnumerateArray().Select(w => Text(w, "id")));

        // A failed sign-in is answered with a signInError message carrying the service's text, not
        // with a state.
        Assert.Equal("Invalid email or password", Text(Ask(new { cmd = "signIn", email = ServiceStandIn.Email, password = "wrong" }, "signInError"), "message"));

        // Logging out empties the workflow list and sets selectedIndex to -1, meaning nothing is
        // chosen.
        var loggedOut = Ask(new { cmd = "logout" }, "state");
        Assert.False(loggedOut.GetProperty("isLoggedIn").GetBoolean());
        Assert.Equal(0, loggedOut.GetProperty("workflows").GetArrayLength());
        Assert.Equal(-1, loggedOut.GetProperty("selectedIndex").GetInt32());
    }

    [Fact]
    public void SignUpWaitlistAndForgotPassword_ReachTheService_AndNeedTheirFields()
    {
        // A new GUID gives an address that no earlier sign-up in this process used.
        var email = "new-" + Guid.NewGuid().ToString("N") + "@cyneza.test";
        Assert.True(Ask(new { cmd = "signUp", name = "New", email, password = "pw" }, "signUpResult").GetProperty("ok").GetBoolean());
        Assert.Equal(email, Text(SignIn(email, "pw"), "loggedInEmail"));
        // The same request with an empty name gets the missing-fields message instead of ok.
        Assert.Equal("Name, email, and password are required.", Text(Ask(new { cmd = "signUp", name = "", email, password = "pw" }, "signUpResult"), "message"));

        Assert.True(Ask(new { cmd = "waitlist", name = "New", email, discipline = "Architecture" }, "waitlistResult").GetProperty("ok").GetBoolean());
        Assert.Contains(CynezaServer.Program.Waitlist, w => w.Contains(email) && w.Contains("Architecture"));
        Assert.Equal("Name and email are required.", Text(Ask(new { cmd = "waitlist", name = "New", email = "" }, "waitlistResult"), "message"));

        Assert.True(Ask(new { cmd = "forgotPassword", email }, "forgotPasswordResult").GetProperty("ok").GetBoolean());
        Assert.Contains(CynezaServer.Program.PasswordResets, r => r.Contains(email));
        // A lone space is treated as no email.
        Assert.Equal("Email is required.", Text(Ask(new { cmd = "forgotPassword", email = " " }, "forgotPasswordResult"), "message"));
    }

    [Fact]
    public void SelectedWorkflow_IsChosenAgainAfterSigningIn_AndKeptByRefresh()
    {
        var video = Select(SignIn(), ServiceStandIn.VideoWorkflowId);
        // The second SignIn logs out and back in, and the index it returns is the video
        // workflow's, so the choice survived the logout.
        Assert.Equal(video, SignIn().GetProperty("selectedIndex").GetInt32());

        var mark = Mark;
        Send(new { cmd = "refreshWorkflows" });
        // The refresh first posts a state with workflowsRefreshBusy set. The non-busy state then
        // carries the refreshed list of four, with the index still on the video workflow.
        WaitFor(mark, "state", s => s.GetProperty("workflowsRefreshBusy").GetBoolean());
        var refreshed = WaitFor(mark, "state", s => !s.GetProperty("workflowsRefreshBusy").GetBoolean());
        Assert.Equal(4, refreshed.GetProperty("workflows").GetArrayLength());
        Assert.Equal(video, refreshed.GetProperty("selectedIndex").GetInt32());
    }

    [Fact]
    public void Send_WithViewportAndFile_ShowsTheReply_SavesAndPagesHistory_AttachesOnlyChatImages()
    {
        var state = SignIn();
        // Signing in shows one page of 30 from the saved history, whatever its full length.
        Assert.Equal(30, state.GetProperty("messages").GetArrayLength());
        Select(state, ServiceStandIn.ImageWorkflowId);
        var file = Path.Combine(AppData, "attached.png");
        // An 8x8 PNG; the reply image's check for a width above 8 tells it apart from this file.
        using (var bmp = new Bitmap(8, 8)) bmp.Save(file);

        var reply = Prompt("a red cube", true, file);
        Assert.StartsWith("Image from viewport got \"a red cube\" with 2 file(s) and a viewport image.", Text(reply, "text"));
        var image = reply.GetProperty("imagePaths")[0].GetString()!;
        Assert.StartsWith("https://cyneza.images/", image);
        // Maps the image URL back to disk by joining the cyneza.images virtual host folder with
        // the rest of the URL, then making the path absolute.
        var local = Path.GetFullPath(Path.Combine(Page.VirtualHostFolders["cyneza.images"], image.Substring("https://cyneza.images/".Length)));
        using (var saved = new Bitmap(local)) Assert.True(saved.Width > 8);

        var history = JsonDocument.Parse(File.ReadAllText(History)).RootElement.EnumerateArray().ToList();
        // The last two saved entries are the prompt and the reply, so the run was appended to the
        // history file.
        Assert.Equal(new[] { "a red cube", Text(reply, "text") }, history.Skip(history.Count - 2).Select(m => Text(m, "text")));
        // loadMore brings in the rest of the history: the message count now equals the whole saved
        // history, and hasMore turns false.
        var paged = Ask(new { cmd = "loadMore" }, "state");
        Assert.Equal(history.Count, paged.GetProperty("messages").GetArrayLength());
        Assert.False(paged.GetProperty("hasMore").GetBoolean());

        File.Copy(file, Path.Combine(AppData, "ZenveVik", "outside.png"));
        var mark = Mark;
        Send(new { cmd = "attachFromUrl", url = "https://cyneza.images/../outside.png" });
        Send(new { cmd = "attachFromUrl", url = image });
        // Of the two attachFromUrl requests, only the one naming the served image yields
        // fileAttached, carrying its local path. The ../ URL pointing at the copied file yields
        // none.
        Assert.Equal(new[] { local }, Posted(mark, "fileAttached").Select(m => Text(m, "path")));
    }

    [Fact]
    public void ImportModel_OfTheServedObj_LandsInTheDocument()
    {
        Select(SignIn(), ServiceStandIn.ModelWorkflowId);
        // The model workflow's reply carries an OBJ URL for a box built from the prompt's numbers.
        var model = Prompt("box 2 3 4", false).GetProperty("modelPaths")[0].GetString()!;
        Assert.EndsWith(".obj", model);

        Send(new { cmd = "importModel", url = model });
        var name = model.Substring(model.LastIndexOf('/') + 1);
        // Checks every 20 ms, for up to 30 seconds, for an object named as the URL's last path
        // segment, since the import may finish after Send returns.
        for (var end = DateTime.UtcNow.AddSeconds(30); !RhinoDoc.ActiveDoc.Objects.Contains(name) && DateTime.UtcNow < end;) Thread.Sleep(20);
        Assert.Contains(name, RhinoDoc.ActiveDoc.Objects);
    }
}
