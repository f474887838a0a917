/*
 * Wraps the native messaging library in static methods: init and exit bracket its use, the connect
 * methods open one manual channel, and the post, send and broadcast methods turn a PropertyBag
 * into a native bag, pass it over the current channel and release it. getChannel prefers the
 * manual channel and falls back to an auto channel that the native side reports through
 * ChannelCallback. Fragment and final responses arrive through native callbacks carrying an
 * integer context, and the wrapper keeps respfrag and respfinal records keyed by that context in
 * shared lists guarded by mfwWrapperLock so the callbacks can reach the caller's delegates and
 * context bags. exit closes both channels before the native shutdown.
 */
using evteto.view.mfw;

namespace evteto.view.mfw
{
public static class mfw {
    /// <summary>
    /// Keeps the delegate handed to initEx reachable; a function pointer held by native code does
    /// not keep a managed delegate alive.
    /// </summary>
    static private evteto.view.mfw.native.mfwChannelCallback CallbackHandler;
    /// <summary>
    /// Only the ServiceProvider path hands ChannelCallback to the native side, and ChannelCallback
    /// is the only code that sets channel_auto, so with false the wrapper relies on a connect call
    /// for its channel.
    /// </summary>
    static public void init(bool ServiceProvider)
    {
       if (ServiceProvider == true)
       {
          //Used to hold a pointer to the callback;
          //assuming this program will outlive the call.
          CallbackHandler = ChannelCallback;
          evteto.view.mfw.native.NativeMfw.initEx(CallbackHandler, 10, "cs_prog", 4096);
       }
       else
       {
          evteto.view.mfw.native.NativeMfw.init();
       }
    }

    /// <summary>
    /// Closes the manual channel and drops this wrapper's reference to the auto channel before the
    /// native exit, so both handles are let go while the library is still running.
    /// </summary>
    static public void exit()
    {
       closeChannelInt();
       if (channel_auto != System.IntPtr.Zero)
       {
          evteto.view.mfw.native.NativeMfw.Release(channel_auto);
          channel_auto = System.IntPtr.Zero;
       }
       evteto.view.mfw.native.NativeMfw.exit();
    }

    /// <summary>
    /// Reuses an open shared-memory channel and closes an open socket channel first.
    /// in_open_channel is true during the connect so ChannelCallback treats the open notification
    /// as this manual channel rather than the auto one. Returns whether a handle was obtained.
    /// </summary>
    static public bool connectSharedMem()
    {
       if (channel != System.IntPtr.Zero)
       {
          if (channel_isSharedMem == true)
          {
             return true;
          }
          closeChannelInt();
       }
       channel_isSharedMem = true;
       in_open_channel = true;
       channel = evteto.view.mfw.native.NativeMfw.connect_wsnm_sharedmem();
       in_open_channel = false;
       return (channel != System.IntPtr.Zero) ? true : false;
    }

    /// <summary>
    /// An open socket channel is reused when only server matches, since domain is not compared; any
    /// other open channel is closed before connecting.
    /// </summary>
    static public bool connectSocket(string server, string domain)
    {
       if (channel != System.IntPtr.Zero)
       {
          if ((channel_isSharedMem == false) && (channel_server == server))
          {
             return true;
          }
          closeChannelInt();
       }
       channel_isSharedMem = false;
       channel_server = server;
       in_open_channel = true;
       channel = evteto.view.mfw.native.NativeMfw.connect_wsnm_socket(server, domain);
       in_open_channel = false;
       return (channel != System.IntPtr.Zero) ? true : false;
    }

