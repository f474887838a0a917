using System;
using evteto.view.mfw;

namespace evteto.view.mfw.example
{
   /// <summary>
   /// Starts the framework as a service provider, registers an "Echo" service that answers with
   /// the items it was sent, sends it the command line's NAME=VALUE arguments and prints the reply.
   /// </summary>
   class program
   {
      static bool echo(IntPtr message, string operation, PropertyBag Params, ref PropertyBag Response)
      {
         for (int Index = 0; Index < Params.size(); ++Index)
         {
            Response.add(Params.getName(Index), Params.get(Index));
         }
         return true;
      }

      static int Main(string[] args)
      {
         mfw.init(true);
         service.addWorker("Echo", "answers with the items it was sent", service.serverType.SharedQueue, echo);

         PropertyBag Params = new PropertyBag();
         foreach (string arg in args)
         {
            int equals = arg.IndexOf('=');
            if (equals > 0)
            {
               Params.add(arg.Substring(0, equals), arg.Substring(equals + 1));
            }
         }

         PropertyBag Response = new PropertyBag();
         mfw.MsgSendResult Result = mfw.SendMsg("Echo", "echo", Params, ref Response);
         Console.WriteLine(Result);
         Console.WriteLine(Response.flatten());

         mfw.exit();
         return (Result == mfw.MsgSendResult.msgOk) ? 0 : 1;
      }
   }
}
