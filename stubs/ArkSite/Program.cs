// Stand-in for the platform's merchant site ark.xiaohongshu.com: the buyer square page, the buyer list,
// the two contact endpoints and the buyer detail pages that CollectPanel's scripts read (wire format:
// the buyer list, contact and detail shapes the collection core parses).
// Start: dotnet run --project stubs/ArkSite -- --data <file> [--port N | --urls https://127.0.0.1:N]
// Data file (JSON, // comments allowed):
//   {"buyers":[{"id":"<24 lowercase hex>","name":"..","followers":12000,"saleAmountTier":"10万-25万",
//     "saleAmountAvg":150000,"avatar":"https://..","telephoneAllowed":true,"wechatAllowed":false,
//     "telephone":"138..","wechat":"wx..","contactStatus":null,"detailStatus":null,
//     "metrics":{"总销售额":"320万","近期直播场次":"12",..}}]}
// contactStatus / detailStatus: an HTTP status (e.g. 429, 401) answered instead of the contact answers /
// the detail page. metrics: detail values by label (the labels DetailReadScript reads); a label without a
// value shows "--"; absent metrics show only 场均销售额 from saleAmountAvg.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var dataPath = builder.Configuration["data"] ?? throw new ArgumentException("--data <path> is required");
var buyers = JsonSerializer.Deserialize<SiteData>(File.ReadAllText(dataPath),
    new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!.Buyers;
if (builder.Configuration["urls"] is null)
    builder.WebHost.UseUrls($"https://127.0.0.1:{builder.Configuration["port"] ?? "8443"}");

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=ark.xiaohongshu.com", key, HashAlgorithmName.SHA256);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("ark.xiaohongshu.com");
san.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(san.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));

var app = builder.Build();
const string Api = "/app_api/edith/distribution";
string H(object? v) => WebUtility.HtmlEncode(Convert.ToString(v) ?? "");
IResult Html(string title, string body) => Results.Content(
    $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{H(title)}</title></head><body>{body}</body></html>",
    "text/html; charset=utf-8");
Buyer? Find(JsonNode? body) => buyers.FirstOrDefault(b => b.Id == body?["distributor_id"]?.ToString());
async Task<JsonNode?> ReadJson(HttpRequest r)
{
    try { return JsonNode.Parse(await new StreamReader(r.Body, Encoding.UTF8).ReadToEndAsync()); }
    catch (JsonException) { return null; }
}
int Paging(string? value, int fallback) => int.TryParse(value, out var n) && n > 0 ? n : fallback;

app.MapGet("/app-distribution/live-broadcast/kol", () => Html("买手广场", """
    <h1>买手广场</h1><table border="1"><thead><tr><th>买手</th><th>粉丝数</th><th>销售额区间</th><th>场均销售额(元)</th></tr></thead>
    <tbody id="buyers"></tbody></table>
    <script>
    fetch('/app_api/edith/distribution/distributor-square/live/buyers', {method: 'POST', credentials: 'include',
      headers: {'Content-Type': 'application/json;charset=UTF-8'},
      body: JSON.stringify({page_no: 1, page_size: 20, filter: {}})})
      .then(r => r.json()).then(d => {
        for (const row of d.data?.distributor_info_list ?? []) {
          const b = row.distributor_data_info ?? row, tr = document.createElement('tr'), a = document.createElement('a');
          a.href = '/app-distribution/live-blogger-info/' + b.distributor_id; a.textContent = b.distributor_name;
          tr.insertCell().append(a);
          for (const v of [b.fans_num, b.sale_amount_tier, b.sale_amount_avg]) tr.insertCell().textContent = v;
          document.getElementById('buyers').append(tr);
        }
      });
    </script>
    """));

app.MapMethods(Api + "/distributor-square/live/buyers", ["GET", "POST"], async (HttpRequest r) =>
{
    string? page = r.Query["page_no"], size = r.Query["page_size"];
    if (HttpMethods.IsPost(r.Method))
    {
        if (await ReadJson(r) is not JsonObject body) return Results.BadRequest();
        page = body["page_no"]?.ToString();
        size = body["page_size"]?.ToString();
    }
    int pageNo = Paging(page, 1), pageSize = Math.Min(Paging(size, 20), 100);
    var rows = buyers.Skip((pageNo - 1) * pageSize).Take(pageSize).Select(b => new
    {
        distributor_data_info = new
        {
            distributor_id = b.Id, host_id = b.Id, distributor_name = b.Name, fans_num = b.Followers,
            sale_amount_tier = b.SaleAmountTier, sale_amount_avg = b.SaleAmountAvg, avatar = b.Avatar
        }
    }).ToList();
    return Results.Json(new { success = true, data = new {
        distributor_info_list = rows, has_more = pageNo * pageSize < buyers.Count, total = buyers.Count } });
});

