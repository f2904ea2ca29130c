// Stand-in for the Lorralio AI panel (not in this project): a window that answers setup's and the uninstaller's running check.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

internal static class Panel
{
    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop(); return port;
    }

    static void Answer(HttpListener listener)
    {
        while (listener.IsListening) {
            try {
                HttpListenerContext context = listener.GetContext();
                context.Response.AddHeader("X-AG-Panel-Version", "0.7.1");
                context.Response.Close();
            } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
        }
    }

    [STAThread]
    static int Main()
    {
        string url = "http://127.0.0.1:" + FreePort() + "/";
        string data = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)), "private-data");
        using (HttpListener listener = new HttpListener()) {
            listener.Prefixes.Add(url);
            listener.Start();
            new System.Threading.Thread(() => Answer(listener)) { IsBackground = true }.Start();
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "instance.json"), "{\"url\":\"" + url + "\"}");
            Application.Run(new Form { Text = "Lorralio AI" });
            listener.Stop();
        }
        return 0;
    }
}
