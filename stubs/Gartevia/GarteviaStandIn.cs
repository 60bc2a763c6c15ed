// Stand-in for the Gartevia e-invoice / e-despatch integrator web services, which cannot be
// reached here: the e-invoice REST "BasicIntegrationApi" (JSON actions posted to one address)
// and the e-despatch SOAP "DespatchIntegration" service. A loopback HttpListener on a free port
// answers only the actions that GarteviaClient and EDespatchService call. It keeps what is sent
// (invoices, drafts, despatches) and answers lists, details, status, PDF/view, user/alias and
// taxpayer queries from what it holds and from the data it is started with.
// Start: `using var g = GarteviaStandIn.Start(data);` (or Start(data, port)) then point the
// "Gartevia" settings at g.BaseUrl (BaseUrl) and g.DespatchUrl (DespatchUrl).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CYRIVIA.Stubs.Gartevia;

/// <summary>A registered taxpayer: e-invoice and e-despatch users have aliases.</summary>
public sealed record StandInTaxpayer(string VknTckn, string Title, bool EInvoiceUser, bool EDespatchUser);

/// <summary>What the stand-in starts with.</summary>
public sealed class StandInData
{
    public string Username { get; init; } = "user";
    public string Password { get; init; } = "pass";
    public List<StandInTaxpayer> Taxpayers { get; init; } = new();
    /// <summary>Incoming invoices in the JSON shape that SendInvoice receives (camelCase UBL).</summary>
    public List<string> InboxInvoices { get; init; } = new();
    /// <summary>Incoming despatches as UBL DespatchAdvice XML.</summary>
    public List<string> InboxDespatches { get; init; } = new();
}

public sealed class GarteviaStandIn : IDisposable
{
    private sealed class Doc
    {
        public required string Uuid;
        public required string Number;
        public required string Date;
        public required string TargetVkn;
        public string? TargetTitle;
        public JsonNode? Invoice;
        public XElement? Despatch;
        public int StatusCode;
        public string StatusText = "";
        public string? RejectReason;
        public bool Draft;
        public string EnvelopeId = Guid.NewGuid().ToString();
        public DateTime CreatedUtc = DateTime.UtcNow;
    }

    private readonly HttpListener _listener = new();
    private readonly StandInData _data;
    private readonly object _gate = new();
    private readonly List<Doc> _inboxInvoices = new(), _outboxInvoices = new(), _inboxDespatches = new(), _outboxDespatches = new();

    public string BaseUrl { get; }
    public string DespatchUrl { get; }

    private GarteviaStandIn(StandInData data, int port)
    {
        _data = data;
        BaseUrl = $"http://127.0.0.1:{port}/api/";
        DespatchUrl = $"http://127.0.0.1:{port}/despatch/";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
        foreach (var json in data.InboxInvoices) _inboxInvoices.Add(InvoiceDoc(JsonNode.Parse(json)!, inbox: true));
        foreach (var xml in data.InboxDespatches) _inboxDespatches.Add(DespatchDoc(XElement.Parse(xml), inbox: true));
    }

    /// <summary>Starts listening on 127.0.0.1 and localhost; port 0 picks a free port.</summary>
    public static GarteviaStandIn Start(StandInData data, int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var s = new GarteviaStandIn(data, port);
        s._listener.Start();
        _ = Task.Run(s.LoopAsync);
        return s;
    }

    public void Dispose() => _listener.Close();

    /// <summary>Outbox invoices sent so far, as received (JSON).</summary>
    public IReadOnlyList<JsonNode> SentInvoices { get { lock (_gate) return _outboxInvoices.Select(d => d.Invoice!).ToList(); } }

