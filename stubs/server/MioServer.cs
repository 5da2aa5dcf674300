// Stand-in for the Mio service, written from the app's calls: the desktop API that Mio posts to at
// BaseUrl + "/api/desktop", and a /pair page in place of the website's Google sign-in. It listens
// on 127.0.0.1 only and keeps its state in memory. The rewriting model can't be had, so a rewrite
// is a plain tidy-up computed from the text.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class MioServer : IDisposable
{
    internal const int Limit = 20;

    sealed class Account
    {
        public string Instruction = "", Referral = Hex(16), Day = "";
        public int Remaining = Limit, Created;
        public bool Prompted;
        public readonly HashSet<string> ActiveDays = new HashSet<string>();
    }

    readonly HttpListener listener = new HttpListener();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly object gate = new object();
    readonly Dictionary<string, Account> codes = new Dictionary<string, Account>();
    readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();

    static void Main(string[] args)
    {
        using (new MioServer(int.Parse(args[0])))
        {
            Console.WriteLine("Mio service stand-in on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    internal MioServer(int port)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() { listener.Close(); }

    static string Hex(int bytes)
    {
        var data = new byte[bytes];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch { return; }
            try { Answer(context); } catch { context.Response.Abort(); }
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        int status = 200;
        string type = "application/json", body;
        if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/pair")
        {
            // Each sign-in stands for a new account and issues a fresh one-time code for it.
            string code = Hex(32);
            lock (gate) codes[code] = new Account();
            type = "text/html; charset=utf-8";
            body = "<!doctype html><title>Connect Mio</title><p>Your one-time connection code:</p><p><code>" + code +
                "</code></p><p><a href=\"mio://connect?code=" + code + "\">Open Mio</a></p>";
        }
        else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/desktop")
        {
            Dictionary<string, object> input;
            using (var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8))
                input = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
            string header = request.Headers["Authorization"] ?? "";
            string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : "";
            object result;
            lock (gate) result = Act(input, token, ref status);
            body = json.Serialize(result);
        }
        else { status = 404; body = json.Serialize(new { error = "Not found." }); }
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    static string Text(Dictionary<string, object> input, string key)
    {
        return input.ContainsKey(key) ? Convert.ToString(input[key]) ?? "" : "";
    }

    object Act(Dictionary<string, object> input, string token, ref int status)
    {
        string action = Text(input, "action");
        Account account;
        if (action == "exchange")
        {
            string code = Text(input, "code");
            // A code is spent by its first exchange.
            if (!codes.TryGetValue(code, out account)) { status = 400; return new { error = "This code has expired or was already used. Sign in again for a new one." }; }
            codes.Remove(code);
            string issued = Hex(32);
            tokens[issued] = account;
            return new { token = issued };
        }
        if (!tokens.TryGetValue(token, out account)) { status = 401; return new { error = "This computer is no longer connected." }; }
        DateTime now = DateTime.UtcNow;
        string today = now.ToString("yyyy-MM-dd");
        // The allowance refreshes at each UTC midnight.
        if (account.Day != today) { account.Day = today; account.Remaining = Limit; }
        switch (action)
        {
            case "status":
                long resets = new DateTimeOffset(now.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeSeconds();
                return new { plan = "free", remaining = account.Remaining, limit = Limit, resetsAt = resets, rewritesCreated = account.Created, activeDays = account.ActiveDays.Count };
            case "instruction":
                return new { instruction = account.Instruction };
            case "save_instruction":
                string instruction = Text(input, "instruction").Trim();
                if (instruction.Length < 1 || instruction.Length > 1000) { status = 400; return new { error = "Write an instruction of 1 to 1,000 characters." }; }
                account.Instruction = instruction;
                return new { saved = true, instruction };
            case "rewrite":
                if (account.Remaining <= 0) { status = 402; return new { code = "allowance_exhausted", error = "You’ve used today’s rewrites. More arrive at midnight UTC." }; }
                account.Remaining--; account.Created++; account.ActiveDays.Add(today);
                return new { privacyVersion = 1, output = Rewrite(Text(input, "text")), totalRemaining = account.Remaining, rewritesCreated = account.Created };
            case "invite_prompt":
                bool show = account.Created >= 5 && !account.Prompted;
                account.Prompted |= show;
                return new { show };
            case "invite":
                return new { shareUrl = "https://mio.quarenor.ai/?ref=" + account.Referral };
            case "invite_copied":
                return new { };
            case "disconnect":
                tokens.Remove(token);
                return new { };
        }
        status = 400;
        return new { error = "Unknown action." };
    }

    /// <summary>
    /// Sentence case, a capital I and end punctuation, leaving every privacy label as it came.
    /// </summary>
    internal static string Rewrite(string text)
    {
        var output = new StringBuilder();
        bool sentenceStart = true;
        foreach (string part in Regex.Split(text.Trim(), @"(\[MIO_[a-f0-9]{32}_[0-9]{4}\])"))
        {
            if (part.StartsWith("[MIO_", StringComparison.Ordinal)) { output.Append(part); sentenceStart = false; continue; }
            string piece = Regex.Replace(part, @"\bi\b", "I");
            var letters = piece.ToCharArray();
            for (int i = 0; i < letters.Length; i++)
            {
                if (char.IsLetter(letters[i]) && sentenceStart) letters[i] = char.ToUpperInvariant(letters[i]);
                if (!char.IsWhiteSpace(letters[i])) sentenceStart = ".!?".IndexOf(letters[i]) >= 0;
            }
            output.Append(letters);
        }
        if (output.Length > 0 && ".!?".IndexOf(output[output.Length - 1]) < 0) output.Append('.');
        return output.ToString();
    }
}
