// Stand-in for the web API that GalriVik keeps in step with Active Directory. One POST url; the JSON body's
// "action" selects the operation; every answer is {"success":bool,"result":string-or-null}. Users and groups are
// kept by object_guid in the JSON file named by --store (api-store.json by default), and each request is logged
// as one line: its action and how many items it carried.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 --store FILE
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var storeFile = app.Configuration["store"] ?? "api-store.json";
var store = File.Exists(storeFile)
    ? JsonNode.Parse(File.ReadAllText(storeFile))!.AsObject()
    : new JsonObject { ["users"] = new JsonObject(), ["groups"] = new JsonObject() };

app.MapPost("/", (JsonObject request) =>
{
    lock (store)
    {
        var action = (string?)request["action"] ?? "";
        var kind = action.Split('_')[0];
        var items = store[kind] as JsonObject;
        var operation = action.Substring(kind.Length);
        string? result = null;
        int count = 0;
        bool success = true;
        if (action == "get_settings")
            result = Encrypt(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
        else if (items == null)
            success = false;
        else if (operation == "_maxdate")
            result = items.Select(i => (long)i.Value!["when_changed"]!).DefaultIfEmpty(0).Max().ToString();
        else if (operation == "_visible_guids")
            result = new JsonArray(items.Where(i => !(bool)i.Value!["hidden"]!).Select(i => JsonValue.Create(i.Key)).ToArray()).ToJsonString();
        else if (operation == "_hide")
            foreach (var guid in request["guids"]!.AsArray())
            {
                count++;
                if (items[(string)guid!] is JsonObject item)
                    item["hidden"] = true;
            }
        else if (operation == "_upload_changes")
            foreach (var item in request[kind]!.AsArray())
            {
                count++;
                var stored = item!.DeepClone();
                stored["hidden"] = false;
                items[(string)item["object_guid"]!] = stored;
            }
        else
            success = false;
        if (count > 0)
            File.WriteAllText(storeFile, store.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"{action} {count}");
        return Results.Json(new { success, result });
    }
});

app.Run();

// Encrypted as GalriVik's Scheduler decrypts its settings: AES-192 CBC, PKCS7, its key and IV, lowercase hex.
static string Encrypt(string text)
{
    using var aes = Aes.Create();
    aes.Key = Convert.FromBase64String("AESKEYPLACEHOLDERAESKEYPLACEHOLD");
    var iv = Convert.FromBase64String("IVPLACEHOLDERIVPLACEHA==");
    return Convert.ToHexStringLower(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv));
}