app.MapPost(Api + "/selection-center/query/buyer/contact/auth", async (HttpRequest r) =>
    Find(await ReadJson(r)) is not { } b ? Results.Json(new { success = false, msg = "buyer not found" })
    : b.ContactStatus is { } status ? Results.StatusCode(status)
    : Results.Json(new { success = true, data = new { telephone_auth = b.TelephoneAllowed, wechat_auth = b.WechatAllowed } }));

app.MapPost(Api + "/selection-center/contact/info/query", async (HttpRequest r) =>
    Find(await ReadJson(r)) is not { } b ? Results.Json(new { success = false, msg = "buyer not found" })
    : b.ContactStatus is { } status ? Results.StatusCode(status)
    : Results.Json(new { success = true, data = new {
        telephone = b.TelephoneAllowed ? b.Telephone ?? "" : "", wechat = b.WechatAllowed ? b.Wechat ?? "" : "" } }));

app.MapGet("/app-distribution/live-blogger-info/{id}", (string id) =>
{
    if (buyers.FirstOrDefault(b => b.Id == id) is not { } b) return Results.NotFound();
    if (b.DetailStatus is { } status) return Results.StatusCode(status);
    var metrics = b.Metrics ?? new() { ["场均销售额"] = $"{b.SaleAmountAvg}元" };
    string Value(string label) => H(metrics.GetValueOrDefault(label, "--"));
    var html = new StringBuilder($"""
        <div class="blogger-base-info"><span class="blogger-name">{H(b.Name)}</span>
        <span>粉丝 {b.Followers}</span> <span>{H(b.SaleAmountTier)}</span></div>
        """);
    foreach (var (section, title, labels) in Sections.Options)
    {
        html.Append($"<section id=\"{section}\"><h3>{title}</h3><div class=\"d-select-description\">近30天</div>");
        foreach (var label in labels)
            html.Append($"<div class=\"option-item\"><div class=\"option-item-label\">{label}</div><div>{Value(label)}</div></div>");
        html.Append("</section>");
    }
    html.Append("<section id=\"fanPurchasingPower\"><h3>粉丝购买力</h3><div class=\"d-select-description\">近30天</div>");
    foreach (var label in Sections.Fans)
        html.Append($"<div class=\"desc\"><span class=\"panel-label\">{label}</span> <span class=\"value\">{Value(label)}</span></div>");
    return Html(b.Name, html.Append("</section>").ToString());
});

await app.StartAsync();
Console.WriteLine($"ArkSite listening on {app.Urls.First()}");
await app.WaitForShutdownAsync();

record Buyer(string Id, string Name, long Followers, string? SaleAmountTier, decimal SaleAmountAvg, string? Avatar,
    bool TelephoneAllowed, bool WechatAllowed, string? Telephone, string? Wechat, int? ContactStatus, int? DetailStatus,
    Dictionary<string, string>? Metrics);
record SiteData(List<Buyer> Buyers);

static class Sections
{
    public static readonly (string Id, string Title, string[] Labels)[] Options =
    [
        ("eCommercePower", "带货能力", ["总销售额", "单场最高销售额", "场均销售额", "品牌场均销售额", "客单价", "场均客单价", "合作商家数", "合作商品数"]),
        ("liveStreamingInvestment", "直播投入", ["最近开播时间", "近期直播天数", "近期直播场次", "场均直播时长", "场均关联笔记数", "场均预约人数"]),
        ("liveStreamingPerformance", "直播表现", ["封面点击率", "单场观播人数", "在线人数峰值", "平均观看时长", "直播互动率"]),
    ];
    public static readonly string[] Fans = ["活跃粉丝占比", "全域下单粉丝占比", "粉丝客单价", "下单粉丝占比", "下单粉丝场均客单价", "下单粉丝客单价"];
}
