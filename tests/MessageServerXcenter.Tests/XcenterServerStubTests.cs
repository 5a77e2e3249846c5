/*
 * Runs the server through the Win32Host shim. Each test builds a fresh server under a GUID title
 * and a shown client window, drives them through XcenterMessageAPI or the server's send methods,
 * and pumps this thread's messages until the expected request or text appears. Parallel runs are
 * off because every client window has the same fixed title, and FindWindow returns the first open
 * form matching it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using LCT.Service.MessageCommonXcenter;
using LCT.Service.MessageCommonXcenter.Model;
using LCT.Service.MessageServerXcenter;
using LCT.Stubs.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MessageServerXcenter.Tests
{
    public class XcenterServerStubTests : IDisposable
    {
        private readonly string _title = "XcenterServerTest_" + Guid.NewGuid();
        private readonly List<XRecvedReplyEventArgs> _requests = new List<XRecvedReplyEventArgs>();
        private readonly WsProxyForMarsClient _client = new WsProxyForMarsClient();
        private XcenterServerStub _server;

        /// <summary>
        /// Runs once before the first test instance, so the shim is registered before any window
        /// lookup or send.
        /// </summary>
        static XcenterServerStubTests()
        {
            Win32Host.Install();
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own server, client and
        /// request list, and Dispose closes both afterwards.
        /// </summary>
        public XcenterServerStubTests()
        {
            _server = new XcenterServerStub(_title);
            _server.XRecvedReplyEvent += (sender, args) => { lock (_requests) _requests.Add(args); };
            _server.Initalize();
            _client.Show();
        }

        public void Dispose()
        {
            _client.Close();
            // The null check covers Terminate_ClosesServerWindow, which has already terminated the
            // server and cleared the field.
            _server?.Terminate();
        }

        /// <summary>
        /// 处理本线程的消息，直到 done 成立或超时
        /// </summary>
        private static bool Pump(Func<bool> done, int milliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        [Fact]
        public void Start_ServerWindowIsFoundByTitle()
        {
            Assert.NotEqual(0, XcenterMessageAPI.FindWindow(null, _title));
        }

        [Fact]
        public void Receive_KnownMethodReachesBusinessCode()
        {
            Assert.Equal(1, _client.Request(_title, "{\"MsgId\":7,\"Method\":\"GetScreenInfo\"}"));
            Assert.True(Pump(() => { lock (_requests) return _requests.Count == 1; }));
            Assert.Equal(XcenterMessageType.GetScreenInfo, _requests[0].MessageType);
            Assert.Equal(7, _requests[0].Package.MsgId);
            // The server is expected to fill DwData from the wParam that Request sends, which is
            // the client's handle.
            Assert.Equal(_client.Handle, _requests[0].Package.DwData);
        }

        [Fact]
        public void UnknownMethod_ClientGetsErrorResponse()
        {
            _client.Request(_title, "{\"MsgId\":8,\"Method\":\"Reboot\"}");
            Assert.True(Pump(() => _client.Received.Count == 1));
            JObject response = JObject.Parse(_client.Received[0]);
            Assert.Equal(XcenterMessageAPI.MSG_RESPONSE, (int)response["MsgTypes"]);
            Assert.Equal(8, (int)response["MsgId"]);
            Assert.Equal("请求方法不存在[Reboot]!", (string)response["Error"]);
            Assert.Empty(_requests);
        }

        [Fact]
        public void SendInfo_ReachesClientUnchanged()
        {
            // Non-ASCII text and a Data field unknown to XcenterNotify make the exact comparison
            // show that the text is passed through as UTF-8 without being re-serialized.
            string json = "{\"MsgId\":9,\"Method\":\"GetVersion\",\"Data\":\"版本 1.0\"}";
            _server.SendInfo(json, _client.Handle);
            Assert.True(Pump(() => _client.Received.Count == 1));
            Assert.Equal(json, _client.Received[0]);
        }

        [Fact]
        public void SendEvent_ReachesClientWindow()
        {
            _server.SendEvent(new XcenterNotify { MsgId = 10, Method = "ScreenChanged" });
            Assert.True(Pump(() => _client.Received.Count == 1));
            Assert.Equal("ScreenChanged", (string)JObject.Parse(_client.Received[0])["Method"]);
        }

        [Fact]
        public void Terminate_ClosesServerWindow()
        {
            _server.Terminate();
            _server = null;
            Assert.Equal(0, XcenterMessageAPI.FindWindow(null, _title));
        }

        [Fact]
        public void InvalidRequests_AreDropped()
        {
            // "null" is valid JSON yet holds no request, so both calls are expected to return 0;
            // the 300 ms pump gives any late reply time to appear.
            Assert.Equal(0, _client.Request(_title, "not json"));
            Assert.Equal(0, _client.Request(_title, "null"));
            Pump(() => false, 300);
            Assert.Empty(_requests);
            Assert.Empty(_client.Received);
        }

        [Fact]
        public void SendEvent_WithoutClientWindow_DoesNotThrow()
        {
            _client.Close();
            _server.SendEvent(new XcenterNotify { MsgId = 11, Method = "ScreenChanged" });
        }
    }
}
