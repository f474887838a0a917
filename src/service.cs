using System;
using System.Collections;
using evteto.view.mfw.native;
using System.Runtime.InteropServices;

namespace evteto.view.mfw
{
    /// <summary>
    /// Registers managed services with the native framework and bridges native bag pointers to
    /// PropertyBag objects for handler calls.
    /// </summary>
    public class service
    {
        public enum serverType { 
                /// <summary>
                /// A "multi-threaded" Request/Response queue.
                /// All messages go on the same queue for all instances of the server.
                /// </summary>
                SharedQueue,		 

                /// <summary>
                /// A sequential Request/Response queue with
                /// a serial queue for each user.
                /// i.e. each username gets assigned a queue
                /// with a single serial server thread that
                /// operates on that username's messages only.
                /// </summary>
                SerialQueue,		 	 	
	
                /// <summary>
                /// A polled Request/Response queue.
                /// No threads are monitoring the queue.
                /// The callback function provided is polled by a
                /// thread or threads at the discretion of the user.
                /// </summary>
                PolledQueue, 		

            };  //!< Queuing Type Enum for incoming messages to be served

        public delegate bool MessageHandler(IntPtr message,
                        string operation,
                        PropertyBag Params, ref PropertyBag Response);

        public delegate void BroadcastHandler(IntPtr message,
                        string eventClass, string eventName, PropertyBag Params);

        public delegate void AbortHandler(IntPtr message);  //!< Callback Function when the message corresponding to the message
                                                     //!< parameter has been aborted because the client has disconnected
                                                     //!< while the message is still pending. This allows the service to
                                                     //!< release any resources it may have been using.
        public delegate void PollNotif(string serviceName) ;     //!< Callback Function for notifications when Messages are ready to be processed by a polled service

        // local storage of the service information
        private class ServiceData
        {
            public string name;
            public string description;
            public MessageHandler msgHandler;
            public BroadcastHandler bcHandler;
            public AbortHandler abHandler;

			public mfwMessageHandler mfwMHandler;
			public mfwBroadcastHandler mfwBHandler;
			public mfwAbortHandler mfwAHandler;

			public ServiceData(string _name, string _description, MessageHandler _msgHandler, BroadcastHandler _bcHandler, AbortHandler _abHandler,
				                mfwMessageHandler _mfwMHandler, mfwBroadcastHandler _mfwBHandler, mfwAbortHandler _mfwAHandler)
			{
				name = _name;
				description = _description;
				msgHandler = _msgHandler;
				bcHandler = _bcHandler;
				abHandler = _abHandler;
				mfwMHandler = _mfwMHandler;
				mfwBHandler = _mfwBHandler;
				mfwAHandler = _mfwAHandler;
			}
        }

        /// <summary>
        /// Guarded by mfw.mfwWrapperLock. Entries are only ever added in the shown code, so
        /// registered delegates stay alive for the life of the process.
        /// </summary>
        private static IList storedServiceData = new ArrayList();

        public static bool addWorker(string Name, String Description, serverType Type, MessageHandler MsgHandler)
        {
            return addWorker(Name, Description, Type, MsgHandler, null, null);
        }

        public static bool addWorker(string Name, string Description, serverType type,
                       MessageHandler MsgHandler, BroadcastHandler BCHandler, AbortHandler AbHandler)
        {
			// Every service uses the same static bridge methods. Dispatch to the right managed
			// handler happens later by service name in getService.
			ServiceData serviceData = new ServiceData(Name, Description, MsgHandler, BCHandler, AbHandler, myMessageHandler, myBroadcastHandler, myAbortHandler);

			//store this so we can use it later to call
			lock (mfw.mfwWrapperLock)
			{
				storedServiceData.Add(serviceData);
			}

			// The serverType value goes in the low bits, and the flag 32 is always set on top of it.
			// For example, PolledQueue (2) becomes 34.
			int typeCode = (int)type;
			typeCode |= 32;
			// If the native registration fails, the entry added to storedServiceData above still
			// remains.
			return NativeMfw.addWorker(typeCode, Name, Description, serviceData.mfwMHandler, serviceData.mfwBHandler, serviceData.mfwAHandler);
        }

        static PollNotif theNotifCallback = null;
        static mfwPollNotif theMfwNotifCallback = new mfwPollNotif(myNotifCallback);

        /// <summary>
        /// theMfwNotifCallback is a static field created once, so the delegate handed to native
        /// code is never collected. Only the managed target is replaced on each call.
        /// </summary>
        public static void setPollNotifyCallback(PollNotif callback)
        {
            //wrap it in a delegate (because marshalling + threading)
            theNotifCallback = new PollNotif(callback);
            NativeMfw.workerPollNotif(theMfwNotifCallback);
        }

