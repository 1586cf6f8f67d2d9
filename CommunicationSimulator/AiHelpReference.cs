/*
 * Parses the embedded help page into a cached JSON index of topics, each with an id, title,
 * keywords and plain text, plus a SHA-256 of the page. Read answers three kinds of request against
 * that index: no arguments gives the full catalog, query gives a keyword search, and topicId gives
 * one complete topic. Catalog is Read with empty arguments. Every response carries the source,
 * hash, guidance and topic counts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace CommunicationSimulator;

public static class AiHelpReference
{
    public const string Guidance = "Use read_help with no arguments to discover every program feature and guide. Search with query, then read a complete guide with topicId. The help includes workflows, settings, examples, tooltips, windows, sequences, tracing, graphs, CAN, sniffers, MITM, HTTP and troubleshooting. Use read_context for exact editable settings and the generated scripting/Auto Response references for executable syntax. Help describes UI capabilities as well as MCP capabilities: only tools listed by this server are directly callable. Explain UI steps when no tool exists; do not claim to operate UI-only features. For OPC UA server methods read topicId opc-ua for complete script examples and ordered method rows, then read_scripting_reference.opcUaServerMethods for the build-current contract. Propose scripts with propose_script; method-row editing and OPC UA calls require the documented UI steps because no dedicated MCP tools expose them. Permissions, disconnected edits and hardware qualification limits still apply.";

    /// <summary>
    /// Load runs once, on the first Read. The default Lazy mode makes concurrent first calls share
    /// that one parse and also caches any exception Load throws.
    /// </summary>
    private static readonly Lazy<JObject> reference = new(Load);

    /// <summary>
    /// Turns closing block tags and br into newlines and closing cells into " | ", then strips the
    /// remaining tags and decodes entities. Spaces and tabs collapse to one space. For example,
    /// "&lt;p&gt;a&amp;amp;b&lt;/p&gt;&lt;td&gt;x&lt;/td&gt;" becomes "a&amp;b\nx |".
    /// </summary>
    private static string Text(string html)
    {
        html = Regex.Replace(html, "</(?:p|li|tr|h[1-6]|summary|div|details|pre|section)>|<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, "</(?:td|th)>", " | ", RegexOptions.IgnoreCase);
        html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", ""));
        return Regex.Replace(Regex.Replace(html, "[^\\S\\n]+", " "), " *\\n *", "\n").Trim();
    }

    private static JObject Load()
    {
        using Stream input = typeof(AiHelpReference).Assembly.GetManifestResourceStream("AiHelp.index.html")
            ?? throw new InvalidOperationException("Build help resource is missing.");
        using StreamReader reader = new(input, Encoding.UTF8);
        string html = reader.ReadToEnd();
        JArray topics = new();
        // Matches only sections whose class is exactly "topic" and is followed directly by id. The
        // lazy, single-line body match stops at the first closing section tag.
        foreach (Match section in Regex.Matches(html, "<section\\s+class=\"topic\"\\s+id=\"([^\"]+)\"([^>]*)>(.*?)</section>", RegexOptions.Singleline))
        {
            // The first h2 or h3 becomes the title. A topic with no heading or no data-keywords
            // gets an empty string for that field.
            Match heading = Regex.Match(section.Groups[3].Value, "<h[23][^>]*>(.*?)</h[23]>", RegexOptions.Singleline);
            Match keywords = Regex.Match(section.Groups[2].Value, "data-keywords=\"([^\"]*)\"");
            topics.Add(new JObject
            {
                ["topicId"] = section.Groups[1].Value,
                ["title"] = Text(heading.Groups[1].Value),
                ["keywords"] = WebUtility.HtmlDecode(keywords.Groups[1].Value),
                ["text"] = Text(section.Groups[3].Value)
            });
        }

        // Inside the Lazy, this failure repeats on every later Read.
        if (topics.Count == 0)
            throw new InvalidOperationException("Build help contains no readable topics.");

        return new JObject
        {
            ["source"] = "Bundled documentation/help/index.html",
            ["sourceSha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(html))),
            ["topics"] = topics
        };
    }

    public static JObject Catalog() => Read(new JObject());

    public static JObject Read(JObject args)
    {
        string? topicId = (string?)args["topicId"];
        string? query = (string?)args["query"];
        if (topicId is not null && query is not null)
            throw new ArgumentException("Use topicId or query, not both.");
        // A topicId is checked only for length, so whitespace is allowed, but a query must contain
        // non-whitespace.
        if (topicId is not null && (topicId.Length == 0 || topicId.Length > 200) ||
            query is not null && (string.IsNullOrWhiteSpace(query) || query.Length > 200))
            throw new ArgumentException("Provide a nonempty topicId or query of at most 200 characters.");

        IEnumerable<JObject> all = reference.Value["topics"]!.Cast<JObject>();
        // A null separator splits on whitespace. Each word must appear, ignoring case, somewhere
        // in the topic's serialized JSON, property names included, so "title" matches every topic.
        JObject[] matches = all.Where(t => topicId is not null ? (string?)t["topicId"] == topicId :
            query is null || query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(word => t.ToString().IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
        // An unknown topicId throws, but a query with no hits returns zero topics.
        if (topicId is not null && matches.Length == 0)
            throw new ArgumentException("Unknown topicId. Call read_help without arguments for the catalog.");

        return new JObject
        {
            ["source"] = reference.Value["source"]!.DeepClone(),
            ["sourceSha256"] = reference.Value["sourceSha256"]!.DeepClone(),
            ["guidance"] = Guidance,
            ["totalTopics"] = all.Count(),
            ["matchingTopics"] = matches.Length,
            ["topics"] = new JArray(matches.Select(t => topicId is not null ? (JToken)t.DeepClone() :
                new JObject { ["topicId"] = t["topicId"]!.DeepClone(), ["title"] = t["title"]!.DeepClone(), ["keywords"] = t["keywords"]!.DeepClone() }))
        };
    }
}
