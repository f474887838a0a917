/*
 * Exercises PropertyBag alone: typed items are added and read by name and by index, updated,
 * walked with getNext, removed, and used to hold errors. Name lookups ignore case and stop at the
 * first item of that name, even when that item is a nested bag.
 */
using System;
using evteto.view.mfw;
using Xunit;

// mfw and service keep static state: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evteto.view.mfw.tests
{
   public class PropertyBagTests
   {
      [Fact]
      public void ItemsAreAddedSetReadRemovedAndWalked()
      {
         PropertyBag bag = new PropertyBag();
         bag.add("Name", "one");
         bag.addBool("Flag", true);
         bag.addInt("Count", 42);
         // The long overload holds a value too big for an int.
         bag.addInt("Big", 5000000000L);
         PropertyBag child = new PropertyBag();
         child.add("X", "y");
         bag.addBag("Child", child);
         bag.add("name", "two");

         Assert.Equal(6, bag.size());
         // Lookup by name ignores case, so "NAME" finds "Name".
         Assert.Equal("one", bag.get("NAME"));
         Assert.True(bag.getBool("Flag"));
         Assert.Equal(42, bag.getInt(2));
         Assert.Equal(5000000000L, bag.getLong("Big"));
         Assert.Equal("Count", bag.getName(2));
         Assert.True(bag.isBag("Child") && bag.isBag(4));
         Assert.Equal("y", bag.getBag("Child").get("X"));
         // getBag returns the very bag that was added.
         Assert.Same(child, bag.getBag(4));

         bag.set("Name", "uno");
         bag.setBool("Flag", false);
         bag.setInt("Count", 7);
         bag.setLong("Big", 6000000000L);
         bag.setBag("Child", new PropertyBag());
         // set on a name that is not present appends a new item, so six items become seven.
         bag.set("New", "n");
         Assert.Equal("uno", bag.get(0));
         Assert.False(bag.getBool(1));
         Assert.Equal(7, bag.getInt("Count"));
         Assert.Equal(6000000000L, bag.getLong(3));
         Assert.Equal(0, bag.getBag("Child").size());
         Assert.Equal(7, bag.size());

         string value = null;
         // The indices are 0 Name, 1 Flag, 2 Count, 3 Big, 4 Child, 5 name, 6 New. A walk from 0
         // matches index 0 and returns 1, the next walk matches index 5 and returns 6, and the
         // last walk returns 0.
         int next = bag.getNext("name", ref value, 0);
         Assert.Equal(("uno", 1), (value, next));
         next = bag.getNext("name", ref value, next);
         Assert.Equal(("two", 6), (value, next));
         Assert.Equal(0, bag.getNext("name", ref value, next));
         PropertyBag found = null;
         // The match for "child" is at index 4, so the walk returns 5.
         Assert.Equal(5, bag.getNextBag("child", ref found, 0));

         bag.remove("Name");
         Assert.True(bag.contains("New"));
         Assert.Equal("two", bag.get("name"));
         // After "Name" is removed, Flag is at index 0.
         bag.remove(0);
         Assert.False(bag.contains("Flag"));
         bag.clear();
         Assert.Equal(0, bag.size());
      }

      [Fact]
      public void IndexGettersOnANestedBagGiveNothingWhileItsNameStays()
      {
         PropertyBag bag = new PropertyBag();
         bag.addBag("Child", new PropertyBag());

         // The getters for a nested bag's index return null, false or 0, but the name is kept.
         Assert.Null(bag.get(0));
         Assert.False(bag.getBool(0));
         Assert.Equal(0, bag.getInt(0));
         Assert.Equal(0, bag.getLong(0));
         Assert.Equal("Child", bag.getName(0));
         Assert.Null(bag.get(1));
         // For an index past the end, the name is empty and getBag gives an empty bag rather than
         // null.
         Assert.Equal("", bag.getName(1));
         Assert.False(bag.isBag(1));
         Assert.Equal(0, bag.getBag(1).size());
      }

      [Fact]
      public void ByNameLookupsStopAtTheFirstItemOfThatName()
      {
         PropertyBag bag = new PropertyBag();
         bag.addBag("K", new PropertyBag());
         bag.add("K", "later");
         // The first K is a bag, so the lookup stops there and does not fall through to the
         // "later" item.
         Assert.Null(bag.get("K"));
         Assert.Equal(0, bag.getInt("K"));
         // Because the first K is not a string item, set appends a third item instead of changing
         // index 1.
         bag.set("K", "v");
         Assert.Equal(3, bag.size());
         Assert.Equal("later", bag.get(1));

         PropertyBag other = new PropertyBag();
         other.add("K", "first");
         other.addBag("K", new PropertyBag());
         // Here the first K is a string, so it hides the bag behind it, and setBag appends again.
         Assert.False(other.isBag("K"));
         Assert.Equal(0, other.getBag("K").size());
         other.setBag("K", new PropertyBag());
         Assert.Equal(3, other.size());
         Assert.True(other.contains("k"));
      }

      [Fact]
      public void GetNextSkipsNestedBagsOfTheName()
      {
         PropertyBag bag = new PropertyBag();
         bag.addBag("A", new PropertyBag());
         bag.add("A", "1");
         bag.addBag("A", new PropertyBag());
         string value = null;
         // The walk skips the bag at index 0, finds "1" at index 1 and returns 2. From 2 only a
         // bag is left, so it returns 0 and leaves the value as it was.
         Assert.Equal(2, bag.getNext("A", ref value, 0));
         Assert.Equal("1", value);
         Assert.Equal(0, bag.getNext("A", ref value, 2));
         Assert.Equal("1", value);
      }

      [Fact]
      public void RemoveAllTakesEveryItemOfTheNameAndRemoveOnlyTheFirst()
      {
         PropertyBag bag = new PropertyBag();
         bag.add("A", "1");
         bag.add("a", "2");
         bag.add("B", "3");
         bag.addBag("A", new PropertyBag());
         bag.add("A", "4");
         bag.remove("A");
         // Only the first "A" was removed, so the lookup now finds "a"=2.
         Assert.Equal("2", bag.get("A"));
         // Removes every item whose name matches without regard to case, the nested bag included.
         bag.removeAll("A");
         Assert.Equal(1, bag.size());
         Assert.Equal("B", bag.getName(0));
      }

      [Fact]
      public void ErrorsAreSetAndRead()
      {
         PropertyBag bag = new PropertyBag();
         bag.add("Other", "x");
         bag.setError(5, "bad");
         // Setting an error clears the items that were already there.
         Assert.False(bag.contains("Other"));
         Assert.Equal(5, bag.getError());
         Assert.Equal("bad", bag.getErrorText());
         Assert.Equal("bad -  (ErrorCode = 5)", bag.formatError());

         bag.setError(7);
         Assert.Equal(7, bag.getError());
         Assert.Equal("ErrorCode = 7", bag.getErrorText());
         Assert.Equal(" (ErrorCode = 7)", bag.formatError());

         bag.setError("only text");
         // An error set with text only has code -1.
         Assert.Equal(-1, bag.getError());
         Assert.Equal("only text", bag.getErrorText());
         Assert.Equal("only text", bag.formatError());

         bag.clear();
         Assert.Equal(0, bag.getError());
         Assert.Null(bag.getErrorText());
         // After clear there is no error: code 0, null text and a fixed fallback message.
         Assert.Equal("Unspecified error", bag.formatError());
      }
   }
}