    /// <summary>Despatches sent so far, as received (DespatchAdvice XML).</summary>
    public IReadOnlyList<XElement> SentDespatches { get { lock (_gate) return _outboxDespatches.Select(d => d.Despatch!).ToList(); } }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                var (text, type) = ctx.Request.Url!.AbsolutePath.StartsWith("/despatch")
                    ? (Soap(ctx.Request.Headers["SOAPAction"] ?? "", body), "text/xml")
                    : (Rest(body), "application/json");
                var bytes = Encoding.UTF8.GetBytes(text);
                ctx.Response.ContentType = type + "; charset=utf-8";
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                var bytes = Encoding.UTF8.GetBytes(ex.Message);
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            ctx.Response.Close();
        }
    }

    // ───────────────────────── REST (e-invoice) ─────────────────────────

    private string Rest(string body)
    {
        var req = JsonNode.Parse(body)!;
        var action = (string)req["Action"]!;
        var p = req["parameters"]!;
        if ((string?)p["userInfo"]?["Username"] != _data.Username || (string?)p["userInfo"]?["Password"] != _data.Password)
            return Fail("Kullanıcı adı veya şifre hatalı");
        lock (_gate)
        {
            switch (action)
            {
                case "TestConnection": return Ok(null);
                case "GetSystemDate": return Ok(DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
                case "SendInvoice":
                case "SaveAsDraft":
                {
                    var draft = action == "SaveAsDraft";
                    var docs = new List<Doc>();
                    foreach (var inv in p["invoices"]!.AsArray())
                    {
                        var d = InvoiceDoc(inv!, inbox: false);
                        if (_outboxInvoices.Any(o => o.Uuid == d.Uuid)) return Fail($"{d.Uuid} UUID'li fatura daha önce gönderilmiş");
                        var profile = (string?)inv!["profileId"];
                        if (profile != "EARSIVFATURA" && !Taxpayer(d.TargetVkn, t => t.EInvoiceUser))
                            return Fail($"{d.TargetVkn} e-Fatura kullanıcısı değil");
                        d.Draft = draft;
                        (d.StatusCode, d.StatusText) = draft ? (0, "Taslak") : (1000, "Alıcıdan yanıt bekleniyor");
                        docs.Add(d);
                    }
                    _outboxInvoices.AddRange(docs);
                    return Ok(new JsonArray(docs.Select(d => (JsonNode)new JsonObject
                    {
                        ["Id"] = d.Uuid, ["InvoiceNumber"] = d.Number, ["EnvelopeId"] = d.EnvelopeId,
                        ["Status"] = d.StatusText, ["StatusCode"] = d.StatusCode
                    }).ToArray()));
                }
                case "SendDraft":
                {
                    var d = _outboxInvoices.FirstOrDefault(o => o.Uuid == (string?)p["uuid"] && o.Draft);
                    if (d == null) return Fail("Taslak fatura bulunamadı");
                    (d.Draft, d.StatusCode, d.StatusText) = (false, 1000, "Alıcıdan yanıt bekleniyor");
                    return Ok(new JsonArray(new JsonObject { ["Id"] = d.Uuid, ["InvoiceNumber"] = d.Number, ["EnvelopeId"] = d.EnvelopeId, ["StatusCode"] = d.StatusCode }));
                }
                case "GetInboxInvoiceList": return Ok(InvoiceList(_inboxInvoices, p["query"]!));
                case "GetOutboxInvoiceList": return Ok(InvoiceList(_outboxInvoices, p["query"]!));
                case "GetInboxInvoice":
                case "GetOutboxInvoice":
                {
                    var d = Find(action.Contains("Inbox") ? _inboxInvoices : _outboxInvoices, (string?)p["invoiceId"]);
                    return d == null ? Fail("Fatura bulunamadı") : Ok(new JsonObject { ["Invoice"] = FieldStyle(d.Invoice!) });
                }
                case "QueryInboxInvoiceStatus":
                case "QueryOutboxInvoiceStatus":
                {
                    var list = action.Contains("Inbox") ? _inboxInvoices : _outboxInvoices;
                    var ids = p["invoiceIds"]!.AsArray().Select(i => (string?)i).ToList();
                    var found = list.Where(d => ids.Contains(d.Uuid)).ToList();
                    if (found.Count == 0) return Fail("Fatura bulunamadı");
                    return Ok(new JsonArray(found.Select(d => (JsonNode)new JsonObject
                    {
                        ["InvoiceId"] = d.Uuid, ["UUID"] = d.Uuid, ["Status"] = d.StatusCode, ["StatusCode"] = d.StatusCode,
                        ["StatusDescription"] = d.StatusText, ["EnvelopeId"] = d.EnvelopeId,
                        ["ResponseDate"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture)
                    }).ToArray()));
                }
                case "GetInboxInvoicePdf":
                case "GetOutboxInvoicePdf":
                case "GetInboxInvoiceView":
                case "GetOutboxInvoiceView":
                {
                    var d = Find(action.Contains("Inbox") ? _inboxInvoices : _outboxInvoices, (string?)p["invoiceId"]);
                    if (d == null) return Fail("Fatura bulunamadı");
                    var lines = Summary(d);
                    var data = action.EndsWith("Pdf") ? Convert.ToBase64String(Pdf(lines))
                        : "<html><body>" + string.Join("", lines.Select(l => $"<p>{WebUtility.HtmlEncode(l)}</p>")) + "</body></html>";
                    return Ok(new JsonObject { ["Data"] = data });
                }
                case "IsEInvoiceUser": return Ok(Taxpayer((string?)p["vknTckn"], t => t.EInvoiceUser));
                case "GetUserAliasses":
                {
                    var t = _data.Taxpayers.FirstOrDefault(x => x.VknTckn == (string?)p["vknTckn"]);
                    if (t == null) return Fail("Mükellef bulunamadı");
                    JsonArray Aliases(bool on, string box) => on
                        ? new JsonArray(new JsonObject { ["Alias"] = $"urn:mail:{box}@{t.VknTckn}.example", ["Enabled"] = true, ["SystemCreateDate"] = "2020-01-01T00:00:00" })
                        : new JsonArray();
                    return Ok(new JsonObject
                    {
                        ["Definition"] = new JsonObject { ["Title"] = t.Title, ["CreateDateUtc"] = "2020-01-01T00:00:00" },
                        ["ReceiverboxAliases"] = Aliases(t.EInvoiceUser, "defaultpk"),
                        ["SenderboxAliases"] = Aliases(t.EInvoiceUser, "defaultgb"),
                        ["DespatchReceiverboxAliases"] = Aliases(t.EDespatchUser, "irsaliyepk"),
                        ["DespatchSenderboxAliases"] = Aliases(t.EDespatchUser, "irsaliyegb")
                    });
                }
                case "CancelEArchiveInvoice":
                {
                    var d = Find(_outboxInvoices, (string?)p["uuid"]);
                    if (d == null || (string?)d.Invoice!["profileId"] != "EARSIVFATURA") return Fail("e-Arşiv fatura bulunamadı");
                    (d.StatusCode, d.StatusText) = (1300, "İptal edildi");
                    return Ok(null);
                }
                default: return Fail($"Bilinmeyen işlem: {action}");
            }
        }
    }

    private static string Ok(JsonNode? value) =>
        new JsonObject { ["IsSucceeded"] = true, ["Message"] = null, ["Value"] = value }.ToJsonString();

    private static string Fail(string message) =>
        new JsonObject { ["IsSucceeded"] = false, ["Message"] = message }.ToJsonString();

    private bool Taxpayer(string? vkn, Func<StandInTaxpayer, bool> test) =>
        _data.Taxpayers.Any(t => t.VknTckn == vkn && test(t));

    private static Doc? Find(List<Doc> list, string? uuid) => list.FirstOrDefault(d => d.Uuid == uuid);

    private static Doc InvoiceDoc(JsonNode inv, bool inbox)
    {
        // The other side of the invoice: the sender for the inbox, the receiver for the outbox.
        var party = inv[inbox ? "accountingSupplierParty" : "accountingCustomerParty"]?["party"];
        return new Doc
        {
            Uuid = (string?)inv["uuid"] ?? Guid.NewGuid().ToString(),
            Number = (string?)inv["id"] ?? "",
            Date = (string?)inv["issueDate"] ?? "",
            TargetVkn = (string?)party?["partyIdentifications"]?[0]?["id"]?["value"] ?? "",
            TargetTitle = (string?)party?["partyName"]?["name"],
            Invoice = inv.DeepClone(),
            StatusCode = inbox ? 1000 : 0
        };
    }

    private static JsonObject InvoiceList(List<Doc> docs, JsonNode q)
    {
        var from = (string?)q["ExecutionStartDate"];
        var to = (string?)q["ExecutionEndDate"];
        var vkn = (string?)q["TargetTcknVkn"];
        var hits = docs.Where(d => (from == null || string.CompareOrdinal(d.Date, from) >= 0)
                                && (to == null || string.CompareOrdinal(d.Date, to) <= 0)
                                && (vkn == null || d.TargetVkn == vkn)).ToList();
        var size = Math.Max(1, (int?)q["PageSize"] ?? 100);
        var page = hits.Skip(((int?)q["PageIndex"] ?? 0) * size).Take(size);
        return new JsonObject
        {
            ["TotalCount"] = hits.Count,
            ["Items"] = new JsonArray(page.Select(d =>
            {
                var inv = d.Invoice!;
                var tax = inv["taxTotals"]?.AsArray().Sum(t => (decimal?)t?["taxAmount"] ?? 0m) ?? 0m;
                return (JsonNode)new JsonObject
                {
                    ["DocumentId"] = d.Uuid, ["InvoiceId"] = d.Number, ["ExecutionDate"] = d.Date,
                    ["ProfileId"] = (string?)inv["profileId"], ["InvoiceType"] = (string?)inv["invoiceTypeCode"],
                    ["TargetTcknVkn"] = d.TargetVkn, ["TargetTitle"] = d.TargetTitle,
                    ["PayableAmount"] = (decimal?)inv["legalMonetaryTotal"]?["payableAmount"],
                    ["TaxExclusiveAmount"] = (decimal?)inv["legalMonetaryTotal"]?["taxExclusiveAmount"],
                    ["TaxTotal"] = tax, ["DocumentCurrencyCode"] = (string?)inv["documentCurrencyCode"],
                    ["Status"] = d.Draft ? "DRAFT" : d.StatusCode.ToString(CultureInfo.InvariantCulture), ["StatusCode"] = d.StatusCode,
                    ["EnvelopeIdentifier"] = d.EnvelopeId, ["CreateDateUtc"] = d.CreatedUtc.ToString("s", CultureInfo.InvariantCulture)
                };
            }).ToArray())
        };
    }

    /// <summary>
    /// Turns the camelCase invoice into the integrator's "field style" detail: each property
    /// becomes name+"Field" (lists singular), scalar values are wrapped as { valueField }, and
    /// "value" and attribute-like properties (unitCode, schemeId, currencyId, listId) stay bare.
    /// </summary>
    private static JsonNode? FieldStyle(JsonNode? node, string? key = null)
    {
        switch (node)
        {
            case null: return null;
            case JsonObject o:
                var r = new JsonObject();
                foreach (var (k, v) in o)
                {
                    if (v == null) continue;
                    var name = k switch { "uuid" => "uUID", "profileId" => "profileID", "schemeId" => "schemeID", "listId" => "listID", _ => k };
                    if (v is JsonArray && name.EndsWith("s")) name = name[..^1];
                    r[name + "Field"] = FieldStyle(v, k);
                }
                return r;
            case JsonArray a:
                return new JsonArray(a.Select(e => FieldStyle(e)).ToArray());
            default:
                return key is "value" or "unitCode" or "schemeId" or "currencyId" or "listId"
                    ? node.DeepClone()
                    : new JsonObject { ["valueField"] = node.DeepClone() };
        }
    }

    private static List<string> Summary(Doc d)
    {
        if (d.Invoice is { } inv)
            return new List<string>
            {
                $"Fatura No: {d.Number}", $"Tarih: {d.Date}", $"UUID: {d.Uuid}", $"Karsi taraf: {d.TargetTitle} ({d.TargetVkn})",
                $"Odenecek: {(decimal?)inv["legalMonetaryTotal"]?["payableAmount"]} {(string?)inv["documentCurrencyCode"]}"
            };
        var lines = d.Despatch!.Descendants().Where(e => e.Name.LocalName == "DespatchLine")
            .Select(l => $"{Child(l, "Item", "Name")}: {Child(l, "DeliveredQuantity")}");
        return new List<string> { $"Irsaliye No: {d.Number}", $"Tarih: {d.Date}", $"UUID: {d.Uuid}", $"Karsi taraf: {d.TargetTitle} ({d.TargetVkn})" }
            .Concat(lines).ToList();
    }

    /// <summary>A one-page PDF listing the given lines (Helvetica, ASCII-safe text).</summary>
    private static byte[] Pdf(List<string> lines)
    {
        static string Esc(string s) => new string(s.Select(c => c < 128 ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var text = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
        foreach (var l in lines) text.Append('(').Append(Esc(l)).Append(") Tj T*\n");
        text.Append("ET");
        var objs = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream"
        };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objs.Length; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        var xref = sb.Length;
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    // ───────────────────────── SOAP (e-despatch) ─────────────────────────

    private static string? Child(XElement e, params string[] path)
    {
        XElement? cur = e;
        foreach (var p in path) cur = cur?.Elements().FirstOrDefault(x => x.Name.LocalName == p);
        return cur?.Value;
    }

    private static Doc DespatchDoc(XElement adv, bool inbox)
    {
        // The other side: the sender for the inbox, the receiver for the outbox.
        var party = adv.Elements().FirstOrDefault(e => e.Name.LocalName == (inbox ? "DespatchSupplierParty" : "DeliveryCustomerParty"))
            ?.Elements().FirstOrDefault(e => e.Name.LocalName == "Party");
        return new Doc
        {
            Uuid = Child(adv, "UUID") ?? Guid.NewGuid().ToString(),
            Number = Child(adv, "ID") ?? "",
            Date = Child(adv, "IssueDate") ?? "",
            TargetVkn = party == null ? "" : Child(party, "PartyIdentification", "ID") ?? "",
            TargetTitle = party == null ? null : Child(party, "PartyName", "Name"),
            Despatch = new XElement(adv),
            StatusCode = 1000,
            StatusText = inbox ? "Yanıt bekleniyor" : "Alıcıdan yanıt bekleniyor"
        };
    }

    private string Soap(string soapAction, string body)
    {
        var action = soapAction.Trim('"').Split('/').Last();
        var env = XDocument.Parse(body);
        var all = env.Descendants().ToList();
        string? Val(string local) => all.FirstOrDefault(e => e.Name.LocalName == local)?.Value;
        if (Val("Username") != _data.Username || Val("Password") != _data.Password)
            return SoapResult(action, false, "Kullanıcı adı veya şifre hatalı", "");
        var id = Val("despatchId") ?? all.FirstOrDefault(e => e.Name.LocalName == "despatchIds")?.Elements().FirstOrDefault()?.Value;
        lock (_gate)
        {
            switch (action)
            {
                case "SendDespatch":
                {
                    var docs = all.Where(e => e.Name.LocalName == "DespatchAdvice").Select(a => DespatchDoc(a, inbox: false)).ToList();
                    if (docs.Count == 0) return SoapResult(action, false, "İrsaliye yok", "");
                    foreach (var d in docs)
                    {
                        if (_outboxDespatches.Any(o => o.Uuid == d.Uuid)) return SoapResult(action, false, $"{d.Uuid} UUID'li irsaliye daha önce gönderilmiş", "");
                        if (!Taxpayer(d.TargetVkn, t => t.EDespatchUser)) return SoapResult(action, false, $"{d.TargetVkn} e-İrsaliye kullanıcısı değil", "");
                    }
                    _outboxDespatches.AddRange(docs);
                    return SoapResult(action, true, null, string.Concat(docs.Select(d => $"<Value><DespatchId>{d.Uuid}</DespatchId><EnvelopeId>{d.EnvelopeId}</EnvelopeId><StatusCode>{d.StatusCode}</StatusCode></Value>")));
                }
                case "GetInboxDespatchList":
                case "GetOutboxDespatchList":
                {
                    var list = action.Contains("Inbox") ? _inboxDespatches : _outboxDespatches;
                    var from = Val("ExecutionStartDate");
                    var to = Val("ExecutionEndDate");
                    var numbers = all.Where(e => e.Name.LocalName == "DespatchNumbers").Select(e => e.Value).ToList();
                    var hits = list.Where(d => (from == null || string.CompareOrdinal(d.Date, from) >= 0)
                                            && (to == null || string.CompareOrdinal(d.Date, to) <= 0)
                                            && (numbers.Count == 0 || numbers.Contains(d.Number))).ToList();
                    var q = all.First(e => e.Name.LocalName == "query");
                    var size = Math.Max(1, (int?)q.Attribute("PageSize") ?? 50);
                    var index = (int?)q.Attribute("PageIndex") ?? 0;
                    var items = string.Concat(hits.Skip(index * size).Take(size).Select(d =>
                        $"<Items><DespatchId>{d.Uuid}</DespatchId><DespatchNumber>{Esc(d.Number)}</DespatchNumber><IssueDate>{d.Date}</IssueDate>" +
                        $"<TargetTcknVkn>{Esc(d.TargetVkn)}</TargetTcknVkn><TargetTitle>{Esc(d.TargetTitle)}</TargetTitle><StatusCode>{d.StatusCode}</StatusCode>" +
                        $"<EnvelopeIdentifier>{d.EnvelopeId}</EnvelopeIdentifier><CreateDateUtc>{d.CreatedUtc:s}</CreateDateUtc></Items>"));
                    var pages = (hits.Count + size - 1) / size;
                    return SoapResult(action, true, null, $"<Value TotalCount=\"{hits.Count}\" TotalPages=\"{pages}\" PageIndex=\"{index}\" PageSize=\"{size}\">{items}</Value>");
                }
                case "GetInboxDespatch":
                case "GetOutboxDespatch":
                {
                    var d = Find(action.Contains("Inbox") ? _inboxDespatches : _outboxDespatches, id);
                    return d == null ? SoapResult(action, false, "İrsaliye bulunamadı", "") : SoapResult(action, true, null, $"<Value>{d.Despatch}</Value>");
                }
                case "QueryInboxDespatchStatus":
                case "QueryOutboxDespatchStatus":
                {
                    var d = Find(action.Contains("Inbox") ? _inboxDespatches : _outboxDespatches, id);
                    return d == null ? SoapResult(action, false, "İrsaliye bulunamadı", "")
                        : SoapResult(action, true, null, $"<Value><StatusCode>{d.StatusCode}</StatusCode><StatusDescription>{Esc(d.StatusText)}</StatusDescription><EnvelopeId>{d.EnvelopeId}</EnvelopeId></Value>");
                }
                case "GetInboxDespatchPdf":
                case "GetOutboxDespatchPdf":
                case "GetInboxDespatchView":
                case "GetOutboxDespatchView":
                {
                    var d = Find(action.Contains("Inbox") ? _inboxDespatches : _outboxDespatches, id);
                    if (d == null) return SoapResult(action, false, "İrsaliye bulunamadı", "");
                    var lines = Summary(d);
                    var data = action.EndsWith("Pdf") ? Convert.ToBase64String(Pdf(lines))
                        : Esc("<html><body>" + string.Join("", lines.Select(l => $"<p>{WebUtility.HtmlEncode(l)}</p>")) + "</body></html>");
                    return SoapResult(action, true, null, $"<Value><Data>{data}</Data></Value>");
                }
                case "AcceptDespatch":
                case "RejectDespatch":
                {
                    var d = Find(_inboxDespatches, id);
                    if (d == null) return SoapResult(action, false, "İrsaliye bulunamadı", "");
                    if (d.StatusCode != 1000) return SoapResult(action, false, "İrsaliye daha önce yanıtlanmış", "");
                    (d.StatusCode, d.StatusText) = action == "AcceptDespatch" ? (1200, "Kabul edildi") : (1300, "Reddedildi");
                    if (action == "RejectDespatch") d.RejectReason = Val("rejectReason");
                    return SoapResult(action, true, d.StatusText, "");
                }
                case "IsEDespatchUser":
                    return SoapResult(action, true, null, $"<Value>{Taxpayer(Val("vknTckn"), t => t.EDespatchUser).ToString().ToLowerInvariant()}</Value>");
                case "GetDespatchUserAliases":
                {
                    // Each e-despatch alias is one <Items> entry: the receiver box (PK) and the sender box (GB).
                    var t = _data.Taxpayers.FirstOrDefault(x => x.VknTckn == Val("vknTckn") && x.EDespatchUser);
                    string Alias(string box, string type) => $"<Items><Alias>urn:mail:{box}@{t!.VknTckn}.example</Alias><Title>{Esc(t.Title)}</Title><Type>{type}</Type><FirstCreationTime>2020-01-01T00:00:00</FirstCreationTime></Items>";
                    return SoapResult(action, true, null, t == null ? "" : $"<Value>{Alias("irsaliyepk", "PK")}{Alias("irsaliyegb", "GB")}</Value>");
                }
                default:
                    return SoapResult(action, false, $"Bilinmeyen işlem: {action}", "");
            }
        }
    }

    private static string Esc(string? s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";

    private static string SoapResult(string action, bool ok, string? message, string content) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
        $"<{action}Response xmlns=\"http://tempuri.org/\"><{action}Result IsSucceded=\"{(ok ? "true" : "false")}\"" +
        (message == null ? "" : $" Message=\"{Esc(message)}\"") + $">{content}</{action}Result></{action}Response></s:Body></s:Envelope>";

    /// <summary>Status code the stand-in holds for an incoming despatch (1000 waiting, 1200 accepted, 1300 rejected).</summary>
    public int InboxDespatchStatus(string uuid) { lock (_gate) return Find(_inboxDespatches, uuid)?.StatusCode ?? 0; }

    /// <summary>Reason the stand-in received when an incoming despatch was rejected.</summary>
    public string? InboxDespatchRejectReason(string uuid) { lock (_gate) return Find(_inboxDespatches, uuid)?.RejectReason; }
}