        public static bool servicePoll()
        {
            // A null service name is passed to the native poll.
            return NativeMfw.workerPoll(null);
        }

        public static bool servicePoll(string serviceName)
        {
            return NativeMfw.workerPoll(serviceName);
        }

        /// <summary>
        /// Params is copied into a new native bag that exists only for this call. It is released
        /// after sending, so the caller's PropertyBag is untouched.
        /// </summary>
        public static void msgSendResponseFragment(IntPtr message, PropertyBag Params)
        {
            IntPtr nativeParams = Params.CopyToNative();

            NativeMfw.msgSendResponseFragment(message, nativeParams, IntPtr.Zero, 0, false);
            /*
	         * This frees everything in the bag including the binary object. IF the service
	         * wanted to release the binary bag ownership, then it should be sending the 'Response' portion
	         * as another Parameter (bag inside this bag)
	         */
            NativeBag.release(nativeParams);
        }

        public static void msgMarkPending(IntPtr message)
        {
            NativeMfw.msgMarkPending(message);
        }

        /// <summary>
        /// Sends the final reply for a message that was earlier marked pending. The temporary
        /// native copy is released afterwards.
        /// </summary>
        public static void msgPendingResponse(IntPtr message, bool fOk, PropertyBag Params)
        {
            IntPtr nativeParams = Params.CopyToNative();

            NativeMfw.msgSendResponse(message, fOk, nativeParams, IntPtr.Zero, 0, false);
            /*
	         * This frees everything in the bag including the binary object. IF the service
	         * wanted to release the binary bag ownership, then it should be sending the 'Response' portion
	         * as another Parameter (bag inside this bag)
	         */
            NativeBag.release(nativeParams);
        }

        public static bool msgIsAborted(IntPtr message)
        {
            return NativeMfw.msgIsAborted(message);
        }

        public static String msgGetServiceName(IntPtr message)
        {
            return Marshal.PtrToStringUni(NativeMfw.msgServiceName(message));
        }

        public static String msgOperationName(IntPtr message)
        {
            return Marshal.PtrToStringUni(NativeMfw.msgOperationName(message));
        }

        /// <summary>
        /// Returns a managed copy, so changes to it do not reach the native message.
        /// </summary>
        public static PropertyBag msgParameterBag(IntPtr message)
        {
            return PropertyBag.CopyFromNativeNew(NativeMfw.msgParameterBag(message));
        }

		/// <summary>
		/// When no registered service matches, this returns false, which reports the operation as
		/// not recognized.
		/// </summary>
		private static bool myMessageHandler(IntPtr message,
					 string operation,
					 IntPtr Params, IntPtr bin, int sbin,
					 IntPtr Response, IntPtr binResp, int sbinResp)
		{
			//look for the service specified for the message, and call it
			ServiceData sd = getService(message);

			if (sd == null) { return false; }

			PropertyBag paramBag = PropertyBag.CopyFromNativeNew(Params);
			// Response is copied in and then written back after the handler runs. A handler that
			// replaces responseBag through ref has its new bag copied into the native Response.
			PropertyBag responseBag = PropertyBag.CopyFromNativeNew(Response);

			bool retValue = sd.msgHandler(message, operation, paramBag, ref responseBag);

			//copy back to native memory
			responseBag.CopyToNative(Response);

			return retValue;
		}

		private static void myBroadcastHandler(IntPtr message, string eventClass, string eventName, IntPtr Params)
		{
			ServiceData sd = getService(message);

			// Broadcast and abort handlers are optional. The shorter addWorker overload passes
			// null for both.
			if ((sd == null) || (sd.bcHandler == null)) { return; }

			PropertyBag paramBag = PropertyBag.CopyFromNativeNew(Params);
			sd.bcHandler(message, eventClass, eventName, paramBag);
		}

		private static void myAbortHandler(IntPtr message)
		{
			ServiceData sd = getService(message);

			if ((sd == null) || (sd.abHandler == null)) { return; }

			sd.abHandler(message);
		}


		private static void myNotifCallback(string serviceName)
        {
            // Throws NullReferenceException if native code notifies before setPollNotifyCallback
            // has stored a target.
            theNotifCallback(serviceName);
        }

		/// <summary>
		/// Finds the first registered service whose name equals the message's service name.
		/// Duplicate registrations under one name never receive calls after the first.
		/// </summary>
		private static ServiceData getService(IntPtr message)
		{
			string serviceName = msgGetServiceName(message);
			lock (mfw.mfwWrapperLock)
			{

				foreach(ServiceData sd in storedServiceData)
				{
					if (sd.name == serviceName) { return sd; }
				}
			}

			// Logged at debug level only. Callers treat the null result as "not handled".
			sysmsg.debug("CSharp service not found: " + serviceName);
			return null;
		}


    } // end of "service" class

} // end of namespace 
