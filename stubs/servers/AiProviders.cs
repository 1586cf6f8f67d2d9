// Stand-in for the AI provider hosts (api.openai.com, api.x.ai, api.anthropic.com, generativelanguage.googleapis.com and
// developers.openai.com's model notes): answers AiProviderClient's chat and model-list requests in each provider's shape over
// plain HTTP on 127.0.0.1, at <address>/<provider host>/<path> (the program's AiProviderBaseUrl app setting).
// A plain stand-in: it echoes the prompt; a prompt "call <tool> <json arguments on one line>" gets one call of that tool, and the tool's
// result is echoed as the answer. The key "invalid" gets HTTP 401; a prompt holding "rate limit" first gets one HTTP 429.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandInServers;

public static class AiProviders
{
    static readonly ConcurrentDictionary<string, int> limited = new();
    static int calls;

    /// <summary>[--port 8090] [--config <CommunicationSimulator.exe.config>]; runs until Enter or end of input.</summary>
    public static int Run(string[] args)
    {
        string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        TcpListener listener = Start(int.Parse(Option("--port") ?? "8090"));
        string address = Http.Address(listener, "http");
        if (Option("--config") is string config) Http.SetAppSetting(config, "AiProviderBaseUrl", address);
        Console.WriteLine("AI providers " + address + "<provider host>/...");
        Console.ReadLine();
        return 0;
    }

