// Stand-in for the vendor's cloud: patient sign-in, upload authorization and the S3 buckets
// (path style), which keep uploaded objects as files <SERVER_HOME>/<bucket>/<key>.
// Sessions and recorder ties are kept in <SERVER_HOME>/state.json, so they outlive a restart.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Server
{
    public static class ServerApp
    {
        // The app's credentials per region: authId → accessToken.
        static readonly Dictionary<string, string> AppCredentials = new Dictionary<string, string>
        {
            ["ixlazo-app-US"] = "app-US-7c41d2e9b05f",
            ["ixlazo-app-CN"] = "app-CN-7c41d2e9b05f",
            ["ixlazo-app-AE"] = "app-AE-7c41d2e9b05f",
        };
        static readonly string[] Buckets = { "ixlazo-us", "ixlazo-cn", "ixlazo-ae" };

        record Session(string AccessToken, string PatientId);
        record State(ConcurrentDictionary<string, Session> Sessions, ConcurrentDictionary<string, string> SerialOwners);
        record SignInRequest(string? patientId, string? dateOfBirth, string? appUUID);
        record SetupUploadRequest(string? serialNumber);

        /// <summary>
        /// Builds the server; SERVER_HOME names the object folder (default a fresh temp folder).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();

            var home = Environment.GetEnvironmentVariable("SERVER_HOME");
            if (string.IsNullOrEmpty(home))
                home = Directory.CreateTempSubdirectory("ixlazo-server-").FullName;
            // Bodies are received here first and moved into place whole.
            var incoming = Directory.CreateDirectory(Path.Combine(home, ".incoming")).FullName;
            Console.WriteLine("SERVER_HOME " + home);

            var statePath = Path.Combine(home, "state.json");
            var state = File.Exists(statePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(statePath))!
                : new State(new ConcurrentDictionary<string, Session>(), new ConcurrentDictionary<string, string>());
            var sessions = state.Sessions;          // authId → session
            var serialOwners = state.SerialOwners;  // recorder serial → patient
            void SaveState()
            {
                lock (state)
                {
                    var temp = Path.Combine(incoming, "state.json");
                    File.WriteAllText(temp, JsonSerializer.Serialize(state));
                    Publish(temp, statePath);
                }
            }
            var uploads = new ConcurrentDictionary<string, string>();       // multipart upload id → folder of its parts

            // One console line per request: method, path, status and what happened.
            app.Use(async (ctx, next) =>
            {
                var request = ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString;
                try
                {
                    await next();
                    Console.WriteLine(request + " -> " + ctx.Response.StatusCode + " " + ctx.Items["outcome"]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(request + " -> failed: " + ex.Message);
                    throw;
                }
            });

            app.MapPost("/patient/signIn", (HttpContext ctx, SignInRequest body) =>
            {
                var authId = ctx.Request.Headers["authId"].ToString();
                if (string.IsNullOrEmpty(ctx.Request.Headers["X-api-version"].ToString())
                    || !AppCredentials.TryGetValue(authId, out var token) || token != ctx.Request.Headers["accessToken"].ToString())
                {
                    ctx.Items["outcome"] = "unknown app credentials";
                    return Results.StatusCode(401);
                }
                if (string.IsNullOrEmpty(body.patientId)
                    || !DateTime.TryParseExact(body.dateOfBirth, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    ctx.Items["outcome"] = "error 400";
                    return Results.Json(new { error = "400" });
                }
                var session = new Session(Guid.NewGuid().ToString("N"), body.patientId);
                var sessionId = Guid.NewGuid().ToString("N");
                sessions[sessionId] = session;
                SaveState();
                ctx.Items["outcome"] = "patient " + body.patientId + " signed in";
                return Results.Json(new { error = "0", siData = new { authId = sessionId, accessToken = session.AccessToken } });
            });

            app.MapPost("/device/setupUpload", (HttpContext ctx, SetupUploadRequest body) =>
            {
                if (!sessions.TryGetValue(ctx.Request.Headers["authId"].ToString(), out var session)
                    || session.AccessToken != ctx.Request.Headers["accessToken"].ToString())
                {
                    ctx.Items["outcome"] = "no session";
                    return Results.StatusCode(401);
                }
                // The first patient to upload from a recorder owns it.
                var serial = body.serialNumber ?? "";
                if (serialOwners.TryAdd(serial, session.PatientId))
                    SaveState();
                var owner = serialOwners[serial];
                if (owner != session.PatientId)
                {
                    ctx.Items["outcome"] = "error 209: recorder " + serial + " belongs to " + owner;
                    return Results.Json(new { error = "209" });
                }
                var uploadKey = Guid.NewGuid().ToString("N");
                ctx.Items["outcome"] = "upload key " + uploadKey + " for " + session.PatientId + ", recorder " + serial;
                return Results.Json(new { error = "0", siData = new { uploadKey } });
            });

            // S3, path style: PutObject, and the multipart calls TransferUtility makes for large files.
            app.MapMethods("/{bucket}/{**key}", new[] { "PUT", "POST", "DELETE" }, async (HttpContext ctx, string bucket, string key) =>
            {
                if (!Buckets.Contains(bucket))
                    return S3Error(ctx, 404, "NoSuchBucket", "The specified bucket does not exist");
                var query = ctx.Request.Query;
                var target = Path.Combine(home, bucket, key);
                string? parts = null;
                if (query.ContainsKey("uploadId") && !uploads.TryGetValue(query["uploadId"].ToString(), out parts))
                    return S3Error(ctx, 404, "NoSuchUpload", "The specified upload does not exist");

                if (ctx.Request.Method == "POST" && query.ContainsKey("uploads"))
                {
                    var uploadId = Guid.NewGuid().ToString("N");
                    uploads[uploadId] = Directory.CreateDirectory(Path.Combine(incoming, uploadId)).FullName;
                    ctx.Items["outcome"] = "multipart upload started";
                    return Results.Content("<InitiateMultipartUploadResult><UploadId>" + uploadId + "</UploadId></InitiateMultipartUploadResult>", "application/xml");
                }
                if (ctx.Request.Method == "PUT" && parts == null)
                {
                    var temp = Path.Combine(incoming, Guid.NewGuid().ToString("N"));
                    var length = await Receive(ctx.Request, temp);
                    Publish(temp, target);
                    ctx.Items["outcome"] = "stored " + bucket + "/" + key + " (" + length + " bytes)";
                    return Results.Ok();
                }
                if (ctx.Request.Method == "PUT" && int.TryParse(query["partNumber"], out var partNumber))
                {
                    var length = await Receive(ctx.Request, Path.Combine(parts!, partNumber.ToString()));
                    ctx.Items["outcome"] = "part " + partNumber + " (" + length + " bytes)";
                    return Results.Ok();
                }
                if (ctx.Request.Method == "POST" && parts != null)
                {
                    // Complete: the parts joined in part-number order become the object.
                    var temp = Path.Combine(incoming, Guid.NewGuid().ToString("N"));
                    await using (var output = File.Create(temp))
                    {
                        foreach (var part in Directory.GetFiles(parts).OrderBy(p => int.Parse(Path.GetFileName(p))))
                        {
                            await using var input = File.OpenRead(part);
                            await input.CopyToAsync(output);
                        }
                    }
                    Publish(temp, target);
                    uploads.TryRemove(query["uploadId"].ToString(), out _);
                    Directory.Delete(parts, true);
                    ctx.Items["outcome"] = "stored " + bucket + "/" + key + " (" + new FileInfo(target).Length + " bytes)";
                    return Results.Content("<CompleteMultipartUploadResult></CompleteMultipartUploadResult>", "application/xml");
                }
                if (ctx.Request.Method == "DELETE" && parts != null)
                {
                    uploads.TryRemove(query["uploadId"].ToString(), out _);
                    Directory.Delete(parts, true);
                    ctx.Items["outcome"] = "multipart upload aborted";
                    return Results.NoContent();
                }
                return S3Error(ctx, 400, "InvalidRequest", "Request not supported by this server");
            });

            return app;
        }

        static IResult S3Error(HttpContext ctx, int status, string code, string message)
        {
            ctx.Items["outcome"] = code;
            return Results.Content("<Error><Code>" + code + "</Code><Message>" + message + "</Message></Error>", "application/xml", null, status);
        }

        /// <summary>
        /// Writes the request body to path, decoding aws-chunked bodies; returns the bytes written.
        /// </summary>
        static async Task<long> Receive(HttpRequest request, string path)
        {
            await using var file = File.Create(path);
            if (request.Headers.ContentEncoding.ToString().Contains("aws-chunked"))
                await DecodeAwsChunked(request.Body, file);
            else
                await request.Body.CopyToAsync(file);
            return file.Length;
        }

        /// <summary>
        /// aws-chunked: "hex-size[;chunk-signature=…]\r\n" then that many bytes and "\r\n", repeated
        /// until a zero-size chunk; the trailers after it are ignored, and so are the signatures.
        /// </summary>
        static async Task DecodeAwsChunked(Stream body, Stream output)
        {
            var input = new BufferedStream(body, 64 * 1024);
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var header = await ReadLine(input);
                var size = long.Parse(header.Split(';')[0], NumberStyles.HexNumber);
                if (size == 0)
                    return;
                while (size > 0)
                {
                    var count = (int)Math.Min(size, buffer.Length);
                    await input.ReadExactlyAsync(buffer, 0, count);
                    await output.WriteAsync(buffer, 0, count);
                    size -= count;
                }
                await ReadLine(input);
            }
        }

        static async Task<string> ReadLine(Stream input)
        {
            var line = new StringBuilder();
            var one = new byte[1];
            while (await input.ReadAsync(one) == 1 && one[0] != '\n')
                line.Append((char)one[0]);
            return line.ToString().TrimEnd('\r');
        }

        // Moves a fully written file into place, so a reader never sees half an object.
        static void Publish(string temp, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(temp, target, true);
        }
    }
}
