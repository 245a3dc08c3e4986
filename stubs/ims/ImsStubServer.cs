// 替身（stand-in）：上游 IMS 生产接口与远程更新服务，本机联调与测试用，不是真正的 IMS。
// 用法：mono ImsStub.exe 端口 应用ID 应用密钥 [快照有效秒数=600] [授权码有效秒数=7200]
// 排产明细取自同目录的 schedule.json；其他 GET 请求（如 /update.xml）返回同目录下的同名文件。
// 请求与响应都是 JSON，响应外层为 {success, code, message, result}。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Com.Welrivex.Ims.Stub
{
    public class ImsStubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _appId;
        private readonly string _appSecret;
        private readonly string _dataDir;
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, Snapshot> _snapshots = new Dictionary<string, Snapshot>();

        public ImsStubServer(int port, string appId, string appSecret, string dataDir)
        {
            _appId = appId;
            _appSecret = appSecret;
            _dataDir = dataDir;
            Lines = JArray.Parse(File.ReadAllText(Path.Combine(dataDir, "schedule.json"))).Cast<JObject>().ToList();
            SnapshotSeconds = 600;
            TokenSeconds = 7200;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        // 当前的排产明细（回传成功会扣减 remainingQty）。
        public List<JObject> Lines { get; private set; }
        public int SnapshotSeconds { get; set; }
        public int TokenSeconds { get; set; }
        public int TokensIssued { get; private set; }

        public static void Main(string[] args)
        {
            var server = new ImsStubServer(int.Parse(args[0]), args[1], args[2], AppDomain.CurrentDomain.BaseDirectory);
            if (args.Length > 3)
            {
                server.SnapshotSeconds = int.Parse(args[3]);
            }
            if (args.Length > 4)
            {
                server.TokenSeconds = int.Parse(args[4]);
            }
            server.Start();
            Console.WriteLine("IMS 替身已启动：http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (_snapshots)
                    {
                        Handle(context);
                    }
                }
                catch (Exception e)
                {
                    Write(context, 500, Fail("SERVER_ERROR", e.Message));
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.HttpMethod + " " + path);
            if (context.Request.HttpMethod == "GET")
            {
                var file = Path.Combine(_dataDir, Path.GetFileName(path));
                if (!File.Exists(file))
                {
                    Write(context, 404, Fail("NOT_FOUND", "没有这个文件：" + path));
                    return;
                }
                var bytes = File.ReadAllBytes(file);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                return;
            }
            JObject body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = JObject.Parse(reader.ReadToEnd());
            }
            if (path == "/api/token")
            {
                Write(context, 200, Token(body));
                return;
            }
            if (path != "/api/schedule" && path != "/api/complete")
            {
                Write(context, 404, Fail("NOT_FOUND", "没有这个接口：" + path));
                return;
            }
            var header = context.Request.Headers["Authorization"] ?? string.Empty;
            DateTime expires;
            if (!header.StartsWith("Bearer ") || !_tokens.TryGetValue(header.Substring(7), out expires) || expires < DateTime.Now)
            {
                Write(context, 401, Fail("TOKEN_INVALID", "授权码无效或已过期"));
                return;
            }
            Write(context, 200, path == "/api/schedule" ? Schedule(body) : Complete(body));
        }

        private JObject Token(JObject body)
        {
            if ((string)body["appId"] != _appId || (string)body["appSecret"] != _appSecret)
            {
                return Fail("AUTH_FAILED", "应用 ID 或应用密钥错误");
            }
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = DateTime.Now.AddSeconds(TokenSeconds);
            TokensIssued++;
            return Ok("授权码有效期 " + TokenSeconds + " 秒", new JObject { ["accessToken"] = token, ["expiresIn"] = TokenSeconds });
        }

        // 不带快照 ID：对全部明细生成新快照并返回第 1 页；带快照 ID：在该快照内翻页。
        private JObject Schedule(JObject body)
        {
            var snapshotId = (string)body["snapshotId"];
            var pageNo = (int?)body["pageNo"] ?? 1;
            var pageSize = (int?)body["pageSize"] ?? 0;
            if (pageSize < 1 || pageNo < 1)
            {
                return Fail("BAD_REQUEST", "pageNo 与 pageSize 必须大于 0");
            }
            Snapshot snapshot;
            if (string.IsNullOrEmpty(snapshotId))
            {
                snapshot = new Snapshot
                {
                    Id = "SS" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N").Substring(0, 6),
                    Time = DateTime.Now,
                    Records = Lines.Select(line => (JObject)line.DeepClone()).OrderBy(line => (string)line["scheduleDate"], StringComparer.Ordinal).ToList()
                };
                _snapshots[snapshot.Id] = snapshot;
                pageNo = 1;
            }
            else if (!_snapshots.TryGetValue(snapshotId, out snapshot) || snapshot.Time.AddSeconds(SnapshotSeconds) < DateTime.Now)
            {
                return Fail("SNAPSHOT_EXPIRED", "快照 " + snapshotId + " 不存在或已过期，请重新从第 1 页获取");
            }
            var total = snapshot.Records.Count;
            var hasNext = pageNo * pageSize < total;
            return Ok("查询成功", new JObject
            {
                ["snapshotId"] = snapshot.Id,
                ["snapshotTime"] = snapshot.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                ["expiresAt"] = snapshot.Time.AddSeconds(SnapshotSeconds).ToString("yyyy-MM-dd HH:mm:ss"),
                ["beginDate"] = total > 0 ? snapshot.Records[0]["scheduleDate"] : null,
                ["endDate"] = total > 0 ? snapshot.Records[total - 1]["scheduleDate"] : null,
                ["pageNo"] = pageNo,
                ["nextPageNo"] = hasNext ? (int?)(pageNo + 1) : null,
                ["pageSize"] = pageSize,
                ["hasNext"] = hasNext,
                ["total"] = total,
                ["records"] = new JArray(snapshot.Records.Skip((pageNo - 1) * pageSize).Take(pageSize))
            });
        }

        // 逐条核对生产单 + 料单明细、明细版本与数量，成功的扣减剩余数量。
        private JObject Complete(JObject body)
        {
            var results = new JArray();
            var failed = 0;
            foreach (var item in (body["items"] as JArray ?? new JArray()).Cast<JObject>())
            {
                var line = Lines.FirstOrDefault(l => (string)l["productionOrderId"] == (string)item["productionOrderId"] && (string)l["planLineId"] == (string)item["planLineId"]);
                var qty = (int?)item["completedQty"] ?? 0;
                var remaining = line != null ? (int?)line["remainingQty"] : null;
                string code = null, message;
                if (line == null)
                {
                    code = "LINE_NOT_FOUND";
                    message = "找不到该生产单明细";
                }
                else if ((string)line["detailVersion"] != (string)item["detailVersion"])
                {
                    code = "VERSION_MISMATCH";
                    message = "明细版本已变更，当前版本 " + line["detailVersion"];
                }
                else if (qty <= 0 || remaining == null || qty > remaining)
                {
                    code = "QTY_INVALID";
                    message = "完成数量 " + qty + " 无效，剩余数量 " + (remaining == null ? "未知" : remaining.ToString());
                }
                else
                {
                    line["remainingQty"] = remaining - qty;
                    line["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    message = "已接收完成数量 " + qty;
                }
                if (code != null)
                {
                    failed++;
                }
                results.Add(new JObject
                {
                    ["productionOrderId"] = item["productionOrderId"],
                    ["planLineId"] = item["planLineId"],
                    ["success"] = code == null,
                    ["errorCode"] = code,
                    ["message"] = message
                });
            }
            return Ok("已处理 " + results.Count + " 条，失败 " + failed + " 条", new JObject { ["failedCount"] = failed, ["items"] = results });
        }

        private static JObject Ok(string message, JObject result)
        {
            return new JObject { ["success"] = true, ["code"] = "OK", ["message"] = message, ["result"] = result };
        }

        private static JObject Fail(string code, string message)
        {
            return new JObject { ["success"] = false, ["code"] = code, ["message"] = message, ["result"] = null };
        }

        private static void Write(HttpListenerContext context, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private sealed class Snapshot
        {
            public string Id;
            public DateTime Time;
            public List<JObject> Records;
        }
    }
}
