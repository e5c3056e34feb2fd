// Stand-in for three Bralalor servers that can't be had here, in one small program:
// - the Connect registry: GET api/Connect/GetServiceUrl answers a service's URL from the
//   Registry table in appsettings.json (environment, then application);
// - the STS token endpoint (a sign-in service, a plain stand-in): POST identity/connect/token
//   issues random client-credentials tokens to the clients listed under Clients;
// - the MyDranera upload service: keeps uploaded blocks and, on commit, writes the joined files
//   to UploadFolder/orderId/fileType/fileName.
// Start it with: dotnet run --project stubs/BralalorServices -- --urls http://127.0.0.1:5000
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
var blocks = new ConcurrentDictionary<string, byte[]>();
string BlockKey(string orderId, string fileId, int number) => $"{orderId}/{fileId}/{number}";

app.MapGet("/api/Connect/GetServiceUrl", (string myApplication, string myEnvironment, string application) =>
{
    // Configuration keys are matched without regard to case.
    var url = app.Configuration[$"Registry:{myEnvironment}:{application}"];
    return url == null ? Results.NotFound($"No URL for {application} in environment {myEnvironment}") : Results.Json(url);
});

app.MapPost("/identity/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string clientId = form["client_id"], clientSecret = form["client_secret"];
    var authorization = request.Headers.Authorization.ToString();
    if (authorization.StartsWith("Basic "))
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
        clientId = Uri.UnescapeDataString(pair[0].Replace('+', ' '));
        clientSecret = Uri.UnescapeDataString(pair[1].Replace('+', ' '));
    }

    var expectedSecret = clientId == null ? null : app.Configuration[$"Clients:{clientId}"];
    if (form["grant_type"] != "client_credentials" || expectedSecret == null || expectedSecret != clientSecret)
    {
        return Results.Json(new { error = "invalid_client" }, statusCode: 400);
    }

    return Results.Json(new { access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), token_type = "Bearer", expires_in = 3600, scope = form["scope"].ToString() });
});

app.MapPut("/orders/{orderId}/files/{fileId}/blocks/{number:int}", async (string orderId, string fileId, int number, HttpRequest request) =>
{
    using var block = new MemoryStream();
    await request.Body.CopyToAsync(block);
    blocks[BlockKey(orderId, fileId, number)] = block.ToArray();
    return Results.Ok();
});

app.MapPost("/orders/{orderId}/commit", (string orderId, CommitRequest commit) =>
{
    var missing = commit.Files.SelectMany(f => Enumerable.Range(1, f.BlockCount).Where(n => !blocks.ContainsKey(BlockKey(orderId, f.FileId, n))).Select(n => $"{f.FileName} block {n}")).ToArray();
    if (missing.Length > 0)
    {
        return Results.BadRequest($"Missing blocks: {string.Join(", ", missing)}");
    }

    var folder = Path.Combine(Path.GetFullPath(app.Configuration["UploadFolder"]), orderId, commit.FileType);
    Directory.CreateDirectory(folder);
    foreach (var file in commit.Files)
    {
        var bytes = Enumerable.Range(1, file.BlockCount).SelectMany(n => blocks[BlockKey(orderId, file.FileId, n)]).ToArray();
        File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(file.FileName)), bytes);
    }

    return Results.Ok();
});

app.Run();

/// <summary>
/// The body of a commit: the file type and the uploaded files to join.
/// </summary>
record CommitRequest(string FileType, UploadedFile[] Files);

/// <summary>
/// One uploaded file as the uploader reports it.
/// </summary>
record UploadedFile(string FileId, string FileName, int BlockCount);
