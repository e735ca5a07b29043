/*
 * Tests ApiCaller against an HttpListener that answers every request with a chosen status and body
 * and records the method, content type, X-Test header and body as one space-joined string. Each
 * test sets status and reply, starts calls, and runs engine frames with Frames.RunUntil until a
 * callback has fired. It then compares what came back with what the server saw. Plain callbacks
 * get an error flag and text, printed as C#'s "True" or "False" followed by the text.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class ApiCallerTests : System.IDisposable
{
    private readonly HttpListener server = new HttpListener();
    /// <summary>
    /// The redirect URL is used here only as a free loopback address ending in a slash, as
    /// HttpListener prefixes require.
    /// </summary>
    private readonly string url = CallbackManager.GetRedirectUrl();
    private int status = 200;
    private string reply = "";
    private string seen;

    public ApiCallerTests()
    {
        // xUnit makes a new instance for each test, so each test gets a fresh scene and a server
        // whose seen string starts null.
        EngineLoop.NewScene();
        server.Prefixes.Add(url);
        server.Start();
        // The loop runs on its own task until Close in Dispose stops the listener.
        Task.Run(Serve);
    }

    public void Dispose()
    {
        server.Close();
    }

    // Answers every request with the set status and reply, and keeps what it was sent.
    private async Task Serve()
    {
        while (server.IsListening)
        {
            var context = await server.GetContextAsync();
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                // Example: a GET with X-Test set to one and no body is recorded as "GET  one ".
                // The empty content type leaves two spaces and the empty body leaves a trailing
                // space.
                seen = context.Request.HttpMethod + " " + context.Request.ContentType + " "
                    + context.Request.Headers["X-Test"] + " " + reader.ReadToEnd();
            }
            var body = System.Text.Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    [Fact]
    public void TextRepliesCarryTheSetHeaders()
    {
        reply = "pong";
        string got = null;
        var get = new ApiCaller();
        get.SetHeader("X-Test", "one");
        get.Get(url + "ping", (error, text) => got = error + " " + text);
        Frames.RunUntil(() => got != null);
        Assert.Equal("False pong", got);
        Assert.Equal("GET  one ", seen);

        got = null;
        var post = new ApiCaller();
        post.SetHeader("Content-Type", "application/json");
        post.Post(url, "{\"a\":\"é\"}", (error, text) => got = error + " " + text);
        Frames.RunUntil(() => got != null);
        Assert.Equal("False pong", got);
        // A Content-Type set through SetHeader is expected to reach the server as the body's
        // content type. The é checks that the body arrives as UTF-8 text, which StreamReader reads
        // by default.
        Assert.Equal("POST application/json  {\"a\":\"é\"}", seen);

        got = null;
        var put = new ApiCaller();
        put.SetHeader("X-Test", "two");
        // Lowercase "put" is expected to go out as PUT.
        put.GenericApiCall("put", url, "data", (error, text) => got = error + " " + text);
        Frames.RunUntil(() => got != null);
        Assert.Equal("False pong", got);
        Assert.Equal("PUT  two data", seen);
    }

    [Fact]
    public void OneCallerMakesCallAfterCallWithItsHeaders()
    {
        reply = "pong";
        string first = null;
        string second = null;
        var caller = new ApiCaller();
        caller.SetHeader("X-Test", "one");
        caller.Get(url, (error, text) => first = error + " " + text);
        caller.Post(url, "data", (error, text) => second = error + " " + text);
        // Two calls started back to back on one caller must both complete. seen holds only
        // whichever request arrived last, so it is not checked here.
        Frames.RunUntil(() => first != null && second != null);
        Assert.Equal("False pong", first);
        Assert.Equal("False pong", second);

        first = null;
        caller.Get(url, (error, text) => first = error + " " + text);
        Frames.RunUntil(() => first != null);
        Assert.Equal("False pong", first);
        // The header set once is expected to still be sent on a later call from the same caller.
        Assert.Equal("GET  one ", seen);
    }

    [Fact]
    public void TypedRepliesParseOrGoToOnError()
    {
        reply = "{\"version\":\"1.2\",\"version_launcher\":\"3.4\"}";
        VersionResponse version = null;
        new ApiCaller().Get<VersionResponse>(url, v => version = v, e => Assert.Fail(e));
        Frames.RunUntil(() => version != null);
        Assert.Equal("3.4", version.version_launcher);

        version = null;
        // The generic call takes any verb string, and the recorded method shows PATCH reached the
        // server.
        new ApiCaller().GenericApiCall<VersionResponse>("PATCH", url, "x", (error, v) => version = v, (error, e) => Assert.Fail(e));
        Frames.RunUntil(() => version != null);
        Assert.Equal("1.2", version.version);
        Assert.StartsWith("PATCH", seen);

        reply = "not json";
        string failure = null;
        new ApiCaller().Post<VersionResponse>(url, "x", (error, v) => Assert.Fail("parsed"), (error, e) => failure = error + " " + e);
        Frames.RunUntil(() => failure != null);
        // A body that does not parse goes to the error callback with the flag set and a message
        // starting "Invalid Json Format".
        Assert.StartsWith("True Invalid Json Format", failure);
    }

    [Fact]
    public void ErrorStatusGivesTheFlagAndTheServersBody()
    {
        status = 404;
        reply = "{\"message\":\"missing\"}";
        string got = null;
        new ApiCaller().Get(url, (error, text) => got = error + " " + text);
        Frames.RunUntil(() => got != null);
        // A 404 still hands its body to the plain callback, with the flag set.
        Assert.Equal("True {\"message\":\"missing\"}", got);

        string failure = null;
        new ApiCaller().Get<VersionResponse>(url, v => Assert.Fail("parsed"), e => failure = e);
        Frames.RunUntil(() => failure != null);
        // The typed call hands the raw error body to its error callback.
        Assert.Equal(reply, failure);
    }

    [Fact]
    public void FormPostsAreUrlEncodedWithTheirOwnHeaders()
    {
        reply = "{\"version\":\"9\"}";
        var form = new WWWForm();
        form.AddField("email", "a b@c.d");
        VersionResponse version = null;
        new ApiCaller().Post<VersionResponse>(url, form, (error, v) => version = v, (error, e) => Assert.Fail(e),
            new Dictionary<string, string> { { "X-Test", "form" } });
        Frames.RunUntil(() => version != null);
        Assert.Equal("9", version.version);
        Assert.Equal("POST application/x-www-form-urlencoded form email=a%20b%40c.d", seen);

        string got = null;
        new ApiCaller().Post(url, new Dictionary<string, string> { { "type", "email" } }, (error, text) => got = text);
        Frames.RunUntil(() => got != null);
        // No X-Test header appears, because this call gave none.
        Assert.Equal("POST application/x-www-form-urlencoded  type=email", seen);
    }

    [Fact]
    public void UnsupportedMethodGivesNoCallback()
    {
        bool called = false;
        new ApiCaller().GenericApiCall("HEAD", url, "", (error, text) => called = true);
        // With no callback to wait for, frames run for half a second, and then neither the
        // callback nor a request to the server may have happened.
        EngineLoop.Run(0.5f);
        Assert.False(called);
        Assert.Null(seen);
    }
}
