// Stand-in for the TypeNegar server (word bank and writing endpoints), in memory, for trying the app here.
var builder = WebApplication.CreateBuilder(args);
var quota = builder.Configuration.GetValue("quota", 20);
var app = builder.Build();

var gate = new object();
var words = new List<Word>();
var known = new HashSet<(string, string)>();
var submits = new Dictionary<string, Queue<(DateTime At, int Count)>>();
var writes = new Dictionary<(string, DateTime), int>();
var modes = new Dictionary<string, Func<string, string>>
{
    ["letter"] = t => $"با سلام و احترام،\n\n{t}\n\nبا تشکر",
    ["formal"] = t => "با احترام، " + t,
    ["admin"] = t => "احتراماً به استحضار می\u200Cرساند " + t,
    ["casual"] = t => "سلام! " + t,
};

app.MapPost("/api/words/submit", (Submission s) =>
{
    if (s.ClientId is null || s.Items is null) return Results.BadRequest();
    var now = DateTime.UtcNow;
    lock (gate)
    {
        if (!submits.TryGetValue(s.ClientId, out var recent)) submits[s.ClientId] = recent = new();
        while (recent.Count > 0 && now - recent.Peek().At >= TimeSpan.FromMinutes(1)) recent.Dequeue();
        if (recent.Sum(r => r.Count) + s.Items.Count > 1000) return Results.StatusCode(429);
        recent.Enqueue((now, s.Items.Count));
        foreach (var item in s.Items)
            if (known.Add((item.Lang, item.Text))) words.Add(new(item.Lang, item.Text, false));
    }
    return Results.Ok();
});

app.MapGet("/api/words/changes", (long after, int take) =>
{
    lock (gate)
    {
        var from = (int)Math.Clamp(after, 0, words.Count);
        var page = words.Skip(from).Take(Math.Max(take, 0)).ToList();
        var last = page.Count > 0 ? from + page.Count : after;
        return Results.Ok(new { words = page, last, more = from + page.Count < words.Count });
    }
});

app.MapPost("/api/write", (WriteRequest r) =>
{
    if (r.ClientId is null || string.IsNullOrWhiteSpace(r.Text) || !modes.TryGetValue(r.Mode ?? "", out var write))
        return Results.BadRequest();
    lock (gate)
    {
        var key = (r.ClientId, DateTime.Today);
        var used = writes.GetValueOrDefault(key);
        if (used >= quota) return Results.StatusCode(429);
        writes[key] = used + 1;
    }
    return Results.Ok(new { text = write(r.Text) });
});

app.Run();

record Item(string Lang, string Text);
record Submission(string ClientId, List<Item> Items);
record WriteRequest(string ClientId, string Mode, string Text);
record Word(string Lang, string Text, bool Deleted);
