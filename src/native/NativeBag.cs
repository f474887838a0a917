/*
 * Exposes the native property-bag functions of MessageFrameWork.dll to C#, where a bag is an
 * opaque IntPtr handle that managed code never reads directly. The extern declarations map
 * one-to-one onto native entry points, with overloads choosing between lookup by name and lookup
 * by integer index. Strings go in as UTF-16 where CharSet.Unicode is set, and bool values use the
 * default four-byte BOOL marshalling. The four managed wrappers at the end turn a native text
 * pointer into a .NET string and then hand the native buffer to NativeMfw.free, so callers of
 * those wrappers hold no native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace evteto.view.mfw.native
{
    public static class NativeBag
    {
        /// <summary>
        /// Returns a new bag handle as a raw pointer; nothing here wraps it in a SafeHandle, so
        /// pairing it with release is up to the caller.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAlloc")]
        public static extern IntPtr alloc();

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAddRef")]
        public static extern void addRef(IntPtr bag);

        /// <summary>
        /// service calls this on the bag returned by PropertyBag.CopyToNative right after the
        /// native send call returns, so that bag must not be used after that point.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagRelease")]
        public static extern void release(IntPtr bag);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagCopy")]
        public static extern void copy(IntPtr bag, IntPtr source);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAttach")]
        public static extern void attach(IntPtr bag, IntPtr source);

        /// <summary>
        /// CharSet.Unicode makes both name and value marshal as null-terminated UTF-16 strings; the
        /// add and set families take the same arguments and differ here only by entry point.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAdd", CharSet = CharSet.Unicode)]
        public static extern void add(IntPtr bag, string name, string value);

        /// <summary>
        /// bool uses the default four-byte Win32 BOOL marshalling, so true arrives as the int 1
        /// rather than a single byte; the same holds for every bool parameter and return in this
        /// class.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAddBOOL", CharSet = CharSet.Unicode)]
        public static extern void addBool(IntPtr bag, string name, bool value);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAddInt", CharSet = CharSet.Unicode)]
        public static extern void addInt(IntPtr bag, string name, int value);

        /// <summary>
        /// The ULong entry points are declared with the 32-bit uint here and in setUInt and both
        /// getUInt overloads, so values above uint.MaxValue cannot pass through these declarations.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAddULong", CharSet = CharSet.Unicode)]
        public static extern void addUInt(IntPtr bag, string name, uint value);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAddInt64", CharSet = CharSet.Unicode)]
        public static extern void addInt64(IntPtr bag, string name, long value);

        /// <summary>
        /// Only the pointer of bagToAdd crosses the boundary; what the native side does with that
        /// handle afterwards is not visible here.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagAddBag", CharSet = CharSet.Unicode)]
        public static extern void addBag(IntPtr bag, string name, IntPtr bagToAdd);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSet", CharSet = CharSet.Unicode)]
        public static extern void set(IntPtr bag, string name, string value);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSetBOOL", CharSet = CharSet.Unicode)]
        public static extern void setBool(IntPtr bag, string name, bool value);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSetInt", CharSet = CharSet.Unicode)]
        public static extern void setInt(IntPtr bag, string name, int value);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSetULong", CharSet = CharSet.Unicode)]
        public static extern void setUInt(IntPtr bag, string name, uint value);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSetInt64", CharSet = CharSet.Unicode)]
        public static extern void setInt64(IntPtr bag, string name, long value);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSetBag", CharSet = CharSet.Unicode)]
        public static extern void setBag(IntPtr bag, string name, IntPtr bagToAdd);

        /// <summary>
        /// get by name and get by index are overloads chosen by the type of the second argument: a
        /// string selects mfw_bagGet, an int selects mfw_bagGetIndex. This entry, getName and the
        /// by-index get declare Cdecl explicitly, while entries without CallingConvention use the
        /// platform default.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGet", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr get(IntPtr bag, string name);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetBOOL", CharSet = CharSet.Unicode)]
        public static extern bool getBool(IntPtr bag, string name);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetInt", CharSet = CharSet.Unicode)]
        public static extern int getInt(IntPtr bag, string name);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetULong", CharSet = CharSet.Unicode)]
        public static extern uint getUInt(IntPtr bag, string name);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetInt64", CharSet = CharSet.Unicode)]
        public static extern long getInt64(IntPtr bag, string name);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetBag", CharSet = CharSet.Unicode)]
        public static extern IntPtr getBag(IntPtr bag, string name);

        /// <summary>
        /// Returns the name at a position as a raw pointer; unlike the flatten or getErrorText
        /// wrappers, nothing here converts it or passes it to NativeMfw.free.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetName", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr getName(IntPtr bag, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetIndex", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr get(IntPtr bag, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetIndexDUP", CharSet = CharSet.Unicode)]
        public static extern IntPtr getDup(IntPtr bag, int index);

        /// <summary>
        /// The index overloads have no string parameters, so they need no CharSet; passing an int
        /// index is what selects these entry points over the by-name ones.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetBOOLIndex")]
        public static extern bool getBool(IntPtr bag, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetIntIndex")]
        public static extern int getInt(IntPtr bag, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetULongIndex")]
        public static extern uint getUInt(IntPtr bag, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetInt64Index")]
        public static extern long getInt64(IntPtr bag, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetBagIndex")]
        public static extern IntPtr getBag(IntPtr bag, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSize")]
        public static extern int size(IntPtr bag);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagContains", CharSet = CharSet.Unicode)]
        public static extern bool contains(IntPtr bag, string name);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagIsBag", CharSet = CharSet.Unicode)]
        public static extern bool isBag(IntPtr bag, string name);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagIsBagIndex")]
        public static extern bool isBag(IntPtr bag, int index);

        /// <summary>
        /// Raw form of flatten that returns a native text buffer; call flatten instead to get a
        /// managed string with the buffer already freed.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagFlatten")]
        public static extern IntPtr flattenDLL(IntPtr bag);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagRemove", CharSet = CharSet.Unicode)]
        public static extern void remove(IntPtr bag, string Name);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagClear")]
        public static extern void clear(IntPtr bag);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagRemoveIndex")]
        public static extern void remove(IntPtr bag, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagRemoveAll", CharSet = CharSet.Unicode)]
        public static extern void removeAll(IntPtr bag, string Name);

        /// <summary>
        /// valueRet is filled by the native side through the ref pointer; getNext below wraps this
        /// call and frees the returned text.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetNext", CharSet = CharSet.Unicode)]
        public static extern int getNextDLL(IntPtr bag, string Name, ref IntPtr valueRet, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetNextBag", CharSet = CharSet.Unicode)]
        public static extern int getNextBag(IntPtr bag, string Name, ref IntPtr bagRet, int index);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSetError", CharSet = CharSet.Unicode)]
        public static extern void setError(IntPtr bag, int error, string errorText);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagSetErrorText", CharSet = CharSet.Unicode)]
        public static extern void setError(IntPtr bag, string errorText);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetError")]
        public static extern int getError(IntPtr bag);

        /// <summary>
        /// Raw pointer form; getErrorText converts the text and frees the buffer.
        /// </summary>
        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagGetErrorText")]
        public static extern IntPtr getErrorTextDLL(IntPtr bag);

        [DllImport("MessageFrameWork.dll", EntryPoint = "mfw_bagFormatError")]
        public static extern IntPtr formatErrorDLL(IntPtr bag);

        //== wrappers around marshalling interface
        public static string flatten(IntPtr bag) {
            // The native text is copied into a managed string first and only then freed; swapping
            // these steps would read freed memory. Marshal.PtrToStringUni returns null when the
            // pointer is IntPtr.Zero, so ret can be null.
            IntPtr nativeText = flattenDLL(bag);
            string ret = Marshal.PtrToStringUni(nativeText);
            NativeMfw.free(nativeText);
            return ret;
        }

        /// <summary>
        /// nativeValue starts as IntPtr.Zero, the native call may replace it, the text is copied
        /// into valueRet (null if the pointer is still zero), and then the native buffer goes to
        /// NativeMfw.free. The int returned by the native call is passed back unchanged.
        /// </summary>
        public static int getNext(IntPtr bag, string Name, ref string valueRet, int index) {
            IntPtr nativeValue = IntPtr.Zero;
            int ret = getNextDLL(bag, Name, ref nativeValue, index);
            valueRet = Marshal.PtrToStringUni(nativeValue);
            NativeMfw.free(nativeValue);
            return ret;
        }

        /// <summary>
        /// Same copy-then-free sequence as flatten, applied to the bag's error text.
        /// </summary>
        public static string getErrorText(IntPtr bag) {
            IntPtr nativeText = getErrorTextDLL(bag);
            string ret = Marshal.PtrToStringUni(nativeText);
            NativeMfw.free(nativeText);
            return ret;
        }

        /// <summary>
        /// Same copy-then-free sequence, applied to the text from mfw_bagFormatError.
        /// </summary>
        public static string formatError(IntPtr bag) {
            IntPtr nativeText = formatErrorDLL(bag);
            string ret = Marshal.PtrToStringUni(nativeText);
            NativeMfw.free(nativeText);
            return ret;
        }
    }
}
