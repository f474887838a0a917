/*
 * Declares the C entry points of MessageFrameWork.dll for setting up and closing channels, sending
 * and posting messages, broadcasting events, registering workers and inspecting an incoming
 * message, along with the callback delegate types those entry points take. Channels and messages
 * travel as opaque IntPtr handles, and parameter and response data travel as bag handles handled
 * through NativeBag. The service class registers its own static handlers through addWorker and
 * converts message handles into PropertyBag objects before calling user code. Any delegate handed
 * to native code here must stay referenced from managed code for as long as native code may call
 * it, because the garbage collector does not track native copies.
 */
using System;
using System.Runtime.InteropServices;

namespace evteto.view.mfw.native
{
    /// <summary>
    /// Members take the implicit values Trace 0 up to Fatal 5, and sysmsg passes them to
    /// mfw_sysmsg_ext as that int, so reordering them changes the level the native side receives.
    /// </summary>
    public enum log { Trace, Debug, Info, Warn, Error, Fatal };    //!< Logging Enum
    /// <summary>
    /// Passed to initEx; the remote name arrives as a UTF-16 string through LPWStr and the channel
    /// as a handle.
    /// </summary>
    public delegate void mfwChannelCallback(int channelType, bool incoming, bool local, [MarshalAs(UnmanagedType.LPWStr)] string remoteName, bool open, IntPtr channel);
    public delegate void mfwResponseFragment(IntPtr context, IntPtr Params, IntPtr bin, int sbin, IntPtr fTakeBinaryOwnership);		//!< Response Callback Function for Fragment Responses
    public delegate void mfwResponseFinal(IntPtr context, int respType, IntPtr Response, IntPtr bin, int sbin, IntPtr fTakeBinaryOwnership);		//!< Response Callback Function for Final Response


    /// <summary>
    /// service.myMessageHandler implements this: it looks up the registered service by the
    /// message's service name, copies Params and Response into PropertyBag objects, calls the user
    /// handler and copies the result back into the native Response bag. Its bool return, marshalled
    /// as a four-byte BOOL, is false when no registered service matches.
    /// </summary>
    public delegate bool mfwMessageHandler(IntPtr message, [MarshalAs(UnmanagedType.LPWStr)] string operation,
		             IntPtr Params, IntPtr bin, int sbin,
					 IntPtr Response, IntPtr binResp, int sbinResp);		//!< Message Handler Callback Function
					                                                        //!< returns true if the operation was recognized and processed

    public delegate void mfwBroadcastHandler(IntPtr message, [MarshalAs(UnmanagedType.LPWStr)] string eventClass, [MarshalAs(UnmanagedType.LPWStr)] string eventName, IntPtr Params);	//!< Event Handler Callback Function

    /// <summary>
    /// service.myAbortHandler implements this and returns without doing anything when the matching
    /// service has no abort handler.
    /// </summary>
    public delegate void mfwAbortHandler(IntPtr message);    //!< Abort Handler Callback Function

    /// <summary>
    /// service keeps the instance it passes to workerPollNotif in a static field, which keeps it
    /// alive while native code holds it.
    /// </summary>
    public delegate void mfwPollNotif([MarshalAs(UnmanagedType.LPWStr)] string serviceName);     //!< Callback Function for notifications when Messages are ready to be processed by a polled service

    /// <summary>
    /// Every entry binds to MessageFrameWork.dll by name, so the library is loaded on the first
    /// call and a DllNotFoundException is thrown there if it cannot be found.
    /// </summary>
    public static class NativeMfw
    {
        // Functions to manage the MessageFrameWork channel connections

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_capi_init")]
		public static extern void init();

        /// <summary>
        /// Nothing in this class keeps a reference to the channel callback, so the caller must hold
        /// one for as long as native code may call it.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_capi_init_ex", CharSet = CharSet.Unicode)]
		public static extern void initEx(mfwChannelCallback cb, int maxThreads, [MarshalAs(UnmanagedType.LPWStr)] string Name, int flags);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_capi_exit")]
		public static extern void exit();

        /// <summary>
        /// Releases a buffer returned by the native side; the text wrappers in NativeBag call it
        /// after copying the text into a managed string.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_free")]
		public static extern void free(IntPtr data);

        /// <summary>
        /// The log value travels as its int; sysmsg wraps this with one method per level.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_sysmsg_ext", CharSet = CharSet.Unicode)]
		public static extern void sysmsg(log logLevel, [MarshalAs(UnmanagedType.LPWStr)] string str);

        /// <summary>
        /// Each connect variant returns a handle of the kind taken as the channel argument of the
        /// send, post and broadcast declarations below.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_connect_wsnm_sharedmem")]
		public static extern IntPtr connect_wsnm_sharedmem();

		[DllImport("MessageFrameWork.dll", EntryPoint = "mfw_connect_wsnm_socket", CharSet = CharSet.Unicode)]
		public static extern IntPtr connect_wsnm_socket([MarshalAs(UnmanagedType.LPWStr)] string server, [MarshalAs(UnmanagedType.LPWStr)] string domain);

		[DllImport("MessageFrameWork.dll", EntryPoint = "mfw_connect_wsnm_socket_as_user", CharSet = CharSet.Unicode)]
		public static extern IntPtr connect_wsnm_socket_as_user([MarshalAs(UnmanagedType.LPWStr)] string server, [MarshalAs(UnmanagedType.LPWStr)] string domain, [MarshalAs(UnmanagedType.LPWStr)] string user, [MarshalAs(UnmanagedType.LPWStr)] string password);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_close")]
        public static extern void close(IntPtr channel);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_channelAddRef")]
        public static extern void AddRef(IntPtr channel);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_channelRelease")]
        public static extern void Release(IntPtr channel);

