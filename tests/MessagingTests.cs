/*
 * Drives the messaging framework end to end inside one process: the constructor starts it as a
 * service provider, each test registers workers whose handlers answer requests, posts, broadcasts
 * or asynchronous sends, and Dispose stops it again. Most tests reuse the Echo handler, which
 * copies the message's service name, operation and parameters into the response so that a reply
 * shows what the worker received. Workers outlive a test, so every test registers them under names
 * no other test uses. The two tests that stop and restart the framework mid-test leave it
 * initialized, so Dispose's exit still has a started framework to stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using evteto.view.mfw;
using Xunit;

namespace evteto.view.mfw.tests
{
   /// <summary>
   /// Each test starts the framework as a service provider and stops it after. Workers stay
   /// registered for the process, so each test names its own.
   /// </summary>
   public class MessagingTests : IDisposable
   {
      /// <summary>
      /// Milliseconds allowed for any callback, task, semaphore or held message to arrive, so a
      /// lost reply fails its assertion instead of hanging the run.
      /// </summary>
      const int Wait = 5000;

      public MessagingTests()
      {
         // xUnit builds a new instance for every test, so init(true) runs before each test and the
         // exit in Dispose after it.
         mfw.init(true);
      }

      public void Dispose()
      {
         mfw.exit();
      }

      /// <summary>
      /// Used by every test here and by PollingTests through its using static import.
      /// </summary>
      internal static PropertyBag Bag(string name, string value)
      {
         PropertyBag bag = new PropertyBag();
         bag.add(name, value);
         return bag;
      }

      // Answers with the service's and operation's names and the parameters it was sent.
      internal static bool Echo(IntPtr message, string operation, PropertyBag Params, ref PropertyBag Response)
      {
         // The values come from the message handle rather than the handler's arguments, so these
         // lines check that msgGetServiceName, msgOperationName and msgParameterBag read the
         // request the message carries.
         Response.add("Service", service.msgGetServiceName(message));
         Response.add("Operation", service.msgOperationName(message));
         Response.addBag("Params", service.msgParameterBag(message));
         // Operation "fail" makes the handler return false, which
         // AHandlerReturningFalseGivesMsgError expects to reach the sender as msgError, with the
         // response items added above still delivered.
         return operation != "fail";
      }

      [Fact]
      public void ServicesAnswerRequestsOnBothThreadedQueues()
      {
         Assert.True(service.addWorker("EchoShared", "echo", service.serverType.SharedQueue, Echo));
         Assert.True(service.addWorker("EchoSerial", "echo", service.serverType.SerialQueue, Echo));

         // Both queue types share the Echo handler, so the same checks must pass for each name.
         foreach (string name in new[] { "EchoShared", "EchoSerial" })
         {
            PropertyBag response = new PropertyBag();
            Assert.Equal(mfw.MsgSendResult.msgOk, mfw.SendMsg(name, "read", Bag("A", "1"), ref response));
            Assert.Equal(name, response.get("Service"));
            Assert.Equal("read", response.get("Operation"));
            Assert.Equal("1", response.getBag("Params").get("A"));
            // The overload without a response bag still reports the handler's result.
            Assert.Equal(mfw.MsgSendResult.msgOk, mfw.SendMsg(name, "read", Bag("A", "2")));
         }
      }

      [Fact]
      public void AHandlerReturningFalseGivesMsgError()
      {
         service.addWorker("EchoFail", "echo", service.serverType.SharedQueue, Echo);
         PropertyBag response = new PropertyBag();
         Assert.Equal(mfw.MsgSendResult.msgError, mfw.SendMsg("EchoFail", "fail", Bag("A", "1"), ref response));
         // A failing handler's response still reaches the sender: the Operation item it added is
         // present.
         Assert.Equal("fail", response.get("Operation"));
      }

      [Fact]
      public void RoutingFailsForAnUnknownServiceAndWithoutAChannel()
      {
         Assert.True(service.addWorker("EchoRoute", "echo", service.serverType.SharedQueue, Echo));
         // An unregistered name is refused even though init(true) opened a default channel.
         Assert.Equal(mfw.MsgSendResult.msgRoutingFailed, mfw.SendMsg("NoSuchService", "read", Bag("A", "1")));

         mfw.exit();
         // Restarting with false opens no channel, so the worker that is still registered cannot
         // be reached; the test expects the response bag to be left empty.
         mfw.init(false);
         PropertyBag response = new PropertyBag();
         Assert.Equal(mfw.MsgSendResult.msgRoutingFailed, mfw.SendMsg("EchoRoute", "read", Bag("A", "1"), ref response));
         Assert.Equal(0, response.size());
         // Opening the default channel by hand makes the same send succeed. The test ends
         // initialized, so Dispose's exit is balanced.
         Assert.True(mfw.connectDefault());
         Assert.Equal(mfw.MsgSendResult.msgOk, mfw.SendMsg("EchoRoute", "read", Bag("A", "1")));
      }

      [Fact]
      public void AWorkerNeedsANameOfItsOwn()
      {
         Assert.True(service.addWorker("EchoTwice", "echo", service.serverType.SharedQueue, Echo));
         // A repeated name is refused even with a different queue type, and an empty name is
         // refused too.
         Assert.False(service.addWorker("EchoTwice", "echo", service.serverType.SerialQueue, Echo));
         Assert.False(service.addWorker("", "echo", service.serverType.SharedQueue, Echo));
      }

      [Fact]
      public void ChannelsAreOpenedReusedAndClosed()
      {
         service.addWorker("EchoConnect", "echo", service.serverType.SharedQueue, Echo);
         Assert.False(mfw.connectSocket("", "domain"));
         // An empty server name fails, while each later connect call succeeds although another
         // channel was opened just before.
         Assert.True(mfw.connectSocket("server", "domain"));
         Assert.True(mfw.connectSharedMem());
         Assert.True(mfw.connectDefault());
         Assert.Equal(mfw.MsgSendResult.msgOk, mfw.SendMsg("EchoConnect", "read", Bag("A", "1")));
         System.Security.SecureString password = new System.Security.SecureString();
         // Both an empty and a non-empty SecureString are accepted.
         Assert.True(mfw.connectSocketAsUser("server", "domain", "user", password));
         password.AppendChar('p');
         Assert.True(mfw.connectSocketAsUser("server", "domain", "user", password));
         Assert.Equal(mfw.MsgSendResult.msgOk, mfw.SendMsg("EchoConnect", "read", Bag("A", "1")));
         mfw.closeChannel();
         // Closing twice is accepted, and the send after it still succeeds without any channel
         // being opened again.
         mfw.closeChannel();
         Assert.Equal(mfw.MsgSendResult.msgOk, mfw.SendMsg("EchoConnect", "read", Bag("A", "1")));
      }

      [Fact]
      public void FragmentsReachTheSenderBeforeTheReply()
      {
         service.addWorker("Streamer", "streams", service.serverType.SharedQueue,
            (IntPtr message, string operation, PropertyBag Params, ref PropertyBag Response) =>
            {
               // Count "3" makes the handler send three fragments, Part=1, 2 and 3, before it
               // returns its reply.
               for (int i = 1; i <= Params.getInt("Count"); i++)
                  service.msgSendResponseFragment(message, Bag("Part", i.ToString()));
               Response.add("Done", "yes");
               return true;
            });
         List<string> parts = new List<string>();
         PropertyBag context = Bag("Who", "me");
         PropertyBag response = new PropertyBag();
         // The last argument is handed back to the fragment callback as Context, so the fragments
         // give "me1", "me2" and "me3". They are all in parts by the time SendMsg returns.
         mfw.MsgSendResult result = mfw.SendMsg("Streamer", "stream", Bag("Count", "3"), ref response,
            (PropertyBag Context, PropertyBag Fragment) => parts.Add(Context.get("Who") + Fragment.get("Part")),
            context);
         Assert.Equal(mfw.MsgSendResult.msgOk, result);
         Assert.Equal(new[] { "me1", "me2", "me3" }, parts);
         Assert.Equal("yes", response.get("Done"));
         // a plain send has no fragment callback, and its fragments are dropped
         Assert.Equal(mfw.MsgSendResult.msgOk, mfw.SendMsg("Streamer", "stream", Bag("Count", "2")));
      }

      [Fact]
      public void AsynchronousRequestsAnswerThroughCallbacks()
      {
         service.addWorker("EchoAsync", "echo", service.serverType.SharedQueue, Echo);
         service.addWorker("StreamAsync", "streams", service.serverType.SharedQueue,
            (IntPtr message, string operation, PropertyBag Params, ref PropertyBag Response) =>
            {
               // Sends one fragment and adds nothing to the response.
               service.msgSendResponseFragment(message, Bag("Part", "1"));
               return true;
            });
         // The callback may run on another thread; the TaskCompletionSource passes its values to
         // the test thread, which waits at most Wait.
         TaskCompletionSource<(mfw.MsgSendResult, string, string)> first = new TaskCompletionSource<(mfw.MsgSendResult, string, string)>();
         // The context bag Who=first comes back to the completion callback as Context.
         mfw.SendAsyncMsg("EchoAsync", "read", Bag("A", "1"),
            (mfw.MsgSendResult result, PropertyBag Context, PropertyBag Response) =>
               first.SetResult((result, Context.get("Who"), Response.getBag("Params").get("A"))),
            Bag("Who", "first"));
         Assert.True(first.Task.Wait(Wait));
         Assert.Equal((mfw.MsgSendResult.msgOk, "first", "1"), first.Task.Result);

         string fragment = null;
         TaskCompletionSource<(mfw.MsgSendResult, string)> second = new TaskCompletionSource<(mfw.MsgSendResult, string)>();
         mfw.SendAsyncMsg("StreamAsync", "stream", Bag("A", "2"),
            (mfw.MsgSendResult result, PropertyBag Context, PropertyBag Response) => second.SetResult((result, fragment)),
            (PropertyBag Context, PropertyBag Fragment) => fragment = Context.get("Who") + Fragment.get("Part"),
            Bag("Who", "second"));
         Assert.True(second.Task.Wait(Wait));
         Assert.Equal((mfw.MsgSendResult.msgOk, "second1"), second.Task.Result);

         TaskCompletionSource<mfw.MsgSendResult> unknown = new TaskCompletionSource<mfw.MsgSendResult>();
         // With no context given, an unknown service is still reported through the completion
         // callback as msgRoutingFailed.
         mfw.SendAsyncMsg("NoSuchService", "read", Bag("A", "3"),
            (mfw.MsgSendResult result, PropertyBag Context, PropertyBag Response) => unknown.SetResult(result), null);
         Assert.True(unknown.Task.Wait(Wait));
         Assert.Equal(mfw.MsgSendResult.msgRoutingFailed, unknown.Task.Result);
      }

      [Fact]
      public void APostedMessageIsServedOneWay()
      {
         TaskCompletionSource<string> served = new TaskCompletionSource<string>();
         service.addWorker("Sink", "takes posts", service.serverType.SharedQueue,
            (IntPtr message, string operation, PropertyBag Params, ref PropertyBag Response) =>
            {
               // A post expects no reply, so the handler signals the test itself: operation "note"
               // plus A "1" gives "note1".
               served.SetResult(operation + Params.get("A"));
               return true;
            });
         mfw.PostMsg("Sink", "note", Bag("A", "1"));
         Assert.True(served.Task.Wait(Wait));
         Assert.Equal("note1", served.Task.Result);
      }

      [Fact]
      public void ABroadcastReachesEveryWorkersHandler()
      {
         List<string> heard = new List<string>();
         // later tests' broadcasts reach these workers too
         SemaphoreSlim each = new SemaphoreSlim(0);
         service.BroadcastHandler listen = (IntPtr message, string eventClass, string eventName, PropertyBag Params) =>
         {
            // The two workers' handlers can run on different threads, so both the list and the
            // semaphore guard the shared state.
            lock (heard)
               heard.Add(service.msgGetServiceName(message) + ":" + eventClass + "/" + eventName + "=" + Params.get("A"));
            each.Release();
         };
         // The two extra arguments register listen as the broadcast handler and no abort handler.
         service.addWorker("ListenerOne", "listens", service.serverType.SharedQueue, Echo, listen, null);
         service.addWorker("ListenerTwo", "listens", service.serverType.SerialQueue, Echo, listen, null);
         mfw.BroadcastMsg("news", "arrived", Bag("A", "1"));
         // Each worker's handler releases the semaphore once, so two waits confirm both workers
         // heard the broadcast; the sort removes any dependence on which worker ran first.
         Assert.True(each.Wait(Wait) && each.Wait(Wait));
         heard.Sort();
         Assert.Equal(new[] { "ListenerOne:news/arrived=1", "ListenerTwo:news/arrived=1" }, heard);
      }

      [Fact]
      public void ASerialQueueServesOneMessageAtATimeInOrder()
      {
         List<string> order = new List<string>();
         // running counts handlers in flight and most keeps the highest count seen, so most
         // staying 1 means no two messages overlapped.
         int running = 0, most = 0;
         CountdownEvent all = new CountdownEvent(5);
         service.addWorker("Serial", "serial", service.serverType.SerialQueue,
            (IntPtr message, string operation, PropertyBag Params, ref PropertyBag Response) =>
            {
               int now = Interlocked.Increment(ref running);
               most = Math.Max(most, now);
               // The pause leaves time for a second message to start while this one runs, if the
               // queue allowed it.
               Thread.Sleep(20);
               order.Add(Params.get("N"));
               Interlocked.Decrement(ref running);
               all.Signal();
               return true;
            });
         for (int i = 0; i < 5; i++)
            mfw.PostMsg("Serial", "step", Bag("N", i.ToString()));
         Assert.True(all.Wait(Wait));
         Assert.Equal(1, most);
         // The items must come out in the order they were posted.
         Assert.Equal(new[] { "0", "1", "2", "3", "4" }, order);
      }

      /// <summary>
      /// A worker that marks each request pending and hands the message to the test.
      /// </summary>
      static BlockingQueue Deferring(string name, service.AbortHandler onAbort)
      {
         // Handles of held messages, taken by the test with Next.
         BlockingQueue held = new BlockingQueue();
         service.addWorker(name, "defers", service.serverType.SharedQueue,
            (IntPtr message, string operation, PropertyBag Params, ref PropertyBag Response) =>
            {
               // After marking the message pending, returning true sends no reply; the sender
               // stays blocked until the test answers or aborts the message through the queued
               // handle.
               service.msgMarkPending(message);
               held.Add(message);
               return true;
            }, null, onAbort);
         return held;
      }

      /// <summary>
      /// Next takes the next held message and fails the test if none arrives within Wait.
      /// </summary>
      class BlockingQueue : System.Collections.Concurrent.BlockingCollection<IntPtr>
      {
         public IntPtr Next()
         {
            Assert.True(TryTake(out IntPtr message, Wait));
            return message;
         }
      }

      [Fact]
      public void APendingReplyIsSentLaterFromAnotherThread()
      {
         BlockingQueue held = Deferring("Deferred", null);
         // SendMsg blocks until the pending message is answered, so it runs on a pool thread while
         // the test answers.
         Task<(mfw.MsgSendResult, PropertyBag)> sent = Task.Run(() =>
         {
            PropertyBag response = new PropertyBag();
            mfw.MsgSendResult result = mfw.SendMsg("Deferred", "later", Bag("A", "1"), ref response);
            return (result, response);
         });
         IntPtr message = held.Next();
         // Still unfinished after 100 ms, which shows that returning from the handler sent no
         // reply.
         Assert.False(sent.Wait(100));
         // The answer comes from a thread other than the handler's. Passing false makes the sender
         // see msgError, and the bag becomes its response.
         Thread other = new Thread(() => service.msgPendingResponse(message, false, Bag("Answer", "42")));
         other.Start();
         Assert.True(sent.Wait(Wait));
         Assert.Equal(mfw.MsgSendResult.msgError, sent.Result.Item1);
         Assert.Equal("42", sent.Result.Item2.get("Answer"));
      }

      [Fact]
      public void ClosingTheChannelAbortsItsPendingMessages()
      {
         List<bool> aborted = new List<bool>();
         // The abort handler records whether the message already reads as aborted when the handler
         // is called.
         BlockingQueue held = Deferring("Abandoned", (IntPtr message) => aborted.Add(service.msgIsAborted(message)));
         Assert.True(mfw.connectSharedMem());
         Task<mfw.MsgSendResult> sent = Task.Run(() => mfw.SendMsg("Abandoned", "later", Bag("A", "1")));
         IntPtr message = held.Next();
         Assert.False(service.msgIsAborted(message));

         // Closing the channel ends the blocked send with msgCancelled and calls the abort handler
         // once, with msgIsAborted already true.
         mfw.closeChannel();
         Assert.True(sent.Wait(Wait));
         Assert.Equal(mfw.MsgSendResult.msgCancelled, sent.Result);
         Assert.Equal(new[] { true }, aborted);
         Assert.True(service.msgIsAborted(message));
         // Answering a message that was aborted is still allowed; the test only needs the call to
         // return.
         service.msgPendingResponse(message, true, Bag("Late", "dropped"));

         // the auto channel still carries requests, and closing it at exit aborts its own
         sent = Task.Run(() => mfw.SendMsg("Abandoned", "later", Bag("A", "2")));
         message = held.Next();
         // exit closes the automatic channel and aborts this second held message as well.
         // init(true) restarts the framework so that Dispose's exit is balanced.
         mfw.exit();
         Assert.True(sent.Wait(Wait));
         Assert.Equal(mfw.MsgSendResult.msgCancelled, sent.Result);
         Assert.Equal(new[] { true, true }, aborted);
         mfw.init(true);
      }
   }
}
