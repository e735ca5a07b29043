// Stand-in for the game's account server, not the server itself: it answers the calls that
// AuthHandler makes, keeps its accounts in memory and prints the mail it sends on its console.
// It also stands in for the OAuth providers' consent pages, where the person approves by default.
// Usage: AuthServer <port> [CODE=tier ...] [--consent approve|deny|never]
// (the redeem codes it accepts and the tier each grants; how the consent page is answered)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Account
{
    public string email;
    public string password;
    public string username;
    public string tier = "Free";
    public bool verified;
    public string verifyCode;
    public string recoveryCode;
    public string changeCode;
    public string changeEmail;
}

static class AuthServer
{
    private static readonly object gate = new object();
    private static readonly List<Account> accounts = new List<Account>();
    private static readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
    private static readonly Dictionary<string, string> redeemCodes = new Dictionary<string, string>();
    // One-time provider codes, with the provider and redirect url each was given for.
    private static readonly Dictionary<string, string> providerCodes = new Dictionary<string, string>();
    private static readonly Random random = new Random();
    private static string baseUrl;
    private static string consent = "approve";

    static void Main(string[] args)
    {
        foreach (var code in args.Skip(1).Select(a => a.Split('=')).Where(a => a.Length == 2))
        {
            redeemCodes[code[0]] = code[1];
        }
        int consentAt = Array.IndexOf(args, "--consent");
        if (consentAt > 0 && consentAt + 1 < args.Length)
        {
            consent = args[consentAt + 1];
        }
        baseUrl = $"http://127.0.0.1:{args[0]}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Console.WriteLine($"account server listening on {baseUrl} (consent: {consent})");
        while (true)
        {
            var context = listener.GetContext();
            Task.Run(() => Handle(context));
        }
    }