    /// <summary>
    /// Unlike connectSocket, never reuses an open channel; any open one is closed first.
    /// </summary>
    static public bool connectSocketAsUser(string server, string domain, string user, System.Security.SecureString password)
    {
       if (channel != System.IntPtr.Zero)
       {
          closeChannelInt();
       }
       channel_isSharedMem = false;
       channel_server = server;

       // The SecureString is copied into a BSTR, read into a managed string, and the BSTR is
       // zeroed and freed right away.
       System.IntPtr nSecureString = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(password);
       string sPassword = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(nSecureString);
       System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(nSecureString);

       if (sPassword.Length == 0)
       {
          sPassword = null;  // Use NT SSPI for no password
       }

       in_open_channel = true;
       channel = evteto.view.mfw.native.NativeMfw.connect_wsnm_socket_as_user(server, domain, user, sPassword);
       in_open_channel = false;

       if (sPassword != null)
       {
          sPassword.Remove(0);
       }
       return (channel != System.IntPtr.Zero) ? true : false;
    }

    /// <summary>
    /// Keeps whatever manual channel is open, socket or shared memory; only with none open does it
    /// connect over shared memory.
    /// </summary>
    static public bool connectDefault()
    {
       if (channel != System.IntPtr.Zero)
       {
          return true;
       }

       return connectSharedMem();
    }

    static public void closeChannel()
    {
       closeChannelInt();
    }

    /// <summary>
    /// No response bag is allocated, and the native copy of Params is released right after the
    /// call.
    /// </summary>
    static public void PostMsg(string Service, string Operation, evteto.view.mfw.PropertyBag Params)
    {
       System.IntPtr nParams = Params.CopyToNative();

       evteto.view.mfw.native.NativeMfw.PostMsg(Service, Operation, nParams, getChannel());

       evteto.view.mfw.native.NativeBag.release(nParams);
    }

    /// <summary>
    /// Values are the integers the native send and final callback report; SendMsg and
    /// myResponseFinal cast them directly, so they must stay aligned with the native codes.
    /// </summary>
    public enum MsgSendResult : int
    {
        msgOk = 0,
        msgError = 1,
        msgRoutingFailed = 2,
        msgNoQueueHandler = 3,
        msgNotAuthorized = 4,
        msgTimeout = 5,
        msgCancelled = 6,
        msgShuttingDown = 7,
        msgQueuePaused = 8,
        msgSizeTooBig = 9
    }

    /// <summary>
    /// A native response bag is still allocated for the call but released unread; only the result
    /// code reaches the caller.
    /// </summary>
    static public MsgSendResult SendMsg(string Service, string Operation, evteto.view.mfw.PropertyBag Params)
    {
       System.IntPtr nParams = Params.CopyToNative();
       System.IntPtr nResponse = evteto.view.mfw.native.NativeBag.alloc();

       MsgSendResult Result = (MsgSendResult)evteto.view.mfw.native.NativeMfw.SendMsg(Service, Operation, nParams, nResponse, getChannel());

       evteto.view.mfw.native.NativeBag.release(nParams);
       evteto.view.mfw.native.NativeBag.release(nResponse);

       return Result;
    }

    /// <summary>
    /// Response is filled with CopyFromNative, which appends to what it already holds, so an empty
    /// bag receives just this reply. The copy has to happen before the native response is released.
    /// </summary>
    static public MsgSendResult SendMsg(string Service, string Operation, evteto.view.mfw.PropertyBag Params, ref evteto.view.mfw.PropertyBag Response)
    {
       System.IntPtr nParams = Params.CopyToNative();
       System.IntPtr nResponse = evteto.view.mfw.native.NativeBag.alloc();

       MsgSendResult Result = (MsgSendResult)evteto.view.mfw.native.NativeMfw.SendMsg(Service, Operation, nParams, nResponse, getChannel());

       Response.CopyFromNative(nResponse);

       evteto.view.mfw.native.NativeBag.release(nParams);
       evteto.view.mfw.native.NativeBag.release(nResponse);

       return Result;
    }

    public delegate void ResponseFragment(
          evteto.view.mfw.PropertyBag Context,
          evteto.view.mfw.PropertyBag Response);

