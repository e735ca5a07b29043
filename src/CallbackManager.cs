using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The loopback redirect of an OAuth sign-in: opens the provider's authorization url in the
/// browser and waits on the redirect url for the browser to come back with the provider's answer.
/// </summary>
public class CallbackManager
{
    private readonly string authorizationUrl;
    private readonly string redirectUrl;
    private HttpListener http;

    public CallbackManager(string authorizationUrl, string redirectUrl)
    {
        this.authorizationUrl = authorizationUrl;
        this.redirectUrl = redirectUrl;
    }

    // A loopback url on a port that is free now, e.g. "http://127.0.0.1:51234/", or null when no
    // port can be had.
    public static string GetRedirectUrl()
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://{IPAddress.Loopback}:{port}/";
        }
        catch (SocketException)
        {
            return null;
        }
    }

    // Gives the browser's request to the redirect url, or null when StopHttp ends the wait.
    public async Task<HttpListenerContext> OpenUrl()
    {
        http = new HttpListener();
        http.Prefixes.Add(redirectUrl);
        http.Start();
        Application.OpenURL(authorizationUrl);

        HttpListenerContext context;
        try
        {
            context = await http.GetContextAsync();
        }
        catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
        {
            return null;
        }

        var page = Encoding.UTF8.GetBytes("<html><body>Sign-in is done, you can close this window and go back to the launcher.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = page.Length;
        await context.Response.OutputStream.WriteAsync(page, 0, page.Length);
        context.Response.OutputStream.Close();
        http.Stop();
        return context;
    }

    public void StopHttp()
    {
        if (http != null && http.IsListening)
        {
            http.Stop();
        }
    }
}
