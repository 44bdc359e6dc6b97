using System;
using System.Text;

/// <summary>
/// Builds Module1's structures on the stand-in heap, below 2 GiB as its 4-byte pointers need, at
/// the offsets that Module1's comments give.
/// </summary>
internal static unsafe class Heap
{
    /// <summary>
    /// Returns a zeroed block of Size bytes.
    /// </summary>
    public static byte* Alloc(int Size)
    {
        byte* block = (byte*)Module1.malloc((uint)Size);
        new Span<byte>(block, Size).Clear();
        return block;
    }

    /// <summary>
    /// Stores Target as a 4-byte pointer at Offset in Block.
    /// </summary>
    public static void Link(void* Block, int Offset, void* Target)
    {
        *(int*)((byte*)Block + Offset) = (int)Target;
    }

    /// <summary>
    /// Returns a copy of Text as bytes with a terminator.
    /// </summary>
    public static sbyte* Bytes(string Text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(Text + "\0");
        byte* block = Alloc(bytes.Length);
        bytes.CopyTo(new Span<byte>(block, bytes.Length));
        return (sbyte*)block;
    }

    public static char* Wide(string Text)
    {
        fixed (char* text = Text)
        {
            return Module1._wcsdup(text);
        }
    }

    /// <summary>
    /// Returns a fragment list: each run holds its LCN at +0, the VCN after it at +8 and the next
    /// run at +16. Example: Fragments((100, 10), (500, 20)) is 10 clusters at 100, then 10 at 500.
    /// </summary>
    public static FileFragmentsStruct* Fragments(params (long Lcn, long NextVcn)[] Runs)
    {
        byte* head = null;
        for (int i = Runs.Length - 1; i >= 0; i--)
        {
            byte* fragment = Alloc(24);
            *(long*)fragment = Runs[i].Lcn;
            *(long*)(fragment + 8) = Runs[i].NextVcn;
            Link(fragment, 16, head);
            head = fragment;
        }
        return (FileFragmentsStruct*)head;
    }

    /// <summary>
    /// Returns an item with its name at +16 (none when Name is null) and its runs at +72.
    /// </summary>
    public static ItemStruct* Item(string Name, params (long Lcn, long NextVcn)[] Runs)
    {
        byte* item = Alloc(80);
        Link(item, 16, Name == null ? null : Wide(Name));
        Link(item, 72, Fragments(Runs));
        return (ItemStruct*)item;
    }

    /// <summary>
    /// Sets the 8-byte field at Offset of Item.
    /// </summary>
    public static ItemStruct* Set(ItemStruct* Item, int Offset, ulong Value)
    {
        *(ulong*)((byte*)Item + Offset) = Value;
        return Item;
    }
}
