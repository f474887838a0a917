/*
 * Gives one logging method per level, each passing the text and its log value to NativeMfw.sysmsg.
 */
using evteto.view.mfw.native;

namespace evteto.view.mfw
{
	public static class sysmsg
	{
		public static void fatal(string text) { NativeMfw.sysmsg(log.Fatal, text); }
		public static void error(string text) { NativeMfw.sysmsg(log.Error, text); }
		public static void warn(string text) { NativeMfw.sysmsg(log.Warn, text); }
		public static void info(string text) { NativeMfw.sysmsg(log.Info, text); }
		/// <summary>
		/// service uses debug to report a message whose service name has no registered handler.
		/// </summary>
		public static void debug(string text) { NativeMfw.sysmsg(log.Debug, text); }
		public static void trace(string text) { NativeMfw.sysmsg(log.Trace, text); }
	}
}
