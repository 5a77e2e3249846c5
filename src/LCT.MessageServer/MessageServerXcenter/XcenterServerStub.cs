/*
 * Connects a window-message channel to application code through two queues and two background
 * threads. A hidden form receives window messages: OnReceiveMessage reads a COPYDATASTRUCT from
 * each message's lParam, decodes its bytes as UTF-8 JSON into an XcenterPackage, and queues it for
 * the request thread. The request thread matches the package's Method against XcenterMessageType
 * names and raises XRecvedReplyEvent, or queues an error reply. SendInfo queues replies for the
 * notify thread, which sends them through XcenterMessageAPI.SendMessage, while SendEvent sends
 * directly on the caller's thread. Initalize must run before anything is received or sent, and
 * Terminate stops both threads and closes the form.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Nova.LCT.GigabitSystem.Log;

using LCT.Service.MessageCommonXcenter;
using LCT.Service.MessageCommonXcenter.Model;


namespace LCT.Service.MessageServerXcenter
{
    public class XcenterServerStub
    {
        #region 线程相关
        /// <summary>
        /// Both worker loops test this flag at the top of every pass; Initalize clears it and
        /// Terminate sets it, and items still queued when it is set are left unsent.
        /// </summary>
        private Thread _notifyThread = null; //事件推送线程
        private Thread _sendThread = null;
        private bool _bTeminate = false;
        #endregion


        #region dll函数
        /// <summary>
        /// With flags 1 (MSGFLT_ADD) this adds a message number to the process's allowed list, so
        /// lower-integrity processes can deliver it to this process's windows.
        /// </summary>
        [DllImport("user32", EntryPoint = "ChangeWindowMessageFilter")]
        public static extern bool ChangeWindowMessageFilter(
              uint msg, int flags);

        /// <summary>
        /// LoadLibrary and GetProcAddress are used only to check that user32 exports
        /// ChangeWindowMessageFilter before it is called.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr lib, String funcName);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr lib);
        #endregion

        #region Log日志相关

        #endregion


        #region 全局变量

        /// <summary>
        /// Set by the constructor and applied as the hidden form's title in Initalize.
        /// </summary>
        private string _msgWindName = "";
        #endregion

        #region 数据结构

        /// <summary>
        /// Raised from the request thread, not the UI thread, so handlers must marshal any UI work
        /// themselves.
        /// </summary>
        public event XRecvedReplyEventHandler XRecvedReplyEvent;
        private void RequestReceived(object sender, XRecvedReplyEventArgs args)
        {
            if (null != XRecvedReplyEvent)
                XRecvedReplyEvent(sender, args);
        }






        /// <summary>
        /// 解决vista以上版本，拒绝访问问题
        /// </summary>
        private void AllowMeesageForVistaAbove()
        {
            // Win32 flag value that adds a message to the filter's allowed list.
            const int MSGFLT_ADD = 1;

            IntPtr libModule = LoadLibrary("user32.dll");
            if (libModule == IntPtr.Zero)
            {
                return;
            }
            // If the export is absent, the method returns before changing any filter.
            if (GetProcAddress(libModule, "ChangeWindowMessageFilter") == IntPtr.Zero)
            {
                return;
            }
            // Every XcenterMessageType value is cast to uint and allowed as well, so the enum's
            // numeric values are used directly as message numbers.
            ChangeWindowMessageFilter(XcenterMessageAPI.XCENTERID, MSGFLT_ADD);
            foreach (var item in Enum.GetValues(typeof(XcenterMessageType)))
            {
                ChangeWindowMessageFilter((uint)(XcenterMessageType)item, MSGFLT_ADD);
            }
            if (libModule != IntPtr.Zero)
            {
                FreeLibrary(libModule);
            }
        }
        #endregion
        #region 消息接收
        /// <summary>
        /// Window title that SendEvent looks up with FindWindow and passes to SendMessage.
        /// </summary>
        readonly string CLIENTNAME = "WsProxyForMars_A7F89E4D-04F4-46a6-9754-A334B3E8FEE5";
        /// <summary>
        /// Created when the stub is constructed; Initalize builds a new form only when Terminate
        /// has cleared this one.
        /// </summary>
        private XcenterMessageReceiveForm _msgRecvFrm = new XcenterMessageReceiveForm();
        /// <summary>
        /// Passed by ref to each outgoing SendMessage call, from both the notify thread and
        /// SendEvent.
        /// </summary>
        private COPYDATASTRUCT _cds;
        /// <summary>
        /// Holds the struct of the most recent received message; GetDataMessage reads it, so it
        /// must be filled first.
        /// </summary>
        private COPYDATASTRUCT _recvCDS;
        private Type _cdsType;
        /// <summary>
        /// Handle of this stub's own hidden form, captured in Initalize and passed as the first
        /// argument by SendEvent.
        /// </summary>
        private IntPtr _wndHandler;
        #endregion
        #region 变量区
        /// <summary>
        /// Each queue is paired with an AutoResetEvent: producers enqueue and then Set, and the
        /// consumer thread waits on the event only when its queue is empty.
        /// </summary>
        ConcurrentQueue<XcenterNotifyStruct> _notifyQueue = new ConcurrentQueue<XcenterNotifyStruct>();
        AutoResetEvent _notigyEvent = new AutoResetEvent(false);
        ConcurrentQueue<XcenterPackage> _packQueue = new ConcurrentQueue<XcenterPackage>();
        AutoResetEvent _sendListAutoResetEvent = new AutoResetEvent(false);
        #endregion

        /// <summary>
        /// Only stores the title; no threads or window exist until Initalize.
        /// </summary>
        public XcenterServerStub(string frmName)
        {
            _msgWindName = frmName;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initalize()
        {
            //解决vista以上版本，拒绝访问问题
            AllowMeesageForVistaAbove();
            // The threads start before the form exists, so they may start with empty queues.
            _bTeminate = false;
            _sendThread = new Thread(RequestThreadFun);
            _sendThread.IsBackground = true;
            _notifyThread = new Thread(NotifyThreadFun);
            _notifyThread.IsBackground = true;
            _notifyThread.Start();
            _sendThread.Start();

            SystemLogCtrl.Error($"XcenterServerStub >> Initalize >> 线程已启动，_sendThread.IsAlive={_sendThread?.IsAlive}，_notifyThread.IsAlive={_notifyThread?.IsAlive}");

            if (null == _msgRecvFrm)
            {
                _msgRecvFrm = new XcenterMessageReceiveForm();
            }
            // Show creates the window handle; zero opacity and Visible=false keep it off screen
            // and out of the taskbar, and the window belongs to the calling thread, so messages
            // reach OnReceiveMessage only while that thread pumps messages.
            _msgRecvFrm.Text = this._msgWindName;
            _msgRecvFrm.ShowInTaskbar = false;
            _msgRecvFrm.Opacity = 0;
            _msgRecvFrm.Show();
            _msgRecvFrm.Visible = false;
            _wndHandler = _msgRecvFrm.Handle;
            _msgRecvFrm.ReceiveMessage += OnReceiveMessage;
            SystemLogCtrl.Error($"XcenterServerStub >> Initalize >> 初始化成功！句柄={_wndHandler}");
        }
        /// <summary>
        /// 终结
        /// </summary>
        public void Terminate()
        {
            // The flag is set first, then Delay pumps messages for about 100 ms (5 steps of 20
            // ms), and each Set wakes its thread so it sees the flag without waiting out its
            // 1-second timeout; each thread gets up to 1000 ms to exit before Abort.
            this._bTeminate = true;
            this.Delay(100, 5);
            _notigyEvent.Set();
            if (null != _notifyThread)
            {
                if (!_notifyThread.Join(1000))
                {
                    _notifyThread.Abort();
                }
                _notifyThread = null;
            }
            _sendListAutoResetEvent.Set();
            if (null != _sendThread)
            {
                if (!_sendThread.Join(1000))
                {
                    _sendThread.Abort();
                }
                _sendThread = null;
            }
            // The handler is detached before closing, and the field is cleared so a later
            // Initalize creates a fresh form.
            _msgRecvFrm.ReceiveMessage -= OnReceiveMessage;
            _msgRecvFrm.Close();
            _msgRecvFrm = null;
        }

        /// <summary>
        ///  推送事件通知线程执行方法
        /// </summary>
        private void NotifyThreadFun()
        {
            SystemLogCtrl.Error("XcenterServerStub >> NotifyThreadFun >> 线程已启动！");
            try
            {
                while (!_bTeminate)
                {
                    // The inner catch logs and continues, so one failed send does not end the
                    // loop; the outer catch handles anything that escapes the loop itself.
                    try
                    {
                        XcenterNotifyStruct notifyStruct = null;
                        // One item is sent per pass; on an empty queue the thread sleeps until
                        // SendInfo signals or 1 second passes, then checks the flag again.
                        if (_notifyQueue.TryDequeue(out notifyStruct))
                        {
                            if (notifyStruct == null)
                            {
                                SystemLogCtrl.Error("XcenterServerStub >> NotifyThreadFun >> 出队的对象为默认值！");
                                continue;
                            }
                            SystemLogCtrl.Error($"XcenterServerStub >> NotifyThreadFun >> 成功出队，队列剩余数量={_notifyQueue.Count}，句柄【{notifyStruct.WndHandle}】数据【{notifyStruct.Info}】");
                            SystemLogCtrl.Error($"XcenterServerStub >> NotifyThreadFun >> 准备发送消息，时间={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                            // The target handle is passed as the first argument and, cast to int,
                            // as the second, and the JSON text travels as Info.
                            XcenterMessageAPI.SendMessage(notifyStruct.WndHandle, (int)notifyStruct.WndHandle, notifyStruct.Info, ref _cds);
                            SystemLogCtrl.Error($"XcenterServerStub >> NotifyThreadFun >> 消息发送完成，时间={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");

                        }
                        else
                        {
                            SystemLogCtrl.Error($"XcenterServerStub >> NotifyThreadFun >> 队列为空，等待事件信号，_bTeminate={_bTeminate}");
                            _notigyEvent.WaitOne(1000, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        SystemLogCtrl.Error("XcenterServerStub >> NotifyThreadFun >> 处理异常! " + ex.Message + "，堆栈：" + ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error("XcenterServerStub >> NotifyThreadFun >> 线程异常退出! " + ex.Message + "，堆栈：" + ex.StackTrace);
            }

            SystemLogCtrl.Error("XcenterServerStub >> NotifyThreadFun >> 线程已退出！");
        }
        /// <summary>
        ///  请求线程执行方法
        /// </summary>
        private void RequestThreadFun()
        {
            SystemLogCtrl.Error("XcenterServerStub >> RequestThreadFun >> 线程已启动！");
            while (!_bTeminate)
            {
                try
                {
                    XcenterPackage pack = null;
                    if (_packQueue.TryDequeue(out pack))
                    {
                        if (pack == null)
                        {
                            SystemLogCtrl.Error("XcenterServerStub >> RequestThreadFun >> 出队的对象为null！");
                            continue;
                        }
                        SystemLogCtrl.Error($"XcenterServerStub >> RequestThreadFun >> 成功出队，MsgId={pack.MsgId}，Method={pack.Method}，队列剩余数量={_packQueue.Count}");

                        XcenterMessageType enm;
                        // Enum.TryParse is case-sensitive here and also accepts numeric strings,
                        // so a Method such as "Foo" that names no member takes the error path,
                        // while a digit string parses even if it matches no defined member.
                        if (!Enum.TryParse(pack.Method, out enm))
                        {
                            SystemLogCtrl.Error("XcenterServerStub >> RequestThreadFun >> 请求方法不存在! " + pack.Method);
                            var ret = pack.GetNotify();
                            // Whole seconds since the Unix epoch, truncated toward zero, so 1.9
                            // seconds after the epoch gives 1.
                            ret.Timestamp = (long)(new DateTimeOffset(DateTime.UtcNow) - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds;
                            ret.MsgTypes = XcenterMessageAPI.MSG_RESPONSE;
                            ret.Error = "请求方法不存在[" + ret.Method + "]!";
                            // The reply goes to the DwData value stamped on the package by
                            // OnReceiveMessage, so the error returns to the window that sent the
                            // request.
                            this.SendInfo(ret.GetJson(), ret.DwData);
                            continue;
                        }

                        SystemLogCtrl.Error("XcenterServerStub >> RequestThreadFun >> 通知到业务端！Method=" + pack.Method + "，MsgId=" + pack.MsgId);

                        // Handlers run synchronously on this thread, so a slow handler delays
                        // every later request, and any exception they throw is caught and logged
                        // below.
                        RequestReceived(this, new XRecvedReplyEventArgs(pack, enm));

                        SystemLogCtrl.Error("XcenterServerStub >> RequestThreadFun >> 业务端通知完成！Method=" + pack.Method);
                    }
                    else
                    {
                        _sendListAutoResetEvent.WaitOne(1000, false);
                    }
                }
                catch (Exception ex)
                {
                    SystemLogCtrl.Error("XcenterServerStub >> RequestThreadFun >> 处理异常! " + ex.Message + "，堆栈：" + ex.StackTrace);
                }
            }
            SystemLogCtrl.Error("XcenterServerStub >> RequestThreadFun >> 线程已退出！");
        }

        public void SendEvent(XcenterNotify xcenterNotify)
        {
            try
            {
                SystemLogCtrl.Error("XcenterServerStub >> SendEvent >>主动推送：【" + xcenterNotify.GetJson() + "】！");
                SystemLogCtrl.Error($"XcenterServerStub >> SendEvent >>发送前状态：_wndHandler={_wndHandler}，CLIENTNAME={CLIENTNAME}");

                // The FindWindow result is only logged; the send goes ahead even when it is 0.
                int hwndTarget = XcenterMessageAPI.FindWindow(null, CLIENTNAME);
                if (hwndTarget == 0)
                {
                    SystemLogCtrl.Error($"XcenterServerStub >> SendEvent >>警告：未找到目标窗口【{CLIENTNAME}】，消息可能无法送达！");
                }
                else
                {
                    SystemLogCtrl.Error($"XcenterServerStub >> SendEvent >>找到目标窗口，句柄={hwndTarget}");
                }

                SystemLogCtrl.Error($"XcenterServerStub >> SendEvent >>准备调用 SendMessage，时间={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                // Runs on the caller's thread and skips the notify queue, so its order relative to
                // queued replies is not kept.
                int ret = XcenterMessageAPI.SendMessage(_wndHandler, CLIENTNAME, xcenterNotify.GetJson(), ref _cds);
                SystemLogCtrl.Error($"XcenterServerStub >> SendEvent >> SendMessage 调用完成，返回值={ret}，时间={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                SystemLogCtrl.Info("XcenterServerStub >> SendEvent >>主动推送: 结束【" + xcenterNotify.Method + "】！");
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error("XcenterServerStub >> SendEvent >>发送消息异常！异常信息：" + ex.Message + "，堆栈：" + ex.StackTrace);
                // Rethrown so the caller sees the failure, unlike the worker loops, which log and
                // continue.
                throw;
            }
        }
        /// <summary>
        /// 发送信息
        /// </summary>
        /// <param name="info"></param>
        /// <param name="wndHandle"></param>
        public void SendInfo(string info, IntPtr wndHandle)
        {
            try
            {
                SystemLogCtrl.Error($"XcenterServerStub >> SendInfo >> 准备入队，info长度={info?.Length ?? 0}，wndHandle={wndHandle}");
                SystemLogCtrl.Error($"XcenterServerStub >> SendInfo >> 线程状态：_notifyThread.IsAlive={_notifyThread?.IsAlive}，_bTeminate={_bTeminate}");

                // Enqueues whether or not the threads are running; after Terminate nothing drains
                // the queue.
                XcenterNotifyStruct notifyStruct = new XcenterNotifyStruct(info, wndHandle);
                _notifyQueue.Enqueue(notifyStruct);
                SystemLogCtrl.Error($"XcenterServerStub >> SendInfo >> 成功入队，队列当前数量={_notifyQueue.Count}");
                _notigyEvent.Set();
                SystemLogCtrl.Error($"XcenterServerStub >> SendInfo >> 已设置事件信号，_notigyEvent已触发");
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error("XcenterServerStub >> SendInfo >> 入队异常! " + ex.Message + "，堆栈：" + ex.StackTrace);
                throw;
            }
        }


        /// <summary>
        /// 接收消息委托
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private int OnReceiveMessage(object sender, ReceiveMessageEventArgs e)
        {
            // Returns 1 only after a package is queued, and 0 for every failure along the way.
            SystemLogCtrl.Error($"XcenterServerStub >> OnReceiveMessage >> 接收消息服务端【{_msgRecvFrm.Handle}】<<<目标ID【{e.M.Msg}】");

            try
            {

                // GetType on the struct gives the COPYDATASTRUCT type that GetLParam needs to
                // marshal the lParam pointer into a new struct.
                _cdsType = _recvCDS.GetType();
                _recvCDS = (COPYDATASTRUCT)e.M.GetLParam(_cdsType);
                string msg = GetDataMessage();
                SystemLogCtrl.Error($"XcenterServerStub >> OnReceiveMessage >> 接收消息服务端【{_msgRecvFrm.Handle}】<<<客户端【{_recvCDS.dwData}】,数据【{msg}】");
                XcenterPackage xcenterPackage = null;
                try
                {
                    // Malformed JSON is logged and returns 0; the text "null" deserializes to null
                    // and is rejected by the check below.
                    xcenterPackage = JsonConvert.DeserializeObject<XcenterPackage>(msg);
                    SystemLogCtrl.Error($"XcenterServerStub >> OnReceiveMessage >> JSON反序列化完成，xcenterPackage={xcenterPackage != null}");
                }
                catch (Exception exe)
                {
                    SystemLogCtrl.Error("XcenterServerStub >> OnReceiveMessage >> JSON反序列化异常! " + exe.Message + "，堆栈：" + exe.StackTrace);
                    return 0;
                }

                if (xcenterPackage == null)
                {
                    SystemLogCtrl.Error("XcenterServerStub >> OnReceiveMessage >> 获取请求数据为空！");
                    return 0;
                }
                SystemLogCtrl.Error("XcenterServerStub >> OnReceiveMessage >> 准备入队，MsgId=" + xcenterPackage.MsgId + "，Method=" + (xcenterPackage?.Method ?? "null"));
                try
                {
                    // The sender's dwData is kept on the package so replies can be routed back to
                    // that sender.
                    xcenterPackage.DwData = _recvCDS.dwData;
                    _packQueue.Enqueue(xcenterPackage);
                    SystemLogCtrl.Error($"XcenterServerStub >> OnReceiveMessage >> 成功入队，MsgId={xcenterPackage.MsgId}，Method={xcenterPackage.Method}，队列当前数量={_packQueue.Count}");
                    _sendListAutoResetEvent.Set();
                    SystemLogCtrl.Error($"XcenterServerStub >> OnReceiveMessage >> 已设置信号，_sendListAutoResetEvent已触发");

                }
                catch (Exception exe)
                {
                    SystemLogCtrl.Error("XcenterServerStub >> OnReceiveMessage >> 入队异常! " + exe.Message + "，堆栈：" + exe.StackTrace);
                    return 0;
                }
            }
            catch (Exception ex)
            {
                SystemLogCtrl.Error("XcenterServerStub >> OnReceiveMessage >> 接收消息异常! " + ex.Message);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// 获取传递数据
        /// </summary>
        /// <returns></returns>
        private String GetDataMessage()
        {
            // Copies exactly cbData bytes from lpData, so a cbData of 0 yields an empty string.
            byte[] bytes = new byte[_recvCDS.cbData];
            Marshal.Copy(_recvCDS.lpData, bytes, 0, bytes.Length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        private void Delay(int millSeconds, int divideCount)
        {
            // Integer division: Delay(100, 5) gives five 20 ms sleeps, and Delay(10, 3) gives
            // three 3 ms sleeps, 9 ms in total; divideCount must be nonzero.
            int waitSec = millSeconds / divideCount;
            for (int i = 0; i < divideCount; i++)
            {
                // DoEvents lets the calling thread process window messages between sleeps, so the
                // hidden form keeps responding while Terminate waits.
                Application.DoEvents();
                Thread.Sleep(waitSec);
            }
        }
    }
}