    private static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string route = request.HttpMethod + " " + request.Url.AbsolutePath.Trim('/');
        try
        {
            string text = new StreamReader(request.InputStream).ReadToEnd();
            var body = text == "" ? new JObject() : JObject.Parse(text);
            lock (gate)
            {
                if (route.StartsWith("GET oauth/"))
                {
                    AnswerOAuth(context, route.Substring("GET oauth/".Length), request.QueryString);
                }
                else
                {
                    Answer(context, route, body, request.QueryString["email"]);
                }
            }
        }
        catch (JsonException)
        {
            Fail(context, 400, 0, "Malformed request body");
        }
    }

    private static void Answer(HttpListenerContext context, string route, JObject body, string queryEmail)
    {
        var account = Find((string)body["email"]);
        switch (route)
        {
            case "POST users/create":
                if (account != null)
                {
                    Fail(context, 409, 0, "This email is already in use");
                    return;
                }
                account = new Account { email = (string)body["email"], password = (string)body["password"], username = (string)body["username"] };
                accounts.Add(account);
                account.verifyCode = Mail(account.email, "verification");
                Reply(context, 201, new { message = "Account created" });
                return;
            case "POST users/login":
                if (account == null || account.password != (string)body["password"])
                {
                    Fail(context, 401, 0, "Invalid email or password");
                }
                else if (!account.verified)
                {
                    Fail(context, 403, 101, "Your email is not verified, please verify it");
                }
                else
                {
                    ReplySession(context, account, Guid.NewGuid().ToString("N"));
                }
                return;
            case "POST users/autologin":
                string token = (string)body["token"];
                if (token != null && sessions.TryGetValue(token, out account))
                {
                    ReplySession(context, account, token);
                }
                else
                {
                    Fail(context, 401, 0, "Invalid or expired session, please login again");
                }
                return;
            case "GET auth/verify":
            case "GET auth/recover-password":
                account = Find(queryEmail);
                if (account == null)
                {
                    Fail(context, 404, 0, "No account uses this email");
                }
                else if (route == "GET auth/verify")
                {
                    account.verifyCode = Mail(account.email, "verification");
                    Reply(context, 200, new { message = "Code sent" });
                }
                else
                {
                    account.recoveryCode = Mail(account.email, "recovery");
                    Reply(context, 200, new { message = "Code sent" });
                }
                return;
            case "POST auth/verify":
                if (account == null || account.verifyCode == null || account.verifyCode != (string)body["code"])
                {
                    Fail(context, 400, 0, "Invalid or expired code");
                    return;
                }
                account.verified = true;
                account.verifyCode = null;
                Reply(context, 200, new { message = "Email verified" });
                return;
            case "POST auth/recover-password":
                if (account == null || account.recoveryCode == null || account.recoveryCode != (string)body["code"])
                {
                    Fail(context, 400, 0, "Invalid or expired code");
                    return;
                }
                account.password = (string)body["newPassword"];
                account.recoveryCode = null;
                Reply(context, 200, new { message = "Password changed" });
                return;
            case "POST auth/emailChange":
            case "POST auth/emailChange/confirm":
                // email is the new address, prev_email the account's own.
                string newEmail = (string)body["email"];
                account = Find((string)body["prev_email"]);
                if (account == null || account.password != (string)body["password"])
                {
                    Fail(context, 401, 0, "Invalid email or password");
                }
                else if (Find(newEmail) != null)
                {
                    Fail(context, 409, 0, "This email is already in use");
                }
                else if (route == "POST auth/emailChange")
                {
                    account.changeEmail = newEmail;
                    account.changeCode = Mail(newEmail, "email change");
                    Reply(context, 200, new { message = "Code sent" });
                }
                else if (account.changeCode == null || account.changeCode != (string)body["code"] || account.changeEmail != newEmail)
                {
                    Fail(context, 400, 0, "Invalid or expired code");
                }
                else
                {
                    account.email = newEmail;
                    account.changeCode = null;
                    Reply(context, 200, new { message = "Email changed" });
                }
                return;
            case "POST utils/code-submit":
                account = accounts.FirstOrDefault(a => a.username == (string)body["username"]);
                string code = (string)body["code"];
                if (account == null)
                {
                    Fail(context, 404, 0, "No account has this username");
                }
                else if (code == null || !redeemCodes.TryGetValue(code, out string tier))
                {
                    Fail(context, 400, 0, "Invalid or already used code");
                }
                else
                {
                    // A code is good once.
                    redeemCodes.Remove(code);
                    account.tier = tier;
                    Reply(context, 200, new { message = "Code redeemed" });
                }
                return;
            default:
                Fail(context, 404, 0, "Not found: " + route);
                return;
        }
    }

    // oauth/<provider>-auth-url, the provider's consent page oauth/<provider>/consent, and
    // oauth/<provider>-auth, which trades a code for the session of that provider's account.
    private static void AnswerOAuth(HttpListenerContext context, string route, NameValueCollection query)
    {
        string redirectUrl = query["redirectUrl"];
        string provider = route.Split('-', '/')[0];
        if (route == provider + "-auth-url")
        {
            var page = Encoding.UTF8.GetBytes($"{baseUrl}oauth/{provider}/consent?redirectUrl={Uri.EscapeDataString(redirectUrl ?? "")}");
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
        }
        else if (route == provider + "/consent" && consent != "never")
        {
            string code = Guid.NewGuid().ToString("N");
            providerCodes[code] = provider + " " + redirectUrl;
            context.Response.Redirect(redirectUrl + (consent == "deny" ? "?error=access_denied" : "?code=" + code));
            context.Response.Close();
        }
        else if (route == provider + "-auth")
        {
            // A code is good once, for its own provider and, for Substar, its own redirect url.
            string code = query["code"] ?? "";
            bool good = providerCodes.TryGetValue(code, out string given) && given.Split(' ')[0] == provider
                && (provider != "substar" || given == provider + " " + redirectUrl);
            providerCodes.Remove(code);
            if (!good)
            {
                Fail(context, 400, 0, "Invalid authorization code");
                return;
            }
            string email = "player@" + provider + ".example";
            var account = Find(email);
            if (account == null)
            {
                account = new Account { email = email, username = provider + "player", verified = true };
                accounts.Add(account);
            }
            ReplySession(context, account, Guid.NewGuid().ToString("N"));
        }
        else if (route != provider + "/consent")
        {
            Fail(context, 404, 0, "Not found: oauth/" + route);
        }
        // A consent page that is never answered leaves the browser waiting.
    }

    private static Account Find(string email)
    {
        return accounts.FirstOrDefault(a => email != null && string.Equals(a.email, email, StringComparison.OrdinalIgnoreCase));
    }

    // The server's mail is its console.
    private static string Mail(string email, string kind)
    {
        string code = random.Next(100000, 1000000).ToString();
        Console.WriteLine($"mail to {email}: {kind} code {code}");
        return code;
    }

    private static void ReplySession(HttpListenerContext context, Account account, string token)
    {
        sessions[token] = account;
        Reply(context, 200, new { account.email, account.username, account.tier, token = new { token } });
    }

    private static void Fail(HttpListenerContext context, int status, int code, string message)
    {
        Reply(context, status, new { message = new { message, error = new { Code = code, Message = message } } });
    }

    private static void Reply(HttpListenerContext context, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
