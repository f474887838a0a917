/*
 * Round-trips PropertyBag through its native handle form and checks that the NativeBag wrappers
 * for flattening, walking by name and error text give the same results as PropertyBag. Every
 * handle made by CopyToNative is released with NativeBag.release after use. The last test
 * redirects the process's stderr descriptor into a temporary file to check the lines that sysmsg
 * writes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using evteto.view.mfw;
using evteto.view.mfw.native;
using Xunit;

namespace evteto.view.mfw.tests
{
   public class NativeBagTests
   {
      /// <summary>
      /// Three levels deep, with items "A" and "a" that differ only in case, in the order A, K, a.
      /// </summary>
      static PropertyBag Sample()
      {
         PropertyBag bag = new PropertyBag();
         bag.add("A", "1");
         PropertyBag child = new PropertyBag();
         child.add("X", "y");
         PropertyBag grandChild = new PropertyBag();
         grandChild.add("Deep", "d");
         child.addBag("G", grandChild);
         bag.addBag("K", child);
         bag.add("a", "2");
         return bag;
      }

      [Fact]
      public void ABagComesBackFromTheNativeSideUnchanged()
      {
         IntPtr handle = Sample().CopyToNative();
         // The copy keeps item order, name case and nested bags.
         PropertyBag back = PropertyBag.CopyFromNativeNew(handle);
         NativeBag.release(handle);

         Assert.Equal(3, back.size());
         Assert.Equal(new[] { "A", "K", "a" }, new[] { back.getName(0), back.getName(1), back.getName(2) });
         Assert.Equal("1", back.get(0));
         Assert.Equal("2", back.get(2));
         Assert.Equal("y", back.getBag("K").get("X"));
         Assert.Equal("d", back.getBag("K").getBag("G").get("Deep"));

         PropertyBag appended = new PropertyBag();
         appended.add("First", "f");
         handle = back.CopyToNative();
         // CopyFromNative appends to a bag that is not empty: one item plus three gives four, with
         // K moved from index 1 to 2.
         appended.CopyFromNative(handle);
         NativeBag.release(handle);
         Assert.Equal(4, appended.size());
         Assert.Equal("K", appended.getName(2));
      }

      [Fact]
      public void FlattenWritesNameValueItemsAndChildBagsInBraces()
      {
         Assert.Equal("A=1;K={X=y;G={Deep=d}};a=2", Sample().flatten());
         // A bag with no items flattens to an empty string.
         Assert.Equal("", new PropertyBag().flatten());
      }

      [Fact]
      public void NativeWrappersWalkAndReadErrorsAsPropertyBagDoes()
      {
         PropertyBag bag = Sample();
         // The layout becomes 0 A=1, 1 K bag, 2 a=2, 3 A bag, 4 A=3.
         bag.addBag("A", new PropertyBag());
         bag.add("A", "3");
         IntPtr handle = bag.CopyToNative();
         Assert.Equal(bag.flatten(), NativeBag.flatten(handle));
         string value = null;
         // getNext matches names without regard to case and returns the index after the match:
         // from 0 it finds index 0 and returns 1, from 1 it finds index 2 and returns 3, and from
         // 3 it skips the bag and finds index 4, returning 5.
         int next = NativeBag.getNext(handle, "a", ref value, 0);
         Assert.Equal(("1", 1), (value, next));
         next = NativeBag.getNext(handle, "a", ref value, next);
         Assert.Equal(("2", 3), (value, next));
         next = NativeBag.getNext(handle, "a", ref value, next);
         Assert.Equal(("3", 5), (value, next));
         Assert.Equal(0, NativeBag.getNext(handle, "a", ref value, next));
         // When nothing is left, the native walk returns 0 and sets the value to null.
         Assert.Null(value);
         NativeBag.release(handle);

         // The fourth bag carries no error, which covers the empty case.
         PropertyBag[] errors = { new PropertyBag(), new PropertyBag(), new PropertyBag(), new PropertyBag() };
         errors[0].setError(5, "bad");
         errors[1].setError(7);
         errors[2].setError("only text");
         foreach (PropertyBag error in errors)
         {
            handle = error.CopyToNative();
            Assert.Equal(error.getErrorText(), NativeBag.getErrorText(handle));
            Assert.Equal(error.formatError(), NativeBag.formatError(handle));
            NativeBag.release(handle);
         }
      }

      [DllImport("libc")] static extern int dup(int fd);
      [DllImport("libc")] static extern int dup2(int fd, int fd2);
      [DllImport("libc")] static extern int open(string path, int flags, int mode);
      [DllImport("libc")] static extern int close(int fd);

      [Fact]
      public void SysmsgWritesALineForEachLevelToStderr()
      {
         string path = Path.GetTempFileName();
         // Keeps a copy of descriptor 2, points it at the temporary file so that native writes
         // land there, and then closes the spare descriptor, since descriptor 2 now holds the
         // file.
         int saved = dup(2);
         int file = open(path, 1 | 64 | 512, 420);   // O_WRONLY | O_CREAT | O_TRUNC
         dup2(file, 2);
         close(file);
         try
         {
            sysmsg.fatal("f");
            sysmsg.error("e");
            sysmsg.warn("w");
            // Non-ASCII text checks that the characters reach the file unchanged.
            sysmsg.info("größe ☃");
            sysmsg.debug("d");
            sysmsg.trace("t");
         }
         finally
         {
            // Restored in finally, so a throwing call cannot leave stderr redirected for later
            // tests.
            dup2(saved, 2);
            close(saved);
         }
         string[] lines = File.ReadAllLines(path);
         File.Delete(path);
         // Each level writes one line in the form "Level: text", in the order of the calls.
         Assert.Equal(new[] { "Fatal: f", "Error: e", "Warn: w", "Info: größe ☃", "Debug: d", "Trace: t" }, lines);
      }
   }
}
