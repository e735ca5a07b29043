// Stand-in for the game's account server, not the server itself: it answers the calls that
// AuthHandler makes, keeps its accounts in memory and prints the mail it sends on its console.
// Usage: AuthServer <port> [CODE=tier ...]   (the redeem codes it accepts and the tier each grants)
using System;
using System.Collections.Generic;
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
    private static readonly Random random = new Random();

    static void Main(string[] args)
    {
        foreach (var code in args.Skip(1).Select(a => a.Split('=')).Where(a => a.Length == 2))
        {
            redeemCodes[code[0]] = code[1];
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        Console.WriteLine($"account server listening on http://127.0.0.1:{args[0]}/");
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
                Answer(context, route, body, request.QueryString["email"]);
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
