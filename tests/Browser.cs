using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Security.Tests;

/// <summary>A cookie-keeping client that submits Web Forms postbacks and records the redirects it follows.</summary>
public sealed class Browser : IDisposable
{
    public const string Site = "https://127.0.0.1:8443";
    public const string RunDirectory = "/tmp/cyvetia-security";

    /// <summary>
    /// The test classes that sign in directory users run one at a time: signing a domain user in re-creates its FBA
    /// account and revokes and re-adds its roles, so a second login of the same user at once sees them half done.
    /// </summary>
    public const string DirectoryAccounts = "Directory accounts";

    private readonly HttpClient http;

    public Browser()
    {
        // Redirects are followed by Send rather than the handler, so each hop can be recorded in
        // Redirects. The one CookieContainer carries the session and sign-in cookies across every
        // request this Browser makes.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            CookieContainer = new CookieContainer(),
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
    }

    public Uri Url { get; private set; }
    public string Html { get; private set; } = "";
    public HttpStatusCode Status { get; private set; }
    public List<Uri> Redirects { get; } = new();

    public Task Get(string url) => Send(new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(Site), url)));

    /// <summary>Posts the current form back, as __doPostBack(target) or a click on the named submit button.</summary>
    public Task PostBack(string target, Dictionary<string, string> fields = null, string button = null)
    {
        var form = new Dictionary<string, string>();
        // Every rendered input goes back, so hidden Web Forms fields such as the view state return
        // as the page sent them.
        foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
        {
            string name = Attribute(input.Value, "name");
            string type = Attribute(input.Value, "type");
            // Only the clicked submit button is posted. Checkboxes are dropped because an
            // unchecked box posts nothing, so every checkbox goes back unchecked unless fields
            // sets it.
            if (name != null && type != "submit" && type != "checkbox")
                form[name] = Attribute(input.Value, "value") ?? "";
        }
        // A button click posts an empty event target. Without a button, target is posted as the
        // control that raised the postback.
        form["__EVENTTARGET"] = button == null ? target : "";
        form["__EVENTARGUMENT"] = "";
        if (button != null)
            form[button] = Attribute(Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(button) + "\"[^>]*>").Value, "value") ?? "";
        // Caller fields are applied last, so they overwrite scraped values.
        foreach (var field in fields ?? new())
            form[field.Key] = field.Value;
        // The action is HTML-encoded in the page (a query string holds &amp;) and is resolved
        // against the current Url. With no form, the empty action resolves to Url itself.
        string action = WebUtility.HtmlDecode(Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
        return Send(new HttpRequestMessage(HttpMethod.Post, new Uri(Url, action)) { Content = new FormUrlEncodedContent(form) });
    }

    /// <summary>The inner text of the element with the given id, or null when the page does not render it.</summary>
    public string Text(string id)
    {
        // The \1 backreference closes the element with its own tag name. The lazy match ends at
        // the first such closing tag; inner tags are stripped from the text.
        Match element = Regex.Match(Html, "<(\\w+)[^>]*\\sid=\"" + Regex.Escape(id) + "\"[^>]*>(.*?)</\\1>", RegexOptions.Singleline);
        return element.Success ? WebUtility.HtmlDecode(Regex.Replace(element.Groups[2].Value, "<[^>]+>", "")).Trim() : null;
    }

    public bool Shows(string id) => Regex.IsMatch(Html, "\\sid=\"" + Regex.Escape(id) + "\"");

    /// <summary>Registers an FBA account through the login page's registration form.</summary>
    public async Task Register(string userName, string password, string email = "someone@cyvetia.fensania.edu")
    {
        await Get("/Login.aspx");
        await ChooseMethod("FBA");
        await PostBack("RegisterLinkButton");
        await PostBack(null, new()
        {
            ["RegisterUserName"] = userName, ["RegisterPassword"] = password, ["RegisterEmail"] = email,
            ["RegisterQuestion"] = "Favourite city?", ["RegisterAnswer"] = "Lyon",
        }, "RegisterCreateUser");
    }

    /// <summary>Logs in on the login page the browser is on, choosing the method first when the page lists several.</summary>
    public async Task LogIn(string method, string userName, string password)
    {
        await ChooseMethod(method);
        await PostBack(null, new() { ["UserName"] = userName, ["Password"] = password }, "LoginButton");
    }

    public async Task ChooseMethod(string method)
    {
        if (Shows("LoginTypeSelectionPanel"))
            await PostBack(method);
    }

    private async Task Send(HttpRequestMessage request)
    {
        // Redirects only ever holds the hops of the latest request.
        Redirects.Clear();
        HttpResponseMessage response = await http.SendAsync(request);
        // Each 3xx with a Location is followed as a GET, even after a POST. A 3xx without Location
        // ends the loop, and its body becomes Html.
        while ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location != null)
        {
            // Location may be relative, so it is resolved against the URL that answered.
            var next = new Uri(request.RequestUri, response.Headers.Location);
            Redirects.Add(next);
            request = new HttpRequestMessage(HttpMethod.Get, next);
            response = await http.SendAsync(request);
        }
        // After redirects, Url is the page the browser landed on, not the one first requested.
        Url = request.RequestUri;
        Status = response.StatusCode;
        Html = await response.Content.ReadAsStringAsync();
    }

    private static string Attribute(string tag, string name)
    {
        // The leading \s stops "name" matching inside "data-name". Only double-quoted values are
        // read.
        Match value = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
        return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : null;
    }

    public void Dispose() => http.Dispose();
}
