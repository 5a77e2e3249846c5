/*
 * Hands each WM_COPYDATA message reaching the form to the ReceiveMessage handler and uses its
 * return value as the result the sender gets back. Other messages, and all messages while no
 * handler is attached, get normal Form processing. The two argument classes carry the raw message
 * and a parsed request with its method type.
 */
using System;
using System.Windows.Forms;
using LCT.Service.MessageCommonXcenter.Model;

namespace LCT.Service.MessageCommonXcenter
{
    public delegate int ReceiveMessageEventHandler(object sender, ReceiveMessageEventArgs e);

    public delegate void XRecvedReplyEventHandler(object sender, XRecvedReplyEventArgs args);

    /// <summary>
    /// 收到的窗口消息
    /// </summary>
    public class ReceiveMessageEventArgs : EventArgs
    {
        public Message M { get; }

        public ReceiveMessageEventArgs(Message m)
        {
            M = m;
        }
    }

    /// <summary>
    /// 交给业务端的请求
    /// </summary>
    public class XRecvedReplyEventArgs : EventArgs
    {
        public XcenterPackage Package { get; }
        public XcenterMessageType MessageType { get; }

        public XRecvedReplyEventArgs(XcenterPackage package, XcenterMessageType messageType)
        {
            Package = package;
            MessageType = messageType;
        }
    }

    /// <summary>
    /// 接收 Xcenter 消息的隐藏窗体
    /// </summary>
    public class XcenterMessageReceiveForm : Form
    {
        public event ReceiveMessageEventHandler ReceiveMessage;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == XcenterMessageAPI.XCENTERID && null != ReceiveMessage)
            {
                // With several handlers attached, only the last one's return value becomes the
                // result.
                m.Result = (IntPtr)ReceiveMessage(this, new ReceiveMessageEventArgs(m));
                return;
            }
            base.WndProc(ref m);
        }
    }
}
