/*
 * Tests HttpController and ResponseData against a real HTTP listener on loopback. Each network
 * test goes through Serve, which answers exactly one request with a fixed status and body. Serve
 * also records the raw URL and request body into fields, which the test then checks. API_BASE is
 * static, so every HttpController created afterwards targets the latest listener until it is
 * reassigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using norveren;
using norveren.Utils;
using Xunit;

public class HttpControllerTests
{
    private string rawUrl, requestBody;

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port; the probe is stopped so HttpListener can
    /// bind that same port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Points API_BASE at a listener on 127.0.0.1 that answers one request with status and body.
    private async Task<ResponseData> Serve(int status, string body, Func<HttpController, Task<ResponseData>> call)
    {
        int port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        HttpController.API_BASE = $"http://127.0.0.1:{port}";
        // The request is handled on a background task while call runs. Awaiting served afterwards
        // guarantees rawUrl and requestBody are set before the test reads them.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            rawUrl = context.Request.RawUrl;
            requestBody = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        });
        try
        {
            var responseData = await call(new HttpController());
            await served;
            return responseData;
        }
        finally
        {
            // Closing in finally releases the port even when call throws.
            listener.Close();
        }
    }

    [Fact]
    public async Task LatestVersionIsThePlainBody()
    {
        var responseData = await Serve(200, "2.1.0", http => http.GetAsync("/version.txt"));
        Assert.Equal("/version.txt", rawUrl);
        Assert.Equal("2.1.0", responseData.response);
        Assert.Equal(200, responseData.statusCode);
    }

    [Fact]
    public async Task GetSendsParametersAndReadsJsonByDottedKey()
    {
        var param = new Dictionary<string, string> { { "a", "1" }, { "b", "2" } };
        var responseData = await Serve(200, "{\"code\":200,\"data\":{\"name\":\"x\"}}", http => http.GetAsync("/api", param));
        // The expected URL shows each parameter appended as key=value followed by '&', including
        // after the last one.
        Assert.Equal("/api?a=1&b=2&", rawUrl);
        Assert.False(responseData.isError);
        Assert.True(responseData.isOK());
        Assert.Equal("x", responseData.getString("data.name"));
    }

    [Fact]
    public async Task PostSendsFieldsAndFoldsApiMessageIntoErrorInfo()
    {
        var post = new Dictionary<string, string> { { "user", "u1" }, { "pass", "p2" } };
        var responseData = await Serve(200, "{\"code\":500,\"msg\":\"参数错误\"}", http => http.PostAsync("/login", post));
        // Only containment is checked, so the exact body encoding is not pinned down here.
        Assert.Contains("name=user", requestBody);
        Assert.Contains("u1", requestBody);
        Assert.Contains("name=pass", requestBody);
        Assert.Contains("p2", requestBody);
        Assert.False(responseData.isOK());
        Assert.Equal(500, responseData.statusCode);
        Assert.EndsWith(",API信息：参数错误", responseData.error_info);
    }

    [Fact]
    public async Task FailuresAreFoldedIntoIsError()
    {
        var notFound = await Serve(404, "missing", http => http.GetAsync("/nothing"));
        Assert.True(notFound.isError);
        // The error text joins the status name, the reason phrase and the body: NotFound, "Not
        // Found" and "missing".
        Assert.Equal("NotFound - Not Found-missing", notFound.error_info);

        // A fresh free port with no listener makes the connection fail, covering the
        // transport-error path with null post fields.
        HttpController.API_BASE = $"http://127.0.0.1:{FreePort()}";
        var refused = await new HttpController().PostAsync("/login", null);
        Assert.True(refused.isError);
        Assert.NotEmpty(refused.error_info);
    }

    [Fact]
    public void MissingKeysGiveDefaults()
    {
        var responseData = new ResponseData();
        responseData.parseJson("{\"code\":200,\"data\":{}}");
        // getInt gives -9999999 when the dotted path is absent.
        Assert.Equal(-9999999, responseData.getInt("data.count"));
        bool called = false;
        responseData.getDynamicNotNull("data.list", t => { called = true; });
        Assert.False(called);
    }
}
