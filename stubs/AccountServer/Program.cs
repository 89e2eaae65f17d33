// Stand-in for the account and licence server that RecordScreen connects to at its fixed address.
// It keeps accounts in memory, sells nothing (every login is unpaid) and refuses every activation
// code. It speaks RecordScreen's own framing through the program's Client, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Google.Protobuf;
using RecordScreen;

public static class AccountServer
{
    private static readonly ConcurrentDictionary<string, RegistMsg> Accounts = new ConcurrentDictionary<string, RegistMsg>();

    public static void Main(string[] args)
    {
        int port = Start(args.Length > 0 ? int.Parse(args[0]) : 8888);
        Console.WriteLine($"Account server stand-in listening on 127.0.0.1:{port}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Listens on the port (0: any free one) and returns the port it listens on.
    /// </summary>
    public static int Start(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                Client peer = new Client();
                peer.OnReceive = (type, body) => Reply(peer, type, body);
                peer.Start(listener.AcceptTcpClient());
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static void Reply(Client peer, MSGTYPE type, byte[] body)
    {
        switch (type)
        {
            case MSGTYPE.Regist:
                RegistMsg regist = RegistMsg.Parser.ParseFrom(body);
                bool added = Accounts.TryAdd(regist.Account, regist);
                peer.SendMsg(type, new RegistMsgS_C()
                {
                    Result = (int)(added ? RESULTTYPE.Success : RESULTTYPE.Failuer),
                    Notice = added ? "注册成功" : "账号已存在",
                }.ToByteArray());
                break;
            case MSGTYPE.Login:
                loginMsg login = loginMsg.Parser.ParseFrom(body);
                bool known = Accounts.TryGetValue(login.Account, out RegistMsg account) && account.Password == login.Password;
                peer.SendMsg(type, new loginMsgS_C()
                {
                    Result = (int)(known ? RESULTTYPE.Success : RESULTTYPE.Failuer),
                    Notice = known ? "登录成功" : "账号或密码错误",
                    Account = known ? login.Account : "",
                    // Unpaid: the VIP expiry is a day in the past.
                    VipOverDate = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds(),
                }.ToByteArray());
                break;
            case MSGTYPE.Activation:
                peer.SendMsg(type, new ActivationMsgS_C()
                {
                    Result = (int)RESULTTYPE.Failuer,
                    Notice = "激活码无效",
                }.ToByteArray());
                break;
        }
    }
}
