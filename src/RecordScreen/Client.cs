using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace RecordScreen
{
    /// <summary>
    /// TCP connection to the account server. A frame is the body length (4 bytes), the MSGTYPE
    /// number (4 bytes) and the protobuf body; received frames go to OnReceive on the receive thread.
    /// </summary>
    public class Client
    {
        public Action<MSGTYPE, byte[]> OnReceive;
        private NetworkStream _stream;
        private readonly object _sendLock = new object();

        public bool IsConnected => _stream != null;

        /// <summary>
        /// An unreachable server leaves the client unconnected; SendMsg then does nothing.
        /// </summary>
        public void Connect(string ip, int port)
        {
            try
            {
                Start(new TcpClient(ip, port));
            }
            catch (SocketException)
            {
            }
        }

        public void Start(TcpClient tcpClient)
        {
            _stream = tcpClient.GetStream();
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
        }

        public void SendMsg(MSGTYPE type, byte[] data)
        {
            if (_stream == null) return;
            byte[] frame = new byte[8 + data.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0), data.Length);
            BitConverter.TryWriteBytes(frame.AsSpan(4), (int)type);
            data.CopyTo(frame, 8);
            // The UI and the heartbeat timer both send; the lock keeps their frames whole.
            lock (_sendLock)
            {
                try
                {
                    _stream.Write(frame);
                }
                catch (IOException)
                {
                }
            }
        }

        private void ReceiveLoop()
        {
            byte[] head = new byte[8];
            try
            {
                while (true)
                {
                    _stream.ReadExactly(head);
                    byte[] body = new byte[BitConverter.ToInt32(head, 0)];
                    _stream.ReadExactly(body);
                    OnReceive?.Invoke((MSGTYPE)BitConverter.ToInt32(head, 4), body);
                }
            }
            catch (IOException)
            {
                // The server closed the connection.
            }
        }
    }
}
