/*
 * Drives a SocketService subclass through its OnStart and OnStop hooks. Each test configures it
 * with a GB2312 ini file at a fixed path and checks results by polling a GB2312 log file. A test
 * takes a free loopback port, writes it into the ini and connects TcpClients. It then waits for
 * the expected log text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class SocketServiceTests
{
    class Service : SocketService.SocketService
    {
        public void Start() { OnStart(null); }
        public new void Stop() { OnStop(); }
    }

    const String Ini = @"C:\SocketService.ini", Log = @"C:\SocketService.log";
    static readonly Encoding Gb = Encoding.GetEncoding("GB2312");
    readonly int port = FreePort();

    /// <summary>
    /// Binding port 0 lets the OS choose a port. The listener is stopped so the service can bind
    /// it, which means the port is only known free at that moment.
    /// </summary>
    static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Service Start(String ini)
    {
        // Deleting the old log keeps WaitLog from matching text from an earlier run. A null ini
        // leaves no file at all.
        File.Delete(Log);
        File.Delete(Ini);
        if (ini != null) File.WriteAllText(Ini, ini, Gb);
        Service service = new Service();
        service.Start();
        return service;
    }

    //有界轮询日志，直到出现text，返回日志内容
    static String WaitLog(String text)
    {
        String log = "";
        // Polls up to 100 times, 50 ms apart, which is about 5 seconds. ReadWrite sharing allows
        // reading while the service writes. A missing or locked file just retries.
        for (int i = 0; i < 100 && !log.Contains(text); i++, Thread.Sleep(50))
            try { using (StreamReader reader = new StreamReader(File.Open(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Gb)) log = reader.ReadToEnd(); }
            catch (IOException) { }
        Assert.Contains(text, log);
        return log;
    }

    static void Send(TcpClient client, String lines)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(lines);
        client.GetStream().Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public void StartListensOnIniPort()
    {
        Service service = Start("端口号：" + port);
        new TcpClient("127.0.0.1", port).Close();
        WaitLog("服务已启动");
        service.Stop();
    }

    [Fact]
    public void MessagesAreLoggedInOrder()
    {
        Service service = Start("端口号：" + port);
        // One line ends in CRLF and one in LF. Disposing the client closes the connection
        // normally.
        using (TcpClient client = new TcpClient("127.0.0.1", port)) Send(client, "第一行\r\nsecond\n");
        Assert.Matches("   第一行\n[^\n]*   second\n", WaitLog("second"));
        service.Stop();
    }

    [Fact]
    public void ResetConnectionIsLoggedAndServiceGoesOn()
    {
        Service service = Start("端口号：" + port);
        TcpClient client = new TcpClient("127.0.0.1", port);
        Send(client, "before\n");
        WaitLog("before");
        // Linger on with a zero timeout makes Close send a reset instead of a normal close, so the
        // server's read fails. The next client then shows the service still accepts connections.
        client.Client.LingerState = new LingerOption(true, 0);
        client.Client.Close();
        WaitLog("Connection reset");
        using (client = new TcpClient("127.0.0.1", port)) Send(client, "after\n");
        WaitLog("after");
        service.Stop();
    }

    [Fact]
    public void StopFreesPortAndLogs()
    {
        Service service = Start("端口号：" + port);
        service.Stop();
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        WaitLog("服务已停止");
    }

    [Fact]
    public void BadIniLogsErrorAndStops()
    {
        // Each pair holds the ini content and the expected log text. The null entry means no ini
        // file.
        foreach (String[] iniAndError in new[] {
            new[] { "端口：" + port, "无端口号属性" },
            new[] { "端口号：" + port + "：1", "属性过多" },
            new[] { null, "启动时有错误" } })
        {
            Assert.ThrowsAny<Exception>(() => Start(iniAndError[0]));
            Assert.Contains("服务已停止", WaitLog(iniAndError[1]));
        }
    }
}
