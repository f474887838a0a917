/*
 * Checks workers of the PolledQueue type, whose messages and events wait until servicePoll is
 * called for that worker or for any worker. The constructor starts the framework and then polls
 * until nothing is waiting, clearing messages that earlier tests, including their broadcasts, left
 * for polled workers. The Bag and Echo helpers come from MessagingTests.
 */
using System;
using System.Collections.Generic;
using evteto.view.mfw;
using Xunit;
using static evteto.view.mfw.tests.MessagingTests;

namespace evteto.view.mfw.tests
{
   /// <summary>
   /// Polled workers stay registered for the process and get every broadcast, so each test first
   /// handles what earlier tests left waiting.
   /// </summary>
   public class PollingTests : IDisposable
   {
      public PollingTests()
      {
         mfw.init(true);
         // Keeps polling until nothing is waiting.
         while (service.servicePoll())
         {
         }
      }

      public void Dispose()
      {
         mfw.exit();
      }

      [Fact]
      public void APolledWorkerAnswersOnlyWhenPolled()
      {
         List<string> notified = new List<string>();
         // The callback receives the name of the worker for which a message has been queued.
         service.setPollNotifyCallback(name => notified.Add(name));
         Assert.True(service.addWorker("PolledEcho", "polled", service.serverType.PolledQueue, Echo));
         mfw.MsgSendResult? result = null;
         string answer = null;
         mfw.SendAsyncMsg("PolledEcho", "read", Bag("A", "1"),
            (mfw.MsgSendResult Result, PropertyBag Context, PropertyBag Response) =>
            {
               result = Result;
               answer = Response.getBag("Params").get("A");
            }, null);
         // One notification has arrived, but the request has not been served and the completion
         // callback has not run.
         Assert.Equal(new[] { "PolledEcho" }, notified);
         Assert.Null(result);

         // Serving the message runs the completion callback before servicePoll returns, so the
         // result can be read right after the call.
         Assert.True(service.servicePoll("PolledEcho"));
         Assert.Equal(mfw.MsgSendResult.msgOk, result);
         Assert.Equal("1", answer);
         Assert.False(service.servicePoll("PolledEcho"));
      }

      [Fact]
      public void PollingByNameTakesThatWorkersItemsAndPollingAnyTakesTheOldest()
      {
         List<string> served = new List<string>();
         service.MessageHandler record = (IntPtr message, string operation, PropertyBag Params, ref PropertyBag Response) =>
         {
            served.Add(service.msgGetServiceName(message) + Params.get("N"));
            return true;
         };
         service.addWorker("PollA", "polled", service.serverType.PolledQueue, record);
         service.addWorker("PollB", "polled", service.serverType.PolledQueue, record);
         // With nothing waiting, polling returns false, whether it names a worker or not.
         Assert.False(service.servicePoll());
         Assert.False(service.servicePoll("PollA"));

         mfw.PostMsg("PollA", "op", Bag("N", "1"));
         mfw.PostMsg("PollB", "op", Bag("N", "2"));
         mfw.PostMsg("PollA", "op", Bag("N", "3"));
         mfw.PostMsg("PollB", "op", Bag("N", "4"));
         Assert.True(service.servicePoll("PollB"));
         Assert.True(service.servicePoll("PollB"));
         Assert.False(service.servicePoll("PollB"));
         // Polling by name serves only that worker's messages, in posting order, and leaves
         // PollA's messages waiting.
         Assert.Equal(new[] { "PollB2", "PollB4" }, served);

         mfw.PostMsg("PollB", "op", Bag("N", "5"));
         Assert.True(service.servicePoll());
         Assert.True(service.servicePoll());
         Assert.True(service.servicePoll());
         Assert.False(service.servicePoll());
         // Polling without a name serves the oldest message first: A1 and A3 were posted before
         // B5.
         Assert.Equal(new[] { "PollB2", "PollB4", "PollA1", "PollA3", "PollB5" }, served);
      }

      [Fact]
      public void AnEventReachesAPolledWorkerThroughItsPoll()
      {
         string heard = null;
         service.addWorker("PollListener", "polled", service.serverType.PolledQueue, Echo,
            (IntPtr message, string eventClass, string eventName, PropertyBag Params) =>
               heard = service.msgGetServiceName(message) + ":" + eventClass + "/" + eventName + "=" + Params.get("A"),
            null);
         mfw.BroadcastMsg("news", "arrived", Bag("A", "1"));
         // A broadcast is held for the polled worker until it is polled, and that poll returns
         // true.
         Assert.Null(heard);
         Assert.True(service.servicePoll("PollListener"));
         Assert.Equal("PollListener:news/arrived=1", heard);
      }
   }
}
