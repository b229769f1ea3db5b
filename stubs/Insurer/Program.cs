// Stand-in for the insurer's UAT API, which can't be reached from here: the two calls that
// Service1.dropreq makes, with the shared encryption key and client API key taken from the command line
// (--key, --apikey). It issues a new random Apikey per call and remembers the keys it issued.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.Create(args);
string clientKey = app.Configuration["apikey"]!;
byte[] key = new byte[16], given = Encoding.UTF8.GetBytes(app.Configuration["key"]!);
Array.Copy(given, key, Math.Min(given.Length, key.Length));
var issued = new ConcurrentDictionary<string, bool>();

Aes Cipher() { var aes = Aes.Create(); aes.Key = key; return aes; }
IResult Json(object body, int status = 200) => Results.Text(JsonSerializer.Serialize(body), "application/json", statusCode: status);
IResult Fail(int status, string why) => Json(new { status_code = status.ToString(), status_description = why }, status);

app.MapPost("/banca/apikeygeneration", (ApiKeyRequest body) =>
{
    if (body.request != clientKey) return Fail(401, "Unknown client API key");
    string apikey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    issued[apikey] = true;
    string plain = JsonSerializer.Serialize(new { response = new { status_code = "200", status_description = "API key generated", data = new { }, appID = "Provider_Search", Apikey = apikey } });
    return Json(new { Enc_Data = Convert.ToBase64String(Cipher().EncryptCbc(Encoding.UTF8.GetBytes(plain), key)) });
});

app.MapPost("/banca/decryptapikey", (HttpRequest request, EncryptedRequest body) =>
{
    if (!issued.ContainsKey(request.Headers["appId"].ToString())) return Fail(401, "Unknown appId");
    try { return Results.Text(Encoding.UTF8.GetString(Cipher().DecryptCbc(Convert.FromBase64String(body.Enc_Data ?? ""), key))); }
    catch (Exception ex) when (ex is FormatException or CryptographicException) { return Fail(400, "Enc_Data is not AES text of the shared key"); }
});

app.Run();

record ApiKeyRequest(string? request);
record EncryptedRequest(string? Enc_Data);
