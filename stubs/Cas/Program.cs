// Stand-in for the CAS server, which cannot be had here: the CAS 1.0 protocol on 127.0.0.1.
//   GET  {prefix}login?service=URL  shows a sign-in form;
//   POST {prefix}login              checks the credentials by binding to the directory (Debian's ldapwhoami) and
//                                   redirects to URL?ticket=ST-..., a ticket good once for that service;
//   GET  {prefix}validate?ticket=T&service=URL  answers "yes\n<user>\n" once for a ticket issued for URL, else "no\n\n".
// A CAS user is a directory user: cn=<user name>,<users container>.
//
//   dotnet Cas.dll <http prefix, e.g. http://127.0.0.1:8088/cas/> <ldap url> <users container dn>
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Cas
{
    public static class Program
    {
        private static readonly ConcurrentDictionary<string, Tuple<string, string>> tickets = new ConcurrentDictionary<string, Tuple<string, string>>();
        private static string ldapUrl;
        private static string usersContainer;

        public static void Main(string[] args)
        {
            string prefix = args[0];
            ldapUrl = args[1];
            usersContainer = args[2];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("CAS stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context, context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Request failed: " + ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerContext context, string action)
        {
            HttpListenerRequest request = context.Request;
            if (action == "validate")
            {
                Tuple<string, string> issued = null;
                bool valid = request.QueryString["ticket"] != null && tickets.TryRemove(request.QueryString["ticket"], out issued)
                    && issued.Item1 == request.QueryString["service"];
                Write(context, "text/plain", valid ? "yes\n" + issued.Item2 + "\n" : "no\n\n");
                Console.WriteLine("Validate " + request.QueryString["ticket"] + ": " + (valid ? "yes" : "no"));
            }
            else if (action == "login" && request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                string service = form["service"], username = form["username"];
                if (String.IsNullOrEmpty(username) || !Bind(username, form["password"] ?? ""))
                {
                    Write(context, "text/html", Page(service, "Invalid user name or password."));
                    return;
                }
                string ticket = "ST-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                // Tickets stay in memory until validated: unlike a CAS server, which lets an
                // unused service ticket expire after a short time, a ticket here never expires.
                tickets[ticket] = Tuple.Create(service, username);
                Console.WriteLine("Issued " + ticket + " to " + username + " for " + service);
                context.Response.Redirect(service + (service.Contains('?') ? "&" : "?") + "ticket=" + ticket);
            }
            else if (action == "login" && request.QueryString["service"] != null)
            {
                // The form is shown on every GET: unlike a CAS server, no ticket-granting cookie
                // or single sign-on session lets a second login skip it, and the protocol's renew
                // and gateway parameters are ignored.
                Write(context, "text/html", Page(request.QueryString["service"], null));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private static bool Bind(string username, string password)
        {
            ProcessStartInfo start = new ProcessStartInfo("ldapwhoami", new[] { "-x", "-H", ldapUrl, "-D", "cn=" + username + "," + usersContainer, "-w", password });
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            using (Process ldapwhoami = Process.Start(start))
            {
                ldapwhoami.WaitForExit();
                return password.Length > 0 && ldapwhoami.ExitCode == 0;
            }
        }

        private static string Page(string service, string error)
        {
            return "<!DOCTYPE html><html><head><title>CAS sign-in</title></head><body><h1>Cyvetia sign-on (CAS stand-in)</h1>"
                + (error == null ? "" : "<p id=\"error\">" + WebUtility.HtmlEncode(error) + "</p>")
                + "<form method=\"post\" action=\"login\"><input type=\"hidden\" name=\"service\" value=\"" + WebUtility.HtmlEncode(service) + "\" />"
                + "<p>User name: <input type=\"text\" name=\"username\" /></p><p>Password: <input type=\"password\" name=\"password\" /></p>"
                + "<p><input type=\"submit\" name=\"submit\" value=\"Sign in\" /></p></form></body></html>";
        }

        private static void Write(HttpListenerContext context, string contentType, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
