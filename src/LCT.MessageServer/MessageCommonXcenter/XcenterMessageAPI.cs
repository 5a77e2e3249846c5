/*
 * Sends text to another window with WM_COPYDATA. The string is encoded as UTF-8 into unmanaged
 * memory, described by the caller's COPYDATASTRUCT and passed with SendMessage, with the sender's
 * handle in both wParam and dwData so the receiver can reply. The overload taking a title first
 * looks the window up with FindWindow. The buffer is freed as soon as SendMessage returns, so a
 * receiver must copy the bytes while handling the message.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LCT.Service.MessageCommonXcenter
{
    /// <summary>
    /// Xcenter 通道的窗口消息接口
    /// </summary>
    public static class XcenterMessageAPI
    {
        #region 常量
        /// <summary>
        /// 通道所用的窗口消息：WM_COPYDATA
        /// </summary>
        public const int XCENTERID = 0x004A;
        /// <summary>
        /// 应答消息的类型
        /// </summary>
        public const int MSG_RESPONSE = 1;
        #endregion

        #region dll函数
        [DllImport("user32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
        #endregion

        #region 发送消息
        /// <summary>
        /// 把 info 以 UTF-8 发给窗口 hWnd，wParam 为对方应答的句柄
        /// </summary>
        public static int SendMessage(IntPtr hWnd, int wParam, string info, ref COPYDATASTRUCT cds)
        {
            // cbData counts bytes, not characters: "版本" is 2 characters but 6 UTF-8 bytes. A null
            // info throws here, before anything is allocated.
            byte[] bytes = Encoding.UTF8.GetBytes(info);
            IntPtr data = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, data, bytes.Length);
                cds.dwData = (IntPtr)wParam;
                cds.cbData = bytes.Length;
                cds.lpData = data;
                // Returns the receiver's message result; cds stays filled afterwards, with its
                // lpData pointing at the freed buffer.
                return (int)SendMessage(hWnd, XCENTERID, (IntPtr)wParam, ref cds);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>
        /// 把 info 发给标题为 windowName 的窗口，wndHandle 为发送方句柄
        /// </summary>
        public static int SendMessage(IntPtr wndHandle, string windowName, string info, ref COPYDATASTRUCT cds)
        {
            return SendMessage((IntPtr)FindWindow(null, windowName), (int)wndHandle, info, ref cds);
        }
        #endregion
    }

    /// <summary>
    /// WM_COPYDATA 携带的数据
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    /// <summary>
    /// 服务端应答的请求方法，值为 WM_USER 以上的窗口消息
    /// </summary>
    public enum XcenterMessageType
    {
        GetVersion = 0x0401,
        GetScreenInfo = 0x0402,
        SetBrightness = 0x0403
    }
}
