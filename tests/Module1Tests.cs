/*
 * Exercises Module1 through structures that Heap lays out at raw byte offsets with 4-byte
 * pointers, and reads each result back at those same offsets. The tests cover case-insensitive
 * search, growing a null-terminated string array, walking a linked tree in both directions,
 * fragment and first-cluster arithmetic, the sort comparison chain, the stop handshake on a shared
 * flag, freeing stream lists, the short-name checksum, and progress reports arriving at
 * DefragWrapper. The report test reads the one shared DefragWrapper.Instance, whose cluster list
 * only grows, so it checks just the newest entries.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HDDObserver.Implementation.DF;
using Xunit;

public unsafe class SearchTests
{
    [Fact]
    public void FindsNeedleIgnoringCase()
    {
        sbyte* haystack = Heap.Bytes("Disk Defrag");
        // "Disk " is five characters, so the match begins at offset 5 even though the case differs
        // throughout.
        Assert.True(Module1.stristr(haystack, Heap.Bytes("DEFRAG")) == haystack + 5);
        // The needle is one character longer than the "Defrag" that remains, so no match is found.
        Assert.True(Module1.stristr(haystack, Heap.Bytes("defrags")) == null);

        char* wide = Heap.Wide("Disk Defrag");
        // Arithmetic on a char* counts characters, so +5 here is ten bytes into the wide text.
        Assert.True(Module1.stristrW(wide, Heap.Wide("dEfRaG")) == wide + 5);
        Assert.True(Module1.stristrW(wide, Heap.Wide("Disc")) == null);
    }

    [Fact]
    public void EmptyAndNullArguments()
    {
        sbyte* haystack = Heap.Bytes("abc");
        // An empty needle matches at the start of a non-empty haystack.
        Assert.True(Module1.stristr(haystack, Heap.Bytes("")) == haystack);
        // An empty haystack gives null even for an empty needle.
        Assert.True(Module1.stristr(Heap.Bytes(""), Heap.Bytes("")) == null);
        Assert.True(Module1.stristr(null, haystack) == null);
        Assert.True(Module1.stristr(haystack, null) == null);

        char* wide = Heap.Wide("abc");
        Assert.True(Module1.stristrW(wide, Heap.Wide("")) == wide);
        Assert.True(Module1.stristrW(Heap.Wide(""), Heap.Wide("")) == null);
        Assert.True(Module1.stristrW(null, wide) == null);
        Assert.True(Module1.stristrW(wide, null) == null);
    }
}

public unsafe class AddArrayStringTests
{
    /// <summary>
    /// Reads the Index-th 4-byte slot of the array as a pointer and copies the wide string it
    /// points to.
    /// </summary>
    private static string Entry(char** Array, int Index)
    {
        return new string((char*)*(int*)((byte*)Array + Index * 4));
    }

    [Fact]
    public void GrowsFromNullAndAppends()
    {
        char** array = Module1.AddArrayString(null, Heap.Wide("C:\\"));
        Assert.Equal("C:\\", Entry(array, 0));
        // After one entry, the slot at +4 holds 0 and ends the array.
        Assert.Equal(0, *(int*)((byte*)array + 4));

        array = Module1.AddArrayString(array, Heap.Wide("D:\\"));
        array = Module1.AddArrayString(array, Heap.Wide("E:\\"));
        Assert.Equal(new[] { "C:\\", "D:\\", "E:\\" }, new[] { Entry(array, 0), Entry(array, 1), Entry(array, 2) });
        // With three entries, +12 is the fourth slot, which holds the terminator.
        Assert.Equal(0, *(int*)((byte*)array + 12));
    }

    [Fact]
    public void NullStringLeavesArray()
    {
        char** array = Module1.AddArrayString(null, Heap.Wide("C:\\"));
        // A null string returns the array unchanged, and with a null array as well the result
        // stays null.
        Assert.True(Module1.AddArrayString(array, null) == array);
        Assert.True(Module1.AddArrayString(null, null) == null);
    }
}

public unsafe class TreeTests
{
    /// <summary>
    /// Returns the items A to F of this tree, in order:
    ///         D
    ///       /   \
    ///      B     F
    ///     / \   /
    ///    A   C E
    /// </summary>
    private static ItemStruct*[] Tree()
    {
        var items = new ItemStruct*[6];
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = Heap.Item(((char)('A' + i)).ToString());
        }
        // Stores the child at offset Side of the parent and the parent at +0 of the child; the
        // drawing shows that +4 is the left side and +8 is the right.
        void Join(int Parent, int Child, int Side)
        {
            Heap.Link(items[Parent], Side, items[Child]);
            Heap.Link(items[Child], 0, items[Parent]);
        }
        Join(3, 1, 4);
        Join(3, 5, 8);
        Join(1, 0, 4);
        Join(1, 2, 8);
        Join(5, 4, 4);
        return items;
    }

    /// <summary>
    /// The step is typed over IntPtr because pointer types cannot be generic arguments. Names are
    /// read at +16 until Step returns null.
    /// </summary>
    private static string Walk(ItemStruct* Start, Func<IntPtr, IntPtr> Step)
    {
        var names = new StringBuilder();
        for (ItemStruct* item = Start; item != null; item = (ItemStruct*)Step((IntPtr)item))
        {
            names.Append(new string((char*)*(int*)((byte*)item + 16)));
        }
        return names.ToString();
    }

    [Fact]
    public void WalksInBothDirections()
    {
        ItemStruct* top = Tree()[3];
        // An in-order walk of the tree yields the names in alphabetical order.
        Assert.Equal("ABCDEF", Walk(Module1.GetFirstFile(top), p => (IntPtr)Module1.GetNextItem((ItemStruct*)p)));
        Assert.Equal("FEDCBA", Walk(Module1.GetLastFile(top), p => (IntPtr)Module1.GetPreviousItem((ItemStruct*)p)));
    }

    [Fact]
    public void DirectionPicksTheWay()
    {
        ItemStruct*[] items = Tree();
        // Direction 0 picks the first item and 1 picks the last. From C, 0 steps forward to D and
        // 1 steps back to B.
        Assert.True(Module1.GetFirstOrLastFile(items[3], 0) == items[0]);
        Assert.True(Module1.GetFirstOrLastFile(items[3], 1) == items[5]);
        Assert.True(Module1.GetNextItemPrev(items[2], 0) == items[3]);
        Assert.True(Module1.GetNextItemPrev(items[2], 1) == items[1]);
    }

    [Fact]
    public void NullItems()
    {
        Assert.True(Module1.GetFirstFile(null) == null);
        Assert.True(Module1.GetLastFile(null) == null);
        Assert.True(Module1.GetNextItem(null) == null);
        Assert.True(Module1.GetPreviousItem(null) == null);
    }
}

public unsafe class FragmentTests
{
    [Fact]
    public void FirstClusterSkipsVirtualRuns()
    {
        // The run (-1, 5) is virtual and is skipped, so 300 is the first real LCN.
        Assert.Equal(300UL, Module1.GetItemLogicalClusterNumber(Heap.Item("a", (-1, 5), (300, 15))));
        Assert.Equal(0UL, Module1.GetItemLogicalClusterNumber(null));
        // An item with no runs, or with only virtual runs, gives 0.
        Assert.Equal(0UL, Module1.GetItemLogicalClusterNumber(Heap.Item("a")));
        Assert.Equal(0UL, Module1.GetItemLogicalClusterNumber(Heap.Item("a", (-1, 5))));
    }

    [Fact]
    public void CountsContiguousFragments()
    {
        // VCN 0 to 9 lie at LCN 100 to 109 and the next run starts at 110, so the two join; 500
        // starts the second fragment.
        Assert.Equal(2, Module1.FragmentCount(Heap.Item("a", (100, 10), (110, 20), (500, 30))));
        // Virtual runs are not counted as fragments.
        Assert.Equal(0, Module1.FragmentCount(Heap.Item("a", (-1, 10))));
        Assert.Equal(0, Module1.FragmentCount(Heap.Item("a")));
    }

    [Fact]
    public void RangeCrossingABreakIsFragmented()
    {
        // 10 clusters at 100 and 10 at 500: the break lies between cluster 9 and 10.
        ItemStruct* item = Heap.Item("a", (100, 10), (500, 20));
        // Clusters 5 to 14 cross the break at VCN 10, which gives 1.
        Assert.Equal(1, Module1.IsFragmented(item, 5UL, 10UL));
        Assert.Equal(0, Module1.IsFragmented(item, 0UL, 10UL));
        // Clusters 12 to 16 lie wholly in the second run.
        Assert.Equal(0, Module1.IsFragmented(item, 12UL, 5UL));
        // A virtual run between two runs that lie end to end leaves one fragment.
        Assert.Equal(0, Module1.IsFragmented(Heap.Item("a", (100, 10), (-1, 15), (110, 25)), 5UL, 10UL));
    }
}

public unsafe class CompareItemsTests
{
    [Fact]
    public void OrdersBySortField()
    {
        // Under field 0, "apple" sorts before "BANANA", which an ordinal byte compare would not
        // do, so the name compare ignores case.
        Assert.True(Module1.CompareItems(Heap.Item("apple"), Heap.Item("BANANA"), 0) < 0);
        // Each field differs the other way round in the name, so the name never decides.
        foreach (var (field, offset) in new[] { (1, 32), (3, 56), (4, 48) })
        {
            ItemStruct* small = Heap.Set(Heap.Item("b"), offset, 1);
            ItemStruct* big = Heap.Set(Heap.Item("a"), offset, 2);
            Assert.Equal(-1, Module1.CompareItems(small, big, field));
            Assert.Equal(1, Module1.CompareItems(big, small, field));
        }
        // Field 2 at +64 returns 1 when the first value is smaller, so it sorts descending.
        Assert.Equal(1, Module1.CompareItems(Heap.Set(Heap.Item("a"), 64, 1), Heap.Set(Heap.Item("b"), 64, 2), 2));
    }

    [Fact]
    public void TiesFallThrough()
    {
        // A tie in field +32 falls to the name, and an unknown SortField goes there at once.
        Assert.True(Module1.CompareItems(Heap.Set(Heap.Item("b"), 32, 7), Heap.Set(Heap.Item("a"), 32, 7), 1) > 0);
        // With SortField 9, the smaller +32 value of the first item has no effect and "b" after
        // "a" decides.
        Assert.True(Module1.CompareItems(Heap.Set(Heap.Item("b"), 32, 1), Heap.Set(Heap.Item("a"), 32, 2), 9) > 0);
        // Field +64 sorts ascending in the chain, after the name and +32.
        Assert.Equal(-1, Module1.CompareItems(Heap.Set(Heap.Item("a"), 64, 1), Heap.Set(Heap.Item("A"), 64, 2), 0));
        // A null name is skipped there, and the first LCN decides last.
        Assert.Equal(1, Module1.CompareItems(Heap.Item(null, (200, 1)), Heap.Item("a", (100, 1)), 1));
        // The names match ignoring case and the first LCNs are equal, so the chain ends in 0.
        Assert.Equal(0, Module1.CompareItems(Heap.Item("a", (100, 1)), Heap.Item("A", (100, 1)), 0));
    }

    [Fact]
    public void NullsSortFirst()
    {
        ItemStruct* item = Heap.Item("a");
        Assert.Equal(-1, Module1.CompareItems(null, item, 0));
        // Two nulls compare as -1, not 0.
        Assert.Equal(-1, Module1.CompareItems(null, null, 0));
        Assert.Equal(1, Module1.CompareItems(item, null, 0));
        Assert.Equal(0, Module1.CompareItems(item, item, 0));
        // An item with no name sorts before a named one, and two unnamed items compare equal.
        Assert.Equal(-1, Module1.CompareItems(Heap.Item(null), item, 0));
        Assert.Equal(1, Module1.CompareItems(item, Heap.Item(null), 0));
        Assert.Equal(0, Module1.CompareItems(Heap.Item(null), Heap.Item(null), 0));
    }
}

public unsafe class StopDefragmenterTests
{
    [Fact]
    public void StartsStopAndWaitsForTwo()
    {
        // The flag is zeroed, so StopDefragmenterSub sees 0 and starts the handshake.
        int* running = (int*)Heap.Alloc(4);
        bool sawOne = false;
        Task.Run(() =>
        {
            // Waits up to 5 s for the call to set the flag to 1, then after 150 ms writes 2, which
            // is what the call waits for before it returns.
            sawOne = SpinWait.SpinUntil(() => Volatile.Read(ref *running) == 1, 5000);
            Thread.Sleep(150);
            Volatile.Write(ref *running, 2);
        });
        Module1.StopDefragmenterSub(running, 0);
        Assert.True(sawOne);
        Assert.Equal(2, *running);
    }

    [Fact]
    public void TimeOutEndsTheWait()
    {
        int* running = (int*)Heap.Alloc(4);
        var clock = Stopwatch.StartNew();
        // A timeout of -1 returns at once after setting the flag to 1.
        Module1.StopDefragmenterSub(running, -1);
        Assert.True(clock.ElapsedMilliseconds < 100);
        Assert.Equal(1, *running);

        // 250 ms gives up after three sleeps, and a value other than 0 stays.
        *running = 5;
        clock.Restart();
        Module1.StopDefragmenterSub(running, 250);
        Assert.InRange(clock.ElapsedMilliseconds, 295, 2000);
        Assert.Equal(5, *running);
        // A null flag pointer only has to return without throwing.
        Module1.StopDefragmenterSub(null, 0);
    }
}

public unsafe class CleanupStreamsTests
{
    /// <summary>
    /// Returns an inode whose stream list at +64 holds two streams, each with a name at +4 and
    /// one run at +12 whose LCN is given in Lcns.
    /// </summary>
    private static InodeDataStruct* Inode(FileFragmentsStruct*[] Lcns)
    {
        // 68 bytes leave room for the 4-byte stream list pointer at +64.
        byte* inode = Heap.Alloc(68);
        byte* next = null;
        for (int i = 0; i < Lcns.Length; i++)
        {
            byte* stream = Heap.Alloc(16);
            // Each new stream links to the one built before it, so the list runs in reverse order
            // of Lcns.
            Heap.Link(stream, 0, next);
            Heap.Link(stream, 4, Heap.Wide("$DATA"));
            Heap.Link(stream, 12, Lcns[i]);
            next = stream;
        }
        Heap.Link(inode, 64, next);
        return (InodeDataStruct*)inode;
    }

    [Fact]
    public void FreesStreamsAndClearsHead()
    {
        InodeDataStruct* inode = Inode(new[] { Heap.Fragments((100, 10)), Heap.Fragments((200, 10), (300, 20)) });
        // Mode 1 frees the streams; only the cleared head at +64 is checked afterwards.
        Module1.CleanupStreams(inode, 1);
        Assert.Equal(0, *(int*)((byte*)inode + 64));
    }

    [Fact]
    public void KeepsFragmentsUnlessAskedToFree()
    {
        var runs = new[] { Heap.Fragments((100, 10)), Heap.Fragments((200, 10), (300, 20)) };
        InodeDataStruct* inode = Inode(runs);
        // Mode 2 clears the list but leaves the fragment lists readable, which the next two
        // asserts rely on.
        Module1.CleanupStreams(inode, 2);
        Assert.Equal(0, *(int*)((byte*)inode + 64));
        Assert.Equal(100L, *(long*)runs[0]);
        // Follows the +16 link of runs[1] to its second run, whose LCN is 300.
        Assert.Equal(300L, *(long*)*(int*)((byte*)runs[1] + 16));
    }
}

public unsafe class ShortNameTests
{
    [Fact]
    public void ChecksumOfShortName()
    {
        // By hand: R 82, E 41 + 69 = 110, A 55 + 65 = 120, D 128, M 64 + 77 = 141, E 198 + 69
        // wraps to 11, then 165, 242, T 205, X 230 + 88 wraps to 62, T 31 + 84 = 115.
        Assert.Equal(115, Module1.CalculateShortNameCheckSum((byte*)Heap.Bytes("README  TXT")));
    }
}

public unsafe class ProgressReportTests
{
    [Fact]
    public void ReportsReachTheWrapper()
    {
        // The singleton is shared across reports, so each assert reads only the latest state.
        DefragWrapper wrapper = DefragWrapper.Instance;
        ItemStruct* item = Heap.Item("pagefile.sys");
        var data = (FragmentationDataStruct*)Heap.Alloc(4);

        Module1.ShowMove(item, 5UL, 100UL, 900UL, 3UL);
        Assert.Equal(("pagefile.sys", 5UL, 100UL, 900UL, 3UL), wrapper.LastMove);

        Module1.ShowAnalyze(data, item);
        Assert.Equal(((nint)data, "pagefile.sys"), wrapper.Status);
        Module1.ShowStatus(data);
        // ShowStatus reports no item, so the stored name becomes null.
        Assert.Equal(((nint)data, (string)null), wrapper.Status);

        Module1.DrawCluster(data, 0UL, 99UL, 1);
        Module1.DrawCluster(data, 10UL, 19UL, 2);
        // Only the two newest ranges are compared, because the list keeps every range drawn
        // earlier.
        Assert.Equal(new[] { (0UL, 99UL, 1), (10UL, 19UL, 2) }, wrapper.Clusters.GetRange(wrapper.Clusters.Count - 2, 2));
    }
}
