// ServiceTitan API and eUC availability API stand-in for RouterServices. It is neither: it serves only
// the calls that RouterServices makes, from tenants, slots, bookings, campaigns, payment types and eUC
// closed dates loaded from seed.json (or from a JSON file named on the command line), and keeps what is
// posted in memory until it stops.
// Usage: Apis [port] [seed.json]   (port 5080 unless given)
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = args.Where(a => a.All(char.IsDigit)).Select(int.Parse).DefaultIfEmpty(5080).First();
string seedFile = args.FirstOrDefault(a => a.EndsWith(".json")) ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
Seed seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
JsonSerializerOptions pascalCase = new();
int lastId = 1000;

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
WebApplication app = builder.Build();

Tenant? TenantOf(HttpRequest request) => seed.Tenants.GetValueOrDefault(request.Query["serviceTitanApiKey"].ToString());
int NextId() => Interlocked.Increment(ref lastId);
IResult Data(object? data) => Results.Json(new { data });
bool OpenForEuc(string zip, DateTime day) =>
    day.DayOfWeek != DayOfWeek.Sunday && !seed.EucClosedDates.GetValueOrDefault(zip, []).Contains(day.ToString("yyyy-MM-dd"));

// ServiceTitan: every call carries the tenant's key.
RouteGroupBuilder st = app.MapGroup("/st").AddEndpointFilter(async (context, next) =>
    TenantOf(context.HttpContext.Request) is null ? Results.StatusCode(401) : await next(context));

st.MapGet("/availability", (HttpRequest request) =>
{
    Tenant tenant = TenantOf(request)!;
    DateTime from = Text.Day(request.Query["filter.dateTime"]);
    DateTime to = request.Query.ContainsKey("filter.endDateTime") ? Text.Day(request.Query["filter.endDateTime"]) : from;
    string unit = request.Query["filter.businessUnitId"].ToString();
    return Data(tenant.BusinessUnits.Where(u => unit.Length == 0 || u.Id.ToString() == unit).Select(u => new
    {
        businessUnitId = u.Id,
        ranges = Text.Days(from, to).SelectMany(day => tenant.Slots.Select(slot => new
        {
            date = Text.Iso(day),
            from = slot[0],
            to = slot[1],
            availability = !tenant.Booked.Any(b => b.Date == day && b.From == slot[0]),
        })),
    }));
});

st.MapGet("/businessunits", (HttpRequest request) => Data(TenantOf(request)!.BusinessUnits
    .Where(u => string.Equals(u.ProductRefId, request.Query["filter.productRefId"], StringComparison.OrdinalIgnoreCase))
    .Select(u => new { u.Id, u.Name })));

st.MapGet("/campaigns", (HttpRequest request) => Data(TenantOf(request)!.Campaigns));

st.MapGet("/paymenttypes", (HttpRequest request) => Data(TenantOf(request)!.PaymentTypes.Where(p => p.Name == request.Query["filter.name"])));

st.MapGet("/customers", (HttpRequest request) => Data(TenantOf(request)!.Customers.Where(c => (string?)c["name"] == request.Query["filter.name"])));

st.MapGet("/locations", (HttpRequest request) => Data(TenantOf(request)!.Locations.Where(l => (string?)l["name"] == request.Query["filter.name"])));

st.MapPost("/customers", (HttpRequest request, JsonObject body) =>
{
    Tenant tenant = TenantOf(request)!;
    lock (tenant)
    {
        JsonObject customer = new()
        {
            ["id"] = NextId(), ["name"] = body["name"]?.DeepClone(), ["type"] = "Residential", ["active"] = true,
            ["doNotMail"] = false, ["doNotService"] = false, ["hasActiveMembership"] = false,
            ["address"] = body["address"]?.DeepClone(), ["contacts"] = body["contacts"]?.DeepClone(), ["memberships"] = new JsonArray(),
        };
        tenant.Customers.Add(customer);
        foreach (JsonNode? location in body["locations"]?.AsArray() ?? [])
        {
            tenant.Locations.Add(new JsonObject { ["id"] = NextId(), ["name"] = location?["name"]?.DeepClone(), ["address"] = Text.Camel(location?["address"]) });
        }

        Console.WriteLine($"customer {customer["id"]} '{customer["name"]}' with {body["locations"]?.AsArray().Count ?? 0} location(s)");
        return Data(customer);
    }
});

st.MapPost("/jobs", (HttpRequest request, JsonObject body) =>
{
    Tenant tenant = TenantOf(request)!;
    lock (tenant)
    {
        int? customerId = (int?)body["customer"]?["id"];
        if (!tenant.Customers.Any(c => (int?)c["id"] == customerId))
        {
            return Results.BadRequest(new { title = "The job's customer is unknown." });
        }

        int invoiceId = NextId();
        tenant.Invoices[invoiceId] = new JsonArray();
        // The job itself is not kept, only its empty invoice, unlike ServiceTitan, which records
        // the job.
        JsonObject job = new()
        {
            ["id"] = NextId(), ["jobNumber"] = NextId().ToString(), ["customerId"] = customerId,
            ["type"] = new JsonObject { ["name"] = body["jobType"]?.DeepClone() }, ["invoice"] = new JsonObject { ["id"] = invoiceId },
        };
        Console.WriteLine($"job {job["jobNumber"]} of type {body["jobType"]} for customer {customerId}, invoice {invoiceId}");
        return Data(job);
    }
});

