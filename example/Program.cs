using System;

/// <summary>
/// Builds an item with three runs on the stand-in heap and prints what Module1 computes of it.
/// Runs are (LCN, next VCN): (100, 10) and (110, 20) lie end to end, and (500, 30) does not, so
/// the file has 2 fragments, VCN 0 to 19 and VCN 20 to 29.
/// </summary>
internal static unsafe class Program
{
    private static void Main()
    {
        (long Lcn, long NextVcn)[] runs = { (100, 10), (110, 20), (500, 30) };
        // An item's fragment list is at +72. A run holds its LCN at +0, the VCN after it at +8
        // and the next run at +16.
        byte* item = (byte*)Module1.malloc(80U);
        new Span<byte>(item, 80).Clear();
        byte* link = item + 72;
        foreach (var run in runs)
        {
            byte* fragment = (byte*)Module1.malloc(24U);
            *(long*)fragment = run.Lcn;
            *(long*)(fragment + 8) = run.NextVcn;
            *(int*)(fragment + 16) = 0;
            *(int*)link = (int)fragment;
            link = fragment + 16;
        }
        ItemStruct* file = (ItemStruct*)item;
        Console.WriteLine("Runs (LCN, next VCN): " + string.Join(", ", runs));
        Console.WriteLine("Fragments: " + Module1.FragmentCount(file));
        Console.WriteLine("Clusters 0 to 9 fragmented: " + Module1.IsFragmented(file, 0UL, 10UL));
        Console.WriteLine("Clusters 15 to 24 fragmented: " + Module1.IsFragmented(file, 15UL, 10UL));
        Console.WriteLine("First LCN: " + Module1.GetItemLogicalClusterNumber(file));
    }
}
