// A scratch working directory for one test, with the stand-ins of stubs/ on PATH and local servers
// that end with it. Windows paths such as C:\CyreDex\cyredex.ini are plain file names in it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

class Here : IDisposable
{
    public static readonly string Stubs = FindStubs();
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "cyredex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    readonly string before = Environment.CurrentDirectory;
    readonly List<Process> servers = new List<Process>();

    static string FindStubs()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(d, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        return Path.Combine(d, "stubs");
    }

    public Here()
    {
        Directory.CreateDirectory(Dir);
        Environment.CurrentDirectory = Dir;
        // Mono finds PowerShell's path under this directory with slashes and starts it with backslashes.
        Directory.CreateDirectory("WindowsPowerShell/v1.0");
        foreach (string n in new[] { "WindowsPowerShell/v1.0/powershell.exe", @"'WindowsPowerShell\v1.0\powershell.exe'" })
            Process.Start("ln", "-s " + Path.Combine(Stubs, "bin", "powershell.exe") + " " + n).WaitForExit();
    }

    public string Write(string name, string text)
    {
        if (Path.GetDirectoryName(name) != "") Directory.CreateDirectory(Path.GetDirectoryName(name));
        File.WriteAllText(name, text);
        return Path.GetFullPath(name);
    }

    public string Read(string name) { return File.ReadAllText(name); }

    /// <summary>
    /// Serves a folder of this directory over HTTP, or with licence true runs the licence stand-in
    /// logging to licserver.log; returns its address once it answers.
    /// </summary>
    public string Serve(string folder, bool licence = false)
    {
        int port = FreePort();
        if (!licence) Directory.CreateDirectory(folder);
        servers.Add(Process.Start(new ProcessStartInfo("python3", licence
            ? Path.Combine(Stubs, "licserver.py") + " " + port + " licserver.log"
            : "-m http.server --bind 127.0.0.1 " + port + " --directory " + folder) { UseShellExecute = false, RedirectStandardError = true }));
        for (int i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", port).Close(); break; } catch { Thread.Sleep(100); }
        }
        return "http://127.0.0.1:" + port + "/";
    }

    // A port on 127.0.0.1 that nothing listens on.
    public static int FreePort()
    {
        TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }

    public void Dispose()
    {
        foreach (Process p in servers) try { p.Kill(); } catch { }
        Environment.CurrentDirectory = before;
        // rm does not follow the links to stubs/.
        Process.Start("rm", "-rf " + Dir).WaitForExit();
    }
}