    /// <summary>
    /// Synchronous send that also delivers partial responses: a respfrag record with a fresh
    /// context is registered under the lock, that context and myResponseFragment are passed to
    /// SendMsgEx, and each reported fragment is routed to RespFragCallback with RespFragContext.
    /// Once SendMsgEx returns the record is removed, so later fragments for that context are
    /// ignored, and the final response is appended to Response.
    /// </summary>
    static public MsgSendResult SendMsg(
          string Service,
          string Operation,
          evteto.view.mfw.PropertyBag Params,
          ref evteto.view.mfw.PropertyBag Response,
          ResponseFragment RespFragCallback,
          evteto.view.mfw.PropertyBag RespFragContext)
    {
       bool lockTaken = false;
       respfrag respFragContext;
       evteto.view.mfw.native.mfwResponseFragment respFragHandler;

       try
       {
          System.Threading.Monitor.Enter(mfwWrapperLock, ref lockTaken);
          respFragContext = new respfrag(RespFragContext, RespFragCallback);
          storedRespFrags.Add(respFragContext);
       }
       finally
       {
          if (lockTaken)
             System.Threading.Monitor.Exit(mfwWrapperLock);
       }

       respFragHandler = myResponseFragment;

       System.IntPtr nParams = Params.CopyToNative();
       System.IntPtr nResponse = evteto.view.mfw.native.NativeBag.alloc();

       MsgSendResult Result = (MsgSendResult)evteto.view.mfw.native.NativeMfw.SendMsgEx(
             Service, Operation, nParams, nResponse, getChannel(),
             respFragHandler, respFragContext.context, 0,
             System.IntPtr.Zero, System.IntPtr.Zero, 0,
             false, System.IntPtr.Zero, System.IntPtr.Zero, "");
       // Reset because Monitor.Enter with a ref flag throws ArgumentException if the flag is
       // already true.
       lockTaken = false;
       try
       {
          System.Threading.Monitor.Enter(mfwWrapperLock, ref lockTaken);
          // The loop breaks right after Remove, since continuing an ArrayList enumeration after a
          // change throws InvalidOperationException.
          foreach (respfrag tmpFrag in storedRespFrags)
          {
             if (tmpFrag.context == respFragContext.context)
             {
                storedRespFrags.Remove(tmpFrag);
                break;
             }
          }
       }
       finally
       {
          if (lockTaken)
             System.Threading.Monitor.Exit(mfwWrapperLock);
       }
       Response.CopyFromNative(nResponse);

       evteto.view.mfw.native.NativeBag.release(nParams);
       evteto.view.mfw.native.NativeBag.release(nResponse);

       return Result;
    }

    public delegate void ResponseFinal(
          MsgSendResult result,
          evteto.view.mfw.PropertyBag Context,
          evteto.view.mfw.PropertyBag Params);

    /// <summary>
    /// Registers a respfinal whose fields hold the native handler delegates, keeping them
    /// referenced in storedRespFinals until myResponseFinal removes the record. No respfrag is
    /// stored, so myResponseFragment finds no match and fragments are dropped.
    /// </summary>
    static public void SendAsyncMsg(
          string Service,
          string Operation,
          evteto.view.mfw.PropertyBag Params,
          ResponseFinal RespFinalCallback,
          evteto.view.mfw.PropertyBag RespContext)
    {
       bool lockTaken = false;

       respfinal respFinalContext;
       try
       {
          System.Threading.Monitor.Enter(mfwWrapperLock, ref lockTaken);
          respFinalContext = new respfinal(RespFinalCallback,
                new evteto.view.mfw.native.mfwResponseFragment(myResponseFragment),
                new evteto.view.mfw.native.mfwResponseFinal(myResponseFinal),
                RespContext);

          storedRespFinals.Add(respFinalContext);
       }
       finally
       {
          if (lockTaken)
             System.Threading.Monitor.Exit(mfwWrapperLock);
       }

       System.IntPtr nParams = Params.CopyToNative();

       // Only the integer context crosses to native code; RespContext stays in the managed record
       // and is handed back when the final callback fires.
       evteto.view.mfw.native.NativeMfw.SendAsyncMsg(
             Service, Operation, nParams, getChannel(),
             respFinalContext.respFinalHandler, respFinalContext.respFragHandler, respFinalContext.context,
             System.IntPtr.Zero, 0, false, "");

       evteto.view.mfw.native.NativeBag.release(nParams);
    }

