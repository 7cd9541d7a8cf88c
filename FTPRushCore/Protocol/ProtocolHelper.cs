using FTPRushCore.Models;

namespace FTPRushCore.Protocol
{
    /// <summary>The protocols the server form offers, by their picker descriptions.</summary>
    public static class ProtocolHelper
    {
        private const string FTP = "FTP", SFTP = "SFTP", WebDAV = "HTTP/HTTPS (WebDAV)";

        public static List<string> GetDescriptions() => new() { FTP, SFTP, WebDAV };

        /// <summary>HTTP and HTTPS share one entry; Server.UseHTTPS picks the scheme. Null when not offered.</summary>
        public static string GetProtocolDescription(ServerProtocol protocol) => protocol switch
        {
            ServerProtocol.FTP => FTP,
            ServerProtocol.SFTP => SFTP,
            ServerProtocol.HTTP or ServerProtocol.HTTPS => WebDAV,
            _ => null,
        };

        public static ServerProtocol GetProtocolFromDescription(string desc) => desc switch
        {
            FTP => ServerProtocol.FTP,
            SFTP => ServerProtocol.SFTP,
            WebDAV => ServerProtocol.HTTPS,
            _ => ServerProtocol.NONE,
        };

        public static bool HasHostPortUserPass(ServerProtocol protocol) =>
            protocol is ServerProtocol.FTP or ServerProtocol.SFTP or ServerProtocol.HTTP or ServerProtocol.HTTPS;

        /// <summary>VFolder uses only the user and password fields (as key and value).</summary>
        public static bool OnlyHasUserPass(ServerProtocol protocol) => protocol == ServerProtocol.VFolder;

        /// <summary>No offered protocol signs in through a browser.</summary>
        public static bool IsOAuthProtocol(ServerProtocol protocol) => false;
    }
}
