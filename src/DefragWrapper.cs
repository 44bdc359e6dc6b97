using System.Collections.Generic;

namespace HDDObserver.Implementation.DF
{
    /// <summary>
    /// Receives the defragmenter's progress reports from Module1's ShowMove, ShowAnalyze,
    /// DrawCluster and ShowStatus, and keeps what they give for the program's display to read.
    /// </summary>
    internal unsafe class DefragWrapper
    {
        /// <summary>
        /// The one wrapper that Module1 reports to.
        /// </summary>
        internal static DefragWrapper Instance { get; } = new DefragWrapper();

        /// <summary>
        /// The latest move: the moved item's name and the four numbers as ShowMove gave them.
        /// </summary>
        internal (string Name, ulong Clusters, ulong FromLcn, ulong ToLcn, ulong FromVcn) LastMove { get; private set; }

        /// <summary>
        /// The latest status: the data pointer as given, never read here, and the name of the item
        /// being analysed, or null when ShowStatus reported it.
        /// </summary>
        internal (nint Data, string Name) Status { get; private set; }

        /// <summary>
        /// Each drawn cluster range with its colour, in the order drawn, so a later range draws
        /// over an earlier one.
        /// </summary>
        internal List<(ulong ClusterStart, ulong ClusterEnd, int Color)> Clusters { get; } = new();

        /// <summary>
        /// Returns the item's name, the wide string whose pointer lies at +16, or null when the item
        /// or its name is null.
        /// </summary>
        private static string NameOf(ItemStruct* Item)
        {
            if (Item == null)
            {
                return null;
            }
            char* name = (char*)*(int*)((byte*)Item + 16);
            return name == null ? null : new string(name);
        }

        /// <summary>
        /// Keeps the latest move.
        /// </summary>
        internal void ShowMove(ItemStruct* Item, ulong Clusters, ulong FromLcn, ulong ToLcn, ulong FromVcn)
        {
            LastMove = (NameOf(Item), Clusters, FromLcn, ToLcn, FromVcn);
        }

        /// <summary>
        /// Keeps Data and the item's name as the latest status. ShowStatus passes a null Item.
        /// </summary>
        internal void ReadData(FragmentationDataStruct* Data, ItemStruct* Item)
        {
            Status = ((nint)Data, NameOf(Item));
        }

        /// <summary>
        /// Adds the range from ClusterStart to ClusterEnd in Color after the ranges drawn before.
        /// </summary>
        internal void DrawCluster(FragmentationDataStruct* Data, ulong ClusterStart, ulong ClusterEnd, int Color)
        {
            Clusters.Add((ClusterStart, ClusterEnd, Color));
        }
    }
}
