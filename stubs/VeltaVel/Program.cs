// Stands in for the VeltaVel account service and update feed: sign-in kept in memory, a licence
// check that always refuses the usage right, and the release feed from a release file.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

// Users, captchas and sessions live only in memory, so a restart forgets every account. Each
// captcha code is printed to the console with its token and can be used at most once, within five
// minutes. A session is the login token, sent back in the X-Session header. The release file is
// read again on every request and once at start, so a file that won't parse stops the start. If
// the package field is empty or absent, the release answer gives an empty url and sha256 and a
// size of 0, and the package endpoint answers 404.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var releaseFile = Path.GetFullPath(builder.Configuration["release"] ?? Path.Combine(AppContext.BaseDirectory, "release.json"));
var captchas = new ConcurrentDictionary<string, (string Code, DateTimeOffset Expires)>();
var sessions = new ConcurrentDictionary<string, long>();
var users = new List<User>();
const string App = "api/v1/software/elnotix";

app.MapGet("api/v1/auth/captcha", () =>
{
    var token = RandomNumberGenerator.GetHexString(32, true);
    var code = RandomNumberGenerator.GetInt32(10000).ToString("D4");
    captchas[token] = (code, DateTimeOffset.UtcNow.AddMinutes(5));
    int R(int max) => RandomNumberGenerator.GetInt32(max);
    var svg = new System.Text.StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"44\" viewBox=\"0 0 120 44\">")
        .Append("<rect width=\"120\" height=\"44\" fill=\"#eef1f6\"/>");
    for (var i = 0; i < 5; i++)
        svg.Append($"<line x1=\"{R(120)}\" y1=\"{R(44)}\" x2=\"{R(120)}\" y2=\"{R(44)}\" stroke=\"#9aa5b8\" stroke-width=\"1\"/>");
    for (var i = 0; i < 4; i++)
        svg.Append($"<text x=\"{14 + i * 26}\" y=\"32\" font-size=\"26\" font-family=\"monospace\" fill=\"#27405f\" transform=\"rotate({R(21) - 10} {22 + i * 26} 24)\">{code[i]}</text>");
    Console.WriteLine($"captcha {token} {code}");
    Console.Out.Flush();
    return Results.Json(new { ok = true, token, svg = svg.Append("</svg>").ToString() });
});

app.MapPost("api/v1/auth/register", (RegisterBody b) =>
{
    string phone = b.Phone?.Trim() ?? "", email = b.Email?.Trim() ?? "", password = b.Password ?? "";
    string? error = string.IsNullOrWhiteSpace(b.LegalVersion) ? "请先阅读并同意《用户服务协议》和《隐私政策》"
        : phone == "" ? "请填写手机号"
        : !Regex.IsMatch(phone, @"\A1[3-9][0-9]{9}\z") ? "手机号格式不正确"
        : email == "" ? "请填写邮箱"
        : email.Length > 120 || !Regex.IsMatch(email, @"\A[^@\s]+@[^@\s]+\.[^@\s]{2,}\z") ? "邮箱格式不正确"
        : password == "" ? "密码不能为空"
        : !Regex.IsMatch(password, @"\A[A-Za-z0-9]{6}\z") ? "请输入 6 位英文字母或数字，可单独使用或混合"
        : !captchas.TryRemove(b.CaptchaToken ?? "", out var c) || c.Expires < DateTimeOffset.UtcNow || c.Code != b.Captcha?.Trim() ? "验证码错误或已过期"
        : null;
    if (error is not null) return Results.Json(new { ok = false, error }, statusCode: 400);
    lock (users)
    {
        if (users.Any(u => u.Phone == phone)) error = "该手机号已注册";
        else if (users.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) error = "该邮箱已注册";
        else users.Add(new(users.Count + 1, phone, email, password));
        return error is null ? Results.Json(new { ok = true, userId = users.Count }) : Results.Json(new { ok = false, error }, statusCode: 400);
    }
});

app.MapPost("api/v1/auth/login", (LoginBody b) =>
{
    var account = b.Account?.Trim() ?? "";
    User? user;
    lock (users) user = users.FirstOrDefault(u => (u.Phone == account || u.Email.Equals(account, StringComparison.OrdinalIgnoreCase)) && u.Password == b.Password);
    if (user is null) return Results.Json(new { ok = false, error = "手机号/邮箱或密码错误" }, statusCode: 401);
    var token = RandomNumberGenerator.GetHexString(48, true);
    sessions[token] = user.Id;
    return Results.Json(new { ok = true, userId = user.Id, token });
});

app.MapPost("api/v1/auth/logout", (HttpRequest r) =>
{
    sessions.TryRemove(r.Headers["X-Session"].ToString(), out _);
    return Results.Json(new { ok = true });
});

app.MapGet("api/v1/me/software", (HttpRequest r) => UserOf(r) is not { } id ? Unauthorized() : Results.Json(new
{
    ok = true, userId = id, points = 0, serverTime = DateTimeOffset.UtcNow.ToString("O"),
    items = new[] { new { product = "elnotix", active = false, trialAvailable = false, monthlyPoints = 3000 } }
}));

foreach (var path in new[] { "api/v1/me/software/elnotix/trial", App + "/talents", App + "/contacts/lookup", App + "/first-run" })
    app.MapPost(path, (HttpRequest r) => UserOf(r) is null ? Unauthorized()
        : Results.Json(new { ok = false, error = "软件使用权未开通" }, statusCode: 403));

app.MapGet(App + "/release", (HttpRequest r) =>
{
    var (release, package) = Release();
    var url = ""; var sha256 = ""; long size = 0;
    if (package is not null)
    {
        url = $"{r.Scheme}://{r.Host}/{App}/package";
        using var stream = File.OpenRead(package);
        sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
        size = stream.Length;
    }
    return Results.Json(new { ok = true, version = Field(release, "version"), notes = Field(release, "notes"), url, sha256, size });
});

app.MapGet(App + "/package", () => Release().Package is { } package
    ? Results.File(package, "application/zip", Path.GetFileName(package)) : Results.NotFound());

Release();
app.Run();

long? UserOf(HttpRequest r) => sessions.TryGetValue(r.Headers["X-Session"].ToString(), out var id) ? id : null;
IResult Unauthorized() => Results.Json(new { ok = false, error = "登录已失效" }, statusCode: 401);
string Field(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
(JsonElement Release, string? Package) Release()
{
    using var doc = JsonDocument.Parse(File.ReadAllText(releaseFile));
    var package = Field(doc.RootElement, "package");
    return (doc.RootElement.Clone(), package == "" ? null : Path.GetFullPath(package, Path.GetDirectoryName(releaseFile)!));
}

record User(long Id, string Phone, string Email, string Password);
record RegisterBody(string? Phone, string? Email, string? Password, string? CaptchaToken, string? Captcha, string? LegalVersion, string? InviteCode);
record LoginBody(string? Account, string? Password, string? Source, string? Product);