st.MapPost("/invoices/{id:int}/items", (HttpRequest request, int id, JsonObject body) =>
{
    Tenant tenant = TenantOf(request)!;
    lock (tenant)
    {
        if (!tenant.Invoices.TryGetValue(id, out JsonArray? items))
        {
            return Results.NotFound();
        }

        body["id"] = NextId();
        items.Add(body);
        Console.WriteLine($"invoice {id} item {body["id"]}: {body["skuName"]} x{body["quantity"]} at {body["unitPrice"]}");
        return Data(body);
    }
});

st.MapPost("/invoices", (HttpRequest request, JsonObject body) =>
{
    Tenant tenant = TenantOf(request)!;
    lock (tenant)
    {
        int adjustmentToId = (int?)body["adjustmentToId"] ?? 0;
        if (!tenant.Invoices.ContainsKey(adjustmentToId))
        {
            return Results.NotFound();
        }

        int id = NextId();
        tenant.Invoices[id] = body["items"]?.DeepClone().AsArray() ?? new JsonArray();
        Console.WriteLine($"invoice {id} '{body["number"]}' adjusting {adjustmentToId}, subtotal {body["subtotal"]?.ToJsonString()}");
        return Data(new { id, number = (string?)body["number"] });
    }
});

st.MapPost("/payments", (HttpRequest request, JsonObject body) =>
{
    Tenant tenant = TenantOf(request)!;
    lock (tenant)
    {
        JsonArray splits = body["splits"]?.AsArray() ?? [];
        if (splits.Any(s => !tenant.Invoices.ContainsKey((int?)s?["invoiceId"] ?? 0)))
        {
            return Results.NotFound();
        }

        // The payment is checked and logged but not stored, unlike ServiceTitan, which records it.
        int id = NextId();
        Console.WriteLine($"payment {id} of type {body["typeId"]}: {splits.ToJsonString()}");
        return Data(new { id });
    }
});

st.MapPost("/bookings", (HttpRequest request, JsonObject body) =>
{
    Tenant tenant = TenantOf(request)!;
    lock (tenant)
    {
        JsonObject booking = Text.Camel(body)!;
        booking["id"] = NextId();
        tenant.Bookings.Add(booking);
        Console.WriteLine($"booking {booking["id"]} '{booking["externalId"]}' for {booking["customer"]} in unit {booking["businessUnitId"]} at {booking["start"]}");
        return Data(booking);
    }
});

// eUC availability: open days are the days that are neither Sunday nor closed for the zip code.
app.MapGet("/euc/availability", (HttpRequest request) =>
{
    string zip = request.Query["ZipCode"].ToString();
    string start = request.Query["StartDate"].ToString();
    if (start.Length == 0)
    {
        DateTime today = DateTime.Today;
        return Results.Json(Text.Days(today, today.AddDays(59)).Select(day => new { RequestedDate = Text.Iso(day), IsAvailable = OpenForEuc(zip, day) }), pascalCase);
    }

    DateTime from = Text.Day(start);
    return Results.Json(Text.Days(from, from.AddDays(59)).Where(day => OpenForEuc(zip, day)).Select(Text.Iso));
});

app.MapGet("/euc/availabilitydetailed", (HttpRequest request) =>
{
    string zip = request.Query["ZipCode"].ToString();
    return Results.Json(Text.Days(Text.Day(request.Query["StartDate"]), Text.Day(request.Query["EndDate"])).Select(day => new
    {
        RequestedDate = Text.Iso(day),
        IsAvailable = OpenForEuc(zip, day),
        TimeSlots = OpenForEuc(zip, day) ? seed.EucSlots.Select(s => new { StartTime = s[0], EndTime = s[1] }) : [],
    }), pascalCase);
});

Console.WriteLine($"ServiceTitan and eUC API stand-in listening on http://127.0.0.1:{port} with {seedFile}");
app.Run();

record Seed(Dictionary<string, Tenant> Tenants, List<string[]> EucSlots, Dictionary<string, List<string>> EucClosedDates);

record BusinessUnit(int Id, string Name, string ProductRefId);

record Booked(DateTime Date, string From);

record Named(int Id, string Name);

record Tenant(List<BusinessUnit> BusinessUnits, List<string[]> Slots, List<Booked> Booked, List<Named> Campaigns, List<Named> PaymentTypes)
{
    public List<JsonObject> Customers { get; } = [];

    public List<JsonObject> Locations { get; } = [];

    public List<JsonObject> Bookings { get; } = [];

    public Dictionary<int, JsonArray> Invoices { get; } = [];
}

static class Text
{
    /// <summary>A date as yyyy-MM-dd, as ToShortDateString() or as DateTime.ToString() of the caller.</summary>
    public static DateTime Day(string? value) => DateTime.Parse(value!, CultureInfo.InvariantCulture).Date;

    public static IEnumerable<DateTime> Days(DateTime from, DateTime to)
    {
        for (DateTime day = from; day <= to; day = day.AddDays(1))
        {
            yield return day;
        }
    }

    /// <summary>Dates go out with no offset, so that they read back unchanged.</summary>
    public static string Iso(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>A copy of an object whose property names start in lower case, as ServiceTitan names them.</summary>
    public static JsonObject? Camel(JsonNode? node) => node is JsonObject o
        ? new JsonObject(o.Select(p => KeyValuePair.Create(char.ToLowerInvariant(p.Key[0]) + p.Key[1..], p.Value?.DeepClone())))
        : null;
}
