/*
 * Starts a server window under a fixed title, with a request handler that sends each request back
 * to its sender as a response. It then shows a client window that sends one request per
 * command-line argument, while the server pushes one event. Main pumps messages until args.Length
 * + 1 texts arrive or five seconds pass, prints them and terminates the server.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using LCT.Service.MessageCommonXcenter;
using LCT.Service.MessageCommonXcenter.Model;
using LCT.Service.MessageServerXcenter;
using LCT.Stubs.Win32;
using Newtonsoft.Json;

namespace XcenterServerExample
{
    internal static class Program
    {
        private const string SERVERNAME = "XcenterServerExample";

        /// <summary>
        /// 启动服务端，由客户端替身按命令行给出的方法名逐个请求，再推送一个事件，打印客户端收到的文本
        /// </summary>
        private static void Main(string[] args)
        {
            // 本机没有 Windows 的 user32：先登记 stubs/Win32 的替身，FindWindow 与 SendMessage 才能找到本进程的窗体
            Win32Host.Install();

            XcenterServerStub server = new XcenterServerStub(SERVERNAME);
            server.XRecvedReplyEvent += (sender, e) =>
            {
                XcenterNotify notify = e.Package.GetNotify();
                notify.MsgTypes = XcenterMessageAPI.MSG_RESPONSE;
                server.SendInfo(notify.GetJson(), notify.DwData);
            };
            server.Initalize();

            using (WsProxyForMarsClient client = new WsProxyForMarsClient())
            {
                client.Show();
                for (int i = 0; i < args.Length; i++)
                {
                    // MsgId is the argument's 1-based position: args GetVersion Foo give 1 and 2,
                    // and the event takes 3.
                    client.Request(SERVERNAME, JsonConvert.SerializeObject(new XcenterPackage { MsgId = i + 1, Method = args[i] }));
                }
                server.SendEvent(new XcenterNotify { MsgId = args.Length + 1, Method = "ScreenChanged" });

                DateTime end = DateTime.Now.AddSeconds(5);
                while (client.Received.Count < args.Length + 1 && DateTime.Now < end)
                {
                    // Lets the client form, owned by this thread, handle messages delivered to it
                    // while waiting.
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                client.Received.ForEach(Console.WriteLine);
            }
            server.Terminate();
        }
    }
}