    /// <summary>
    /// Same as the overload above, but also stores a respfrag so fragments reach RespFragCallback,
    /// with RespContext passed to both callbacks.
    /// </summary>
    static public void SendAsyncMsg(
          string Service,
          string Operation,
          evteto.view.mfw.PropertyBag Params,
          ResponseFinal RespFinalCallback,
          ResponseFragment RespFragCallback,
          evteto.view.mfw.PropertyBag RespContext)
    {
       bool lockTaken = false;
       respfinal respFinalContext;
       respfrag respFragContext;

       try
       {
          System.Threading.Monitor.Enter(mfwWrapperLock, ref lockTaken);
          respFinalContext = new respfinal(RespFinalCallback,
                new evteto.view.mfw.native.mfwResponseFragment(myResponseFragment),
                new evteto.view.mfw.native.mfwResponseFinal(myResponseFinal),
                RespContext);

          respFragContext = new respfrag(RespContext, RespFragCallback);
          // The fragment record takes the final record's context so one context finds both.
          // Example: with nextContext at 7, respfinal gets 7, respfrag gets 8 then 7, and
          // nextContext ends at 9.
          respFragContext.context = respFinalContext.context;
          storedRespFrags.Add(respFragContext);
          storedRespFinals.Add(respFinalContext);
       }
       finally
       {
          if (lockTaken)
             System.Threading.Monitor.Exit(mfwWrapperLock);
       }

       System.IntPtr nParams = Params.CopyToNative();
       evteto.view.mfw.native.NativeMfw.SendAsyncMsg(
             Service, Operation, nParams, getChannel(),
             respFinalContext.respFinalHandler, respFinalContext.respFragHandler, respFinalContext.context,
             System.IntPtr.Zero, 0, false, "");

       evteto.view.mfw.native.NativeBag.release(nParams);
    }

    /// <summary>
    /// Like PostMsg, no response bag is involved; the native copy of Params is released after the
    /// call.
    /// </summary>
    static public void BroadcastMsg(string eventClass, string eventName, evteto.view.mfw.PropertyBag Params)
    {
       System.IntPtr nParams = Params.CopyToNative();

       evteto.view.mfw.native.NativeMfw.BroadcastMsg(eventClass, eventName, nParams, getChannel());

       evteto.view.mfw.native.NativeBag.release(nParams);
    }

    /// <summary>
    /// Taken by getChannel, ChannelCallback, both response callbacks and the send methods that
    /// touch the record lists.
    /// </summary>
    static public object mfwWrapperLock = new object();

    // We need to release the channel when the program exits,
    // so we will keep the most recent value here.
    static private System.IntPtr channel = System.IntPtr.Zero;
    /// <summary>
    /// True only while a connect call runs, telling ChannelCallback that an open notification
    /// belongs to the manual channel.
    /// </summary>
    static private bool in_open_channel = false;
    /// <summary>
    /// channel_isSharedMem and channel_server describe the open manual channel and decide whether a
    /// connect call can reuse it.
    /// </summary>
    static private bool channel_isSharedMem = false;
    static private string channel_server = "";
    /// <summary>
    /// Auto channel reported by ChannelCallback; holds one AddRef reference that is released on
    /// close, on replacement or in exit.
    /// </summary>
    static private System.IntPtr channel_auto = System.IntPtr.Zero;

