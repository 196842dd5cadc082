// Stands in for Google Cloud Translation v2 (v2/detect and v2), as the Google.Cloud.Translation.V2 client calls it, over a phrase table filled by POST google/phrases.
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Melvolin.Core.Api.Stubs;

/// <summary>
/// A text in a language and its translations by language code.
/// </summary>
public record Phrase(string Text, string Language, Dictionary<string, string> Translations);

public class PhraseTable
{
    private readonly List<Dictionary<string, string>> _groups = [];

    public void Add(Phrase phrase)
    {
        var group = new Dictionary<string, string>(phrase.Translations ?? [], StringComparer.OrdinalIgnoreCase) { [phrase.Language] = phrase.Text };
        lock (_groups) _groups.Add(group);
    }

    /// <summary>
    /// The phrase group holding the text, in the given language when one has it so.
    /// </summary>
    private Dictionary<string, string> Find(string text, string language = null)
    {
        lock (_groups)
            return _groups.FirstOrDefault(g => language != null && g.GetValueOrDefault(language) == text) ?? _groups.FirstOrDefault(g => g.ContainsValue(text));
    }

    /// <summary>
    /// The phrase's language with full confidence; an unknown text is "und" with none.
    /// </summary>
    public (string language, float confidence) Detect(string text) =>
        Find(text) is { } group ? (group.First(e => e.Value == text).Key, 1f) : ("und", 0f);

    /// <summary>
    /// The phrase's translation into the target language; a text with none is given back unchanged.
    /// </summary>
    public string Translate(string text, string target, string source) =>
        Find(text, source)?.GetValueOrDefault(target) ?? text;

    internal static void Map(IEndpointRouteBuilder app)
    {
        var google = app.MapGroup("google");
        google.MapPost("phrases", (Phrase phrase, PhraseTable table) => table.Add(phrase));
        string[] methods = ["GET", "POST"];
        google.MapMethods("v2/detect", methods, async (HttpRequest request, PhraseTable table) =>
        {
            var (texts, _, _) = await Arguments(request);
            return new { data = new { detections = texts.Select(table.Detect).Select(d => new[] { new { language = d.language, confidence = d.confidence, isReliable = d.confidence > 0 } }) } };
        });
        google.MapMethods("v2", methods, async (HttpRequest request, PhraseTable table) =>
        {
            var (texts, target, source) = await Arguments(request);
            return new { data = new { translations = texts.Select(t => new { translatedText = table.Translate(t, target, source) }) } };
        });
    }

    /// <summary>
    /// The texts (q), target and source, from the query of a GET or the JSON body of a POST (gzipped by the Google client).
    /// </summary>
    private static async Task<(string[] texts, string target, string source)> Arguments(HttpRequest request)
    {
        if (HttpMethods.IsGet(request.Method))
            return (request.Query["q"].ToArray(), request.Query["target"], request.Query["source"]);
        var stream = request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(stream);
        return (body.GetProperty("q").EnumerateArray().Select(q => q.GetString()).ToArray(), Value(body, "target"), Value(body, "source"));
    }

    private static string Value(JsonElement body, string name) => body.TryGetProperty(name, out var value) ? value.GetString() : null;
}
