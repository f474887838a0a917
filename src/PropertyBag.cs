/*
 * Stores an ordered list of named values, each either a string or a nested PropertyBag, and
 * converts the whole tree to and from a native bag handle. Booleans and integers are kept as text
 * and parsed back on read by the typed getters. Name lookups compare case-insensitively and stop
 * at the first item with that name, so add-style methods can create duplicates while set-style
 * methods update that first match. Native conversion recurses through nested bags and releases
 * each intermediate native handle it creates, and the ErrorCode and ErrorText entries give a bag a
 * shared error convention.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace evteto.view.mfw
{
   public class PropertyBag
   {
      // Piggy back on ArrayList
      IList Items = new ArrayList();

      public PropertyBag()
      {
      }

      /// <summary>
      /// Always appends, so a name already present gains a second entry; set updates the first
      /// match instead.
      /// </summary>
      public void add(string Name, string Value)
      {
         Item Pair = new Item(Name, Value);
         Items.Add(Pair);
      }

      public void addBag(string Name, PropertyBag Value)
      {
         Item Pair = new Item(Name, Value);
         Items.Add(Pair);
      }
      /// <summary>
      /// bool.ToString yields "True" or "False", which getBool parses back with Convert.ToBoolean.
      /// </summary>
      public void addBool(string Name, bool Value)
      {
         Item Pair = new Item(Name, Value.ToString());
         Items.Add(Pair);
      }

      public void addInt(string Name, int Value)
      {
         Item Pair = new Item(Name, Value.ToString());
         Items.Add(Pair);
      }

      /// <summary>
      /// Shares the addInt name but takes a long; read it back with getLong, because
      /// Convert.ToInt32 in getInt throws OverflowException for text outside the int range.
      /// </summary>
      public void addInt(string Name, long Value)
      {
         Item Pair = new Item(Name, Value.ToString());
         Items.Add(Pair);
      }

      public void clear()
      {
         Items.Clear();
      }

      /// <summary>
      /// True when any item has this name, whether it holds a string or a bag, unlike the typed
      /// getters.
      /// </summary>
      public bool contains(string Name)
      {
         Item Pair = find(Name);
         if (Pair == null)
            return false;

         return true;
      }

      /// <summary>
      /// Appends the native bag's entries to this bag without clearing existing items and returns
      /// this, so a freshly made bag can be filled in one expression as CopyFromNativeNew does. The
      /// handle passed in is not released here.
      /// </summary>
      public PropertyBag CopyFromNative(IntPtr handle)
      {
         int size = evteto.view.mfw.native.NativeBag.size(handle);

         for (int Index = 0; Index < size; ++Index)
         {
            string Name = Marshal.PtrToStringUni(evteto.view.mfw.native.NativeBag.getName(handle, Index));

            if (evteto.view.mfw.native.NativeBag.isBag(handle, Index))
            {
               // A nested native bag is copied recursively into a new PropertyBag, then the handle
               // returned by getBag is released, since only the managed copy is kept.
               IntPtr nativeBag = evteto.view.mfw.native.NativeBag.getBag(handle, Index);
               Items.Add(new Item(Name, PropertyBag.CopyFromNativeNew(nativeBag)));
               evteto.view.mfw.native.NativeBag.release(nativeBag);
            }
            else
            {
               // getDup returns a native string that is freed with NativeMfw.free once it has been
               // marshaled into a managed string.
               IntPtr nativeString = evteto.view.mfw.native.NativeBag.getDup(handle, Index);
               string Value = Marshal.PtrToStringUni(nativeString);
               evteto.view.mfw.native.NativeMfw.free(nativeString);
               Items.Add(new Item(Name, Value));
            }
         }
         return this;
      }

      static public PropertyBag CopyFromNativeNew(IntPtr handle)
      {
         PropertyBag newbag = new PropertyBag();

         return newbag.CopyFromNative(handle);
      }

      public IntPtr CopyToNative()
      {
         return CopyToNative(evteto.view.mfw.native.NativeBag.alloc());
      }

      /// <summary>
      /// Writes every item into the given handle in list order and returns that same handle; the
      /// parameterless overload supplies a newly allocated one, which flatten and the mfw send
      /// methods release with NativeBag.release after use.
      /// </summary>
      public IntPtr CopyToNative(IntPtr handle)
      {
         foreach (Item OnePair in Items)
         {
            // Items hold only strings or PropertyBags, so anything that is not a string is treated
            // as a nested bag.
            if (OnePair.value.GetType() == typeof(System.String))
            {
               evteto.view.mfw.native.NativeBag.add(handle, OnePair.name, (string)OnePair.value);
            }
            else
            {
               // Each nested bag becomes its own native bag, is attached under the item's name,
               // and the local handle is then released.
               IntPtr nativeBag = ((PropertyBag)OnePair.value).CopyToNative();
               evteto.view.mfw.native.NativeBag.addBag(handle, OnePair.name, nativeBag);
               evteto.view.mfw.native.NativeBag.release(nativeBag);
            }
         }
         return handle;
      }

      /// <summary>
      /// Builds a temporary native copy, lets the native side produce the string form, and releases
      /// the copy before returning.
      /// </summary>
      public string flatten()
      {
         IntPtr nativeBag = CopyToNative();
         string bstr = evteto.view.mfw.native.NativeBag.flatten(nativeBag);
         evteto.view.mfw.native.NativeBag.release(nativeBag);
         return bstr;
      }

      /// <summary>
      /// Combines ErrorCode and ErrorText into one message: code 0 with text "Disk full" returns
      /// "Disk full", code 0 with no text returns "Unspecified error", and a nonzero code is
      /// appended as "(ErrorCode = n)", after a " - " separator when text exists.
      /// </summary>
      public string formatError()
      {
         int numErr = getInt("ErrorCode");
         string sErr = get("ErrorText");

         if (numErr != 0)
         {
            if (!string.IsNullOrEmpty(sErr))
            {
               sErr += " - ";
            }
            sErr += " (ErrorCode = " + numErr + ")";
         }
         else if (string.IsNullOrEmpty(sErr))
         {
            sErr = "Unspecified error";
         }

         return sErr;
      }

      /// <summary>
      /// Returns null when the name is missing or its first match holds a bag.
      /// </summary>
      public string get(string Name)
      {
         Item Pair = findString(Name);
         if (Pair != null)
            return (string)Pair.value;
         return null;
      }

      /// <summary>
      /// Returns null when Index is past the end or the item there holds a bag.
      /// </summary>
      public string get(int Index)
      {
         Item Pair = getString(Index);
         if (Pair != null)
            return (string)Pair.value;
         return null;
      }

      /// <summary>
      /// Never returns null: on a miss a new empty bag is returned that is not stored here, so
      /// edits to it are lost unless it is passed to setBag.
      /// </summary>
      public PropertyBag getBag(string Name)
      {
         Item Pair = findBag(Name);
         if (Pair != null)
            return (PropertyBag)Pair.value;

         return new PropertyBag();
      }

      public PropertyBag getBag(int Index)
      {
         Item Pair = getPBag(Index);
         if (Pair != null)
            return (PropertyBag)Pair.value;

         return new PropertyBag();
      }

      /// <summary>
      /// Missing or bag-valued names read as false; stored text that Convert.ToBoolean does not
      /// accept throws FormatException.
      /// </summary>
      public bool getBool(string Name)
      {
         Item Pair = findString(Name);
         if (Pair != null)
            return Convert.ToBoolean((string)Pair.value);
         return false;
      }

      public bool getBool(int Index)
      {
         Item Pair = getString(Index);
         if (Pair != null)
            return Convert.ToBoolean((string)Pair.value);
         return false;
      }

      /// <summary>
      /// Returns ErrorCode, or -1 when the code is 0 or absent but ErrorText is non-empty, so any
      /// nonzero result means an error was recorded. Example: a bag holding only ErrorText
      /// "timeout" gives -1.
      /// </summary>
      public int getError()
      {
         int numErr = getInt("ErrorCode");
         if (numErr == 0)
         {
            string sErr = get("ErrorText");
            if (!string.IsNullOrEmpty(sErr)) numErr = -1;
         }
         return numErr;
      }

      /// <summary>
      /// Prefers ErrorText; when it is empty or absent and ErrorCode is nonzero, returns "ErrorCode
      /// = n", otherwise returns the empty or null text unchanged.
      /// </summary>
      public string getErrorText()
      {
         string sErr = get("ErrorText");
         if (string.IsNullOrEmpty(sErr))
         {
            int numErr = getInt("ErrorCode");
            if (numErr != 0)
            {
               sErr = "ErrorCode = " + numErr;
            }
         }
         return sErr;
      }

      /// <summary>
      /// Missing or bag-valued names give 0, the same as a stored "0"; contains tells them apart.
      /// </summary>
      public int getInt(string Name)
      {
         Item Pair = findString(Name);
         if (Pair != null)
            return Convert.ToInt32((string)Pair.value);
         return 0;
      }

      public int getInt(int Index)
      {
         Item Pair = getString(Index);
         if (Pair != null)
            return Convert.ToInt32((string)Pair.value);
         return 0;
      }

      public Int64 getLong(string Name)
      {
         Item Pair = findString(Name);
         if (Pair != null)
            return Convert.ToInt64((string)Pair.value);
         return 0;
      }

      public Int64 getLong(int Index)
      {
         Item Pair = getString(Index);
         if (Pair != null)
            return Convert.ToInt64((string)Pair.value);
         return 0;
      }

      /// <summary>
      /// Returns an empty string rather than null when Index is at or past the end, and reports the
      /// names of bag items too.
      /// </summary>
      public string getName(int Index)
      {
         Item Pair = (Index < Items.Count) ? (Item)Items[Index] : null;
         if (Pair != null)
            return Pair.name;
         else
            return "";
      }

      /// <summary>
      /// Scans forward from Index for a string item with this name, sets ValueRet and returns the
      /// position after it so the next call resumes there; returns 0 and leaves ValueRet unchanged
      /// when none is left. Example: for a="1", b="2", a="3", starting at 0 gives "1" and 1, from 1
      /// gives "3" and 3, from 3 gives 0. A hit always returns at least 1, so 0 only means no
      /// match.
      /// </summary>
      public int getNext(string Name, ref string ValueRet, int Index)
      {
         for (int i = Index; i < Items.Count; i++)
         {
            if (string.Compare(((Item)Items[i]).name, Name, true) == 0)
            {
               Item Pair = (Item)Items[i];
               if (Pair.value.GetType() == typeof(string))
               {
                  ValueRet = (string)Pair.value;
                  return (i + 1);
               }
            }
         }
         return 0;
      }

      /// <summary>
      /// Same resumable scan as getNext but for bag items; same-named string items are passed over.
      /// </summary>
      public int getNextBag(string Name, ref PropertyBag ValueRet, int Index)
      {
         for (int i = Index; i < Items.Count; i++)
         {
            if (string.Compare(((Item)Items[i]).name, Name, true) == 0)
            {
               Item Pair = (Item)Items[i];
               if (Pair.value.GetType() == typeof(PropertyBag))
               {
                  ValueRet = (PropertyBag)Pair.value;
                  return (i + 1);
               }
            }
         }
         return 0;
      }

      public bool isBag(string Name)
      {
         Item Pair = findBag(Name);
         if (Pair != null) return true;
         return false;
      }

      public bool isBag(int Index)
      {
         Item Pair = getPBag(Index);
         if (Pair != null) return true;
         return false;
      }

      /// <summary>
      /// Removes only the first item with this name, of either kind; Count is cached, but the loop
      /// returns right after RemoveAt, so the index shift never matters.
      /// </summary>
      public void remove(string Name)
      {
         for (int Index = 0, Count = Items.Count; Index < Count; ++Index)
         {
            if (string.Compare(((Item)Items[Index]).name, Name, true) == 0)
            {
               Items.RemoveAt(Index);
               return;
            }
         }
      }

      /// <summary>
      /// Indices at or past the end are ignored.
      /// </summary>
      public void remove(int Index)
      {
         if (Index < Items.Count)
            Items.RemoveAt(Index);
      }

      public void removeAll(string Name)
      {
         for (int Index = 0; Index < Items.Count; ++Index)
         {
            if (string.Compare(((Item)Items[Index]).name, Name, true) == 0)
            {
               Items.RemoveAt(Index);
               // RemoveAt shifts the next item into this slot, so Index steps back to check it
               // again; without this, adjacent duplicates would be skipped.
               --Index;
            }
         }
      }

      /// <summary>
      /// Replaces the value of the first same-named item when it holds a string; if there is none,
      /// or that first item is a bag, a new string item is appended under the same name.
      /// </summary>
      public void set(string Name, string Value)
      {
         Item Pair = findString(Name);
         if (Pair != null)
            Pair.value = Value;
         else
            Items.Add(new Item(Name, Value));
      }

      /// <summary>
      /// Mirror of set for bags: if the first same-named item holds a string, a second item with
      /// that name is appended.
      /// </summary>
      public void setBag(string Name, PropertyBag Value)
      {
         Item Pair = findBag(Name);
         if (Pair != null)
            Pair.value = Value;
         else
            Items.Add(new Item(Name, Value));
      }

      public void setBool(string Name, bool Value)
      {
         Item Pair = findString(Name);
         if (Pair != null)
            Pair.value = Value.ToString();
         else
            Items.Add(new Item(Name, Value.ToString()));
      }

      /// <summary>
      /// Each setError overload first clears every item, so afterwards the bag carries only the
      /// error fields read by getError, getErrorText and formatError.
      /// </summary>
      public void setError(int ErrorCode)
      {
         Items.Clear();
         addInt("ErrorCode", ErrorCode);
      }

      public void setError(int ErrorCode, string ErrorText)
      {
         Items.Clear();
         addInt("ErrorCode", ErrorCode);
         add("ErrorText", ErrorText);
      }

      public void setError(string ErrorText)
      {
         Items.Clear();
         add("ErrorText", ErrorText);
      }

      public void setInt(string Name, int Value)
      {
         Item Pair = findString(Name);
         if (Pair != null)
            Pair.value = Value.ToString();
         else
            Items.Add(new Item(Name, Value.ToString()));
      }

      public void setLong(string Name, Int64 Value)
      {
         Item Pair = findString(Name);
         if (Pair != null)
            Pair.value = Value.ToString();
         else
            Items.Add(new Item(Name, Value.ToString()));
      }

      public int size()
      {
         return Items.Count;
      }

      /// <summary>
      /// A name and value pair; value holds either a string or a PropertyBag, the only kinds the
      /// two constructors accept and the only kinds CopyToNative and the typed lookups handle.
      /// </summary>
      class Item
      {
         public Item(string Name, string Value)
         {
            name = Name;
            value = Value;
         }
         public Item(string Name, PropertyBag Value)
         {
            name = Name;
            value = Value;
         }
         public string name;
         public object value;
      }

      /// <summary>
      /// Matches the first item by name regardless of value kind; used by contains.
      /// </summary>
      private Item find(string Name)
      {
         foreach (Item OnePair in Items)
         {
            if (string.Compare(OnePair.name, Name, true) == 0)
            {
               return OnePair;
            }
         }
         return null;
      }

      /// <summary>
      /// Looks only at the first item whose name matches: returns it if it holds a bag, otherwise
      /// null, without searching later duplicates. findString applies the same rule to strings.
      /// </summary>
      private Item findBag(string Name)
      {
         foreach (Item OnePair in Items)
         {
            if (string.Compare(OnePair.name, Name, true) == 0)
            {
               if (OnePair.value.GetType() == typeof(PropertyBag))
               {
                  return OnePair;
               }
               else
               {
                  return null;
               }
            }
         }
         return null;
      }

      private Item findString(string Name)
      {
         foreach (Item OnePair in Items)
         {
            if (string.Compare(OnePair.name, Name, true) == 0)
            {
               if (OnePair.value.GetType() == typeof(string))
               {
                  return OnePair;
               }
               else
               {
                  return null;
               }
            }
         }
         return null;
      }

      /// <summary>
      /// Index-based counterpart of findBag: null past the end or when that item is a string;
      /// getString does the same for strings.
      /// </summary>
      private Item getPBag(int Index)
      {
         if (Index >= Items.Count)
            return null;

         Item Pair = (Item)Items[Index];

         if (Pair.value.GetType() != typeof(PropertyBag))
            return null;

         return Pair;
      }

      private Item getString(int Index)
      {
         if (Index >= Items.Count)
            return null;

         Item Pair = (Item)Items[Index];

         if (Pair.value.GetType() != typeof(string))
            return null;

         return Pair;
      }
   }
}
