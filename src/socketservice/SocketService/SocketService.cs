/*
 * Runs a SocketLibrary.Server as a Windows service, configured and logged through files at fixed
 * paths on C:. OnStart reads the port from the config file, starts the server and then subscribes
 * the two handlers. OnStop stops the server. All writers append timestamped lines to the same log
 * file in GB2312. The single _server instance is created with the service object and shared by
 * start, stop and both handlers.
 */
using System;
using System.IO;
using System.Text;
using System.ServiceProcess;
using System.Net.Sockets;
using SocketLibrary;

namespace SocketService
{
    public class SocketService : System.ServiceProcess.ServiceBase
    {   
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.Container components = null;
        //实例化一个Server对象，以启动服务器监听
        SocketLibrary.Server _server = new SocketLibrary.Server();

        public SocketService()
        {
            // 该调用是 Windows.Forms 组件设计器所必需的。
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            // 
            // SocketService
            // 
            this.ServiceName = "SocketService";
        }

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // The designer container is never assigned here, so only the base class cleanup
            // normally runs.
            if(disposing && (components != null))
            {
                components.Dispose();
            }					
            base.Dispose(disposing);
        }
    
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;
        
            // The process hosts exactly one service, this class.
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new SocketService() };

            // Blocks while the service control manager drives OnStart and OnStop.
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                //从SocketService.INI文件读出端口属性
                StreamReader myStreamReader = new StreamReader(@"C:\SocketService.ini", Encoding.GetEncoding("GB2312"));
                String myreadstring;
                myreadstring=myStreamReader.ReadToEnd();
                myStreamReader.Close();
                // Splits on the full-width colon, not the ASCII one, so "端口号：8080" gives ["端口号",
                // "8080"].
                String[] st = myreadstring.Split('：');
                // Any other part count takes the else branch, including a file with no colon at
                // all (one part) as well as one with extra colons.
                if (st.Length==2)
                {
                    if(st[0]=="端口号")
                    {
                        // Convert.ToInt32 accepts trailing whitespace, so a newline after the port
                        // still parses. Non-numeric text throws FormatException, which the general
                        // catch below logs.
                        _server.StartServer(Convert.ToInt32(st[1]));
                        StreamWriter myStreamWriter = new StreamWriter(@"C:\SocketService.log", true, Encoding.GetEncoding("GB2312"));
                        myStreamWriter.Write(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToShortTimeString() + "   SocketService服务已启动" + "\n");
                        myStreamWriter.Close();
                        //添加事件处理函数
                        _server.MessageReceived += new SocketLibrary.Server.MessageEventHandler(_server_MessageReceived);
                        _server.Connected += new SocketLibrary.Server.ConnectionHandler(_server_Connected);
                    }
                    else
                    {
                        StreamWriter myStreamWriter = new StreamWriter(@"C:\SocketService.log", true, Encoding.GetEncoding("GB2312"));
                        myStreamWriter.Write(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToShortTimeString() + "   SocketService.ini文件中无端口号属性，格式应为\"端口号：[输入的端口号]\"" + "\n");
                        myStreamWriter.Close();
                        // OnStop stops the server and writes a "stopped" line. The throw then
                        // makes the service fail to start.
                        this.OnStop();
                        throw new InvalidDataException("SocketService.ini");
                    }
                }
                else 
                {
                    StreamWriter myStreamWriter = new StreamWriter(@"C:\SocketService.log", true, Encoding.GetEncoding("GB2312"));
                    myStreamWriter.Write(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToShortTimeString() + "   SocketService.ini文件中属性过多，格式应为\"端口号：[输入的端口号]\"" + "\n");
                    myStreamWriter.Close();
                    this.OnStop();
                    throw new InvalidDataException("SocketService.ini");
                }
            }
            catch (Exception e)
            {
                // Config errors were already logged and stopped above, so they are rethrown here
                // to avoid a second log entry and a second OnStop call.
                if (e is InvalidDataException) throw;
                // Reached for a missing config file, a bad port number or a failure inside
                // StartServer.
                StreamWriter myStreamWriter = new StreamWriter(@"C:\SocketService.log", true, Encoding.GetEncoding("GB2312"));
                myStreamWriter.Write(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToShortTimeString() + "   SocketService服务启动时有错误，错误信息：" + e.Message + "\n");
                myStreamWriter.Close();
                this.OnStop();
                throw;
            }
        }
        protected override void OnStop()
        {
            // Also called from the failure paths of OnStart, before the server has been started.
            _server.StopServer();
            StreamWriter myStreamWriter = new StreamWriter(@"C:\SocketService.log", true, Encoding.GetEncoding("GB2312"));
            myStreamWriter.Write(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToShortTimeString() + "   SocketService服务已停止" + "\n");
            myStreamWriter.Close();
        }

        private void _server_MessageReceived(object sender, SocketLibrary.Server.MessageEventArgs e)
        {
            StreamWriter myStreamWriter = new StreamWriter(@"C:\SocketService.log", true, Encoding.GetEncoding("GB2312"));
            // Each received message body becomes one log line.
            myStreamWriter.Write(DateTime.Now.ToLongDateString()+" " + DateTime.Now.ToShortTimeString() + "   " + e.Message.MessageBody + "\n");
            myStreamWriter.Close();
        }
        private void _server_Connected(object sender, SocketLibrary.Server.ConnectionEventArgs e)
        {
            StreamWriter myStreamWriter = new StreamWriter(@"C:\SocketService.log", true, Encoding.GetEncoding("GB2312"));
            // Only the message of the exception carried by the connection event is logged.
            myStreamWriter.Write(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToShortTimeString() + "   " + e.Exception.Message + "\n");
            myStreamWriter.Close();
        }
    }
}
