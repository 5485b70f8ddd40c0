// Stand-in for the game's update server (the launcher's update sources). Two commands:
//   build <gameDir> <version> <root> [signer.pfx]  lays out <root>/windows/ from a folder of game
//       files (paths as installed, e.g. GameData/Client.exe): version.txt, game_manifest.txt
//       ("version=<v>", then "<sha256> <size> <path>" per file), game_manifest.sig (RSA PKCS#1 v1.5
//       SHA-256 over the manifest's exact bytes, signed with the stand-in signer of stubs/keys) and
//       files/<sha256> per file.
//   serve <root>  serves <root> over HTTP on 127.0.0.1:8080 (the port the launcher fixes) until
//       stopped, printing one line per request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public sealed class UpdateServer : IDisposable
{
    public const string Prefix = "http://127.0.0.1:8080/";
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _root;
    private readonly TextWriter _log;

    public UpdateServer(string root, TextWriter log)
    {
        _root = Path.GetFullPath(root);
        _log = log;
        _listener.Prefixes.Add(Prefix);
        _listener.Start();
        Task.Run(Serve);
    }

    public static int Main(string[] args)
    {
        if (args.Length >= 4 && args[0] == "build")
        {
            Build(args[1], args[2], args[3], args.Length > 4 ? args[4] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-signer.pfx"));
            Console.WriteLine("built " + Path.Combine(args[3], "windows") + " for version " + args[2]);
            return 0;
        }
        if (args.Length == 2 && args[0] == "serve")
        {
            using var server = new UpdateServer(args[1], Console.Out);
            Console.WriteLine("serving " + server._root + " on " + Prefix);
            Thread.Sleep(Timeout.Infinite);
        }
        Console.Error.WriteLine("usage: UpdateServer build <gameDir> <version> <root> [signer.pfx] | serve <root>");
        return 2;
    }

    public static void Build(string gameDir, string version, string root, string signerPfx)
    {
        string windows = Path.Combine(root, "windows");
        string files = Path.Combine(windows, "files");
        Directory.CreateDirectory(files);
        string baseFull = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var manifest = new StringBuilder("version=" + version + "\n");
        foreach (var path in Directory.GetFiles(baseFull, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            byte[] data = File.ReadAllBytes(path);
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            File.WriteAllBytes(Path.Combine(files, hash), data);
            manifest.Append(hash + " " + data.Length + " " + path.Substring(baseFull.Length).Replace('\\', '/') + "\n");
        }
        byte[] text = Encoding.UTF8.GetBytes(manifest.ToString());
        File.WriteAllBytes(Path.Combine(windows, "game_manifest.txt"), text);
        File.WriteAllBytes(Path.Combine(windows, "game_manifest.sig"), Sign(text, signerPfx));
        File.WriteAllText(Path.Combine(windows, "version.txt"), version);
    }

    public static byte[] Sign(byte[] data, string signerPfx)
    {
        using var signer = new X509Certificate2(signerPfx, "", X509KeyStorageFlags.Exportable);
        using var key = signer.GetRSAPrivateKey();
        return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
        string path = Path.GetFullPath(Path.Combine(_root, relative));
        try
        {
            if (path.StartsWith(_root + Path.DirectorySeparatorChar) && File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
            }
            else response.StatusCode = 404;
            lock (_log) _log.WriteLine("GET /" + relative + " " + response.StatusCode);
            response.Close();
        }
        catch (Exception e) { lock (_log) _log.WriteLine("GET /" + relative + " failed: " + e.Message); }
    }

    public void Dispose() => _listener.Close();
}
