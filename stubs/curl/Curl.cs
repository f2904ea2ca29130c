// Stand-in for Windows' curl.exe and the download servers: serves files from the folder named by DOWNLOAD_MIRROR.
using System;
using System.IO;

internal static class Curl
{
    static int Main(string[] args)
    {
        string output = null, range = null, url = args[args.Length - 1];
        for (int i = 0; i < args.Length - 1; i++) {
            if (args[i] == "--output") output = args[i + 1];
            if (args[i] == "--range") range = args[i + 1];
        }
        // Only the file name after the last slash picks the file, and host and path are ignored,
        // unlike curl, which fetches the URL from its server.
        string source = Path.Combine(Environment.GetEnvironmentVariable("DOWNLOAD_MIRROR") ?? "", url.Substring(url.LastIndexOf('/') + 1));
        if (!File.Exists(source)) { Console.Error.WriteLine("curl: (22) The requested URL returned error: 404"); return 22; }
        using (FileStream input = File.OpenRead(source))
        using (FileStream file = File.Create(output)) {
            long from = 0, to = input.Length - 1;
            if (range != null) { string[] bounds = range.Split('-'); from = long.Parse(bounds[0]); to = Math.Min(to, long.Parse(bounds[1])); }
            input.Position = from;
            byte[] buffer = new byte[81920];
            for (long left = to - from + 1; left > 0; ) {
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read == 0) break;
                file.Write(buffer, 0, read); left -= read;
            }
        }
        return 0;
    }
}