        // Functions to manage messages

		[DllImport("MessageFrameWork.dll", EntryPoint = "mfw_postMsg", CharSet = CharSet.Unicode)]
		public static extern void PostMsg ([MarshalAs(UnmanagedType.LPWStr)] string service, [MarshalAs(UnmanagedType.LPWStr)] string operation,
                                                    IntPtr Params, IntPtr channel);

        /// <summary>
        /// Params and Response are bag handles; the int result of the native call is returned
        /// unchanged.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_sendMsg", CharSet = CharSet.Unicode)]
		public static extern int SendMsg([MarshalAs(UnmanagedType.LPWStr)] string service, [MarshalAs(UnmanagedType.LPWStr)] string operation,
                                                    IntPtr Params, IntPtr Response, IntPtr channel);

        /// <summary>
        /// Besides the bag handles, this takes a fragment callback with its context pointer, a
        /// timeout, a wait handle and a binary buffer; msgid has no MarshalAs but still goes as
        /// UTF-16 because of CharSet.Unicode, and takeBinaryOwnership goes as a four-byte BOOL.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_sendMsgEx", CharSet = CharSet.Unicode)]
        public static extern int SendMsgEx([MarshalAs(UnmanagedType.LPWStr)] string service, [MarshalAs(UnmanagedType.LPWStr)] string operation,
                        IntPtr Params, IntPtr Response, IntPtr channel,
						mfwResponseFragment cb, IntPtr respFragContext, int timeout, IntPtr waitHandle,
					    IntPtr bin, int sbin, bool takeBinaryOwnership, IntPtr pbinResp, IntPtr sbinResp, string msgid);

        /// <summary>
        /// The marshaller keeps cbFinal and cbFragment alive only during this call, so the caller
        /// must hold references to them until the callbacks can no longer fire.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_sendAsyncMsg", CharSet = CharSet.Unicode)]
        public static extern void SendAsyncMsg([MarshalAs(UnmanagedType.LPWStr)] string service, [MarshalAs(UnmanagedType.LPWStr)] string operation,
                                                    IntPtr Params, IntPtr channel, mfwResponseFinal cbFinal, mfwResponseFragment cbFragment,
                                                    IntPtr respContext, IntPtr bin, int sbin, bool takeBinaryOwnership, string msgid);

        // Functions to broadcast events

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_broadcast", CharSet = CharSet.Unicode)]
		public static extern void BroadcastMsg([MarshalAs(UnmanagedType.LPWStr)] string eventClass, [MarshalAs(UnmanagedType.LPWStr)] string eventName,
                                                      IntPtr Params, IntPtr channel);

        // Functions to add workers (message/event handling)

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_addWorker", CharSet = CharSet.Unicode)]
		public static extern bool addWorker(int flags, [MarshalAs(UnmanagedType.LPWStr)] string Name, [MarshalAs(UnmanagedType.LPWStr)] string Description, 
                                                         mfwMessageHandler MsgHandler, mfwBroadcastHandler BroadcastHandler, mfwAbortHandler AbortHandler);

        // Functions to retrieve details from a message

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_msgServiceName", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr msgServiceName(IntPtr message);

        /// <summary>
        /// Returns a UTF-16 pointer; service.msgOperationName converts it with
        /// Marshal.PtrToStringUni and does not free it.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_msgOperationName", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr msgOperationName(IntPtr message);

        /// <summary>
        /// service.msgParameterBag copies the returned bag into a new PropertyBag.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_msgParameterBag", CharSet = CharSet.Unicode)]
		public static extern IntPtr msgParameterBag(IntPtr message);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_msgIsAborted")]
		public static extern bool msgIsAborted(IntPtr message);

        /// <summary>
        /// service passes IntPtr.Zero, 0 and false for the binary arguments and releases its own
        /// Params bag as soon as this returns.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_msgSendResponseFragment", CharSet = CharSet.Unicode)]
		public static extern void msgSendResponseFragment (IntPtr message, IntPtr Params, IntPtr bin, int sbin, bool binowner);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_msgMarkPending")]
		public static extern void msgMarkPending (IntPtr message);

        /// <summary>
        /// service.msgPendingResponse uses the same binary arguments and the same release
        /// afterwards as the fragment call; fOk goes as a four-byte BOOL.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_msgSendResponse", CharSet = CharSet.Unicode)]
		public static extern void msgSendResponse (IntPtr message, bool fOk, IntPtr Params, IntPtr bin, int sbin, bool binowner);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_msgGetDetails", CharSet = CharSet.Unicode)]
        public static extern void msgGetDetails(IntPtr message, bool fOk, IntPtr Params, IntPtr bin, int sbin, bool binowner);

        // Functions to handle polled services

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_workerPollNotif", CharSet = CharSet.Unicode)]
        public static extern void workerPollNotif(mfwPollNotif notifCallback);

        /// <summary>
        /// A null serviceName is marshalled as a null pointer, which is how the parameterless
        /// service.servicePoll calls it.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_workerPoll", CharSet = CharSet.Unicode)]
        public static extern bool workerPoll([MarshalAs(UnmanagedType.LPWStr)] string serviceName);
    }
}
