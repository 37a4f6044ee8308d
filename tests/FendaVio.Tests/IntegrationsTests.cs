/*
 * Integration tests for data sources, API tokens and webhooks, run both through the rendered admin
 * pages and straight against the API. Receiver is a small local HTTP server that plays the
 * external system: a REST data source sends GETs to it and gets the requested path echoed back,
 * while webhooks POST to it and are recorded. SignedInAsync returns a signed-in bUnit context with
 * the MudBlazor dialog and popover providers rendered, because dialogs and select lists only show
 * up in markup through them; each caller disposes that context. Sign recomputes a webhook
 * signature so it can be compared with the header the server sent. The static import supplies the
 * workflow helpers DefineAsync, Graph, Node, Link and StartAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AngleSharp.Dom;
using FendaVio.UI.Pages;
using FendaVio.UI.Pages.Admin;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using static FendaVio.Tests.WorkflowRuntimeTests;

namespace FendaVio.Tests;

[Collection(nameof(AppCollection))]
public class IntegrationsTests(AppFixture app)
{
    /// <summary>An HTTP listener on a free loopback port: answers GETs with <c>[{"path": ...}]</c>, records POSTs.</summary>
    private sealed class Receiver : IDisposable
    {
        /// <summary>
        /// Owned by the Receiver and closed in Dispose, which also ends the listening loop.
        /// </summary>
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Written by the background loop and read by the tests; entries are added under a lock on
        /// this list.
        /// </summary>
        public List<(string Path, string? Event, string? Signature, string Body)> Posts { get; } = new();
        public string Url { get; }

        public Receiver()
        {
            // The listener serves only this exact prefix; HttpListener requires the trailing
            // slash.
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Background loop serving one request at a time until the listener stops listening.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The body is read for every request, but only POST bodies are kept.
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    // A POST is recorded with its path and query, the event and signature headers
                    // and its body; any other method gets back a one-element array that echoes the
                    // path and query, so a REST data source shows which URL it called.
                    if (context.Request.HttpMethod == "POST")
                        lock (Posts) Posts.Add((context.Request.Url!.PathAndQuery, context.Request.Headers["X-FendaVio-Event"], context.Request.Headers["X-FendaVio-Signature"], body));
                    else
                        await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new[] { new { path = context.Request.Url!.PathAndQuery } }));
                    // Closing the response sends it to the client.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port; the port is read and the probe
    /// stopped so Receiver can bind it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Expected signature format: "sha256=" followed by the lowercase hex HMAC-SHA256 of the UTF-8
    /// body, keyed with the UTF-8 secret.
    /// </summary>
    private static string Sign(string secret, string body) =>
        "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));

    /// <summary>
    /// Matches by contained text, so icon names such as "save" or "add_circle" that show up in a
    /// button's text can be used to find it.
    /// </summary>
    private static IElement Button(IRenderedComponent<MudDialogProvider> dialogs, string text) =>
        dialogs.FindAll(".mud-dialog button").Single(b => b.TextContent.Contains(text));

    private async Task<(BunitContext Context, IRenderedComponent<MudDialogProvider> Dialogs, IRenderedComponent<MudPopoverProvider> Popovers)> SignedInAsync()
    {
        var context = app.CreateContext();
        await app.SignInAsync(context);
        var popovers = context.Render<MudPopoverProvider>();
        // The popover provider is rendered before the dialog provider and returned as well, for
        // tests that open select lists inside dialogs.
        return (context, context.Render<MudDialogProvider>(), popovers);
    }

    [Fact]
    public async Task Data_sources_page_adds_a_static_source_and_its_test_shows_the_rows()
    {
        var (context, dialogs, _) = await SignedInAsync();
        // Disposes the context when the test ends; the discard name is used because the tuple left
        // no variable for it.
        await using var _ = context;
        var page = context.Render<DataSources>();
        // The spinner disappearing marks the end of the page's initial load.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".animate-spin")));

        // Opens the add dialog, whose first input is the name and whose textarea holds the static
        // rows as JSON.
        page.FindAll("button").First(b => b.TextContent.Contains("add_circle")).Click();
        dialogs.WaitForElement(".mud-dialog input").Change("Cities (static)");
        dialogs.Find(".mud-dialog textarea").Change("""[{"id": 1, "name": "Izmir"}, {"id": 2, "name": "Bursa"}]""");
        Button(dialogs, "save").Click();

        page.WaitForAssertion(() => Assert.Contains("Cities (static)", page.Markup));
        // The first button in the source's row opens its test dialog, whose heading repeats the
        // source name.
        page.FindAll("tr").Single(r => r.TextContent.Contains("Cities (static)")).QuerySelector("button")!.Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Cities (static)", dialogs.Find(".mud-dialog h2").TextContent));
        // Runs the source; the result is shown pretty-printed in a pre block.
        Button(dialogs, "play_arrow").Click();
        dialogs.WaitForAssertion(() => Assert.Contains("\"name\": \"Bursa\"", dialogs.Find(".mud-dialog pre").TextContent));
    }

    [Fact]
    public async Task Rest_source_gets_base_url_and_path_with_the_parameters()
    {
        using var receiver = new Receiver();
        var admin = await app.AdminClientAsync();
        (await admin.PostAsJsonAsync("api/datasources", new { id = "rest-cities", name = "Cities (REST)", type = "RestApi", connectionString = receiver.Url + "api/", queryOrPath = "/cities/{{country}}" })).EnsureSuccessStatusCode();

        // The base URL ends in "api/" and the path template is "/cities/{{country}}": country
        // fills the placeholder, limit has no placeholder and becomes a query parameter, and base
        // and path join with a single slash to give "/api/cities/TR?limit=5", which Receiver
        // echoes back.
        var rows = await (await admin.PostAsJsonAsync("api/datasources/execute/rest-cities", new { country = "TR", limit = 5 })).Content.ReadFromJsonAsync<List<Dictionary<string, string>>>();

        Assert.Equal("/api/cities/TR?limit=5", Assert.Single(rows!)["path"]);
    }

    [Fact]
    public async Task Postgres_source_runs_its_query_with_the_parameters_and_a_broken_query_answers_its_error()
    {
        var server = Environment.GetEnvironmentVariable("FENDAVIO_TEST_POSTGRES");
        // Fails with a setup message instead of skipping when no PostgreSQL connection string is
        // set.
        Assert.True(!string.IsNullOrEmpty(server), "FENDAVIO_TEST_POSTGRES is not set: run .ci/run (it starts a PostgreSQL server) or set it to a PostgreSQL connection string.");
        var admin = await app.AdminClientAsync();
        (await admin.PostAsJsonAsync("api/datasources", new { id = "pg-cities", name = "Cities (PostgreSQL)", type = "PostgreSQL", connectionString = server, queryOrPath = "select * from (values (1, 'Izmir', 'TR'), (2, 'Berlin', 'DE'), (3, 'Bursa', 'TR')) as c(id, name, country) where country = @country order by id" })).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync("api/datasources", new { id = "pg-broken", name = "Orders", type = "PostgreSQL", connectionString = server, queryOrPath = "select * from orders where customer = @customer" })).EnsureSuccessStatusCode();

        // @country = "TR" keeps rows 1 and 3, ordered by id, so the names are Izmir then Bursa.
        var rows = await (await admin.PostAsJsonAsync("api/datasources/execute/pg-cities", new { country = "TR" })).Content.ReadFromJsonAsync<List<JsonElement>>();
        // This query refers to a table that is not there, so running it fails on the server.
        var broken = await admin.PostAsJsonAsync("api/datasources/execute/pg-broken", new { customer = "ACME" });

        Assert.Equal(new[] { "Izmir", "Bursa" }, rows!.Select(r => r.GetProperty("name").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);
        // The 400 body begins with the source's name, then the PostgreSQL error code and message.
        Assert.StartsWith("Orders: 42P01: relation \"orders\" does not exist", await broken.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Api_token_is_created_once_works_as_bearer_and_is_refused_once_revoked()
    {
        var (context, dialogs, _) = await SignedInAsync();
        await using var _ = context;
        var page = context.Render<ApiTokens>();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".animate-spin")));

        page.FindAll("button").First(b => b.TextContent.Contains("add_circle")).Click();
        // Names the token, then creates it; the full token is shown once in a code element of the
        // dialog before the dialog is closed.
        dialogs.WaitForElement(".mud-dialog input").Input("Nightly export");
        Button(dialogs, "add_circle").Click();
        var token = dialogs.WaitForElement(".mud-dialog code").TextContent;
        dialogs.Find(".mud-dialog-actions button").Click();

        // After creation the list shows only the first ten characters of the token followed by
        // "...".
        page.WaitForAssertion(() => Assert.Contains(token[..10] + "...", page.Markup));

        // A fresh client with only the bearer token, so the request is authorised by the token
        // alone.
        using var caller = new HttpClient { BaseAddress = new Uri(app.ApiAddress) };
        caller.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await caller.GetAsync("api/datasources")).StatusCode);
        var listed = (await caller.GetFromJsonAsync<List<JsonElement>>("api/apitokens"))!.Single(t => t.GetProperty("name").GetString() == "Nightly export");
        // Using the token records a last-used time, so the field is no longer null.
        Assert.NotEqual(JsonValueKind.Null, listed.GetProperty("lastUsedAt").ValueKind);

        page.FindAll("tr").Single(r => r.TextContent.Contains("Nightly export")).QuerySelector("button")!.Click();
        // Two buttons in the dialog mean the revoke confirmation is open.
        dialogs.WaitForAssertion(() => Assert.Equal(2, dialogs.FindAll(".mud-dialog button").Count));
        Button(dialogs, "Revoke").Click();
        page.WaitForAssertion(() => Assert.DoesNotContain("Nightly export", page.Markup));
        // The same token is refused once it has been revoked.
        Assert.Equal(HttpStatusCode.Unauthorized, (await caller.GetAsync("api/datasources")).StatusCode);
    }

    [Fact]
    public async Task Expired_or_unknown_api_tokens_are_refused()
    {
        var admin = await app.AdminClientAsync();
        // Created with an expiry one minute in the past; the response still returns the token
        // value.
        var expired = await (await admin.PostAsJsonAsync("api/apitokens", new { name = "Old", expiresAt = DateTime.UtcNow.AddMinutes(-1) })).Content.ReadFromJsonAsync<JsonElement>();

        // The expired token and a made-up token in the same prefix format must both be refused.
        foreach (var token in new[] { expired.GetProperty("token").GetString()!, "fvt_0123456789abcdef" })
        {
            using var caller = new HttpClient { BaseAddress = new Uri(app.ApiAddress) };
            caller.DefaultRequestHeaders.Authorization = new("Bearer", token);
            Assert.Equal(HttpStatusCode.Unauthorized, (await caller.GetAsync("api/apitokens")).StatusCode);
        }
    }

    [Fact]
    public async Task Webhook_created_on_the_page_gets_its_test_event_signed()
    {
        using var receiver = new Receiver();
        var (context, dialogs, popovers) = await SignedInAsync();
        await using var _ = context;
        var page = context.Render<Webhooks>();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".animate-spin")));

        page.FindAll("button").First(b => b.TextContent.Contains("add_circle")).Click();
        // The first input is the webhook name and the second its URL.
        var inputs = dialogs.WaitForElements(".mud-dialog input");
        inputs[0].Change("ERP hook");
        inputs[1].Change(receiver.Url + "hook");
        // Adding stays disabled until at least one event is chosen.
        Assert.True(Button(dialogs, "add_circle").HasAttribute("disabled"));
        // MouseDown opens the select, whose items render in the popover provider and not in the
        // dialog.
        dialogs.Find(".mud-dialog .mud-select .mud-input-control").MouseDown();
        popovers.WaitForElements(".mud-list-item").Single(i => i.TextContent.Trim() == "workflow.completed").Click();
        dialogs.WaitForAssertion(() => Assert.False(Button(dialogs, "add_circle").HasAttribute("disabled")));
        Button(dialogs, "add_circle").Click();

        page.WaitForAssertion(() => Assert.Contains("ERP hook", page.Markup));
        // The first button in the webhook's row sends a test event, and the receiver is waited on
        // until that POST arrives.
        page.FindAll("tr").Single(r => r.TextContent.Contains("ERP hook")).QuerySelector("button")!.Click();
        page.WaitForAssertion(() => Assert.Single(receiver.Posts));
        var post = receiver.Posts[0];
        // The test delivery goes to the configured path with the event header "webhook.test" and a
        // signature in the sha256= format.
        Assert.Equal(("/hook", "webhook.test"), (post.Path, post.Event));
        Assert.StartsWith("sha256=", post.Signature);
    }

    [Fact]
    public async Task Starting_a_workflow_posts_it_signed_only_to_the_webhooks_of_workflow_started()
    {
        using var receiver = new Receiver();
        var admin = await app.AdminClientAsync();
        // Creates a webhook for one event at a receiver path and returns the secret the API
        // generated for it.
        async Task<string> SubscribeAsync(string path, string @event) =>
            (await (await admin.PostAsJsonAsync("api/webhooks", new { name = "ERP " + path, url = receiver.Url + path, events = new[] { @event } }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("secret").GetString()!;
        var secret = await SubscribeAsync("started", "workflow.started");
        await SubscribeAsync("completed", "workflow.completed");
        // A minimal definition that links start straight to an end node; the test expects both a
        // started and a completed event from one start.
        var (definitionId, _) = await DefineAsync(admin, Graph([Node("end", "End")], Link("start", "end")));

        var instance = await StartAsync(admin, definitionId);

        // Polls every 100 ms, failing after 50 tries (about five seconds) if both posts have not
        // arrived.
        for (var i = 0; receiver.Posts.Count < 2; i++)
        {
            Assert.True(i < 50, "the events were not delivered");
            await Task.Delay(100);
        }
        // Deliveries can arrive in either order, so the tuples are sorted, which puts "/completed"
        // before "/started".
        Assert.Equal([("/completed", "workflow.completed"), ("/started", "workflow.started")], receiver.Posts.Select(p => (p.Path, p.Event)).Order());
        var started = receiver.Posts.Single(p => p.Path == "/started");
        // The header must equal the HMAC of the exact body received, keyed with the secret of the
        // workflow.started hook.
        Assert.Equal(Sign(secret, started.Body), started.Signature);
        Assert.Equal(instance.Id, JsonDocument.Parse(started.Body).RootElement.GetProperty("data").GetProperty("instanceId").GetGuid());
    }
}
