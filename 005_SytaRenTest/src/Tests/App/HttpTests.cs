/*
 * Drives DRASATORServer and the HTTP helpers under it. The server tests replace IHttpConnection
 * with a substitute that records the built request and the reply handler. They then feed that
 * handler a real UnityWebRequest answered by a local HttpListener, so parsing and error routing
 * run on a genuine response. The remaining tests use the real HttpConnection against a local port,
 * and check how HttpBuilder turns calls into URLs, methods, headers and masked output.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NSubstitute;
using SytaRen.TransferModel.Planning;
using SytaRen.Web;
using UnityEngine.Networking;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class HttpTests
    {
        /// <summary>
        /// The real DRASATORServer with a substitute connection that keeps what it is asked to send.
        /// </summary>
        private class Connection
        {
            /// <summary>
            /// Both fields stay null until a request method on the server has called Send.
            /// </summary>
            public HttpBuilder Sent;
            public Action<HttpResponse> Handle;

            public DRASATORServer Server(TestProgram program)
            {
                // The substitute must be bound before DRASATORServer is resolved so that the
                // server is built with it.
                program.Container.BindSubstitute<IHttpConnection>();
                // Arg.Do captures the arguments of any later Send call. This call only registers
                // the capture and sends nothing.
                program.Resolve<IHttpConnection>().Send(Arg.Do<HttpBuilder>(b => Sent = b), Arg.Do<Action<HttpResponse>>(h => Handle = h));
                return program.Resolve<DRASATORServer>();
            }
        }

        /// <summary>
        /// A reply as the program receives it: a request answered by a local listener with the
        /// given status and body.
        /// </summary>
        private static HttpResponse Reply(TestProgram program, int status, string body)
        {
            // Listening on port 0 gets a free port from the system. The listener is stopped at
            // once so HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers exactly one request on a pool thread, because GetContext blocks until the
            // request arrives.
            Task.Run(() =>
            {
                var context = listener.GetContext();
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            var www = UnityWebRequest.Get($"http://127.0.0.1:{port}/");
            www.SendWebRequest();
            // The web request advances as the program runs frames, so RunUntil steps it until the
            // request is done. The assert fails if it never finishes.
            Assert.True(program.RunUntil(() => www.isDone));
            return new HttpResponse(www);
        }

        [Fact]
        public void RequestIsBuiltFromTheCallAndTheReplyMappedToTheCallback()
        {
            using var program = new TestProgram(testInstaller: false);
            var connection = new Connection();
            List<string> consents = null;
            HttpStatusCode? status = null;

            // The success callback records the parsed list and the status. The error callback
            // records only the status.
            connection.Server(program).GetInstitutionConsents(3, (r, s) => { consents = r; status = s; }, (e, s) => status = s);
            // Handle is the reply callback the server passed to Send. Calling it completes the
            // request just as the connection would.
            connection.Handle(Reply(program, 200, "[\"audio\",\"video\"]"));

            // The id 3 becomes the query parameter of the consent path.
            Assert.Equal("/api/v1/institution/consent?id=3", connection.Sent.GetURL());
            Assert.Equal(new[] { "audio", "video" }, consents);
            Assert.Equal(HttpStatusCode.OK, status);
        }

        [Fact]
        public void SavedObjectIsPostedAsJsonAndTakesTheIdTheServerAnswers()
        {
            using var program = new TestProgram(testInstaller: false);
            var connection = new Connection();
            var group = new ReadingGroup { Title = "3.A" };
            ReadingGroup saved = null;

            connection.Server(program).SaveReadingGroup(group, (r, s) => saved = r);
            // Build turns the recorded builder into a UnityWebRequest, whose method and
            // Content-Type header the asserts read.
            var request = connection.Sent.Build();
            // The body 42 is the new id. The server writes it into the group passed in and hands
            // that same object to the callback.
            connection.Handle(Reply(program, 200, "42"));

            Assert.Equal("POST", request.method);
            Assert.Equal("application/json", request.GetRequestHeader("Content-Type"));
            // The JSON body uses the name title for the Title property.
            Assert.Contains("\"title\":\"3.A\"", connection.Sent.Body);
            Assert.Same(group, saved);
            Assert.Equal(42, group.Id);
        }

        [Fact]
        public void FailedSaveWithoutErrorCallbackGoesToTheGlobalOne()
        {
            using var program = new TestProgram(testInstaller: false);
            var connection = new Connection();
            var server = connection.Server(program);
            var calls = new List<string>();
            // Status is formatted with G, which gives the enum name, such as Conflict.
            server.SetGlobalErrorCallback((e, s) => calls.Add($"global {e.Code} {s:G}"));
            var group = new ReadingGroup();

            // No error callback is given, and only the global line is recorded. So the failure
            // goes to the global callback and the success callback is not called.
            server.SaveReadingGroup(group, (r, s) => calls.Add("callback"));
            // 409 with code 1 in the body arrives as the error code InvalidUser with status
            // Conflict.
            connection.Handle(Reply(program, 409, "{\"code\":1}"));

            Assert.Equal(new[] { "global InvalidUser Conflict" }, calls);
        }

        /// <summary>
        /// Three routes, traced. 200 with a body that isn't JSON goes to the error callback as
        /// ResponseParsing. 400 with invalid_grant goes there as InvalidAuthentication. 500 with no
        /// error callback reaches the plain callback with InternalServerError, not the global one.
        /// </summary>
        [Theory]
        [InlineData(200, "not json", true, "error ResponseParsing OK")]
        [InlineData(400, "{\"error\":\"invalid_grant\"}", true, "error InvalidAuthentication BadRequest")]
        [InlineData(500, "", false, "callback InternalServerError")]
        public void FailedReplyReachesTheErrorCallbackOrElseTheCallback(int code, string body, bool withErrorCallback, string expected)
        {
            using var program = new TestProgram(testInstaller: false);
            var connection = new Connection();
            var server = connection.Server(program);
            var calls = new List<string>();
            server.SetGlobalErrorCallback((e, s) => calls.Add($"global {e?.Code.ToString() ?? "none"} {s:G}"));

            server.GetInstitutionConsents(3, (r, s) => calls.Add($"callback {s:G}"),
                withErrorCallback ? (e, s) => calls.Add($"error {e?.Code.ToString() ?? "none"} {s:G}") : (ErrorDelegate)null);
            connection.Handle(Reply(program, code, body));

            Assert.Equal(expected, string.Join("|", calls));
        }

        [Fact]
        public void AConnectionWhoseCallbackThrowsIsClosed()
        {
            using var program = new TestProgram();
            // This is the real connection from its factory, not the substitute, aimed at port 1 on
            // the local machine.
            var connection = program.Resolve<HttpConnection.Factory>().Create("http://127.0.0.1:1");
            bool called = false;

            // The callback marks that it ran and then throws. The asserts expect it to have run
            // and the connection to be inactive afterwards.
            connection.Send(program.Resolve<HttpBuilder.Factory>().Create().SetPath("x"), _ => { called = true; throw new InvalidOperationException("callback broke"); });

            Assert.True(program.RunUntil(() => called));
            Assert.False(connection.IsActive());
        }

        [Fact]
        public void BuilderSplitsUrlsEscapesParametersAndChoosesTheMethod()
        {
            using var program = new TestProgram();
            var factory = program.Resolve<HttpBuilder.Factory>();

            // SetPath after SetURL appends to the URL's path without the leading backslashes, and
            // the existing query stays after it. The query values are form-escaped, so the space
            // becomes +, and the bool parameter is written as 1.
            var get = factory.Create().SetURL("http://host/x?a=1&b=c d").SetPath("\\\\api/v1/y").AddURLBoolParameter("on", true);
            // A form element makes the builder choose POST, and ToString masks the password value.
            var form = factory.Create().SetURLRoot("http://host").AddFormElement("password", "p");
            var body = factory.Create().SetURLRoot("http://host").SetBody("text");
            // SetHttpMethod forces POST even with no body and no form.
            var forced = factory.Create().SetURLRoot("http://host").SetHttpMethod(HttpBuilder.HttpMethod.Post);

            Assert.Equal("http://host/x/api/v1/y?a=1&b=c+d&on=1", get.GetURL());
            Assert.Equal("GET", get.Build().method);
            Assert.Equal("POST", form.Build().method);
            Assert.Contains("password=[***REDACTED***]", form.ToString());
            Assert.Equal("POST", body.Build().method);
            Assert.Equal("text/plain", body.Build().GetRequestHeader("Content-Type"));
            Assert.Equal("POST", forced.Build().method);
            // Adding the same form key a second time throws ArgumentException.
            Assert.Throws<ArgumentException>(() => form.AddFormElement("password", "again"));
        }
    }
}
