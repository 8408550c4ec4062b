// Stand-in for the BPM server, which can't be had here: a small loopback HTTP server that answers the four
// REST calls BPMRESTClient makes (login, getNext, task details, complete), from users and tasks held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BpmStandIn {

    public class BpmServer {

        private HttpListener listener = new HttpListener();
        private string basePath;
        private JObject data;
        private HashSet<string> csrfTokens = new HashSet<string>();

        // data: {"users": {"<name>": "<password>"}, "tasks": [{"tkiid", "name", "state", <sort fields>, "input": {...}}]};
        // claiming and completing a task change its object in data.
        public BpmServer(string prefix, JObject data) {
            this.data = data;
            basePath = new Uri(prefix).AbsolutePath;
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args) {
            BpmServer server = new BpmServer(args[0], JObject.Parse(File.ReadAllText(args[1])));
            server.Start();
            Console.WriteLine("BPM stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() {
            listener.Start();
            new Thread(() => {
                while(true) {
                    HttpListenerContext context;
                    try {
                        context = listener.GetContext();
                    } catch(Exception) {
                        return; // stopped
                    }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() {
            listener.Close();
        }

        private void Handle(HttpListenerContext context) {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Substring(basePath.Length);
            if(!IsAuthorized(request.Headers["Authorization"])) {
                Send(context, 401, null);
                return;
            }
            if(request.HttpMethod == "POST" && path == "bpm/system/login") {
                string token = Guid.NewGuid().ToString("N");
                csrfTokens.Add(token);
                Send(context, 200, new JObject(new JProperty("csrf_token", token)));
                return;
            }
            if(request.HttpMethod == "PUT" && path == "rest/bpm/wle/v1/task" && request.QueryString["action"] == "getNext") {
                Send(context, 200, new JObject(new JProperty("tkiid", GetNext(request.QueryString["queryFilter"], request.QueryString["sortAttributes"]))));
                return;
            }
            Match match = Regex.Match(path, "^bpm/user-tasks/([^/]+)(/complete)?$");
            bool complete = match.Success && match.Groups[2].Success;
            if(!match.Success || request.HttpMethod != (complete ? "POST" : "GET")) {
                Send(context, 404, null);
                return;
            }
            if(!csrfTokens.Contains(request.Headers["BPMCSRFToken"] ?? "")) {
                Send(context, 403, null);
                return;
            }
            string tkiid = Uri.UnescapeDataString(match.Groups[1].Value);
            JObject task = data["tasks"].Children<JObject>().FirstOrDefault(t => (string) t["tkiid"] == tkiid);
            if(task == null) {
                Send(context, 404, null);
            } else if(!complete) {
                JArray input = new JArray(((JObject) task["input"]).Properties().Select(p =>
                    new JObject(new JProperty("name", p.Name), new JProperty("data", p.Value))));
                Send(context, 200, new JObject(new JProperty("name", task["name"]), new JProperty("input", input)));
            } else if((string) task["state"] == "STATE_COMPLETED") {
                Send(context, 409, null);
            } else {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                task["output"] = JObject.Parse(body)["output"];
                task["state"] = "STATE_COMPLETED";
                Console.WriteLine("completed " + tkiid + ": " + task["output"].ToString(Formatting.None));
                Send(context, 200, new JObject());
            }
        }

        private bool IsAuthorized(string authorization) {
            if(authorization == null || !authorization.StartsWith("Basic ")) {
                return false;
            }
            string[] credentials = Encoding.ASCII.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            return credentials.Length == 2 && (string) data["users"][credentials[0]] == credentials[1];
        }

        // queryFilter: STATE=<state> AND NAME IN ('a','b'), '' standing for a quote in a name
        private string GetNext(string queryFilter, string sortAttribute) {
            Match filter = Regex.Match(queryFilter, @"^STATE=(\S+) AND NAME IN \((.*)\)$");
            if(!filter.Success) {
                return null;
            }
            List<string> names = Regex.Matches(filter.Groups[2].Value, "'((?:[^']|'')*)'").Cast<Match>()
                .Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
            JObject task = data["tasks"].Children<JObject>()
                .Where(t => (string) t["state"] == filter.Groups[1].Value && names.Contains((string) t["name"]))
                .OrderBy(t => (string) t[sortAttribute], StringComparer.Ordinal)
                .FirstOrDefault();
            if(task == null) {
                return null;
            }
            task["state"] = "STATE_CLAIMED";
            return (string) task["tkiid"];
        }

        private static void Send(HttpListenerContext context, int status, JObject body) {
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body == null ? "" : body.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

    }

}
