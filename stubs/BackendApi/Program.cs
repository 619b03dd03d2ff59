// A stand-in for the product's backend services, for local runs and tests. One local HTTP server answers the
// calls the program makes to the portal-core API (api/Verify, api/public, api/SetupRevision), the "BigData" API
// (api/BigData, cases/{id}/approve), the queue-message and patient API (api/message, api/patient), the order
// status call, the partner store-status call (api/OpenApi), the logs API, the update list and the vault's piece
// store (Data/v1/galronex/piece/vault). It keeps what it is sent in memory, seeded at start from the seed/*.json
// files beside it, and answers from that state; ListContainer lists the blobs really stored in the case's container
// on the local Azure storage emulator (Azurite).
// An unknown id or a missing record gives an empty 404, a malformed request an empty 400.
// GET /state returns the whole state as JSON, so a run or a test can see what the server was sent.
//
//   mono BackendApi.exe [port] [storage connection string]      (defaults: 5080, UseDevelopmentStorage=true)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendApi
{
    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class StoredFile
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
    }

    public class Order
    {
        /// <summary>The callers send this id, or the case (container) number: the same with "20" or "60" before it.</summary>
        public int OrderPublicId { get; set; }
        public string Company { get; set; }
        public string OrderType { get; set; }
        public string Status { get; set; }
        public int PatientId { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public string DoctorName { get; set; }
        /// <summary>The partner portal the patient came from, and the patient's reference (account id) there.</summary>
        public string PortalName { get; set; }
        public string ReferenceNumber { get; set; }
        public string AlrovanId { get; set; }
        public List<string> LabNotes { get; set; } = new List<string>();
        public string ApprovedSetup { get; set; }
        public string ApprovedBy { get; set; }
        public string RevisedBy { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string StoreStatus { get; set; }
        public string StoreCaseId { get; set; }
        public List<StoredFile> Files { get; set; } = new List<StoredFile>();
    }

    /// <summary>One DynamicBigData record, in the shape the callers post it.</summary>
    public class Row
    {
        public string tablename { get; set; }
        public string uniqueid { get; set; }
        public JToken data { get; set; }
        public DateTime Saved { get; set; }
    }

    public class State
    {
        public List<User> Users { get; set; } = new List<User>();
        /// <summary>Company configuration by company name: PortalConfig, SmileStudioConfig, Thresholds, MoveSpeed.</summary>
        public Dictionary<string, JObject> Companies { get; set; } = new Dictionary<string, JObject>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<Row> Rows { get; set; } = new List<Row>();
        /// <summary>BigData bracket records, found again by TotalPositions, DistinctPositions and TotalDistance.</summary>
        public List<JObject> Brackets { get; set; } = new List<JObject>();
        public List<JObject> Messages { get; set; } = new List<JObject>();
        public List<JObject> Logs { get; set; } = new List<JObject>();
        /// <summary>The pieces posted to the vault, each with the Authorization text that names it.</summary>
        public List<JObject> Vault { get; set; } = new List<JObject>();
        /// <summary>Program version -> download address of its update ("" for none), served as updates/versions.txt.</summary>
        public Dictionary<string, string> Updates { get; set; } = new Dictionary<string, string>();
    }

    internal class Reply
    {
        public int Status;
        public byte[] Body = new byte[0];
        public string Type = "text/plain";
        public string Why;
    }

    internal static class Program
    {
        private static readonly State S = new State();
        private static readonly string[] Actions =
            { "Rotate", "Intrude", "Extrude", "Mesialize", "Distalize", "Buccalize", "Lingualize", "Extract", "RemoveAttachments" };
        private static readonly string[] Directions = { "Intrude", "Extrude", "Distal", "Mesial", "Lingual", "Buccal" };
        /// <summary>Dates inside the JSON it is sent are kept as text, so data comes back as it was posted.</summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private static int _port;
        private static CloudBlobClient _blobs;

        private static void Main(string[] args)
        {
            _port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            _blobs = CloudStorageAccount.Parse(args.Length > 1 ? args[1] : "UseDevelopmentStorage=true").CreateCloudBlobClient();
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed"), "*.json").OrderBy(f => f))
                JsonConvert.PopulateObject(File.ReadAllText(file), S, Settings);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            listener.Start();
            Console.WriteLine($"BackendApi listening on http://127.0.0.1:{_port}/ ({S.Orders.Count} orders, {S.Users.Count} users)");
            while (true)
            {
                var context = listener.GetContext();
                Reply reply;
                try { reply = Handle(context.Request); }
                catch (JsonException e) { reply = Error(400, e.Message); }
                catch (Exception e) { reply = Error(500, e.ToString()); }
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {reply.Status} {reply.Why}");
                try
                {
                    var response = context.Response;
                    response.StatusCode = reply.Status;
                    response.ContentType = reply.Type;
                    response.ContentLength64 = reply.Body.Length;
                    response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                    response.Close();
                }
                catch (Exception e)
                {
                    // The client went away, or the listener already answered (a POST without Content-Length gets 411).
                    Console.WriteLine("  reply not sent: " + e.Message);
                }
            }
        }

        private static Reply Handle(HttpListenerRequest req)
        {
            var path = req.Url.AbsolutePath.Trim('/');
            var route = req.HttpMethod + " " + path.ToLowerInvariant();
            var q = req.QueryString;
            var seg = path.Split('/');
            Order o;
            switch (route)
            {
                case "GET state":
                    return Json(S);

                // portal-core
                case "POST api/public/getcompanyconfiguration":
                    if ((o = FindOrder(q["orderPublicId"])) == null) return NoOrder(q["orderPublicId"]);
                    if (!S.Companies.TryGetValue(o.Company ?? "", out var company)) return Error(404, "no configuration for company " + o.Company);
                    var config = (JObject)company.DeepClone();
                    config["Patient"] = JObject.FromObject(new { Name = o.PatientFirstName + " " + o.PatientLastName, o.DoctorName });
                    config["Portal"] = JObject.FromObject(new { Name = o.PortalName });
                    config["Order"] = JObject.FromObject(
                        new { IsAligner = o.OrderType == "Aligner", IsBracket = o.OrderType == "Bracket", ReferenceNo = o.ReferenceNumber });
                    return Json(config);
                case "GET api/public/getalrovanorderdata":
                    if ((o = FindOrder(q["orderPublicId"])) == null) return NoOrder(q["orderPublicId"]);
                    return Json(new { o.OrderPublicId, DentistFullName = o.DoctorName, o.PatientFirstName, o.PatientLastName, o.AlrovanId, o.OrderType });
                case "POST api/public/uploadfile":
                    if ((o = FindOrder(q["caseId"])) == null) return NoOrder(q["caseId"]);
                    var files = ReadFiles(req);
                    if (files.Count == 0) return Error(400, "no file in the form");
                    o.Files.RemoveAll(f => files.Any(n => n.Name == f.Name));
                    o.Files.AddRange(files);
                    return Json(true);
                case "GET api/verify/listcontainer":
                    return ListContainer(q["containerName"]);
                case "GET api/verify/canbeapproved":
                    return (o = FindOrder(q["order"])) == null ? NoOrder(q["order"]) : Json(o.Status);
                case "GET api/verify/getlabnotes":
                    return (o = FindOrder(q["order"])) == null ? NoOrder(q["order"]) : Json(o.LabNotes);
                case "POST api/verify/approveorder":
                    if ((o = FindOrder(q["order"])) == null) return NoOrder(q["order"]);
                    var signer = Form(req);
                    if (!ValidUser(signer["username"], signer["password"]) || !CanBeApproved(o)) return Json(false);
                    o.Status = "Approved";
                    o.ApprovedSetup = q["approvedSetup"];
                    o.ApprovedBy = signer["username"];
                    return Json(true);
                case "POST api/verify/reviseorder":
                    if ((o = FindOrder(q["order"])) == null) return NoOrder(q["order"]);
                    var reviser = Form(req);
                    if (!ValidUser(reviser["username"], reviser["password"]) || !CanBeApproved(o)) return Json(false);
                    o.Status = "Revision";
                    o.RevisedBy = reviser["username"];
                    if (!string.IsNullOrWhiteSpace(q["comment"])) o.LabNotes.Add(q["comment"]);
                    return Json(true);
                case "GET api/verify/userexists":
                    return Json(S.Users.Any(u => Same(u.Username, q["username"])));
                case "POST api/verify/validatepassword":
                    var user = Form(req);
                    return Json(ValidUser(user["username"], user["password"]));
                case "GET api/verify/getpatientimages":
                    if ((o = FindOrder(q["id"])) == null) return NoOrder(q["id"]);
                    return Json(o.Files.Where(f => Regex.IsMatch(f.Name, @"\.(png|jpe?g|bmp|gif)$", RegexOptions.IgnoreCase))
                        .Select((f, i) => new { id = i + 1, patientId = o.PatientId, description = f.Name, url = FileUrl(o, f) }));
                case "GET api/verify/changeorderstatus":
                    if ((o = FindOrder(q["id"])) == null) return NoOrder(q["id"]);
                    if (string.IsNullOrWhiteSpace(q["status"])) return Error(400, "no status");
                    o.Status = q["status"];
                    return Json(true);
                case "GET api/setuprevision/findlastactiverevision":
                    // The case's last CloudRevisions record, in the wrapper the callers unpack.
                    var revisions = FindRow("CloudRevisions", q["caseId"]);
                    if (revisions == null) return Error(404, "no CloudRevisions for case " + q["caseId"]);
                    var wrapped = JsonConvert.SerializeObject(new { revisions.tablename, revisions.uniqueid, revisions.data });
                    return Json(new
                    {
                        Id = "CloudRevisions/" + revisions.uniqueid,
                        CaseId = int.TryParse(revisions.uniqueid, out var id) ? id : 0,
                        RevisionDate = new DateTimeOffset(revisions.Saved),
                        Data = wrapped,
                        Active = true
                    });

                // BigData
                case "GET api/bigdata/dynamicbigdata":
                    var row = FindRow(q["tablename"], q["uniqueid"]);
                    return row == null ? Error(404, $"no {q["tablename"]} record for {q["uniqueid"]}") : Json(row.data);
                case "POST api/bigdata/dynamicbigdata":
                    var posted = Body(req).ToObject<Row>();
                    if (string.IsNullOrWhiteSpace(posted.tablename) || string.IsNullOrWhiteSpace(posted.uniqueid))
                        return Error(400, "tablename and uniqueid are needed");
                    S.Rows.RemoveAll(r => r.tablename == posted.tablename && r.uniqueid == posted.uniqueid);
                    posted.Saved = DateTime.UtcNow;
                    S.Rows.Add(posted);
                    return Json(true);
                case "GET api/bigdata/bigdata":
                    var bracket = S.Brackets.FirstOrDefault(b =>
                        SameBracket(b, Number(q["totalPositions"]), Number(q["distinctPositions"]), Number(q["totalDistance"])));
                    return bracket == null ? Error(404, "no bracket with these measures") : Json(bracket);
                case "POST api/bigdata/bigdata":
                    var newBracket = Body(req);
                    if (newBracket["TotalPositions"] == null || newBracket["DistinctPositions"] == null || newBracket["TotalDistance"] == null)
                        return Error(400, "TotalPositions, DistinctPositions and TotalDistance are needed");
                    S.Brackets.RemoveAll(b => SameBracket(b,
                        (double)newBracket["TotalPositions"], (double)newBracket["DistinctPositions"], (double)newBracket["TotalDistance"]));
                    S.Brackets.Add(newBracket);
                    return Json(true);
                case "GET api/bigdata/luis":
                    return Json(new[] { Understand(q["text"] ?? "") });

                // queue messages, patients, logs
                case "POST api/message/update":
                case "POST api/logs":
                    var message = Body(req);
                    message["Received"] = DateTime.UtcNow;
                    (route == "POST api/logs" ? S.Logs : S.Messages).Add(message);
                    return Json(true);
                case "POST api/patient/i/f/p":
                    // Is the order's patient the one with this reference number at this portal?
                    var patient = Body(req);
                    if ((o = FindOrder((string)patient["orderPublicId"])) == null) return NoOrder((string)patient["orderPublicId"]);
                    return Json(Same(o.ReferenceNumber, (string)patient["ReferenceNumber"]) && Same(o.PortalName, (string)patient["PortalName"]));
                case "GET api/openapi/updatestorestatus":
                    o = S.Orders.FirstOrDefault(x => !string.IsNullOrEmpty(x.ReferenceNumber) && Same(x.ReferenceNumber, q["accountId"]));
                    if (o == null) return Error(404, "no account " + q["accountId"]);
                    if (!string.IsNullOrEmpty(q["caseId"]) && FindOrder(q["caseId"]) != o)
                        return Error(404, $"case {q["caseId"]} is not account {q["accountId"]}'s");
                    if (string.IsNullOrWhiteSpace(q["storeStatus"])) return Error(400, "no storeStatus");
                    o.StoreStatus = q["storeStatus"];
                    o.StoreCaseId = q["caseId"] ?? "";
                    return Json(true);
                case "GET updates/versions.txt":
                    return Text(string.Join("\n", S.Updates.Select(u => u.Key + "=" + u.Value)));

                // vault
                case "POST data/v1/galronex/piece/vault":
                    var piece = Body(req);
                    piece["Authorization"] = req.Headers["Authorization"];
                    S.Vault.Add(piece);
                    return Json(true);
            }

            if (req.HttpMethod == "GET" && seg.Length == 5 && route.StartsWith("GET api/patient/r/n/"))
            {
                if ((o = FindOrder(seg[4])) == null) return NoOrder(seg[4]);
                return string.IsNullOrEmpty(o.ReferenceNumber) ? Error(404, "no reference number") : Text(o.ReferenceNumber);
            }
            if (req.HttpMethod == "GET" && seg.Length == 4 && route.StartsWith("GET api/public/getorderstatus/"))
                return (o = FindOrder(seg[3])) == null ? NoOrder(seg[3]) : Json(o.Status);
            if (req.HttpMethod == "POST" && seg.Length == 3 && seg[0] == "cases" && seg[2] == "approve")
            {
                if ((o = FindOrder(seg[1])) == null) return NoOrder(seg[1]);
                var body = BodyText(req);
                var closed = string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<JObject>(body, Settings)["CloseInfoTimestamp"];
                o.ClosedAt = (DateTime?)closed ?? DateTime.UtcNow;
                return Json(true);
            }
            if (req.HttpMethod == "GET" && seg.Length == 3 && seg[0] == "files")
            {
                var file = FindOrder(seg[1])?.Files.FirstOrDefault(f => f.Name == Uri.UnescapeDataString(seg[2]));
                if (file == null) return Error(404, "no such file");
                return new Reply { Status = 200, Body = file.Content, Type = file.ContentType ?? "application/octet-stream" };
            }
            return Error(404, "no such endpoint");
        }

        /// <summary>The case's blobs at the top of its container, each with a read-only SAS address.</summary>
        private static Reply ListContainer(string name)
        {
            var container = _blobs.GetContainerReference(name ?? "");
            if (!container.Exists()) return Error(404, "no container " + name);
            var policy = new SharedAccessBlobPolicy
                { Permissions = SharedAccessBlobPermissions.Read, SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(2) };
            return Json(container.ListBlobs().OfType<CloudBlockBlob>().Select(b => new
            {
                Signature = b.Uri.AbsoluteUri + b.GetSharedAccessSignature(policy),
                MD5 = b.Properties.ContentMD5,
                b.Name,
                Size = b.Properties.Length
            }));
        }

        private static Order FindOrder(string id)
        {
            if (!int.TryParse(id, out var n)) return null;
            var s = n.ToString();
            var publicId = (s.StartsWith("20") || s.StartsWith("60")) && int.TryParse(s.Substring(2), out var p) ? p : n;
            return S.Orders.FirstOrDefault(o => o.OrderPublicId == n) ?? S.Orders.FirstOrDefault(o => o.OrderPublicId == publicId);
        }

        private static Row FindRow(string table, string id) => S.Rows.LastOrDefault(r => r.tablename == table && r.uniqueid == id);

        private static bool ValidUser(string name, string password) => S.Users.Any(u => Same(u.Username, name) && u.Password == password);

        private static bool CanBeApproved(Order o) => (o.Status ?? "").IndexOf("DrReview", StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>The callers print doubles with the machine's culture, so a decimal comma is read as a point.</summary>
        private static double Number(string text) =>
            double.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;

        private static bool SameBracket(JObject b, double total, double distinct, double distance)
        {
            bool Near(JToken t, double v) => t != null && Math.Abs((double)t - v) <= 1e-6 * Math.Max(1, Math.Abs(v));
            return Near(b["TotalPositions"], total) && Near(b["DistinctPositions"], distinct) && Near(b["TotalDistance"], distance);
        }

        private static string FileUrl(Order o, StoredFile f) => $"http://127.0.0.1:{_port}/files/{o.OrderPublicId}/{Uri.EscapeDataString(f.Name)}";

        /// <summary>
        /// The smart-chat command in plain words, read without a language service: the first action word, a tooth
        /// id such as UR3, a direction word and a number. Text without an action word gets a message back.
        /// </summary>
        private static object Understand(string text)
        {
            var words = Regex.Split(text, @"[^\w.]+").Where(w => w.Length > 0).ToList();
            var action = Actions.FirstOrDefault(a => words.Any(w => w.Length > 3 && a.StartsWith(w, StringComparison.OrdinalIgnoreCase)));
            if (action == null) return new { Action = "Message", Message = "Sorry, I did not understand \"" + text + "\"." };
            var tooth = words.FirstOrDefault(w => Regex.IsMatch(w, "^[UL][LR][1-8]$", RegexOptions.IgnoreCase))?.ToUpperInvariant();
            var direction = Directions.FirstOrDefault(d => words.Any(w => Same(w, d))) ?? "None";
            var number = words.Select(w => Number(w)).FirstOrDefault(d => !double.IsNaN(d));
            var said = new[] { action, tooth, direction == "None" ? null : direction, number == 0 ? null : number.ToString(CultureInfo.InvariantCulture) };
            return new { Action = action, ToothId = tooth, Direction = direction, Number = number, Message = string.Join(" ", said.Where(w => w != null)) };
        }

        /// <summary>The body as text, in the charset it was sent with (several callers send UTF-16).</summary>
        private static string BodyText(HttpListenerRequest req)
        {
            var charset = Regex.Match(req.ContentType ?? "", @"charset=""?([\w-]+)", RegexOptions.IgnoreCase);
            using (var reader = new StreamReader(req.InputStream, charset.Success ? Encoding.GetEncoding(charset.Groups[1].Value) : Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static JObject Body(HttpListenerRequest req) =>
            JsonConvert.DeserializeObject<JObject>(BodyText(req), Settings) ?? throw new JsonException("empty body");

        /// <summary>The fields of a form-urlencoded body (the sign-in credentials are sent this way, not in the address).</summary>
        private static System.Collections.Specialized.NameValueCollection Form(HttpListenerRequest req) =>
            System.Web.HttpUtility.ParseQueryString(BodyText(req));

        /// <summary>The files of a multipart/form-data body (the boundary may be quoted and hold spaces).</summary>
        private static List<StoredFile> ReadFiles(HttpListenerRequest req)
        {
            var files = new List<StoredFile>();
            var boundary = Regex.Match(req.ContentType ?? "", @"boundary=(""[^""]+""|[^;]+)");
            if (!boundary.Success) return files;
            var body = new MemoryStream();
            req.InputStream.CopyTo(body);
            var bytes = body.ToArray();
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary.Groups[1].Value.Trim('"'));
            var at = IndexOf(bytes, delimiter, 0);
            while (at >= 0)
            {
                var start = at + delimiter.Length + 2;
                var next = IndexOf(bytes, delimiter, start);
                var headerEnd = IndexOf(bytes, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (next < 0 || headerEnd < 0 || headerEnd > next) break;
                var headers = Encoding.UTF8.GetString(bytes, start, headerEnd - start);
                var name = Regex.Match(headers, @"filename=(""[^""]*""|[^;\r\n]+)");
                if (name.Success)
                {
                    var content = new byte[next - 2 - (headerEnd + 4)];
                    Array.Copy(bytes, headerEnd + 4, content, 0, content.Length);
                    var type = Regex.Match(headers, @"Content-Type:\s*([^\r\n]+)", RegexOptions.IgnoreCase);
                    files.Add(new StoredFile
                    {
                        Name = Path.GetFileName(name.Groups[1].Value.Trim('"')),
                        ContentType = type.Success ? type.Groups[1].Value : null,
                        Content = content
                    });
                }
                at = next;
            }
            return files;
        }

        private static int IndexOf(byte[] bytes, byte[] part, int from)
        {
            for (var i = Math.Max(0, from); i <= bytes.Length - part.Length; i++)
            {
                var j = 0;
                while (j < part.Length && bytes[i + j] == part[j]) j++;
                if (j == part.Length) return i;
            }
            return -1;
        }

        private static Reply Json(object value) =>
            new Reply { Status = 200, Type = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)) };

        private static Reply Text(string text) => new Reply { Status = 200, Body = Encoding.UTF8.GetBytes(text) };

        /// <summary>Errors go out with an empty body: some callers count any text in the answer as a yes.</summary>
        private static Reply Error(int status, string why) => new Reply { Status = status, Why = why };

        private static Reply NoOrder(string id) => Error(404, "no order " + id);
    }
}
