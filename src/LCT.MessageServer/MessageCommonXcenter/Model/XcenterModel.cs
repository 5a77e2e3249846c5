/*
 * Carries the channel's messages: requests parsed from client JSON, replies and events serialized
 * back to JSON, and a text paired with a target window. DwData is excluded from JSON on both
 * classes, so the window handle never travels in the text. GetNotify carries it from a request to
 * its reply, so the answer can be addressed to the sender.
 */
using System;
using Newtonsoft.Json;

namespace LCT.Service.MessageCommonXcenter.Model
{
    /// <summary>
    /// 客户端发来的请求
    /// </summary>
    public class XcenterPackage
    {
        public int MsgId { get; set; }
        public string Method { get; set; }
        /// <summary>
        /// 请求方的窗口句柄，由服务端填入
        /// </summary>
        [JsonIgnore]
        public IntPtr DwData { get; set; }

        /// <summary>
        /// 对此请求的应答
        /// </summary>
        public XcenterNotify GetNotify()
        {
            // MsgTypes, Timestamp and Error keep their defaults 0, 0 and null until the caller
            // sets them.
            return new XcenterNotify { MsgId = MsgId, Method = Method, DwData = DwData };
        }
    }

    /// <summary>
    /// 发给客户端的应答或事件
    /// </summary>
    public class XcenterNotify
    {
        public int MsgId { get; set; }
        public string Method { get; set; }
        public int MsgTypes { get; set; }
        /// <summary>
        /// Unix 时间戳（秒）
        /// </summary>
        public long Timestamp { get; set; }
        public string Error { get; set; }
        [JsonIgnore]
        public IntPtr DwData { get; set; }

        public string GetJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// 待发送的消息
    /// </summary>
    public class XcenterNotifyStruct
    {
        public string Info { get; }
        public IntPtr WndHandle { get; }

        public XcenterNotifyStruct(string info, IntPtr wndHandle)
        {
            Info = info;
            WndHandle = wndHandle;
        }
    }
}
