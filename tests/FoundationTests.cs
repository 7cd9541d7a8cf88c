using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using Xunit;

namespace FTPRushMaui.Tests;

[Collection("core-static")]
public class FoundationTests : IDisposable
{
    private readonly IFileHelper _oldHelper = Rush.FileHelper;
    private readonly TestFiles _helper = new();

    public FoundationTests() => Rush.FileHelper = _helper;

    public void Dispose()
    {
        Rush.FileHelper = _oldHelper;
        Options.Setting = new Setting();
        Options.LoadLang("English");
        if (Directory.Exists(_helper.Root)) Directory.Delete(_helper.Root, true);
    }

    [Theory]
    [InlineData("ftp://user:p%40ss@example.org:2121/pub", ServerProtocol.FTP, FTPEnryptMode.None, false, "example.org", 2121, "user", "p@ss")]
    [InlineData("ftps://example.org", ServerProtocol.FTP, FTPEnryptMode.OnlyData, false, "example.org", -1, null, null)]
    [InlineData("ftpes://u@example.org:21", ServerProtocol.FTP, FTPEnryptMode.All, false, "example.org", 21, "u", null)]
    [InlineData("SFTP://u:p@10.0.0.1", ServerProtocol.SFTP, FTPEnryptMode.None, false, "10.0.0.1", -1, "u", "p")]
    [InlineData("http://example.org:8080/dav/", ServerProtocol.HTTPS, FTPEnryptMode.None, false, "example.org", 8080, null, null)]
    [InlineData("https://u:p@example.org", ServerProtocol.HTTPS, FTPEnryptMode.None, true, "example.org", -1, "u", "p")]
    [InlineData(" example.org ", ServerProtocol.NONE, FTPEnryptMode.None, false, "example.org", -1, null, null)]
    public void ParseServer_SplitsUrl(string text, ServerProtocol protocol, FTPEnryptMode mode, bool https, string host, int port, string user, string pass)
    {
        var s = Rush.ParseServer(text);
        Assert.Equal((protocol, mode, https, host, port, user, pass), (s.Protocol, s.FTPEnryptMode, s.UseHTTPS, s.Host, s.Port, s.Username, s.Password));
    }

    [Fact]
    public void LangFiles_TranslateEveryKey()
    {
        foreach (var file in new[] { "en", "zh-CN" })
        {
            var texts = Options.ReadLang(file);
            Assert.All(Enum.GetNames<L>(), k => Assert.False(string.IsNullOrEmpty(texts.GetValueOrDefault(k)), file + ": " + k));
        }
    }

    [Fact]
    public void IsSameServer_ComparesProtocolHostPortUser()
    {
        var a = new Server { Protocol = ServerProtocol.FTP, Host = "Example.org", Port = 21, Username = "u", Password = "x" };
        var b = a.Clone();
        b.Host = "example.ORG";
        b.Password = "y";
        Assert.True(a.IsSameServer(b));
        b.Port = 22;
        Assert.False(a.IsSameServer(b));
        Assert.False(a.IsSameServer(null));
        Assert.True(Server.Local.IsSameServer(Server.Local));
    }
}
