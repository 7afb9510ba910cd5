// Stand-in for the call-home server, which can't be had here. It answers the requests of
// src/Transmit/CallHome.cs as that code reads them: registration, signed answers, sync with
// the log upload, message, version and key checks, and the connection test. It is not the
// real server. Usage: CallHomeStub <port> <data folder> [settings file]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

static class Program
{
    // The keys of the settings file that a client takes as its config (CallHome.ParseConfigResponse).
    static readonly string[] ConfigKeys = { "synctimethreshold", "versiontimethreshold", "messagetimethreshold", "systemtimethreshold", "keytimethreshold", "debugenabled", "ftflag", "filesizethreshold", "ftlist", "ftwhitelist", "logseq", "callhomeurl", "mute" };

    static readonly object gate = new object();
    static readonly Dictionary<string, string> clients = new Dictionary<string, string>();
    static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
    static readonly Dictionary<string, HashSet<int>> messagesSent = new Dictionary<string, HashSet<int>>();
    static List<KeyValuePair<string, string>> settings;
    static string dataDir;
    static string baseUrl;
    static RSA serverKey;

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        dataDir = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(dataDir);
        baseUrl = "http://127.0.0.1:" + port;
        string settingsFile = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "callhome.txt");
        settings = File.ReadAllLines(settingsFile)
            .Where(line => !line.StartsWith("#") && line.IndexOf(':') > 0)
            .Select(line => new KeyValuePair<string, string>(line.Substring(0, line.IndexOf(':')).Trim().ToLower(), line.Substring(line.IndexOf(':') + 1).Trim().Replace("{base}", baseUrl)))
            .ToList();

        serverKey = RSA.Create();
        string keyFile = Path.Combine(dataDir, "serverkey.txt");
        if (File.Exists(keyFile))
        {
            serverKey.ImportRSAPrivateKey(Convert.FromBase64String(File.ReadAllText(keyFile)), out _);
        }
        else
        {
            serverKey.KeySize = 1024;
            File.WriteAllText(keyFile, Convert.ToBase64String(serverKey.ExportRSAPrivateKey()));
        }
        string clientsFile = Path.Combine(dataDir, "clients.txt");
        if (File.Exists(clientsFile))
        {
            foreach (string line in File.ReadAllLines(clientsFile))
            {
                clients[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1);
            }
        }

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        Console.WriteLine("Call-home stand-in listening on " + baseUrl + ", data in " + dataDir);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    static void Handle(HttpListenerContext context)
    {
        try
        {
            string path = context.Request.Url.AbsolutePath;
            if (path.EndsWith("/test"))
                Reply(context, 200, "OK");
            else if (path.EndsWith("/req1"))
                Request(context);
            else if (path.EndsWith("/upload"))
                Upload(context);
            else if (path.EndsWith("/reachout"))
                Reply(context, 200, "<html><body><h1>Hello from the call-home stand-in</h1><p>A reach-out page.</p></body></html>", "text/html");
            else
                Reply(context, 404, "not found");
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            try { Reply(context, 500, "server error"); } catch { }
        }
    }

    static void Request(HttpListenerContext context)
    {
        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (string pair in body.Split('&').Where(p => p.Length > 0))
        {
            int i = pair.IndexOf('=');
            form[pair.Substring(0, i)] = Uri.UnescapeDataString(pair.Substring(i + 1));
        }
        string rtype = Field(form, "rtype");
        string reqdata = Field(form, "reqdata");

        if (rtype == "newreg")
        {
            string newId = Guid.NewGuid().ToString("N");
            lock (gate)
            {
                clients[newId] = Field(form, "pubkey");
                File.AppendAllText(Path.Combine(dataDir, "clients.txt"), newId + ":" + clients[newId] + "\n");
            }
            Record(newId, rtype, reqdata);
            string modulus = Convert.ToBase64String(serverKey.ExportParameters(false).Modulus);
            Signed(context, "clientid:" + newId + "\nserverkey:" + modulus + "\n" + ConfigLines());
            return;
        }

        string clientId = Field(form, "clientid");
        string clientKey;
        lock (gate)
        {
            clients.TryGetValue(clientId, out clientKey);
        }
        // What the client's mcode signs and its pencode hashes (CallHome.GenerateMCode).
        string text = rtype + Field(form, "productid") + clientId + Field(form, "timestamp") + Field(form, "fingerprint") + Field(form, "sdkversion") + reqdata;
        if (clientKey == null || !VerifyClient(clientKey, Encoding.UTF8.GetBytes(text), Field(form, "mcode")) || !PenCodeFits(Field(form, "pencode"), text))
        {
            Reply(context, 407, "unknown client or bad signature");
            return;
        }
        Record(clientId, rtype, reqdata);

        switch (rtype)
        {
            case "sync":
                // uploadlog: 1 answers the upload URL, 0 or none "null", another value (NOLOG, PURGELOG) as it is.
                string uploadLog = Setting("uploadlog") ?? "0";
                StringBuilder answer = new StringBuilder(uploadLog == "1" ? baseUrl + "/upload" : uploadLog == "0" ? "null" : uploadLog);
                answer.Append("\n\n****CONFIG\n" + ConfigLines());
                if (Setting("reachout") != null && reqdata.Contains("SendReachOut:1"))
                {
                    answer.Append("\n\n****REACHOUT\n" + Setting("reachout"));
                }
                string session = Guid.NewGuid().ToString("N");
                lock (gate)
                {
                    sessions[session] = clientId;
                }
                context.Response.AppendCookie(new Cookie("session", session, "/"));
                Signed(context, answer.ToString());
                break;

            case "msgcheck":
                Signed(context, NextMessage(clientId, Convert.ToInt32(reqdata)));
                break;

            case "vercheck":
                string version = reqdata.Split('\n').Where(l => l.StartsWith("PRODVERSION:")).Select(l => l.Substring(12)).FirstOrDefault();
                Version current, newest;
                if (Version.TryParse(version, out current) && Version.TryParse(Setting("newestversion"), out newest) && newest > current)
                    Signed(context, "0\n" + Setting("newestversion") + "\n" + Setting("newestfriendly") + "\n" + Setting("downloadurl") + "\n" + Setting("changelogurl"));
                else
                    Signed(context, "1");
                break;

            case "keycheck":
            case "keychange":
                string key = Encoding.UTF8.GetString(Decrypt(reqdata));
                Record(clientId, rtype + " key", key);
                // A licence server stand-in refuses every key: not whitelisted, expired, not
                // blacklisted, not activated.
                Signed(context, "0\n1\n0\n0");
                break;

            default:
                Signed(context, "OK");
                break;
        }
    }

    // The log upload (CallHome.DoSecondRequest): multipart fields auth and logdata, sent with the
    // cookie of the sync that asked for it.
    static void Upload(HttpListenerContext context)
    {
        Cookie cookie = context.Request.Cookies["session"];
        string clientId = null;
        lock (gate)
        {
            if (cookie != null)
                sessions.TryGetValue(cookie.Value, out clientId);
        }
        if (clientId == null)
        {
            Reply(context, 407, "no session");
            return;
        }
        MemoryStream buffer = new MemoryStream();
        context.Request.InputStream.CopyTo(buffer);
        byte[] body = buffer.ToArray();
        string boundary = context.Request.ContentType.Substring(context.Request.ContentType.IndexOf("boundary=") + 9);
        Dictionary<string, byte[]> parts = MultiPart(body, Encoding.ASCII.GetBytes("--" + boundary));
        byte[] logData = parts["logdata"];
        string clientKey;
        lock (gate)
        {
            clientKey = clients[clientId];
        }
        if (!VerifyClient(clientKey, logData, Encoding.ASCII.GetString(parts["auth"])))
        {
            Reply(context, 407, "bad signature");
            return;
        }
        string log = new StreamReader(new GZipStream(new MemoryStream(logData), CompressionMode.Decompress), Encoding.UTF8).ReadToEnd();
        lock (gate)
        {
            File.AppendAllText(Path.Combine(dataDir, "uploads.log"), "==== " + DateTime.UtcNow.ToString("s") + " client " + clientId + "\n" + log + "\n");
        }
        Reply(context, 200, "accepted");
    }

    static Dictionary<string, byte[]> MultiPart(byte[] body, byte[] boundary)
    {
        Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
        int start = IndexOf(body, boundary, 0);
        while (start >= 0)
        {
            int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            int next = IndexOf(body, boundary, start + boundary.Length);
            if (headerEnd < 0 || next < 0)
                break;
            string headers = Encoding.ASCII.GetString(body, start, headerEnd - start);
            int nameAt = headers.IndexOf("name=\"") + 6;
            string name = headers.Substring(nameAt, headers.IndexOf('"', nameAt) - nameAt);
            // The content ends with the CRLF before the next boundary.
            parts[name] = body.Skip(headerEnd + 4).Take(next - 2 - headerEnd - 4).ToArray();
            start = next;
        }
        return parts;
    }

    static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (int i = from; i <= data.Length - pattern.Length; i++)
        {
            int j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j])
                j++;
            if (j == pattern.Length)
                return i;
        }
        return -1;
    }

    // The next message of the asked type (0 takes any) not yet given to this client, after the
    // count of those left.
    static string NextMessage(string clientId, int type)
    {
        List<string> messages = settings.Where(s => s.Key == "message").Select(s => s.Value).ToList();
        lock (gate)
        {
            if (!messagesSent.ContainsKey(clientId))
                messagesSent[clientId] = new HashSet<int>();
            List<int> left = Enumerable.Range(0, messages.Count)
                .Where(i => !messagesSent[clientId].Contains(i) && (type == 0 || messages[i].StartsWith(type + ":")))
                .ToList();
            if (left.Count == 0)
                return "0\n";
            messagesSent[clientId].Add(left[0]);
            return left.Count + "\n" + messages[left[0]];
        }
    }

    static string ConfigLines()
    {
        return string.Join("\n", settings.Where(s => ConfigKeys.Contains(s.Key)).Select(s => s.Key + ":" + s.Value));
    }

    static string Setting(string key)
    {
        return settings.Where(s => s.Key == key).Select(s => s.Value).FirstOrDefault();
    }

    static string Field(Dictionary<string, string> form, string name)
    {
        string value;
        return form.TryGetValue(name, out value) ? value : "";
    }

    // The client's key is the base64 of its modulus (signed big-endian); its exponent is 65537.
    static bool VerifyClient(string modulus, byte[] data, string signature)
    {
        try
        {
            using (RSA client = RSA.Create())
            {
                byte[] bytes = Convert.FromBase64String(modulus);
                client.ImportParameters(new RSAParameters { Modulus = bytes.SkipWhile(b => b == 0).ToArray(), Exponent = new byte[] { 1, 0, 1 } });
                return client.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // The pencode is the client's BuildKey and the SHA-256 of the signed text, encrypted with
    // this server's key.
    static bool PenCodeFits(string pencode, string text)
    {
        try
        {
            byte[] plain = Decrypt(pencode);
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return plain.Length >= hash.Length && plain.Skip(plain.Length - hash.Length).SequenceEqual(hash);
        }
        catch (Exception e) when (e is FormatException || e is CryptographicException)
        {
            return false;
        }
    }

    // The client encrypts its text in pieces of up to 100 bytes (Common.EncryptString) and joins
    // the base64 of the 128-byte blocks, 172 characters each.
    static byte[] Decrypt(string blocks)
    {
        return Enumerable.Range(0, blocks.Length / 172)
            .SelectMany(i => serverKey.Decrypt(Convert.FromBase64String(blocks.Substring(i * 172, 172)), RSAEncryptionPadding.Pkcs1))
            .ToArray();
    }

    static void Record(string clientId, string rtype, string reqdata)
    {
        lock (gate)
        {
            File.AppendAllText(Path.Combine(dataDir, "requests.log"), "==== " + DateTime.UtcNow.ToString("s") + " client " + clientId + " " + rtype + "\n" + reqdata + "\n");
        }
        Console.WriteLine(rtype + " from " + clientId);
    }

    // Every answer after registration ends with a line holding this server's SHA256withRSA
    // signature of all before it (CallHome.VerifyMac).
    static void Signed(HttpListenerContext context, string message)
    {
        byte[] signature = serverKey.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Reply(context, 200, message + "\n" + Convert.ToBase64String(signature));
    }

    static void Reply(HttpListenerContext context, int status, string text, string contentType = "text/plain")
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType + "; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
