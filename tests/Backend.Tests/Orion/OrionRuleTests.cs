/*
 * Drives Orion and OrionLite against a local HttpListener whose reply status and body the test
 * switches between calls, so each assertion pins how the client reads one kind of reply. Probe
 * subclasses Orion to call SetPath and GetAuthParams without any network traffic. Replies has to
 * be started before a client call and disposed after the last one, because its serving thread ends
 * only when closing the listener makes GetContext throw. Each test sets Status and Body, calls one
 * client method, then checks the result, the thrown WebException or state the client records, such
 * as LastHttpStatusCode and LastPollTime.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using WDOrionAPI;
using WDOrionAPI.Serializable;
using Xunit;

namespace Backend.Tests.Orion
{
    using Orion = WDOrionAPI.Orion;

    /// <summary>
    /// The rules jobs 7-16 rest on: status words, paths, credentials, version parsing, expected
    /// statuses, user result mapping, metadb clamping and OrionLite's null results.
    /// </summary>
    public class OrionRuleTests
    {
        /// <summary>
        /// Wraps SetPath and GetAuthParams in public methods so path and credential rewriting can
        /// be checked without a reply.
        /// </summary>
        private sealed class Probe : Orion
        {
            public Probe(Uri url, string id = null, string code = null)
                : base(url, id, code)
            {
            }

            public string Path(string path)
            {
                return SetPath(path);
            }

            public string Auth(string param, bool force = false)
            {
                return GetAuthParams(param, force);
            }
        }

        /// <summary>
        /// A misbehaving device on loopback: answers every request with the status and body set last.
        /// </summary>
        private sealed class Replies : IDisposable
        {
            /// <summary>
            /// Shared by Url and by the OrionLite test, so every test here talks to the same
            /// loopback listener.
            /// </summary>
            public const string Address = "127.0.0.1:8710";
            private readonly HttpListener _Listener = new HttpListener();

            public Replies()
            {
                _Listener.Prefixes.Add("http://" + Address + "/");
                _Listener.Start();
                // The loop serves one request at a time and reads Status and Body per request, so
                // a value the test changes between calls takes effect on the next call.
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        try
                        {
                            // GetContext blocks until a request arrives. Once Dispose closes the
                            // listener it throws, and the return ends the background task.
                            context = _Listener.GetContext();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        // The status is set before the body is written because the headers go out
                        // with the first write.
                        context.Response.StatusCode = (int)Status;
                        byte[] body = Encoding.UTF8.GetBytes(Body);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        // Close completes the response so the client's pending call can return.
                        context.Response.Close();
                    }
                });
            }

            public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

            public string Body { get; set; } = string.Empty;

            public void Dispose()
            {
                // Closing the listener is what unblocks GetContext in the serving loop.
                _Listener.Close();
            }
        }

        private static readonly Uri Url = new Uri("http://" + Replies.Address + "/");

        [Fact]
        public void StatusWordsPathsAndCredentials()
        {
            Probe p = new Probe(Url);
            // Each status word check trims and ignores case but accepts only its own word: "yes"
            // is not true and "true" is not yes. Null and empty give false.
            Assert.True(p.IsTrue(" TRUE "));
            Assert.False(p.IsTrue("yes"));
            Assert.False(p.IsTrue(null));
            Assert.True(p.IsSuccess("Success\n"));
            Assert.False(p.IsSuccess("failed"));
            Assert.True(p.IsYes(" YES"));
            Assert.False(p.IsYes("true"));
            Assert.False(p.IsYes(string.Empty));

            // SetPath removes one leading and one trailing slash: "/a/b/" becomes "a/b", but "//a"
            // keeps one slash as "/a".
            Assert.Equal("a/b", p.Path("/a/b/"));
            Assert.Equal("/a", p.Path("//a"));
            Assert.Equal("a", p.Path("a"));

            Assert.Equal("dir/a", p.Auth("dir/a"));
            // The padded id " id1 " shows up trimmed as device_user_id in the query.
            Probe c = new Probe(Url, " id1 ", "code1");
            string once = c.Auth("dir/a");
            Assert.Equal("dir/a?device_user_id=id1&device_user_auth_code=code1", once);
            // An existing query is extended with & rather than a second ?.
            Assert.Equal("dir/a?x=1&device_user_id=id1&device_user_auth_code=code1", c.Auth("dir/a?x=1"));
            // A path that already carries the credentials comes back unchanged, so applying Auth
            // twice never duplicates them.
            Assert.Equal(once, c.Auth(once));
            // Even with cookies on and a successful login, the credentials are still appended,
            // with or without force.
            c.UseCookies = true;
            c.LoginSuccess = true;
            Assert.Equal(once, c.Auth("dir/a"));
            Assert.Equal(once, c.Auth("dir/a", true));
        }

        [Fact]
        public void FirmwareVersionsAndStatuses()
        {
            using (Replies r = new Replies())
            using (Orion o = new Orion(Url))
            {
                // "2.10.310-123" maps the dashed part to the revision, giving 2.10.310.123.
                // "1.2.3" gets revision 0. "7-1" has no dotted parts and gives null.
                r.Body = "<version><firmware>2.10.310-123</firmware></version>";
                Assert.Equal(new Version(2, 10, 310, 123), o.GetFirmwareVersion());
                r.Body = "<version><firmware>1.2.3</firmware></version>";
                Assert.Equal(new Version(1, 2, 3, 0), o.GetFirmwareVersion());
                r.Body = "<version><firmware>7-1</firmware></version>";
                Assert.Null(o.GetFirmwareVersion());

                // On 500, GetSystemState and GetInfo throw and LastHttpStatusCode records the
                // status, while GetRange reports 0 bytes instead of throwing.
                r.Status = HttpStatusCode.InternalServerError;
                r.Body = "oops";
                Assert.ThrowsAny<WebException>(() => o.GetSystemState());
                Assert.Equal(HttpStatusCode.InternalServerError, o.LastHttpStatusCode);
                Assert.Equal(0, o.GetRange("Public/a", 0, new byte[4], 4));
                Assert.ThrowsAny<WebException>(() => o.GetInfo("Public"));

                // On 404, IsEULAAccepted gives false, GetDirListing gives null and DeleteFile
                // returns quietly, but CreateDirectory still throws.
                r.Status = HttpStatusCode.NotFound;
                Assert.False(o.IsEULAAccepted());
                Assert.Null(o.GetDirListing("Public/a"));
                o.DeleteFile("Public/a");
                Assert.ThrowsAny<WebException>(() => o.CreateDirectory("Public/a"));

                // On 403 the tolerance flips: CreateDirectory returns quietly and DeleteDirectory
                // throws, so each call has its own accepted failure status.
                r.Status = HttpStatusCode.Forbidden;
                o.CreateDirectory("Public/a");
                Assert.ThrowsAny<WebException>(() => o.DeleteDirectory("Public/a"));
            }
        }

        [Fact]
        public void UserAlreadyExistsMapping()
        {
            using (Replies r = new Replies())
            using (Orion o = new Orion(Url))
            {
                r.Body = "<error>User name already exists</error>";
                r.Status = HttpStatusCode.Forbidden;
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists, o.CreateUser("ann", "Ann"));
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUnknownError, o.UpdateUser("ann", "bob", "Bob"));
                r.Status = HttpStatusCode.BadRequest;
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUnknownError, o.CreateUser("ann", "Ann"));
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists, o.UpdateUser("ann", "bob", "Bob"));
                r.Body = "bad name";
                Assert.Equal(Orion.CreateOrRenameUserResult.FailedBecauseUnknownError, o.UpdateUser("ann", "bob", "Bob"));
            }
        }

        [Fact]
        public void GetInfoClampsTimes()
        {
            using (Replies r = new Replies())
            using (Orion o = new Orion(Url))
            {
                // Negative times clamp to 0, and a missing last_updated_db_time falls back to
                // generated_time. Without the poll flag, LastPollTime stays 0, and empty files and
                // dirs arrays parse.
                r.Body = "{\"metadb_info\":{\"generated_time\":-5,\"last_purge_time\":-7,\"files\":[],\"dirs\":[]}}";
                MetaDbInfo info = o.GetInfo("Public");
                Assert.Equal(0, info.GeneratedTime);
                Assert.Equal(0, info.LastDbUpdateTime);
                Assert.Equal(0, info.LastPurgeTime);
                Assert.Equal(0u, o.LastPollTime);

                r.Body = "{\"metadb_info\":{\"generated_time\":50,\"last_purge_time\":3}}";
                // With the flag set, generated_time 50 is recorded as LastPollTime. Leaving out
                // files and dirs does not fail the parse.
                info = o.GetInfo("Public", true, (TextWriter)null);
                Assert.Equal(50, info.LastDbUpdateTime);
                Assert.Equal(3, info.LastPurgeTime);
                Assert.Equal(50u, o.LastPollTime);
                // When last_updated_db_time is present, its 40 wins over generated_time 50.
                r.Body = "{\"metadb_info\":{\"generated_time\":50,\"last_updated_db_time\":40,\"last_purge_time\":3}}";
                Assert.Equal(40, o.GetInfo("Public").LastDbUpdateTime);
            }
        }

        [Fact]
        public void OrionLiteGivesNullForRefusedOrForeignReplies()
        {
            OrionLite lite = new OrionLite(Replies.Address) { Timeout = 5000 };
            using (Replies r = new Replies())
            {
                r.Body = "<system_information><manufacturer>M</manufacturer><model_name>N</model_name></system_information>";
                Assert.Equal("N", lite.GetSystemInformation().ModelName);
                // A 403, an HTML page with no system_information root, and a refused connection
                // after Dispose all give null instead of an exception.
                r.Status = HttpStatusCode.Forbidden;
                Assert.Null(lite.GetSystemInformation());
                r.Status = HttpStatusCode.OK;
                r.Body = "<html><body>router</body></html>";
                Assert.Null(lite.GetSystemInformation());
            }
            Assert.Null(lite.GetSystemInformation());
        }
    }
}