    #region contextHandling
    /// <summary>
    /// Incremented only inside the respfrag and respfinal constructors, all called under
    /// mfwWrapperLock, so each record draws a distinct value.
    /// </summary>
    static long nextContext = 1;   // Next value to assign to context
    static System.Collections.IList storedRespFrags = new System.Collections.ArrayList();
    static System.Collections.IList storedRespFinals = new System.Collections.ArrayList();

    /// <summary>
    /// Links a context value to a caller's fragment callback and its context bag.
    /// </summary>
    class respfrag
    {
       public respfrag(
             evteto.view.mfw.PropertyBag _RespFragContext,
             ResponseFragment _callback)
       {
          context = (System.IntPtr)nextContext++;
          RespFragContext = _RespFragContext;
          callback = _callback;
       }
       public System.IntPtr context;
       public evteto.view.mfw.PropertyBag RespFragContext;
       public ResponseFragment callback;
    }

    /// <summary>
    /// Record for an async send; respFragHandler and respFinalHandler keep the delegates handed to
    /// native code referenced until the record is removed.
    /// </summary>
    class respfinal
    {
       public respfinal(
             ResponseFinal _callback,
             evteto.view.mfw.native.mfwResponseFragment _respFragHandler,
             evteto.view.mfw.native.mfwResponseFinal _respFinalHandler,
             evteto.view.mfw.PropertyBag _asyncContext)
       {
          context = (System.IntPtr)nextContext++;
          callback = _callback;
          respFragHandler = _respFragHandler;
          respFinalHandler = _respFinalHandler;
          asyncContext = _asyncContext;
       }
       public System.IntPtr context;
       public ResponseFinal callback;
       public evteto.view.mfw.native.mfwResponseFragment respFragHandler;
       public evteto.view.mfw.native.mfwResponseFinal respFinalHandler;
       public evteto.view.mfw.PropertyBag asyncContext;
    }
    #endregion


    /// <summary>
    /// Clears channel before calling close, so a close notification for the same handle no longer
    /// matches channel in ChannelCallback and does not close it again.
    /// </summary>
    static private void closeChannelInt()
    {
       System.IntPtr closeChannel = channel;
       channel = System.IntPtr.Zero;
       if (closeChannel != System.IntPtr.Zero)
       {
          evteto.view.mfw.native.NativeMfw.close(closeChannel);
       }
    }

    #region callbacks
    /// <summary>
    /// An open seen while no connect call is running is taken as the auto channel: any previous
    /// auto handle is released and the new one gets its own AddRef so it stays valid after the
    /// callback. A close matching the auto handle releases that reference; a close matching the
    /// manual channel clears it through closeChannelInt.
    /// </summary>
    static private void ChannelCallback(int channelType, bool incoming, bool local, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string remoteName, bool open, System.IntPtr channelParam)
    {
       bool lockTaken = false;

       try
       {
          System.Threading.Monitor.Enter(mfwWrapperLock, ref lockTaken);
          if (open == true)
          {
             if (in_open_channel == false)
             {
                // Auto NodeManager channel
                sysmsg.debug("Auto NodeManager channel opened");
                if (channel_auto != System.IntPtr.Zero)
                {
                   evteto.view.mfw.native.NativeMfw.Release(channel_auto);
                }
                channel_auto = channelParam;
                evteto.view.mfw.native.NativeMfw.AddRef(channel_auto);
             }
             else
             {
                sysmsg.debug("Non-Auto ChannelCallback open");
             }
          }
          else
          {
             if (channel_auto == channelParam)
             {
                // Auto NodeManager channel
                sysmsg.debug("Auto NodeManager channel closed");
                evteto.view.mfw.native.NativeMfw.Release(channel_auto);
                channel_auto = System.IntPtr.Zero;
             }
             else if (channel == channelParam)
             {
                // Manual NodeManager connection
                sysmsg.debug("Manual NodeManager channel closed");
                closeChannelInt();
             }
          }
       }
       finally
       {
          if (lockTaken)
             System.Threading.Monitor.Exit(mfwWrapperLock);
       }
    }

