// 替身：WsProxyForMars 客户端窗口（通道的另一端，不在本项目中）。按顺序记下收到的每段文本，并向服务端窗口发送请求。
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using LCT.Service.MessageCommonXcenter;

namespace LCT.Stubs.Win32
{
    public class WsProxyForMarsClient : XcenterMessageReceiveForm
    {
        private COPYDATASTRUCT _cds;

        /// <summary>
        /// 按到达顺序收到的文本
        /// </summary>
        public List<string> Received { get; } = new List<string>();

        public WsProxyForMarsClient()
        {
            Text = "WsProxyForMars_A7F89E4D-04F4-46a6-9754-A334B3E8FEE5";
            ShowInTaskbar = false;
            ReceiveMessage += (sender, e) =>
            {
                var cds = (COPYDATASTRUCT)e.M.GetLParam(typeof(COPYDATASTRUCT));
                byte[] bytes = new byte[cds.cbData];
                Marshal.Copy(cds.lpData, bytes, 0, bytes.Length);
                Received.Add(Encoding.UTF8.GetString(bytes));
                return 1;
            };
        }

        /// <summary>
        /// 以本窗口句柄为应答地址，向标题为 serverTitle 的服务端发送请求
        /// </summary>
        public int Request(string serverTitle, string json)
        {
            return XcenterMessageAPI.SendMessage(Handle, serverTitle, json, ref _cds);
        }
    }
}
