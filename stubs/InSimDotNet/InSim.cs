// A small replacement for the InSimDotNet library, written for LFSRecord2 from its calls:
// one InSim connection to Live for Speed over TCP. A receive thread splits the
// stream into packets by their size byte, decodes the packets LFSRecord2 reads, raises PacketReceived,
// calls the handlers bound to the packet's type and answers LFS's keep-alive. Events and handlers run
// on that thread, not the UI thread: callers marshal themselves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using InSimDotNet.Packets;

namespace InSimDotNet
{
    public class InSim
    {
        /// <summary>
        /// InSim version IS_ISI asks for unless told otherwise
        /// </summary>
        public const byte InSimVersion = 10;

        private readonly object _sendLock = new object();
        private readonly Dictionary<Type, Delegate> _handlers = new Dictionary<Type, Delegate>();
        private TcpClient _client;
        private NetworkStream _stream;
        private volatile bool _isConnected;
        private volatile int _inSimVersion;

        public event EventHandler<ConnectedEventArgs> Connected;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<InSimErrorEventArgs> InSimError;
        public event EventHandler<PacketEventArgs> PacketReceived;

        public bool IsConnected
        {
            get { return _isConnected; }
        }

        /// <summary>
        /// Opens the TCP connection to LFS's InSim port and starts receiving; send IS_ISI next
        /// </summary>
        /// <exception cref="InSimException">Already connected, or the connection failed</exception>
        public void Connect(string host, ushort port)
        {
            TcpClient client;
            NetworkStream stream;
            lock (_sendLock)
            {
                if (_isConnected)
                    throw new InSimException("InSim is already connected");
                client = new TcpClient();
                try
                {
                    client.Connect(host, port);
                }
                catch (SocketException e)
                {
                    client.Close();
                    throw new InSimException("Could not connect to LFS at " + host + ":" + port + ": " + e.Message, e);
                }
                stream = client.GetStream();
                _client = client;
                _stream = stream;
                _inSimVersion = 0;
                _isConnected = true;
            }
            Thread thread = new Thread(() => Receive(client, stream));
            thread.IsBackground = true;
            thread.Name = "InSim receive";
            thread.Start();

            EventHandler<ConnectedEventArgs> handler = Connected;
            if (handler != null)
                handler(this, new ConnectedEventArgs(host, port));
        }

        /// <summary>
        /// Tells LFS to close this InSim connection (TINY_CLOSE) and closes it
        /// </summary>
        public void Disconnect()
        {
            Close(_client, "Disconnected", true);
        }