    /// <summary>
    /// Finds the respfrag for this context under the lock, then runs the caller's callback after
    /// releasing it, so a slow callback does not hold up other threads. Contexts with no record,
    /// such as async sends without a fragment callback or a synchronous send that has returned, are
    /// ignored.
    /// </summary>
    static private void myResponseFragment(System.IntPtr context, System.IntPtr Params, System.IntPtr bin, int sbin, System.IntPtr fTakeBinaryOwnership)
    {
       respfrag myRespFrag = null;
       bool lockTaken = false;

       try
       {
          System.Threading.Monitor.Enter(mfwWrapperLock, ref lockTaken);
          foreach (respfrag tmpFrag in storedRespFrags)
          {
             if (tmpFrag.context == context)
             {
                myRespFrag = tmpFrag;
                break;
             }
          }
       }
       finally
       {
          if (lockTaken)
             System.Threading.Monitor.Exit(mfwWrapperLock);
       }

       if (myRespFrag != null)
       {
          evteto.view.mfw.PropertyBag myResponse = evteto.view.mfw.PropertyBag.CopyFromNativeNew(Params);
          myRespFrag.callback(myRespFrag.RespFragContext, myResponse);
       }
    }

    /// <summary>
    /// Removes both records for this context, so any later fragment is ignored, then outside the
    /// lock converts the native response and calls the final callback with respType cast to
    /// MsgSendResult. An unknown context removes nothing and calls nothing.
    /// </summary>
    static private void myResponseFinal(System.IntPtr context, int respType, System.IntPtr response, System.IntPtr bin, int sbin, System.IntPtr fTakeBinaryOwnership)
    {
       bool lockTaken = false;
       respfinal myRespFinal = null;

       try
       {
          System.Threading.Monitor.Enter(mfwWrapperLock, ref lockTaken);
          foreach (respfrag tmpFrag in storedRespFrags)
          {
             if (tmpFrag.context == context)
             {
                storedRespFrags.Remove(tmpFrag);
                break;
             }
          }
          foreach (respfinal tmpFinal in storedRespFinals)
          {
             if (tmpFinal.context == context)
             {
                myRespFinal = tmpFinal;
                storedRespFinals.Remove(tmpFinal);
                break;
             }
          }
       }
       finally
       {
          if (lockTaken)
             System.Threading.Monitor.Exit(mfwWrapperLock);
       }

       if (myRespFinal != null)
       {
          evteto.view.mfw.PropertyBag myResponse = evteto.view.mfw.PropertyBag.CopyFromNativeNew(response);
          myRespFinal.callback((MsgSendResult)respType, myRespFinal.asyncContext, myResponse);
       }
    }
    #endregion

    /// <summary>
    /// Manual channel first, else the auto channel, else IntPtr.Zero, which reaches the native send
    /// unchanged when nothing is connected.
    /// </summary>
    static private System.IntPtr getChannel()
    {
       System.IntPtr currentChannel;
       bool lockTaken = false;
       try
       {
          System.Threading.Monitor.Enter(mfwWrapperLock, ref lockTaken);
          if (channel != System.IntPtr.Zero)
          {
             currentChannel = channel;
          }
          else if (channel_auto != System.IntPtr.Zero)
          {
             currentChannel = channel_auto;
          }
          else
          {
             currentChannel = System.IntPtr.Zero;
          }
       }
       finally
       {
          if (lockTaken)
             System.Threading.Monitor.Exit(mfwWrapperLock);
       }

       return currentChannel;
    }

    /// <summary>
    /// Wrapper can't exit successfully without closing the Auto channel.
    /// </summary>
    static private System.IntPtr getAutoChannel()
    {
       // Returns the auto handle without taking the lock or adding a reference.
       return channel_auto;
    }
}
}
