/*
 * Tests Client against the account server started in-process on a free port. Raw TcpListeners
 * cover a closed port and hand-written frames. Each test gets a fresh Client whose OnReceive
 * pushes frames into a blocking queue, and the test thread waits up to five seconds for each one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Google.Protobuf;
using RecordScreen;
using Xunit;

public class ClientTests
{
    /// <summary>
    /// Static, so the server starts once and every test instance shares it; port 0 lets the system
    /// choose, and Start returns the chosen port.
    /// </summary>
    private static readonly int Port = AccountServer.Start(0);
    private readonly Client _client = new Client();
    private readonly BlockingCollection<(MSGTYPE Type, byte[] Body)> _received = new BlockingCollection<(MSGTYPE, byte[])>();

    public ClientTests()
    {
        _client.OnReceive = (type, body) => _received.Add((type, body));
    }

    /// <summary>
    /// Sends a request as the windows do and waits for the reply of the same type.
    /// </summary>
    private byte[] Request(MSGTYPE type, IMessage msg)
    {
        _client.SendMsg(type, msg.ToByteArray());
        // The timeout fails the test instead of hanging; each request gets exactly one reply, so
        // the next queued item is it.
        Assert.True(_received.TryTake(out var reply, 5000));
        Assert.Equal(type, reply.Type);
        return reply.Body;
    }

    private string Register()
    {
        _client.Connect("127.0.0.1", Port);
        // A new GUID per call keeps names unique, since the server's accounts persist across tests
        // and a duplicate is refused.
        string account = Guid.NewGuid().ToString();
        RegistMsgS_C reply = RegistMsgS_C.Parser.ParseFrom(Request(MSGTYPE.Regist, new RegistMsg()
        {
            Account = account,
            Password = "pw",
            MacAddress = MacAddressHelper.GetMacAddress(),
        }));
        Assert.Equal((int)RESULTTYPE.Success, reply.Result);
        return account;
    }

    [Fact]
    public void Register_NewAccount_Succeeds()
    {
        Register();
    }

    [Fact]
    public void Login_RegisteredAccount_ReplyCarriesAccountAndUnpaidExpiry()
    {
        string account = Register();
        loginMsgS_C reply = loginMsgS_C.Parser.ParseFrom(Request(MSGTYPE.Login, new loginMsg() { Account = account, Password = "pw" }));
        Assert.Equal((int)RESULTTYPE.Success, reply.Result);
        Assert.Equal(account, reply.Account);
        // The server dates the expiry one day back, so it must lie before now.
        Assert.True(reply.VipOverDate < DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    [Fact]
    public void Activation_AnyCode_IsRefused()
    {
        string account = Register();
        ActivationMsgS_C reply = ActivationMsgS_C.Parser.ParseFrom(Request(MSGTYPE.Activation, new ActivationMsgC_S() { Account = account, Codes = "CODE" }));
        Assert.Equal((int)RESULTTYPE.Failuer, reply.Result);
        Assert.NotEmpty(reply.Notice);
    }

    [Fact]
    public void Connect_ServerUnreachable_LeavesClientUnconnectedAndSendHarmless()
    {
        // Binding port 0 and then stopping leaves a port with no listener, so the connect is
        // refused.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _client.Connect("127.0.0.1", closedPort);
        // Connect swallows the SocketException, leaving the stream null.
        Assert.False(_client.IsConnected);
        // Passes simply by returning without an exception.
        _client.SendMsg(MSGTYPE.Heartbeat, new byte[0]);
    }

    [Fact]
    public void Receive_FramesArrivingTogetherOrInPieces_AreHandedOnWhole()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using NetworkStream server = listener.AcceptTcpClient().GetStream();

        // Built with BitConverter like Client, so the byte order matches on the same machine.
        byte[] Frame(MSGTYPE type, params byte[] body) =>
            BitConverter.GetBytes(body.Length).Concat(BitConverter.GetBytes((int)type)).Concat(body).ToArray();
        // A login reply and an empty heartbeat in one write, then a regist reply cut inside its
        // header and inside its body.
        server.Write(Frame(MSGTYPE.Login, 1, 2, 3).Concat(Frame(MSGTYPE.Heartbeat)).ToArray());
        // An 11-byte frame: the first piece holds 6 of the 8 header bytes, the second finishes the
        // header plus one body byte, and the last holds two body bytes.
        byte[] split = Frame(MSGTYPE.Regist, 4, 5, 6);
        foreach (var (start, end) in new[] { (0, 6), (6, 9), (9, split.Length) })
        {
            server.Write(split, start, end - start);
            // The pause makes each piece arrive on its own, so ReadExactly has to wait for the
            // rest.
            Thread.Sleep(100);
        }

        // The empty heartbeat checks that a zero-length body comes through as an empty array
        // between the other frames.
        var expected = new[] { (MSGTYPE.Login, new byte[] { 1, 2, 3 }), (MSGTYPE.Heartbeat, new byte[0]), (MSGTYPE.Regist, new byte[] { 4, 5, 6 }) };
        foreach (var (type, body) in expected)
        {
            Assert.True(_received.TryTake(out var frame, 5000));
            Assert.Equal(type, frame.Type);
            Assert.Equal(body, frame.Body);
        }
        listener.Stop();
    }
}