        /// <exception cref="InSimException">Not connected, the packet cannot be sent, or sending failed</exception>
        public void Send(IPacket packet)
        {
            ISendable sendable = packet as ISendable;
            if (sendable == null)
                throw new InSimException(packet.Type + " cannot be sent to LFS");
            IS_ISI isi = packet as IS_ISI;
            if (isi != null)
                _inSimVersion = (isi.InSimVer == 0) ? 6 : isi.InSimVer;
            byte[] data = sendable.Pack(_inSimVersion);
            if (_inSimVersion >= 9)
                data[0] = (byte)(data.Length / 4);

            lock (_sendLock)
            {
                if (!_isConnected)
                    throw new InSimException("InSim is not connected");
                try
                {
                    _stream.Write(data, 0, data.Length);
                }
                catch (IOException e)
                {
                    throw new InSimException("Could not send " + packet.Type + " to LFS: " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// Sends a message or /command as if typed in LFS: IS_MST, or IS_MSX when longer than IS_MST holds
        /// </summary>
        public void Send(string message)
        {
            if (message.Length < 64)
                Send(new IS_MST { Msg = message });
            else
                Send(new IS_MSX { Msg = message });
        }

        public void Send(TinyType subT, byte reqI)
        {
            Send(new IS_TINY { SubT = subT, ReqI = reqI });
        }

        public void Send(SmallType subT, int value)
        {
            Send(new IS_SMALL { SubT = subT, UVal = (uint)value });
        }

        /// <summary>
        /// Calls the handler with each received packet of type T
        /// </summary>
        public void Bind<T>(Action<InSim, T> handler) where T : IPacket
        {
            lock (_handlers)
            {
                Delegate d;
                _handlers.TryGetValue(typeof(T), out d);
                _handlers[typeof(T)] = Delegate.Combine(d, handler);
            }
        }

        public void Unbind<T>(Action<InSim, T> handler) where T : IPacket
        {
            lock (_handlers)
            {
                Delegate d;
                if (_handlers.TryGetValue(typeof(T), out d))
                    _handlers[typeof(T)] = Delegate.Remove(d, handler);
            }
        }

        private void Close(TcpClient client, string reason, bool sendClose)
        {
            lock (_sendLock)
            {
                if (!_isConnected || client != _client)
                    return;
                if (sendClose)
                {
                    try
                    {
                        byte[] close = PacketBytes.Header(4, PacketType.ISP_TINY, 0, (byte)TinyType.TINY_CLOSE);
                        if (_inSimVersion >= 9)
                            close[0] = 1;
                        _stream.Write(close, 0, close.Length);
                    }
                    catch (IOException)
                    {
                    }
                }
                _isConnected = false;
                _client.Close();
            }
            EventHandler<DisconnectedEventArgs> handler = Disconnected;
            if (handler != null)
                handler(this, new DisconnectedEventArgs(reason));
        }

        private void OnInSimError(Exception e)
        {
            EventHandler<InSimErrorEventArgs> handler = InSimError;
            if (handler != null)
                handler(this, new InSimErrorEventArgs(e));
        }

        private void Receive(TcpClient client, NetworkStream stream)
        {
            byte[] buffer = new byte[4096];
            int count = 0;
            try
            {
                while (true)
                {
                    int read = stream.Read(buffer, count, buffer.Length - count);
                    if (read == 0)
                    {
                        Close(client, "LFS closed the InSim connection", false);
                        return;
                    }
                    count += read;

                    // a whole packet is its size byte's length (x4 from InSim 9; IS_VER is always 20 bytes)
                    int start = 0;
                    while (count - start >= 4)
                    {
                        int size = (buffer[start + 1] == (byte)PacketType.ISP_VER) ? 20
                            : (_inSimVersion >= 9) ? buffer[start] * 4 : buffer[start];
                        if (size < 4)
                            throw new InSimException("Corrupt InSim data: packet size " + size);
                        if (count - start < size)
                            break;
                        byte[] packet = new byte[size];
                        Buffer.BlockCopy(buffer, start, packet, 0, size);
                        start += size;
                        try
                        {
                            Handle(packet);
                        }
                        catch (Exception e)
                        {
                            OnInSimError(e);
                        }
                    }
                    count -= start;
                    Buffer.BlockCopy(buffer, start, buffer, 0, count);
                }
            }
            catch (Exception e)
            {
                // after Disconnect (or a new Connect) the closed socket's read fails: nothing to report
                if (!_isConnected || client != _client)
                    return;
                OnInSimError(e);
                Close(client, "InSim connection lost: " + e.Message, false);
            }
        }

        private void Handle(byte[] b)
        {
            // Only the packet types listed here are decoded: any other packet is dropped with no
            // PacketReceived event and no bound handler call. InSimDotNet, by contrast, decodes
            // and dispatches every InSim packet type it defines.
            switch ((PacketType)b[1])
            {
                case PacketType.ISP_VER:
                    IS_VER ver = new IS_VER(b);
                    _inSimVersion = ver.InSimVer;
                    Dispatch(ver);
                    break;
                case PacketType.ISP_TINY:
                    IS_TINY tiny = new IS_TINY(b);
                    if (tiny.SubT == TinyType.TINY_NONE)
                        Send(TinyType.TINY_NONE, 0);
                    Dispatch(tiny);
                    break;
                case PacketType.ISP_SMALL:
                    Dispatch(new IS_SMALL(b));
                    break;
                case PacketType.ISP_STA:
                    Dispatch(new IS_STA(b));
                    break;
                case PacketType.ISP_CPP:
                    Dispatch(new IS_CPP(b));
                    break;
                case PacketType.ISP_ISM:
                    Dispatch(new IS_ISM(b));
                    break;
                case PacketType.ISP_NPL:
                    Dispatch(new IS_NPL(b));
                    break;
                case PacketType.ISP_PLL:
                    Dispatch(new IS_PLL(b));
                    break;
                case PacketType.ISP_MCI:
                    Dispatch(new IS_MCI(b));
                    break;
                case PacketType.ISP_RIP:
                    Dispatch(new IS_RIP(b, _inSimVersion));
                    break;
                case PacketType.ISP_SSH:
                    Dispatch(new IS_SSH(b));
                    break;
            }
        }

        private void Dispatch<T>(T packet) where T : IPacket
        {
            EventHandler<PacketEventArgs> received = PacketReceived;
            if (received != null)
                received(this, new PacketEventArgs(packet));

            Delegate d;
            lock (_handlers)
            {
                _handlers.TryGetValue(typeof(T), out d);
            }
            Action<InSim, T> handler = d as Action<InSim, T>;
            if (handler != null)
                handler(this, packet);
        }
    }

    public class PacketEventArgs : EventArgs
    {
        public IPacket Packet { get; private set; }

        public PacketEventArgs(IPacket packet)
        {
            Packet = packet;
        }
    }

    public class ConnectedEventArgs : EventArgs
    {
        public string Host { get; private set; }
        public ushort Port { get; private set; }

        public ConnectedEventArgs(string host, ushort port)
        {
            Host = host;
            Port = port;
        }
    }

    public class DisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Why the connection closed, for display
        /// </summary>
        public string Reason { get; private set; }

        public DisconnectedEventArgs(string reason)
        {
            Reason = reason;
        }
    }

    public class InSimErrorEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public InSimErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }

    public class InSimException : Exception
    {
        public InSimException(string message)
            : base(message)
        {
        }

        public InSimException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
