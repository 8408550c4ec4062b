/*
 * Exposes blocking entry points that read a JSON map of named systems, pick one system's settings,
 * and use a pooled REST client for three jobs: completing a task, polling for the next ready task,
 * or fetching a task's name and input data. Each public method waits on its async counterpart. The
 * async method validates its arguments, gets a client through GetRESTClient, and returns the
 * client to the pool in a finally block. BPMRESTClient keeps a static pool of clients keyed by a
 * SHA-512 hash of URL, credentials and the certificate flag, and refreshes a CSRF header before
 * the completion and details calls. GeneralUtils appends trace lines to a file only when an
 * environment variable names one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using IBM.RPA.MetaBot.WelroVel.Internal;


namespace IBM.RPA.MetaBot.WelroVel {

    /// <summary>
    /// Every operation takes the whole systems JSON and a key that selects one entry, so no
    /// configuration is held between calls; only the client pool persists.
    /// </summary>
    public class WelroVel {

        private static string CLASS_NAME = "WelroVel";


        /// <summary>
        /// Blocks the calling thread until completion finishes; because Wait is used, a failure
        /// reaches the caller wrapped in an AggregateException.
        /// </summary>
        public static void CompleteTask(string systemsJson, string systemKey, string tkiid, string data) {
            CompleteTaskAsync(systemsJson, systemKey, tkiid, data).Wait();
        }

        protected static async Task CompleteTaskAsync(string systemsJson, string systemKey, string tkiid, string data) {
            // The systems JSON carries usernames and passwords, so only a placeholder is logged
            // for it.
            GeneralUtils.LogEntry(CLASS_NAME, "CompleteTaskAsync", systemsJson == null ? "null" : "{...}", systemKey, tkiid, data);
            GeneralUtils.CheckNotNull(systemsJson, "systemsJson");
            GeneralUtils.CheckNotNull(systemKey, "systemKey");
            GeneralUtils.CheckNotNull(tkiid, "tkiid");

            JObject dataObject = null;
            // Null, blank, or exactly the text null in any letter case mean no output data, and
            // the completion body then carries an empty output array. " null " with surrounding
            // spaces is not caught by the Equals check and goes to the parser. Any other text must
            // parse as a JSON object, or JObject.Parse throws before a client is taken from the
            // pool.
            if(data != null && data.Trim().Length > 0 && !data.Equals("null", StringComparison.InvariantCultureIgnoreCase)) {
                dataObject = JObject.Parse(data);
            }

            // Only the client is needed here; the settings half of the result is ignored.
            BPMRESTClient client = GetRESTClient(systemsJson, systemKey).Client;

            // The try starts only after a client is obtained, so Release runs for exactly the
            // client taken, including when the REST call throws.
            try {
                await client.CompleteTaskAsync(tkiid, dataObject);
                GeneralUtils.LogExit(CLASS_NAME, "CompleteTaskAsync");
            } finally {
                BPMRESTClient.Release(client);
            }
        }


        /// <summary>
        /// Result blocks until a task id is found or the loop limit runs out; exceptions arrive
        /// wrapped in an AggregateException.
        /// </summary>
        public static string GetNextTask(string systemsJson, string systemKey, string taskPath, string sortAttributes) {
            return GetNextTaskAsync(systemsJson, systemKey, taskPath, sortAttributes).Result;
        }

        protected static async Task<string> GetNextTaskAsync(string systemsJson, string systemKey, string taskPath, string sortAttributes) {
            GeneralUtils.LogEntry(CLASS_NAME, "GetNextTaskAsync", systemsJson == null ? "null" : "{...}", systemKey, taskPath, sortAttributes);
            GeneralUtils.CheckNotNull(systemsJson, "systemsJson");
            GeneralUtils.CheckNotNull(systemKey, "systemKey");
            GeneralUtils.CheckNotNull(taskPath, "taskPath");
            GeneralUtils.CheckNotNull(sortAttributes, "sortAttributes");

            // Activity names are the .atmx file names, without extension, in the task folder. A
            // path to one .atmx file means its folder, with that file left out. Example:
            // C:\bots\A.atmx with siblings B.atmx and C.atmx yields the names B and C.
            List<string> taskActivityNames = new List<string>();
            string currentActivityXMLFile = null;
            // EndsWith here is case-sensitive, so a path ending in .ATMX is treated as a folder.
            if(taskPath.EndsWith(".atmx")) {
                currentActivityXMLFile = taskPath;
                taskPath = Path.GetDirectoryName(taskPath);
            }
            // Only the top folder is scanned, and the exclusion ignores case so the current file
            // is dropped even if its path casing differs.
            foreach(string xmlFile in Directory.GetFiles(taskPath, "*.atmx", SearchOption.TopDirectoryOnly)) {
                if(!xmlFile.Equals(currentActivityXMLFile, StringComparison.InvariantCultureIgnoreCase)) {
                    taskActivityNames.Add(Path.GetFileNameWithoutExtension(xmlFile));
                }
            }

            BPMRESTClientAndSettings clientAndSettings =
                GetRESTClient(systemsJson, systemKey);
            JObject settings = clientAndSettings.Settings;
            BPMRESTClient client = clientAndSettings.Client;

            // Polling defaults to 10 seconds. An integer getNextIntervalSeconds of 3 gives 3000
            // ms, while other JSON types, such as the string "3", are ignored.
            int waitTimeInMillis = 10000;
            JToken waitTimeToken = settings.GetValue("getNextIntervalSeconds");
            if(waitTimeToken != null && waitTimeToken.Type == JTokenType.Integer) {
                waitTimeInMillis = 1000 * (int) waitTimeToken;
            }
            GeneralUtils.Log(CLASS_NAME, "GetNextTaskAsync", "Wait time in milliseconds: " + waitTimeInMillis);
            // -1 means poll without limit; an integer getNextMaxLoopCount of 5 allows at most five
            // requests.
            int maxLoopCount = -1;
            JToken maxLoopCountToken = settings.GetValue("getNextMaxLoopCount");
            if(maxLoopCountToken != null && maxLoopCountToken.Type == JTokenType.Integer) {
                maxLoopCount = (int) maxLoopCountToken;
            }
            GeneralUtils.Log(CLASS_NAME, "GetNextTaskAsync", "Max loop count: " + maxLoopCount);

            try {
                string response = null;
                int loopCount = 0;
                // loopCount++ is a post-increment. With maxLoopCount 2 the tests are 2>0 and 2>1
                // before the two requests, and then 2>2 stops the loop. With 0, no request is
                // sent. The loop also ends on the first task id, and null is returned if none came
                // within the limit.
                while(response == null && (maxLoopCount == -1 || maxLoopCount > loopCount++)) {
                    response = await client.GetNextTaskAsync(taskActivityNames, sortAttributes);
                    if(response == null) {
                        // Thread.Sleep blocks this thread between polls, and it also runs after
                        // the last unsuccessful request, so a limited run takes about maxLoopCount
                        // intervals.
                        System.Threading.Thread.Sleep(waitTimeInMillis);
                    }
                }
                GeneralUtils.LogExit(CLASS_NAME, "GetNextTaskAsync", response);
                return response;
            } finally {
                BPMRESTClient.Release(client);
            }
        }


        /// <summary>
        /// Returns the pooled client together with the selected settings object, because
        /// GetNextTaskAsync reads its polling options from the same settings.
        /// </summary>
        private static BPMRESTClientAndSettings GetRESTClient(string systemsJson, string systemKey) {
            GeneralUtils.LogEntry(CLASS_NAME, "GetRESTClient", systemsJson == null ? "null" : "{...}", systemKey);
            GeneralUtils.CheckNotNull(systemsJson, "systemsJson");
            GeneralUtils.CheckNotNull(systemKey, "systemKey");

            // The parser throws if systemsJson is not a JSON object.
            JObject systemsObject = JObject.Parse(systemsJson);
            JToken systemSettings = systemsObject.GetValue(systemKey);
            // A missing key, or a key whose value is not an object, is rejected with every
            // top-level key listed; for example, key prod against {"dev":{...}} reports the keys
            // are: [dev].
            if(systemSettings == null || !(systemSettings is JObject)) {
                List<string> keysList = new List<string>();
                foreach(KeyValuePair<string, JToken> systemJson in systemsObject) {
                    keysList.Add(systemJson.Key);
                }
                string message = "The systems JSON object does not contain a property named '" + systemKey +
                    "', the keys are: [" + string.Join(",", keysList.ToArray()) + "].";
                GeneralUtils.Log(CLASS_NAME, "GetRESTClient", message);
                throw new ArgumentException(message);
            }
            JObject settings = (JObject) systemSettings;

            // The flag accepts a JSON boolean, or a string equal to true after trimming, ignoring
            // case. Any other value, or no value, leaves certificate validation on.
            bool skipSSLCertificateCheck = false;
            JToken skipSSLCertificateCheckToken = settings.GetValue("skipSSLCertificateCheck");
            if(skipSSLCertificateCheckToken != null && skipSSLCertificateCheckToken.Type == JTokenType.Boolean) {
                skipSSLCertificateCheck = (bool) skipSSLCertificateCheckToken;
            } else if(skipSSLCertificateCheckToken != null && skipSSLCertificateCheckToken.Type == JTokenType.String) {
                skipSSLCertificateCheck = ((string) skipSSLCertificateCheckToken).Trim().Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }

            // The settings must supply url. The username and password strings feed both the pool
            // key and the Basic authorization header.
            BPMRESTClient client = BPMRESTClient.Get(
                    (string) settings.GetValue("url"),
                    (string) settings.GetValue("username"),
                    (string) settings.GetValue("password"),
                    skipSSLCertificateCheck);
            BPMRESTClientAndSettings resp = new BPMRESTClientAndSettings();
            resp.Client = client;
            resp.Settings = settings;
            GeneralUtils.LogExit(CLASS_NAME, "GetRESTClient", resp);
            return resp;
        }


        /// <summary>
        /// Result blocks until the details arrive; exceptions come wrapped in an
        /// AggregateException.
        /// </summary>
        public static string GetTaskDetails(string systemsJson, string systemKey, string tkiid) {
            return GetTaskDetailsAsync(systemsJson, systemKey, tkiid).Result;
        }

        protected static async Task<string> GetTaskDetailsAsync(string systemsJson, string systemKey, string tkiid) {
            GeneralUtils.LogEntry(CLASS_NAME, "GetTaskDetailsAsync", systemsJson == null ? "null" : "{...}", systemKey, tkiid);
            GeneralUtils.CheckNotNull(systemsJson, "systemsJson");
            GeneralUtils.CheckNotNull(systemKey, "systemKey");
            GeneralUtils.CheckNotNull(tkiid, "tkiid");

            BPMRESTClient client = GetRESTClient(systemsJson, systemKey).Client;

            try {
                TaskDetails response = await client.GetTaskDetailsAsync(tkiid);
                // The name and the compact input JSON are joined by a fixed separator literal so a
                // caller can split them back apart. For example, name Review with input {"a":1}
                // gives Review###ibmrpa-separator###{"a":1}.
                string result = response.ActivityName + "###ibmrpa-separator###" + response.InputData.ToString(Formatting.None);
                GeneralUtils.LogExit(CLASS_NAME, "GetTaskDetailsAsync", result);
                return result;
            } finally {
                BPMRESTClient.Release(client);
            }
        }

    }

}





namespace IBM.RPA.MetaBot.WelroVel.Internal {
    /// <summary>
    /// Thrown when the server answers with a non-success status; it carries no message or status
    /// code, and those appear only in the log.
    /// </summary>
    [Serializable]
    public class BPMCallFailedException : Exception {
        public BPMCallFailedException() {}
    }
    

    /// <summary>
    /// Holds a task's activity name and its inputs, flattened to an object that maps each input
    /// name to its data.
    /// </summary>
    public class TaskDetails {
        public readonly string ActivityName;
        public readonly JObject InputData;
        public TaskDetails(string activityName, JObject inputData) {
            ActivityName = activityName;
            InputData = inputData;
        }

        public override string ToString() {
            // Input values stay out of log lines; only a placeholder shows whether they exist.
            return "TaskDetails (ActivityName=" + ActivityName + ", + InputData=" + (InputData == null ? "null" : "{...}") + ")";
        }
    }


    /// <summary>
    /// Wraps one HttpClient bound to a base URL and credentials, and tracks when its CSRF header
    /// must be renewed. Instances come from Get and go back through Release. Between those calls
    /// the holder has sole use, because a popped client is no longer on any stack.
    /// </summary>
    public class BPMRESTClient {
        /// <summary>
        /// Idle clients per settings hash. The dictionary lock guards lookup and insertion, and
        /// each stack's own lock guards push and pop.
        /// </summary>
        private static Dictionary<string, Stack<BPMRESTClient>> ALL_CLIENTS = new Dictionary<string, Stack<BPMRESTClient>>();
        private static string CLASS_NAME = "BPMRESTClient";

        private HttpClient client;
        public readonly string Hash;
        /// <summary>
        /// Starts one second in the past so the first call that checks the token requests one.
        /// </summary>
        private DateTime csrfTokenExpiration = DateTime.Now.AddSeconds(-1);

        /// <summary>
        /// Runs once, before the class is first used. ServicePointManager settings are
        /// process-wide, so the protocol list also applies to other connections in the process that
        /// use it.
        /// </summary>
        static BPMRESTClient() {
            // Add TLS 1.1 & 1.2 support
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls /* TLS 1.0 */ | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Pops an idle client for a known hash. The hash must already be in the dictionary and its
        /// stack must hold a client; otherwise the indexer or Pop throws.
        /// </summary>
        public static BPMRESTClient Get(string hash) {
            GeneralUtils.LogEntry(CLASS_NAME, "Get", hash);
            Stack<BPMRESTClient> stackOfClients;
            lock(ALL_CLIENTS) {
                stackOfClients = ALL_CLIENTS[hash];
            }
            BPMRESTClient client;
            lock(stackOfClients) {
                client = stackOfClients.Pop();
            }
            GeneralUtils.LogExit(CLASS_NAME, "Get", client);
            return client;
        }

        /// <summary>
        /// Returns an idle pooled client for the same settings or builds a new one. Clients enter
        /// the pool only through Release, so a hash's stack grows to the largest number of its
        /// clients held at once.
        /// </summary>
        public static BPMRESTClient Get(string url, string username, string password, bool skipSSLCertificateCheck) {
            GeneralUtils.LogEntry(CLASS_NAME, "Get", url, username, (password == null ? "null" : "********"), skipSSLCertificateCheck);
            if(!url.EndsWith("/")) {
                url += "/";
            }

            // The key covers every value that shapes the HttpClient. Hashing it keeps the password
            // out of the key and out of log lines that print the client.
            string hashInput = url + "$%$" + username + "$%$" + password + "$%$" + skipSSLCertificateCheck.ToString();
            byte[] hashInputBytes = Encoding.UTF8.GetBytes(hashInput);
            string hash = System.Convert.ToBase64String(new System.Security.Cryptography.SHA512Managed().ComputeHash(hashInputBytes));
            
            // Initialize the client if it does not exist in the pool
            Stack<BPMRESTClient> stackOfClients;
            // The stack is created once under the dictionary lock, so concurrent first calls for a
            // hash share the same stack.
            lock(ALL_CLIENTS) {
                if(!ALL_CLIENTS.TryGetValue(hash, out stackOfClients)) {
                    stackOfClients = new Stack<BPMRESTClient>();
                    ALL_CLIENTS[hash] = stackOfClients;
                }
            }

            // Get a client from the pool
            BPMRESTClient client = null;
            // The Count check is needed because Pop on an empty stack throws.
            lock(stackOfClients) {
                if(stackOfClients.Count > 0) {
                    client = stackOfClients.Pop();
                }
            }

            // If there was no client in the pool, create one
            if(client == null) {
                GeneralUtils.Log(CLASS_NAME, "Get", "Creating new client.");
                // WebRequestHandler allows a per-handler certificate callback. With the flag set,
                // the callback accepts every server certificate for this client only.
                WebRequestHandler handler = new WebRequestHandler();
                if(skipSSLCertificateCheck) {
                    handler.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true; // ignore SSL issues!
                }
                HttpClient httpClient = new HttpClient(handler);
                httpClient.BaseAddress = new Uri(url);
                
                // Set the username and password to use as Authorization
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Basic", System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password))
                );

                // Always accept JSON responses from the services
                httpClient.DefaultRequestHeaders.Accept.Clear();
                // Every request through this client sends Accept: application/json.
                httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                
                // The new client is handed out directly and joins the stack only when the caller
                // passes it to Release.
                client = new BPMRESTClient(hash, httpClient);
            }

            GeneralUtils.LogExit(CLASS_NAME, "Get", client);
            return client;
        }

        /// <summary>
        /// Pushes the client back onto its hash's stack. The hash came from Get, which created the
        /// dictionary entry.
        /// </summary>
        public static void Release(BPMRESTClient client) {
            GeneralUtils.LogEntry(CLASS_NAME, "Release", client);
            Stack<BPMRESTClient> stackOfClients;
            lock(ALL_CLIENTS) {
                stackOfClients = ALL_CLIENTS[client.Hash];
            }
            lock(stackOfClients) {
                stackOfClients.Push(client);
            }
            GeneralUtils.LogExit(CLASS_NAME, "Release");
        }

        private BPMRESTClient(string hash, HttpClient client) {
            this.client = client;
            Hash = hash;
        }




        /// <summary>
        /// When the cached token has expired, posts a login request for a fresh CSRF token and
        /// stores it as a default header, so every later request on this HttpClient carries it.
        /// </summary>
        private async Task CheckCsrfTokenAsync() {
            GeneralUtils.LogEntry(CLASS_NAME, "CheckCsrfTokenAsync");
            if(csrfTokenExpiration < DateTime.Now) {
                GeneralUtils.Log(CLASS_NAME, "CheckCsrfTokenAsync", "Requesting new CSRF token");

                // Do the request
                string url = "bpm/system/login";
                // The body requests a 7200-second token lifetime and asks not to refresh group
                // data.
                HttpContent content = new StringContent("{\"refresh-groups\":false,\"requested-lifetime\":7200}", Encoding.UTF8, "application/json");
                GeneralUtils.Log(CLASS_NAME, "CheckCsrfTokenAsync", "URL: " + client.BaseAddress + url);
                try {
                    using(HttpResponseMessage response = await client.PostAsync(url, content)) {
                        GeneralUtils.Log(CLASS_NAME, "CheckCsrfTokenAsync", "response code: " + (int) response.StatusCode);
                        // A failed login leaves csrfTokenExpiration unchanged, so the next call
                        // tries again.
                        if(!response.IsSuccessStatusCode) {
                            throw new BPMCallFailedException();
                        }

                        string responseString = await response.Content.ReadAsStringAsync();
                        JObject csrfResponse = JObject.Parse(responseString);

                        // DefaultRequestHeaders.Add appends, so the old value is removed first to
                        // avoid sending two tokens.
                        client.DefaultRequestHeaders.Remove("BPMCSRFToken");
                        client.DefaultRequestHeaders.Add("BPMCSRFToken", (string) csrfResponse.GetValue("csrf_token"));

                        csrfTokenExpiration = DateTime.Now.AddSeconds(7140); // refresh the token 1 minute before it expires
                    }
                } catch(HttpRequestException e) {
                    GeneralUtils.Log(CLASS_NAME, "CheckCsrfTokenAsync", e.ToString());
                    // Connection-level failures are logged and rethrown. Non-success statuses
                    // surface as BPMCallFailedException, which this catch does not handle.
                    throw e;
                }
            }
            GeneralUtils.LogExit(CLASS_NAME, "CheckCsrfTokenAsync");
        }



        /// <summary>
        /// Completes the task by posting each property of outputData as one name/data entry. For
        /// example, {"x":1,"y":"a"} is sent as
        /// {"output":[{"name":"x","data":1},{"name":"y","data":"a"}]}, and null outputData sends an
        /// empty output array.
        /// </summary>
        public async Task CompleteTaskAsync(string tkiid, JObject outputData) {
            GeneralUtils.LogEntry(CLASS_NAME, "CompleteTaskAsync", tkiid, outputData);

            // Refreshes the token first so the POST carries a current CSRF header.
            await CheckCsrfTokenAsync();

            JObject jsonData = new JObject();
            JArray outputArray = new JArray();
            jsonData.Add("output", outputArray);
            if(outputData != null) {
                foreach(JProperty output in outputData.Properties()) {
                    JObject outputDict = new JObject();
                    outputDict.Add("name", output.Name);
                    outputDict.Add("data", output.Value);
                    outputArray.Add(outputDict);
                }
            }
            
            string jsonContent = jsonData.ToString(Formatting.None);
            // The task id is escaped and placed in the request path.
            string url = string.Format("bpm/user-tasks/{0}/complete", Uri.EscapeUriString(tkiid));
            HttpContent content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            GeneralUtils.Log(CLASS_NAME, "CompleteTaskAsync", "URL: " + client.BaseAddress + url);
            try {
                using(HttpResponseMessage response = await client.PostAsync(url, content)) {
                    GeneralUtils.Log(CLASS_NAME, "CompleteTaskAsync", "response code: " + (int) response.StatusCode);
                    if(!response.IsSuccessStatusCode) {
                        throw new BPMCallFailedException();
                    }
                }
            } catch(HttpRequestException e) {
                GeneralUtils.Log(CLASS_NAME, "CompleteTaskAsync", e.ToString());
                throw e;
            }

            GeneralUtils.LogExit(CLASS_NAME, "CompleteTaskAsync");
        }



        /// <summary>
        /// Asks the server for the next ready task whose name is in the list, using a path under
        /// rest/bpm/wle/v1 and a PUT with no body. Returns the tkiid string, or null when the tkiid
        /// in the response is not a string.
        /// </summary>
        public async Task<string> GetNextTaskAsync(List<string> taskActivityNames, string sortAttributes) {
            GeneralUtils.LogEntry(CLASS_NAME, "GetNextTaskAsync", taskActivityNames, sortAttributes);

            StringBuilder queryFilterBuilder = new StringBuilder();
            // Names are single-quoted with inner quotes doubled, so [A, O'B] becomes
            // STATE=STATE_READY AND NAME IN ('A','O''B'). An empty list yields NAME IN ().
            queryFilterBuilder.Append("STATE=STATE_READY AND NAME IN (");
            bool first = true;
            foreach(string taskActivityName in taskActivityNames) {
                if(!first) {
                    queryFilterBuilder.Append(',');
                }
                first = false;
                queryFilterBuilder.Append('\'');
                queryFilterBuilder.Append(taskActivityName.Replace("'", "''"));
                queryFilterBuilder.Append('\'');
            }
            queryFilterBuilder.Append(')');
            // The filter and the sort attributes are percent-encoded as query values, so spaces,
            // commas and quotes survive the URL.
            string url =
                "rest/bpm/wle/v1/task?federationMode=true&action=getNext&query=IBM.DEFAULTALLTASKSLIST_75&queryFilter=" +
                Uri.EscapeDataString(queryFilterBuilder.ToString()) + "&sortAttributes=" + Uri.EscapeDataString(sortAttributes);
            GeneralUtils.Log(CLASS_NAME, "GetNextTaskAsync", "URL: " + client.BaseAddress + url);
            try {
                // content:null sends the PUT with an empty body.
                using(HttpResponseMessage response = await client.PutAsync(url, content:null)) {
                    GeneralUtils.Log(CLASS_NAME, "GetNextTaskAsync", "response code: " + (int) response.StatusCode);
                    if(response.IsSuccessStatusCode) {
                        string responseString = await response.Content.ReadAsStringAsync();
                        JObject jsonTask = JObject.Parse(responseString);
                        JToken tkiidToken = jsonTask.GetValue("tkiid");
                        // A non-string tkiid, such as JSON null, counts as no ready task, and the
                        // caller polls again.
                        if(tkiidToken.Type == JTokenType.String) {
                            GeneralUtils.LogExit(CLASS_NAME, "GetNextTaskAsync", tkiidToken);
                            return (string) tkiidToken;
                        } else {
                            GeneralUtils.LogExit(CLASS_NAME, "GetNextTaskAsync", null);
                            return null;
                        }
                    } else {
                        // A non-success status ends polling with an exception instead of another
                        // attempt.
                        throw new BPMCallFailedException();
                    }
                }
            } catch(HttpRequestException e) {
                GeneralUtils.Log(CLASS_NAME, "GetNextTaskAsync", e.ToString());
                throw e;
            }
        }


        /// <summary>
        /// Reads the task with its data part and returns its name plus its inputs as a flat object.
        /// Each input entry's name, displayName, type and data are reduced to name mapped to data.
        /// </summary>
        public async Task<TaskDetails> GetTaskDetailsAsync(string tkiid) {
            GeneralUtils.LogEntry(CLASS_NAME, "GetTaskDetailsAsync", tkiid);
            
            await CheckCsrfTokenAsync();
            
            string url = string.Format("bpm/user-tasks/{0}?optional_parts=data", Uri.EscapeDataString(tkiid));
            GeneralUtils.Log(CLASS_NAME, "GetTaskDetailsAsync", "URL: " + client.BaseAddress + url);
            try {
                using(HttpResponseMessage response = await client.GetAsync(url)) {
                    GeneralUtils.Log(CLASS_NAME, "GetTaskDetailsAsync", "response code: " + (int) response.StatusCode);
                    if(response.IsSuccessStatusCode) {
                        JObject inputData = new JObject();
                        using(Stream responseStream = await response.Content.ReadAsStreamAsync()) {
                            JsonTextReader textReader = new JsonTextReader(new StreamReader(responseStream, Encoding.UTF8));
                            // Date parsing is off, so date-like strings in the data stay exactly
                            // as the server sent them; otherwise they would become DateTime tokens
                            // and be reformatted when written out.
                            textReader.DateParseHandling = DateParseHandling.None;
                            JObject jsonResponse = JObject.Load(textReader);
                            JToken inputValue = jsonResponse.GetValue("input");
                            // A missing or non-array input gives an empty inputData object.
                            if(inputValue != null && inputValue.Type == JTokenType.Array) {
                                JArray inputArray = (JArray) inputValue;
                                for(int i = 0; i < inputArray.Count; i++) {
                                    // name, displayName, type, data
                                    JObject field = (JObject) inputArray[i];
                                    // Each element must be a JSON object or the cast throws, and
                                    // JObject.Add throws on a repeated name, so two inputs with
                                    // the same name fail the call.
                                    inputData.Add((string) field.GetValue("name"), field.GetValue("data"));
                                }
                            }
                            // The task name comes from the top-level name property; if it is
                            // absent, ActivityName is null.
                            TaskDetails result = new TaskDetails((string) jsonResponse.GetValue("name"), inputData);
                            GeneralUtils.LogExit(CLASS_NAME, "GetTaskDetailsAsync", result);
                            return result;
                        }
                    } else {
                        throw new BPMCallFailedException();
                    }
                }
            } catch(HttpRequestException e) {
                GeneralUtils.Log(CLASS_NAME, "GetTaskDetailsAsync", e.ToString());
                throw e;
            }
        }

        public override string ToString() {
            return "BPMRESTClient (hash=" + Hash + ")";
        }

    }










    /// <summary>
    /// Lets GetRESTClient return the client together with the selected system's settings object.
    /// </summary>
    public class BPMRESTClientAndSettings {
        public BPMRESTClient Client;
        public JObject Settings;
    }

    public class GeneralUtils {

        /// <summary>
        /// Log file path, read once when the class is first used; when the variable is unset, every
        /// log method does nothing.
        /// </summary>
        private static string LOG = System.Environment.GetEnvironmentVariable("IBMRPA_MetaBot_Log");

        public static void CheckNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void Log(string className, string methodName, string message)
        {
            if (LOG != null) {
                // Each call opens, appends to and closes the file, so no handle stays open between
                // calls. Lines start with the UTC date and time, followed by D here, > on entry or
                // < on exit.
                using (StreamWriter sw = File.AppendText(LOG)) {
                    sw.WriteLine("[{0} {1}] D {2}.{3} {4}", DateTime.UtcNow.ToLongDateString(), DateTime.UtcNow.ToLongTimeString(), className, methodName, message);
                }
            }
        }

        public static void LogEntry(string className, string methodName)
        {
            if (LOG != null) {
                using (StreamWriter sw = File.AppendText(LOG)) {
                    sw.WriteLine("[{0} {1}] > {2}.{3}", DateTime.UtcNow.ToLongDateString(), DateTime.UtcNow.ToLongTimeString(), className, methodName);
                }
            }
        }

        /// <summary>
        /// Lists print as [a, b], and other values use ToString, so TaskDetails and BPMRESTClient
        /// print their short summaries instead of full contents.
        /// </summary>
        public static void LogEntry(string className, string methodName, params object[] parameters)
        {
            if (LOG != null) {
                string[] parametersString = new string[0];
                if(parameters != null && parameters.Length > 0) {
                    parametersString = new string[parameters.Length];
                    for(int i = 0; i < parameters.Length; i++) {
                        if(parameters[i] == null) {
                            parametersString[i] = "null";
                        } else if(parameters[i] is List<string>) {
                            parametersString[i] = "[" + string.Join(", ", ((List<string>) parameters[i]).ToArray()) + "]";
                        } else {
                            parametersString[i] = (parameters[i] == null ? "null" : parameters[i].ToString());
                        }
                    }
                }
                using (StreamWriter sw = File.AppendText(LOG)) {
                    sw.WriteLine("[{0} {1}] > {2}.{3} [{4}]", DateTime.UtcNow.ToLongDateString(), DateTime.UtcNow.ToLongTimeString(), className, methodName, string.Join(", ", parametersString));
                }
            }
        }

        public static void LogExit(string className, string methodName)
        {
            if (LOG != null) {
                using (StreamWriter sw = File.AppendText(LOG)) {
                    sw.WriteLine("[{0} {1}] < {2}.{3}", DateTime.UtcNow.ToLongDateString(), DateTime.UtcNow.ToLongTimeString(), className, methodName);
                }
            }
        }

        /// <summary>
        /// A null response prints as null, so a poll that found no task is still visible in the
        /// log.
        /// </summary>
        public static void LogExit(string className, string methodName, object response)
        {
            if (LOG != null) {
                using (StreamWriter sw = File.AppendText(LOG)) {
                    sw.WriteLine("[{0} {1}] < {2}.{3} {4}", DateTime.UtcNow.ToLongDateString(), DateTime.UtcNow.ToLongTimeString(), className, methodName, (response == null ? "null" : response.ToString()));
                }
            }
        }



    }

}
