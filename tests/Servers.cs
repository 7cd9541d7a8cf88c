using System.Diagnostics;
using System.Net.Sockets;
using FTPRushCore.Models;

namespace FTPRushMaui.Tests;

/// <summary>
/// Real servers on 127.0.0.1, started on first use and stopped when the test process ends:
/// vsftpd (one per encryption mode, sharing one root; anonymous and the local user User, made
/// with useradd and removed at the end; User owns the root, and the process umask is 0 so User
/// may write wherever the tests made folders), rclone serve sftp and rclone serve webdav
/// (http and https sharing one root). Each call returns a fresh Server entry (LoginType Normal)
/// and the server's root folder on disk; for FTP the user's home is that folder itself, for
/// SFTP/WebDAV (and anonymous FTP) it is "/".
/// </summary>
internal static class Servers
{
    // One user per test process: helpers' runs at the same time would delete each other's.
    public static readonly string User = "rush" + Environment.ProcessId;
    public const string Pass = "rush-pass";
    private static readonly string Base = Path.Combine(Path.GetTempPath(), "rush-servers-" + Environment.ProcessId);
    private static readonly Dictionary<string, int> Ports = new();
    private static readonly string Alive = $"kill -0 {Environment.ProcessId} 2>/dev/null";

    // The test host may be killed without running exit handlers, so shells watch it instead.
    static Servers()
    {
        umask(0);
        Directory.CreateDirectory(Base);
        Process.Start("/bin/sh", ["-c", $"while {Alive}; do sleep 1; done; sleep 2; userdel -f {User} 2>/dev/null; rm -rf {Base}"]);
    }

    public static (Server Server, string Root) Ftp(FTPEnryptMode mode = FTPEnryptMode.None)
    {
        string root = Folder("ftp");
        int port = Start("ftp" + mode, p =>
        {
            if (!Ports.Keys.Any(k => k.StartsWith("ftp")))
                Shell($"userdel -f {User} 2>/dev/null; useradd -M -d {root} -s /bin/bash {User}; echo {User}:{Pass} | chpasswd; chown {User} {root}; chmod 755 {root}");
            Cert("");
            string conf = Path.Combine(Base, $"vsftpd-{mode}.conf");
            File.WriteAllText(conf, $"""
                listen=YES
                listen_ipv6=NO
                listen_address=127.0.0.1
                listen_port={p}
                background=NO
                seccomp_sandbox=NO
                isolate=NO
                isolate_network=NO
                anonymous_enable=YES
                anon_root={root}
                no_anon_password=YES
                local_enable=YES
                local_root={root}
                write_enable=YES
                local_umask=000
                pasv_promiscuous=YES
                port_promiscuous=YES
                ssl_enable={(mode == FTPEnryptMode.None ? "NO" : "YES")}
                implicit_ssl={(mode == FTPEnryptMode.OnlyData ? "YES" : "NO")}
                rsa_cert_file={Base}/cert.pem
                rsa_private_key_file={Base}/key.pem
                allow_anon_ssl=YES
                force_local_data_ssl=NO
                force_local_logins_ssl=NO
                require_ssl_reuse=NO
                ssl_ciphers=HIGH
                delay_failed_login=0

                """);
            return $"vsftpd {conf}";
        });
        return (Site(ServerProtocol.FTP, port, mode: mode), root);
    }

    public static (Server Server, string Root) Sftp()
    {
        string root = Folder("sftp");
        int port = Start("sftp", p => Cert($"rclone serve sftp {root} --addr 127.0.0.1:{p} --key {Base}/key.pem {Rclone}"));
        return (Site(ServerProtocol.SFTP, port), root);
    }

    public static (Server Server, string Root) WebDav(bool https = false)
    {
        string root = Folder("dav");
        int port = Start("dav" + https, p => $"rclone serve webdav {root} --addr 127.0.0.1:{p} {Rclone}" +
            (https ? Cert($" --cert {Base}/cert.pem --key {Base}/key.pem") : ""));
        return (Site(ServerProtocol.HTTPS, port, https), root);
    }

    private static string Rclone => $"--user {User} --pass {Pass} --dir-cache-time 0s --config {Base}/rclone.conf";

    private static Server Site(ServerProtocol protocol, int port, bool https = false, FTPEnryptMode mode = FTPEnryptMode.None)
    {
        return new Server
        {
            Name = $"{protocol}-{mode}-{https}", Host = "127.0.0.1", Port = port, Protocol = protocol,
            FTPEnryptMode = mode, UseHTTPS = https, LoginType = LoginType.Normal, Username = User, Password = Pass,
        };
    }

    private static string Folder(string name)
    {
        string dir = Path.Combine(Base, name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Makes Base/cert.pem and Base/key.pem (self-signed, 127.0.0.1) once, under the lock; returns text.
    private static string Cert(string text)
    {
        if (!File.Exists(Base + "/cert.pem"))
            Shell($"openssl req -x509 -newkey rsa:2048 -nodes -keyout {Base}/key.pem -out {Base}/cert.pem -days 2 -subj /CN=127.0.0.1 2>/dev/null");
        return text;
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int umask(int mask);

    private static int Start(string name, Func<int, string> command)
    {
        lock (Ports)
        {
            if (Ports.TryGetValue(name, out int port)) return port;
            var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Process.Start("/bin/sh", ["-c", $"{command(port)} >{Base}/{name}.log 2>&1 & c=$!; while {Alive} && kill -0 $c 2>/dev/null; do sleep 1; done; kill $c 2>/dev/null"]);
            for (var until = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
            {
                try
                {
                    using var c = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException) when (DateTime.Now < until)
                {
                }
            }
            Ports[name] = port;
            return port;
        }
    }

    private static void Shell(string command)
    {
        using var p = Process.Start("/bin/sh", ["-c", command]);
        p.WaitForExit();
    }
}
