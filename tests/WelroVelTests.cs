using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BpmStandIn;
using IBM.RPA.MetaBot.WelroVel;
using IBM.RPA.MetaBot.WelroVel.Internal;
using Newtonsoft.Json.Linq;
using Xunit;

public class WelroVelTests : IDisposable {

    private BpmServer server;
    /// <summary>
    /// This is the same JObject that the server is given, so claims and completions made over HTTP
    /// show up here through TaskObject.
    /// </summary>
    private JObject data;
    /// <summary>
    /// A fresh GUID-named folder per test instance keeps parallel or repeated runs from sharing
    /// .atmx files.
    /// </summary>
    private string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public WelroVelTests() {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Review Invoice.atmx"), "");
        File.WriteAllText(Path.Combine(folder, "Approve Order.atmx"), "");
    }

    public void Dispose() {
        server.Stop();
        Directory.Delete(folder, true);
    }

    // Starts the stand-in on a free loopback port with the tasks given; answers the systems JSON that points at it.
    private string Start(string password, params string[] tasks) {
        data = JObject.Parse("{\"users\": {\"bot\": \"secret\"}, \"tasks\": [" + string.Join(",", tasks) + "]}");
        // Binding port 0 lets the OS pick a free loopback port. The probe is stopped at once so
        // that the HttpListener can take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint) probe.LocalEndpoint).Port;
        probe.Stop();
        server = new BpmServer("http://127.0.0.1:" + port + "/", data);
        server.Start();
        // An interval of 0 seconds and a loop count of 2 keep the empty-queue test down to two
        // quick tries.
        return "{\"bpm\": {\"url\": \"http://127.0.0.1:" + port + "\", \"username\": \"bot\", \"password\": \"" + password +
            "\", \"getNextIntervalSeconds\": 0, \"getNextMaxLoopCount\": 2}}";
    }

    private static string ReadyTask(string tkiid, string name, string priority) {
        return "{\"tkiid\": \"" + tkiid + "\", \"name\": \"" + name + "\", \"state\": \"STATE_READY\", \"priority\": \"" + priority +
            "\", \"input\": {\"invoiceId\": \"INV-" + tkiid + "\", \"amount\": 120.5}}";
    }

    private JToken TaskObject(string tkiid) {
        // A JSONPath filter on tkiid. The id is put inside quotes as it stands, which works for
        // the digit ids used here.
        return data.SelectToken("tasks[?(@.tkiid == '" + tkiid + "')]");
    }

    [Fact]
    public void GetNextTaskClaimsMatchingTasksInSortOrderButNotTheCurrentScript() {
        string systems = Start("secret", ReadyTask("101", "Review Invoice", "2"), ReadyTask("102", "Approve Order", "1"),
            ReadyTask("103", "Other Activity", "0"), ReadyTask("104", "Review Invoice", "3"));
        // The task path is Approve Order.atmx, and the folder also holds Review Invoice.atmx.
        string taskPath = Path.Combine(folder, "Approve Order.atmx");

        Assert.Equal("101", WelroVel.GetNextTask(systems, "bpm", taskPath, "priority"));
        Assert.Equal("104", WelroVel.GetNextTask(systems, "bpm", taskPath, "priority"));
        Assert.Equal("STATE_READY", (string) TaskObject("102")["state"]);
    }

    [Fact]
    public void GetTaskDetailsReturnsActivityNameSeparatorAndInput() {
        string systems = Start("secret", ReadyTask("101", "Review Invoice", "2"));

        // The expected text is the activity name, the separator, and then the name/data input
        // pairs folded back into one compact JSON object in their original order.
        Assert.Equal("Review Invoice###ibmrpa-separator###{\"invoiceId\":\"INV-101\",\"amount\":120.5}",
            WelroVel.GetTaskDetails(systems, "bpm", "101"));
    }

    [Fact]
    public void CompleteTaskPostsDataAsOutput() {
        string systems = Start("secret", ReadyTask("101", "Review Invoice", "2"));

        WelroVel.CompleteTask(systems, "bpm", "101", "{\"approved\": true, \"note\": \"ok\"}");

        Assert.Equal("STATE_COMPLETED", (string) TaskObject("101")["state"]);
        // Each property of the data JSON becomes a name/data pair in the posted output, in order.
        Assert.Equal("[{\"name\":\"approved\",\"data\":true},{\"name\":\"note\",\"data\":\"ok\"}]",
            TaskObject("101")["output"].ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public void GetNextTaskGivesNullWhenNothingMatchesAfterMaxLoopCount() {
        string systems = Start("secret", ReadyTask("103", "Other Activity", "0"));

        // The call runs on a task with a 10-second wait, so a loop that never ends fails the test
        // instead of hanging the run.
        Task<string> next = Task.Run(() => WelroVel.GetNextTask(systems, "bpm", folder, "priority"));
        Assert.True(next.Wait(10000), "GetNextTask did not stop after getNextMaxLoopCount tries");
        Assert.Null(next.Result);
        // Task 103 never matches, so it is never claimed.
        Assert.Equal("STATE_READY", (string) TaskObject("103")["state"]);
    }

    [Fact]
    public void UnknownSystemKeyListsTheKeys() {
        string systems = Start("secret");

        AggregateException e = Assert.Throws<AggregateException>(() => WelroVel.GetTaskDetails(systems, "other", "101"));
        Assert.IsType<ArgumentException>(e.InnerException);
        // The message is expected to list the keys that the systems JSON does hold.
        Assert.Contains("the keys are: [bpm]", e.InnerException.Message);
    }

    [Fact]
    public void WrongPasswordFailsTheCall() {
        string systems = Start("wrong", ReadyTask("101", "Review Invoice", "2"));

        AggregateException e = Assert.Throws<AggregateException>(() => WelroVel.GetNextTask(systems, "bpm", folder, "priority"));
        Assert.IsType<BPMCallFailedException>(e.InnerException);
        // The failure comes before getNext is reached, so the task stays ready.
        Assert.Equal("STATE_READY", (string) TaskObject("101")["state"]);
    }

    [Fact]
    public void NullOrEmptyDataCompletesWithNoOutput() {
        string systems = Start("secret", ReadyTask("101", "Review Invoice", "2"), ReadyTask("102", "Approve Order", "1"));

        WelroVel.CompleteTask(systems, "bpm", "101", "null");
        // The JSON literal null and a blank string are both expected to complete the task.
        WelroVel.CompleteTask(systems, "bpm", "102", " ");

        foreach(string tkiid in new[] { "101", "102" }) {
            Assert.Equal("STATE_COMPLETED", (string) TaskObject(tkiid)["state"]);
            // Assert.Empty passes on an empty JSON array or object, so the output must be present
            // and have no entries.
            Assert.Empty(TaskObject(tkiid)["output"]);
        }
    }

}
