// 替身：仓鼠口袋键鼠的云端后端（api.pocket-relay.example）在此无法获得。
// 这是一个内存中的小型替身（ASP.NET Core minimal API），同时扮演手机一端，便于试用：
// 电脑的心跳 / 长轮询 / 下线，手机的绑定 / 发送，以及更新清单和安装包（--updates 目录）。
// 授权闸门是计费答复，这里始终为 unpaid（不放行）。
// 启动：dotnet run --project stubs/CloudStub -- --urls http://127.0.0.1:5180 [--updates DIR]
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var updatesDir = app.Configuration["updates"];
var pcs = new ConcurrentDictionary<string, Pc>();

IResult Ok(object? data = null) => Results.Json(new { ok = true, message = "", data });
IResult Fail(string message, int status = 200) => Results.Json(new { ok = false, message, data = (object?)null }, statusCode: status);

app.MapPost("/api/runtime/heartbeat", (HeartbeatBody body, HttpContext ctx) =>
{
    var pc = pcs.GetOrAdd(body.Code, _ => new Pc());
    if (!pc.Online)
    {
        Console.WriteLine($"电脑 {body.Code} 已上线（{body.DeviceName}）");
    }

    pc.Online = true;
    pc.PairToken = body.PairToken;
    return Ok(new
    {
        gate = new { allowed = false, status = "unpaid", expiry = (string?)null, reason = "尚未购买授权" },
        owner = new { bound = pc.OwnerLabel != "", label = pc.OwnerLabel, boundAt = pc.BoundAt },
        lanHint = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "",
    });
});

app.MapGet("/api/runtime/pull", async (string code, int wait, CancellationToken ct) =>
{
    if (!pcs.TryGetValue(code, out var pc))
    {
        return Fail("未知的机器码");
    }

    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    cts.CancelAfter(TimeSpan.FromSeconds(wait));
    try
    {
        await pc.Queue.Reader.WaitToReadAsync(cts.Token);
    }
    catch (OperationCanceledException)
    {
        // 等满 wait 秒仍无消息
    }

    var messages = new List<string>();
    while (pc.Queue.Reader.TryRead(out var msg))
    {
        messages.Add(msg);
    }

    return Ok(new { phoneOnline = DateTime.UtcNow - pc.PhoneSeenUtc < TimeSpan.FromSeconds(30), messages });
});

app.MapPost("/api/runtime/offline", (CodeBody body) =>
{
    if (pcs.TryGetValue(body.Code, out var pc))
    {
        pc.Online = false;
        Console.WriteLine($"电脑 {body.Code} 已下线");
    }

    return Ok();
});

app.MapPost("/api/phone/bind", (BindBody body) =>
{
    if (!pcs.TryGetValue(body.Code, out var pc) || pc.PairToken == "" || pc.PairToken != body.PairToken)
    {
        return Fail("配对令牌无效");
    }

    pc.OwnerLabel = body.Label;
    pc.BoundAt = DateTime.UtcNow.ToString("O");
    pc.PhoneSeenUtc = DateTime.UtcNow;
    Console.WriteLine($"电脑 {body.Code} 已绑定: {body.Label}");
    return Ok();
});

app.MapPost("/api/phone/send", (SendBody body) =>
{
    if (!pcs.TryGetValue(body.Code, out var pc) || !pc.Online)
    {
        return Fail("电脑不在线");
    }

    pc.PhoneSeenUtc = DateTime.UtcNow;
    pc.Queue.Writer.TryWrite(body.Message);
    return Ok();
});

// 更新清单：DIR/manifest.json 原样返回；没有时 404（即「无新版本」）
app.MapGet("/api/update/latest", () =>
{
    if (string.IsNullOrEmpty(updatesDir))
    {
        return Results.NotFound();
    }

    try
    {
        return Results.Text(File.ReadAllText(Path.Combine(updatesDir, "manifest.json")), "application/json");
    }
    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
    {
        return Results.NotFound();
    }
    catch (Exception ex)
    {
        return Fail("读取更新清单失败: " + ex.Message, 500);
    }
});

if (!string.IsNullOrEmpty(updatesDir))
{
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(updatesDir)),
        RequestPath = "/files",
        ServeUnknownFileTypes = true,
    });
}

app.Run();

class Pc
{
    public bool Online { get; set; }
    public string PairToken { get; set; } = "";
    public string OwnerLabel { get; set; } = "";
    public string BoundAt { get; set; } = "";
    public DateTime PhoneSeenUtc { get; set; } = DateTime.MinValue;
    public Channel<string> Queue { get; } = Channel.CreateUnbounded<string>();
}

record HeartbeatBody(string Code, string DeviceName, string PairToken);
record CodeBody(string Code);
record BindBody(string Code, string PairToken, string Label);
record SendBody(string Code, string Message);
