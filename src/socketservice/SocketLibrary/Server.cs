/*
 * Runs a TCP server that turns each line a client sends into a message event. Accept runs on a
 * thread-pool worker and queues one Read worker per accepted client. Read decodes the client's
 * stream as UTF-8 lines. The shared _clients list records open connections and is locked around
 * every event, so handlers run one at a time. StopServer stops the listener and closes the
 * clients, and the workers that were blocked on them then end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SocketLibrary
{
    public class Message
    {
        public String MessageBody;
    }

    public class Server
    {
        public delegate void MessageEventHandler(object sender, MessageEventArgs e);
        public delegate void ConnectionHandler(object sender, ConnectionEventArgs e);
        public class MessageEventArgs : EventArgs { public Message Message; }
        public class ConnectionEventArgs : EventArgs { public Exception Exception; }

        public event MessageEventHandler MessageReceived;
        //客户端连接出错时触发
        public event ConnectionHandler Connected;

        TcpListener _listener;
        //打开的客户端连接，也是事件的锁：事件逐个触发
        List<TcpClient> _clients = new List<TcpClient>();

        public void StartServer(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            // Accepting runs on a pool thread, so StartServer returns once the listener is bound.
            ThreadPool.QueueUserWorkItem(Accept);
        }

        public void StopServer()
        {
            lock (_clients)
            {
                if (_listener != null) _listener.Stop();
                // Closed clients make their Read loops throw, but Clear has already removed them,
                // so Read's Remove returns false and no Connected event follows.
                foreach (TcpClient client in _clients) client.Close();
                _clients.Clear();
            }
        }

        void Accept(object state)
        {
            try
            {
                while (true)
                {
                    // This call blocks until a client arrives. Once the listener is stopped it
                    // throws, and the catch below ends the loop.
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    ThreadPool.QueueUserWorkItem(Read, client);
                }
            }
            catch (Exception) { } //监听已停止
        }

        //每行UTF-8文本是一条消息
        void Read(object state)
        {
            TcpClient client = (TcpClient)state;
            Exception error = null;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                // ReadLine returns null when the peer closes normally, which leaves error null. It
                // strips both "\n" and "\r\n" endings.
                for (String line; (line = reader.ReadLine()) != null; )
                    Raise(MessageReceived, new MessageEventArgs { Message = new Message { MessageBody = line } });
            }
            catch (Exception e) { error = e; }
            // Raise locks _clients again inside this lock, which works because Monitor locks are
            // reentrant.
            lock (_clients)
            {
                //已被StopServer关闭的连接不报错
                if (_clients.Remove(client) && error != null)
                    Raise(Connected, new ConnectionEventArgs { Exception = error });
            }
            client.Close();
        }

        void Raise(Delegate handler, EventArgs e)
        {
            lock (_clients)
            {
                // An exception thrown by a handler is swallowed here, so it cannot end the calling
                // Read loop.
                try { if (handler != null) handler.DynamicInvoke(this, e); }
                catch (Exception) { }
            }
        }
    }
}
