/*
 * Talks to a remote account service over HTTP to handle captcha fetch and registration, sign-in
 * and sign-out, reading the account's entitlement status, claiming a trial, uploading queued
 * collected records, and checking which ids already have contacts. Every request goes through
 * SendAsync. It adds the session header, turns non-success status codes into exceptions with
 * user-facing messages, and returns a parsed JSON object only when its "ok" flag is true. Callers
 * dispose that document after strictly validating it, and any mismatch throws instead of returning
 * partial data. Two per-instance semaphores serialize trial claims and outbox flushes, and Dispose
 * releases them with the HttpClient.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DarenAssist.Core.Collection;

namespace DarenAssist.Core.Cloud;

/// <summary>VeltaVel software account session client. A 401 means the session is gone.</summary>
public sealed class SoftwareAccountClient : IDisposable
{
    /// <summary>
    /// Sent as legalVersion in every registration request body.
    /// </summary>
    public const string RegistrationLegalVersion = "2026.14";
    private const string Product = "elnotix";
    private const string Platform = "xiaohongshu";
    private const string SoftwarePath = "api/v1/me/software";
    private const string AppPath = "api/v1/software/elnotix";
    /// <summary>
    /// Built in the constructor around the given handler, with the base address, a 30-second
    /// timeout and a 1 MiB response buffer cap.
    /// </summary>
    private readonly HttpClient http;

    public async Task<SoftwareCaptcha> GetCaptchaAsync(CancellationToken ct)
    {
        // No session and no body, so the captcha request is anonymous.
        using var document = await SendAsync(HttpMethod.Get, "api/v1/auth/captcha", null, null, ct).ConfigureAwait(false);
        var token = Text(document.RootElement, "token");
        var svg = Text(document.RootElement, "svg");
        // The token must be exactly 32 lowercase hex characters. RegisterAsync checks the same
        // pattern, so any token accepted here passes there.
        if (!Regex.IsMatch(token, "\\A[0-9a-f]{32}\\z") || !SafeCaptchaSvg(svg)) throw InvalidResponse();
        return new SoftwareCaptcha(token, svg);
    }
    public async Task RegisterAsync(string phone, string email, string password, string captchaToken,
        string captcha, bool agreed, CancellationToken ct)
    {
        // Trimming happens before validation, so stray spaces from input fields do not fail the
        // patterns. The password is not trimmed, so a surrounding space makes it fail the
        // six-character check.
        phone = phone.Trim(); email = email.Trim(); captcha = captcha.Trim();
        // The local checks return the same codes the server would, so an invalid form never sends
        // a request. Their order decides which error is shown first; an unchecked agreement is
        // reported even when the phone is empty.
        if (!agreed) throw RegistrationError("AGREEMENT_REQUIRED");
        // Requires 11 digits: a 1, then 3 to 9, then nine more digits. For example "13812345678"
        // passes and "12812345678" fails.
        if (!Regex.IsMatch(phone, "\\A1[3-9][0-9]{9}\\z")) throw RegistrationError("INVALID_PHONE");
        if (email.Length > 120 || !Regex.IsMatch(email, "\\A[^@\\s]+@[^@\\s]+\\.[^@\\s]{2,}\\z"))
            throw RegistrationError("INVALID_EMAIL");
        // Exactly six ASCII letters or digits, with no other characters allowed.
        if (!Regex.IsMatch(password, "\\A[A-Za-z0-9]{6}\\z")) throw RegistrationError("INVALID_PASSWORD");
        if (!Regex.IsMatch(captchaToken, "\\A[0-9a-f]{32}\\z") ||
            !Regex.IsMatch(captcha, "\\A[0-9]{4}\\z")) throw RegistrationError("INVALID_CAPTCHA");
        using var document = await SendAsync(HttpMethod.Post, "api/v1/auth/register", null,
            new { phone, email, password, captchaToken, captcha, legalVersion = RegistrationLegalVersion, inviteCode = "" },
            ct).ConfigureAwait(false);
        // Success only requires a positive user id in the reply. No session is returned, so the
        // caller signs in separately afterwards.
        if (!TryUserId(document.RootElement, out _)) throw InvalidResponse();
    }
    // 不允许外部 SVG 引用或脚本；显示前强制先按不可信 XML 解析并验证元素/属性。
    private static bool SafeCaptchaSvg(string svg)
    {
        // These length bounds match MaxCharactersInDocument below, so oversized input is rejected
        // before any parsing.
        if (svg.Length < 20 || svg.Length > 20000) return false;
        try
        {
            // DTDs are prohibited and no resolver is set, so nothing external is fetched or
            // expanded. A DOCTYPE makes Load throw XmlException, which the catch turns into false.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 20000
            };
            using var reader = XmlReader.Create(new StringReader(svg), settings);
            var document = XDocument.Load(reader);
            var ns = (XNamespace)"http://www.w3.org/2000/svg";
            // The root must be an svg element in the SVG namespace. Any processing instruction
            // anywhere rejects the whole document.
            if (document.Root?.Name != ns + "svg" || document.DescendantNodes().OfType<XProcessingInstruction>().Any())
                return false;
            var tags = new HashSet<string>(StringComparer.Ordinal) { "svg", "rect", "line", "text" };
            var attrs = new HashSet<string>(StringComparer.Ordinal)
            { "width","height","viewBox","fill","x1","y1","x2","y2","stroke","stroke-width","x","y","font-size","font-family","transform" };
            // Every element, the root included, must be in the SVG namespace and be one of the
            // four allowed tags. Each attribute must be either a namespace declaration equal to
            // the SVG namespace, or an unprefixed allow-listed attribute whose value has no "url("
            // in any letter case. So a script element or an xlink:href attribute fails.
            return document.Root.DescendantsAndSelf().All(element =>
                element.Name.Namespace == ns && tags.Contains(element.Name.LocalName) &&
                element.Attributes().All(attribute => attribute.IsNamespaceDeclaration
                    ? attribute.Value == ns.NamespaceName
                    : attribute.Name.Namespace == XNamespace.None && attrs.Contains(attribute.Name.LocalName) &&
                      !attribute.Value.Contains("url(", StringComparison.OrdinalIgnoreCase)));
        }
        catch (XmlException) { return false; }
    }
    /// <summary>
    /// Called only by SendAsync, for a 400 reply on the register path. It maps the server's exact
    /// error strings to stable codes. An unknown string, a missing "error" field or an unparsable
    /// body becomes REGISTRATION_REJECTED, and MaxDepth 8 bounds nesting.
    /// </summary>
    private static async Task<SoftwareRegistrationException> ReadRegistrationErrorAsync(HttpResponseMessage response,
        CancellationToken ct)
    {
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = 8 });
            return RegistrationError(Text(body.RootElement, "error") switch
            {
                "验证码错误或已过期" => "INVALID_CAPTCHA",
                "请先阅读并同意《用户服务协议》和《隐私政策》" => "AGREEMENT_REQUIRED",
                "请填写手机号" or "手机号格式不正确" => "INVALID_PHONE",
                "请填写邮箱" or "邮箱格式不正确" => "INVALID_EMAIL",
                "密码不能为空" or "请输入 6 位英文字母或数字，可单独使用或混合" => "INVALID_PASSWORD",
                "该手机号已注册" => "PHONE_ALREADY_REGISTERED",
                "该邮箱已注册" => "EMAIL_ALREADY_REGISTERED",
                _ => "REGISTRATION_REJECTED"
            });
        }
        catch (JsonException) { return RegistrationError("REGISTRATION_REJECTED"); }
    }
    /// <summary>
    /// Pairs each code with its display message. Any code without a specific message,
    /// REGISTRATION_REJECTED included, gets the generic retry text.
    /// </summary>
    private static SoftwareRegistrationException RegistrationError(string code) => new(code,
        code switch
        {
            "INVALID_PHONE" => "请填写有效的 11 位手机号。",
            "INVALID_EMAIL" => "请填写有效邮箱。",
            "INVALID_PASSWORD" => "注册密码须为 6 位英文字母或数字。",
            "INVALID_CAPTCHA" => "验证码错误或已过期，请换一张并重新填写。",
            "AGREEMENT_REQUIRED" => "请先阅读并同意用户协议和隐私政策。",
            "PHONE_ALREADY_REGISTERED" => "该手机号已注册，请返回登录。",
            "EMAIL_ALREADY_REGISTERED" => "该邮箱已注册，请返回登录。",
            _ => "注册未完成，请检查填写内容后重试。"
        });

    /// <summary>
    /// With redirects off, a 3xx reply comes back as a non-success status and gets the generic
    /// error. With cookies off, the X-Session header is the only thing that carries the session.
    /// </summary>
    public SoftwareAccountClient()
        : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { }

    /// <summary>
    /// Allows one FlushAsync at a time per client instance, so two overlapping flushes cannot read
    /// the same pending batch.
    /// </summary>
    private readonly SemaphoreSlim flushGate = new(1, 1);
    /// <summary>
    /// Serializes ClaimTrialAsync, so one claim's status check and request cannot interleave with
    /// another's.
    /// </summary>
    private readonly SemaphoreSlim trialGate = new(1, 1);

    public SoftwareAccountClient(HttpMessageHandler transport)
    {
        // A non-empty environment variable overrides the base address. The relative paths used by
        // every call resolve against that base.
        http = new(transport)
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("VELTAVEL_BASE_URL") is { Length: > 0 } u ? u : "https://www.veltavel.example/"),
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 1024 * 1024
        };
    }

    public async Task<SoftwareAccountSession> SignInAsync(string account, string password, CancellationToken ct)
    {
        using var document = await SendAsync(HttpMethod.Post, "api/v1/auth/login", null,
            new { account, password, source = "app", product = Product }, ct);
        var root = document.RootElement;
        // The token must be 16 to 4096 characters in the range 33 to 126, meaning printable ASCII
        // without spaces, because it is later sent as a header value.
        if (!TryUserId(root, out var userId) || Text(root, "token") is not {Length: >= 16 and <= 4096 } token ||
            token.Any(c => c <= 32 || c >= 127)) throw InvalidResponse();
        return new(userId, token);
    }

    public async Task<SoftwareAccountStatus> GetStatusAsync(SoftwareAccountSession session, CancellationToken ct)
    {
        using var document = await SendAsync(HttpMethod.Get, SoftwarePath, session, null, ct);
        // ReadStatus ties the reply to this session by requiring the same user id.
        return ReadStatus(document.RootElement, session);
    }

    private static SoftwareAccountStatus ReadStatus(JsonElement root, SoftwareAccountSession session)
    {
        // The reply is rejected unless userId matches the session, points is a non-negative 64-bit
        // integer, serverTime parses and items is an array.
        if (!TryUserId(root, out var userId) || userId != session.UserId ||
            !root.TryGetProperty("points", out var points) || !points.TryGetInt64(out var pointBalance) || pointBalance < 0 ||
            !DateTimeOffset.TryParse(Text(root, "serverTime"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var serverTime) ||
            !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) throw InvalidResponse();
        var matches = items.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.Object && Text(x, "product") == Product).ToArray();
        // Zero entries for this product and duplicate entries are both rejected.
        if (matches.Length != 1) throw InvalidResponse();
        var item = matches[0];
        if (!TryBoolean(item, "active", out var active) || !TryBoolean(item, "trialAvailable", out var trial) ||
            !item.TryGetProperty("monthlyPoints", out var monthlyElement) || !monthlyElement.TryGetInt32(out var monthly) || monthly <= 0)
            throw InvalidResponse();
        var expires = DateTimeOffset.TryParse(Text(item, "expiresAt"), CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed) ? parsed : (DateTimeOffset?)null;
        if (active && (expires is null || expires <= serverTime)) throw InvalidResponse();
        int? trialDays = null;
        // trialDays is optional, but when present it must be a number from 0 to 30.
        if (item.TryGetProperty("trialDays", out var day))
        {
            if (day.ValueKind != JsonValueKind.Number || !day.TryGetInt32(out var value) || value is < 0 or > 30) throw InvalidResponse();
            trialDays = value;
        }
        // An offered trial must state a positive length, so trialAvailable true with trialDays
        // missing or 0 throws.
        if (trial && trialDays is not > 0) throw InvalidResponse();
        return new(pointBalance, serverTime, active, expires, trial, monthly) { TrialDays = trialDays };
    }

    /// <summary>
    /// Claims without comparing the trial length against a value the caller showed.
    /// </summary>
    public Task ClaimTrialAsync(SoftwareAccountSession session, CancellationToken ct) =>
        ClaimTrialAsync(session, null, ct);

    public async Task ClaimTrialAsync(SoftwareAccountSession session, int? expectedTrialDays, CancellationToken ct)
    {
        // Holds the gate across the status read, the claim and the verification, so all three act
        // on one consistent view.
        await trialGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var before = await GetStatusAsync(session, ct).ConfigureAwait(false);
            if (!before.CanClaimTrial)
                throw new SoftwareAccountException(HttpStatusCode.Conflict,
                    "当前账号不符合本产品试用资格，请刷新使用权或前往官网开通。");
            // The caller passes the length it displayed. If the server now reports a different
            // length, a Conflict is thrown and no claim is sent.
            if (expectedTrialDays is { } expected && before.TrialDays != expected)
                throw new SoftwareAccountException(HttpStatusCode.Conflict,
                    "试用时长已更新。请核对按钮上的新期限后，再次领取。");
            using var document = await SendAsync(HttpMethod.Post, SoftwarePath + "/elnotix/trial",
                session, new { }, ct).ConfigureAwait(false);
            var status = ReadStatus(document.RootElement, session);
            // After the claim, the account must be active, no longer offer the trial, keep the
            // same trial length, and expire strictly after serverTime plus trialDays plus one
            // minute. For example, with 7 days and serverTime 10:00, expiry must be later than
            // 10:01 seven days on.
            if (!status.Active || status.TrialAvailable || status.TrialDays != before.TrialDays ||
                status.ExpiresAt is not { } expires || expires <= status.ServerTime.AddDays(
                    before.TrialDays!.Value).AddMinutes(1)) throw InvalidResponse();
        }
        finally { trialGate.Release(); }
    }

    public async Task SignOutAsync(SoftwareAccountSession session, CancellationToken ct)
    {
        // The reply is only checked for its ok flag by SendAsync, and is disposed right away.
        using var _ = await SendAsync(HttpMethod.Post, "api/v1/auth/logout", session, new { }, ct);
    }

    public async Task<UploadFlushResult> FlushAsync(SoftwareAccountSession session, UploadOutbox outbox,
        Func<bool> hasAccess, CancellationToken ct)
    {
        // The owner key comes from the user id, so sealing, reading and acknowledging all touch
        // only this account's batches.
        var owner = UploadOutbox.SoftwareAccountOwner(session.UserId);
        await flushGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            int batches = 0, count = 0;
            outbox.SealSoftwareBatches(owner);
            while (outbox.Next(owner) is {} pending)
        {
            ct.ThrowIfCancellationRequested();
            // Access is checked before each batch. When it is false the loop stops, and unsent
            // batches stay pending and are counted in the result.
            if (!hasAccess()) break;
            var items = pending.batch.Items.Select(item =>
            {
                // CollectedAt is re-emitted as a UTC round-trip timestamp. An unparsable value
                // throws and ends the flush before that batch is sent.
                var observedAt = DateTimeOffset.Parse(item.CollectedAt, CultureInfo.InvariantCulture)
                    .UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
                var target = new Dictionary<string, object?>
                {
                    ["platform"] = Platform, ["appid"] = item.PlatformId, ["nick"] = item.Nickname,
                    ["srcAt"] = observedAt,
                    ["fans"] = item.Followers?.ToString(CultureInfo.InvariantCulture),
                    ["gmv"] = item.SalesVolume,
                    ["private"] = string.IsNullOrWhiteSpace(item.WechatId) && string.IsNullOrWhiteSpace(item.Phone)
                        ? null : new { wx = item.WechatId, phone = item.Phone, src = 1, srcAt = observedAt }
                };
                // Detail fields are added only when at least one JSON part is non-blank, and each
                // blank part is left out.
                if (item.BuyerDetail is { } detail && (!string.IsNullOrWhiteSpace(detail.CoreJson) ||
                    !string.IsNullOrWhiteSpace(detail.FansJson) || !string.IsNullOrWhiteSpace(detail.SalesJson)))
                {
                    target["detailAt"] = detail.ObservedAtUtc;
                    if (!string.IsNullOrWhiteSpace(detail.CoreJson)) target["detailCoreJson"] = detail.CoreJson;
                    if (!string.IsNullOrWhiteSpace(detail.FansJson)) target["detailFansJson"] = detail.FansJson;
                    if (!string.IsNullOrWhiteSpace(detail.SalesJson)) target["detailSalesJson"] = detail.SalesJson;
                }
                // The avatar is sent only when the parser's check returns a value for it.
                if (ArkBuyerParser.SafeAvatar(item.Avatar) is { } avatar) target["avatar"] = avatar;
                return target;
            }).ToArray();
            using var result = await SendAsync(HttpMethod.Post, AppPath + "/talents", session, new
            { batchId = pending.id, items, clientVersion = pending.batch.ClientVersion }, ct);
            var root = result.RootElement;
            var inserted = Number(root, "inserted"); var updated = Number(root, "updated");
            // The receipt must account for every item. accepted must equal the item count, skipped
            // must be 0, inserted and updated must be non-negative with a sum no larger than the
            // count (summed as long), and duplicate must be a boolean. With 50 items, inserted 30
            // and updated 15 pass, while updated 25 fails. Missing numbers read as -1 and also
            // fail.
            if (Number(root, "accepted") != items.Length || Number(root, "skipped") != 0 ||
                inserted < 0 || updated < 0 || (long)inserted + updated > items.Length ||
                !TryBoolean(root, "duplicate", out _)) throw new CloudUploadException("上传回执不完整，待上传数据已保留。");
            // A batch is acknowledged only after its receipt checks out. A throw above leaves it
            // in the outbox.
            outbox.Acknowledge(owner, pending.id); batches++; count += items.Length;
            }
            // Reports batches and items sent, plus what this owner still has pending and
            // quarantined.
            return new(batches, count, outbox.PendingCount(owner), outbox.QuarantinedCount(owner));
        }
        finally { flushGate.Release(); }
    }

    public async Task<HashSet<string>> CheckKnownAsync(SoftwareAccountSession session,
        IEnumerable<string> ids, CancellationToken ct)
    {
        var known = new HashSet<string>(StringComparer.Ordinal);
        // Ids are de-duplicated ordinally and sent in chunks of 100, so 250 unique ids make three
        // requests of 100, 100 and 50.
        foreach (var chunk in ids.Distinct(StringComparer.Ordinal).Chunk(100))
        {
            using var document = await SendAsync(HttpMethod.Post, AppPath + "/contacts/lookup", session, new
            { schema = "xhs-contact-presence-v1", platform = Platform, ids = chunk }, ct).ConfigureAwait(false);
            var root = document.RootElement;
            if (Text(root, "platform") != Platform ||
                !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                throw LookupError();
            var remaining = chunk.ToHashSet(StringComparer.Ordinal);
            foreach (var entry in items.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) throw LookupError();
                var appid = Text(entry, "appid");
                // Remove returns false for an id outside the chunk or one already seen, which
                // catches extra and repeated entries. Any error discards the whole result.
                if (!remaining.Remove(appid) || !TryBoolean(entry, "hasContact", out var has)) throw LookupError();
                if (has) known.Add(appid);
            }
            // Any ids left over mean the reply omitted part of the chunk.
            if (remaining.Count != 0) throw LookupError();
        }
        return known;
    }

    public async Task<bool> ReportFirstRunAsync(SoftwareAccountSession session, string clientVersion,
        string machineHash, CancellationToken ct)
    {
        using var document = await SendAsync(HttpMethod.Post, AppPath + "/first-run", session,
            new { clientVersion, machineHash }, ct).ConfigureAwait(false);
        // Returns true only when accepted is a real JSON true; if the field is missing or not a
        // boolean, the result is false.
        return TryBoolean(document.RootElement, "accepted", out var accepted) && accepted;
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path,
        SoftwareAccountSession? session, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body);
        // The session travels only in this header.
        if (session is not null) request.Headers.Add("X-Session", session.Token);
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A 400 on register gets a field-level code. Every other register failure falls
            // through to the status mapping below.
            if (path == "api/v1/auth/register" && response.StatusCode == HttpStatusCode.BadRequest) throw await ReadRegistrationErrorAsync(response, ct);
            // On a 401, no session means sign-in credentials were rejected, while a session means
            // it has expired.
            var message = response.StatusCode == HttpStatusCode.Unauthorized
                ? (session is null ? "手机号/邮箱或密码错误。" : "登录已失效，请重新登录。")
                : response.StatusCode == HttpStatusCode.Forbidden
                    ? "账号或软件使用权当前不可用。"
                    : response.StatusCode == HttpStatusCode.TooManyRequests
                        ? "请求过于频繁，请稍后重试。"
                        : response.StatusCode == HttpStatusCode.Conflict
                            ? "请求状态已变化，请刷新后重试。"
                            : "VeltaVel 暂未完成此请求，请稍后重试。";
            throw new SoftwareAccountException(response.StatusCode, message);
        }
        // A body that fails to parse throws JsonException straight to the caller.
        var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !TryBoolean(document.RootElement, "ok", out var ok) || !ok)
        {
            // The document is disposed here because the caller never receives it.
            document.Dispose();
            throw InvalidResponse();
        }
        return document;
    }
    private static bool TryUserId(JsonElement root, out long id)
    {
        // The id must be positive. In string form, NumberStyles.None allows digits only, so "42"
        // passes while " 42" and "-1" fail.
        id = 0; return root.TryGetProperty("userId", out var v) && TryReadUserId(v, out id) && id > 0;
    }
    private static bool TryReadUserId(JsonElement value, out long id) => value.ValueKind switch
    {
        JsonValueKind.String => long.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out id),
        JsonValueKind.Number => value.TryGetInt64(out id),
        _ => Fail(out id)
    };
    /// <summary>
    /// Lets the default switch arm assign the out value and report failure.
    /// </summary>
    private static bool Fail(out long value) { value = 0; return false; }

    /// <summary>
    /// Only JSON true or false count; the string "true" returns false.
    /// </summary>
    private static bool TryBoolean(JsonElement root, string name, out bool value)
    {
        value = false;
        if (!root.TryGetProperty(name, out var item) ||
            item.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        value = item.GetBoolean(); return true;
    }
    /// <summary>
    /// Returns "" for a missing or non-string value, so callers compare against expected text
    /// instead of checking for null.
    /// </summary>
    private static string Text(JsonElement root, string key)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
    /// <summary>
    /// Returns -1 when the value is missing, not a number, or outside int range; the receipt checks
    /// treat all of these as invalid.
    /// </summary>
    private static int Number(JsonElement root, string key)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : -1;
    /// <summary>
    /// Validation failures raise CloudUploadException even outside uploads, unlike the status
    /// errors from SendAsync.
    /// </summary>
    private static CloudUploadException InvalidResponse()
        => new("VeltaVel 返回了无法核对的账号或使用权信息。");
    private static CloudUploadException LookupError()
        => new("服务器去重结果不完整，本次未查询联系方式。");
    public void Dispose()
    {
        // Disposes the client along with both gates, so the instance cannot be used afterwards.
        http.Dispose();
        flushGate.Dispose();
        trialGate.Dispose();
    }
}
