// A plain stand-in for the desk IP phone's web interface, not the phone itself. It serves only what
// PIMFanvil.cs calls, on http://127.0.0.1:80/, checks it as the phone does and prints each request:
// the login nonce, the MD5 login, the Action URL form and the key commands. It calls no Action URL back.
// Usage: FanvilPhone [user] [password] [number]   (defaults: admin admin 1001)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

string user = args.Length > 0 ? args[0] : "admin";
string password = args.Length > 1 ? args[1] : "admin";
string number = args.Length > 2 ? args[2] : "1001";
var nonces = new HashSet<string>();
var loggedIn = new HashSet<string>();
var actionUrls = new SortedDictionary<string, string>();
var keys = new List<string>();

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:80/");
listener.Start();
Console.WriteLine($"Phone stand-in on http://127.0.0.1:80/ (user {user}, number {number})");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    Console.WriteLine($"{request.HttpMethod} {request.RawUrl}");
    string nonce = request.Cookies["auth"]?.Value;
    string key = request.QueryString["key"];
    int status = 200;
    string body = "OK";
    if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/key==nonce")
    {
        body = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        nonces.Add(body);
        body += "\n";
    }
    else if (request.HttpMethod == "GET" && key != null)
    {
        if (BasicCredentials(request) == user + ":" + password)
        {
            keys.Add(key);
            Console.WriteLine($"  key {key} ({keys.Count} received)");
        }
        else
        {
            status = 401;
            body = "Unauthorized";
            Console.WriteLine("  asked for credentials");
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"phone\"");
        }
    }
    else if (request.HttpMethod == "POST")
    {
        var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
        if (request.Url.AbsolutePath == "/actionURL.htm" && nonce != null && loggedIn.Contains(nonce))
        {
            foreach (string name in form.AllKeys)
                if (name != null && name.StartsWith("AURL_"))
                {
                    actionUrls[name] = form[name];
                    Console.WriteLine($"  {name} = {form[name]}");
                }
        }
        else if (request.Url.AbsolutePath == "/" && nonce != null && nonces.Contains(nonce)
                 && form["encoded"] == user + ":" + Md5(user + ":" + password + ":" + nonce))
        {
            loggedIn.Add(nonce);
            Console.WriteLine($"  login of {user} accepted");
            body = form["ReturnPage"] == "/lines.htm"
                ? $"<html><body><input type=\"text\" value=\"{number}\" name=\"SIP_PhoneNum_R\"></body></html>"
                : "<html><body>Logged in</body></html>";
        }
        else
        {
            status = 403;
            body = "Login refused";
            Console.WriteLine("  refused");
        }
    }
    else
        status = 404;

    byte[] bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

static string BasicCredentials(HttpListenerRequest request)
{
    string header = request.Headers["Authorization"];
    if (header == null || !header.StartsWith("Basic "))
        return null;
    return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
}

static string Md5(string input) =>
    Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
