// Stand-in for the NeuroCreator lyrics service (not the real service), written from the client in src/NeuroCreator.cs: it takes the posted mp3 and answers enhanced LRC built from the uploaded file's name, one timed syllable (one second) per word.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

public sealed partial class CollectionServer
{
    private static void CreateLyrics(HttpListenerRequest request, HttpListenerResponse response)
    {
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.Latin1)) body = reader.ReadToEnd();
        // Заголовок части "file" многочастной формы: Content-Disposition с именем файла
        string disposition = body.Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase) && l.Contains("filename"));
        if (disposition == null)
        {
            Json(response, 400, new { error = "No file posted" });
            return;
        }
        var header = ContentDispositionHeaderValue.Parse(disposition.Substring(disposition.IndexOf(':') + 1).Trim());
        string name = header.FileNameStar ?? header.FileName.Trim('"');
        string[] words = Path.GetFileNameWithoutExtension(name).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        static string Time(int seconds) => $"<{seconds / 60:00}:{seconds % 60:00}.00>";
        var lrc = new StringBuilder("[00:00.00]");
        for (int i = 0; i < words.Length; i++)
            lrc.Append(Time(i) + words[i] + (i < words.Length - 1 ? " " : ""));
        lrc.Append(Time(words.Length) + "\n");
        Console.WriteLine($"NeuroCreator: {name}, {words.Length} words");

        byte[] data = Encoding.UTF8.GetBytes(lrc.ToString());
        response.ContentType = "text/plain; charset=utf-8";
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length);
    }
}