    public static TcpListener Start(int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                _ = Task.Run(() => Serve(client));
            }
        });
        return listener;
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (Stream stream = client.GetStream())
        {
            try
            {
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n")) { int next = stream.ReadByte(); if (next < 0) return; head.Append((char)next); }
                string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
                var body = new byte[headers.TryGetValue("content-length", out var length) ? int.Parse(length) : 0];
                for (int read = 0; read < body.Length;) read += stream.Read(body, read, body.Length - read);
                string path = lines[0].Split(' ')[1];
                var (status, type, text, extra) = Answer(path, headers, body.Length == 0 ? null : JsonNode.Parse(body));
                Console.WriteLine($"{lines[0]} -> {status}");
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                byte[] answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: {type}\r\nContent-Length: {bytes.Length}\r\n{extra}Connection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception error) { Console.WriteLine("request failed: " + error.Message); }
        }
    }

    static (int, string, string, string) Answer(string path, Dictionary<string, string> headers, JsonNode body)
    {
        const string json = "application/json";
        if (path == "/developers.openai.com/api/docs/models.md")
            return (200, "text/markdown", "# Models\n\nStart with [GPT stand-in](/api/docs/models/gpt-stand-in).\n\n## All models\n[mini](/api/docs/models/gpt-stand-in-mini)\n", "");
        string key = headers.TryGetValue("authorization", out var bearer) ? bearer.Replace("Bearer ", "") : headers.TryGetValue("x-api-key", out var claude) ? claude : headers.TryGetValue("x-goog-api-key", out var gemini) ? gemini : "";
        if (key is "" or "invalid")
            return (401, json, "{\"error\":{\"code\":\"invalid_api_key\",\"message\":\"Incorrect API key provided.\"}}", "x-request-id: req-stand-in-401\r\n");
        string host = path.Split('/')[1], route = path.Substring(host.Length + 1).Split('?')[0];
        if (body is null) return (200, json, Models(host, path.Contains("after_id=")).ToJsonString(), "");

        // The last turn: a tool result to echo, or the user's prompt.
        JsonArray items = (JsonArray)(body["input"] ?? body["messages"] ?? body["contents"]);
        JsonNode last = items[items.Count - 1];
        string result = last["type"]?.GetValue<string>() == "function_call_output" ? last["output"].GetValue<string>()
            : (last["content"] as JsonArray)?.FirstOrDefault(c => c["type"]?.GetValue<string>() == "tool_result")?["content"]?.GetValue<string>()
            ?? (last["parts"] as JsonArray)?.FirstOrDefault(p => p["functionResponse"] != null)?["functionResponse"]["response"].ToJsonString();
        string prompt = result != null ? null : last["content"] is JsonValue text ? text.GetValue<string>()
            : (last["content"] as JsonArray ?? last["parts"] as JsonArray)[0]["text"].GetValue<string>();
        if (prompt != null && prompt.Contains("rate limit") && limited.AddOrUpdate(prompt, 1, (_, n) => n + 1) == 1)
            return (429, json, "{\"error\":{\"code\":\"rate_limit_exceeded\"}}", "Retry-After: 1\r\n");
        Match call = Regex.Match(prompt ?? "", @"\bcall (\w+) *(\{[^\n]*\})?");
        string id = "call_" + Interlocked.Increment(ref calls), tool = call.Success ? call.Groups[1].Value : null;
        JsonNode arguments = JsonNode.Parse(call.Groups[2].Success ? call.Groups[2].Value : "{}");
        string reply = result != null ? "Tool result: " + (result.Length > 4000 ? result.Substring(0, 4000) : result) : "Echo: " + prompt;
        var usage = new JsonObject { ["input_tokens"] = body.ToJsonString().Length / 4, ["output_tokens"] = reply.Length / 4 };

        if (route == "/v1/responses")
        {
            JsonNode output = tool != null
                ? new JsonObject { ["type"] = "function_call", ["id"] = "fc_" + id, ["call_id"] = id, ["name"] = tool, ["arguments"] = arguments.ToJsonString() }
                : new JsonObject { ["type"] = "message", ["id"] = "msg_" + id, ["role"] = "assistant", ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = reply }) };
            var completed = new JsonObject { ["type"] = "response.completed", ["response"] = new JsonObject { ["id"] = "resp_" + id, ["status"] = "completed", ["output"] = new JsonArray(output), ["usage"] = usage } };
            return (200, "text/event-stream", "data: {\"type\":\"response.in_progress\"}\n\ndata: " + completed.ToJsonString() + "\n\ndata: [DONE]\n\n", "");
        }
        if (route == "/v1/messages")
        {
            JsonNode content = tool != null ? new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + id, ["name"] = tool, ["input"] = arguments } : new JsonObject { ["type"] = "text", ["text"] = reply };
            return (200, json, new JsonObject { ["id"] = "msg_" + id, ["type"] = "message", ["role"] = "assistant", ["content"] = new JsonArray(content), ["stop_reason"] = tool != null ? "tool_use" : "end_turn", ["usage"] = usage }.ToJsonString(), "");
        }
        JsonNode part = tool != null ? new JsonObject { ["functionCall"] = new JsonObject { ["name"] = tool, ["args"] = arguments, ["id"] = id } } : new JsonObject { ["text"] = reply };
        return (200, json, new JsonObject { ["candidates"] = new JsonArray(new JsonObject { ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(part) } }) }.ToJsonString(), "");
    }

    /// <summary>Each provider's model list: Claude in two pages, Gemini with a model that cannot chat.</summary>
    static JsonNode Models(string host, bool secondPage) => host switch
    {
        "api.anthropic.com" => new JsonObject { ["data"] = new JsonArray(new JsonObject { ["id"] = secondPage ? "claude-stand-in-b" : "claude-stand-in-a" }), ["has_more"] = !secondPage, ["last_id"] = "claude-stand-in-a" },
        "generativelanguage.googleapis.com" => new JsonObject
        {
            ["models"] = new JsonArray(
                new JsonObject { ["name"] = "models/gemini-stand-in", ["supportedGenerationMethods"] = new JsonArray("generateContent") },
                new JsonObject { ["name"] = "models/embedding-stand-in", ["supportedGenerationMethods"] = new JsonArray("embedContent") }),
        },
        "api.x.ai" => new JsonObject { ["data"] = new JsonArray(new JsonObject { ["id"] = "grok-stand-in" }) },
        _ => new JsonObject { ["data"] = new JsonArray(new JsonObject { ["id"] = "gpt-stand-in" }, new JsonObject { ["id"] = "gpt-stand-in-mini" }, new JsonObject { ["id"] = "text-embedding-stand-in" }) },
    };
}
