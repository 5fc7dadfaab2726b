// Stand-in for the web collection server (not the real service), written from the client code: login form at the collection URL, the folder's files as the track list, file downloads, the statistics post; NeuroCreatorStandIn.cs adds the lyrics service's stand-in. Loopback only.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

public sealed partial class CollectionServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string root, folder, user, password;

    /// <summary>The collection's address: the login form is posted here.</summary>
    public string Url => root + "collection";
    public string StatisticsUrl => root + "statistics";
    public string NeuroCreatorUrl => root + "neurocreator";
    public string FileUrl(string name) => root + "files/" + Uri.EscapeDataString(name);

    private CollectionServer(int port, string folder, string user, string password)
    {
        // Loopback only. HttpListener needs a prefix that ends in '/', and every URL above is
        // built on it.
        root = $"http://127.0.0.1:{port}/";
        this.folder = Path.GetFullPath(folder);
        this.user = user;
        this.password = password;
        listener.Prefixes.Add(root);
        listener.Start();
        // Serving starts in the constructor, so Start returns a server that already answers.
        Task.Run(ServeAsync);
    }

    public static CollectionServer Start(int port, string folder, string user, string password) => new CollectionServer(port, folder, user, password);

    public static void Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: server <port> <folder> <user> <password>");
            Environment.Exit(2);
        }
        using (var server = Start(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], args[2], args[3]))
        {
            Console.WriteLine("Collection: " + server.Url);
            Console.WriteLine("Statistics: " + server.StatisticsUrl);
            Console.WriteLine("NeuroCreator: " + server.NeuroCreatorUrl);
            // Requests run on pool threads while this blocks for good, so the process ends only
            // when killed.
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // Dispose closes the listener, which makes the pending GetContextAsync throw; the
            // filter ends the loop only in that case.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            // Each request gets its own task, so a long download does not hold up the next accept.
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        string path = request.Url.AbsolutePath;
        try
        {
            if (request.HttpMethod == "POST" && path == "/collection") Login(request, response);
            else if (request.HttpMethod == "POST" && path == "/statistics")
            {
                using (var reader = new StreamReader(request.InputStream)) Console.WriteLine("Statistics: " + reader.ReadToEnd().Length + " characters");
                Json(response, 200, new { status = "ok" });
            }
            else if (request.HttpMethod == "POST" && path == "/neurocreator") CreateLyrics(request, response);
            else if (request.HttpMethod == "GET" && path.StartsWith("/files/")) SendFile(Uri.UnescapeDataString(path.Substring("/files/".Length)), response);
            else Json(response, 404, new { error = "Not found: " + path });
        }
        catch (Exception ex)
        {
            // Failures only reach the console, and the finally still closes the response.
            Console.Error.WriteLine($"{request.HttpMethod} {path}: {ex.Message}");
        }
        finally
        {
            response.Close();
        }
    }

    private void Login(HttpListenerRequest request, HttpListenerResponse response)
    {
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        var form = HttpUtility.ParseQueryString(body);
        // Both fields must match exactly (ordinal compare). device_id and device_info are only
        // logged.
        if (form["username"] != user || form["password"] != password)
        {
            Json(response, 401, new { error = "Wrong login or password" });
            return;
        }
        Console.WriteLine($"Login: {form["username"]}, device {form["device_id"]} ({form["device_info"]})");

        // Only top-level files are listed, sorted ordinally so the order never depends on culture.
        // "created" is the local last-write time.
        var tracks = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).Select(f => new
        {
            name = Path.GetFileName(f),
            path = FileUrl(Path.GetFileName(f)),
            created = File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        }).ToList();
        // respDate — срок доступа к коллекции (d.MM.yyyy, как его разбирает клиент)
        Json(response, 200, new { respName = Path.GetFileName(folder), respDate = DateTime.Today.AddYears(1).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), respList = tracks });
    }

    private void SendFile(string name, HttpListenerResponse response)
    {
        // GetFileName keeps only the last segment, so a name with folder parts still resolves
        // inside the served folder.
        string file = Path.Combine(folder, Path.GetFileName(name));
        if (!File.Exists(file))
        {
            Json(response, 404, new { error = "File not found: " + name });
            return;
        }
        using (var stream = File.OpenRead(file))
        {
            // HttpListener needs the length set before the body is written.
            response.ContentLength64 = stream.Length;
            stream.CopyTo(response.OutputStream);
        }
    }

    private static void Json(HttpListenerResponse response, int status, object value)
    {
        // With no naming policy, the anonymous property names become the JSON keys as written.
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(value);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length);
    }
}
