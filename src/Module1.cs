/*
 * Declares the Windows and C runtime functions that the rest of the program calls through
 * P/Invoke, and provides helpers that work on unmanaged item, extent and stream records. The
 * helpers reach every field through fixed byte offsets, and they read and write pointers as 4-byte
 * ints. Items are linked as a binary tree, with the parent at offset 0, the smaller child at 4 and
 * the larger child at 8. GetFirstFile and GetNextItem, with their mirror methods, walk that tree
 * in order, and CompareItems gives a full ordering with tie-breakers. Each item points at offset
 * 72 to a singly linked extent list, which GetItemLogicalClusterNumber, FragmentCount and
 * IsFragmented walk. Memory comes from msvcrt's malloc, realloc and _wcsdup and goes back through
 * its free.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal class Module1
{
    /// <summary>
    /// Every import here sets SetLastError and SuppressUnmanagedCodeSecurity; the latter skips the
    /// code-access security stack walk on each call. The kernel32 and advapi32 imports keep the
    /// default Winapi calling convention.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int LocalFileTimeToFileTime(_FILETIME* localFileTime, _FILETIME* fileTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetVolumeInformationW(char* rootPathName, char* volumeNameBuffer, uint volumeNameSize, uint* volumeSerialNumber, uint* maximumComponentLength, uint* fileSystemFlags, char* fileSystemNameBuffer, uint fileSystemNameSize);

    /// <summary>
    /// C runtime exports use the cdecl convention, so each msvcrt import states
    /// CallingConvention.Cdecl. A convention mismatch would leave the stack unbalanced in a 32-bit
    /// process.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void GetSystemTime(_SYSTEMTIME* systemTime);

    [DllImport("advapi32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int RegCloseKey(HKEY__* key);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetFileInformationByHandle(void* file, _BY_HANDLE_FILE_INFORMATION* fileInformation);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* _wcsdup(char* source);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int strncpy_s(sbyte* destination, uint destinationSize, sbyte* source, uint count);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetVolumeNameForVolumeMountPointW(char* volumeMountPoint, char* volumeName, uint bufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CloseHandle(void* handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetDiskFreeSpaceExW(char* directoryName, _ULARGE_INTEGER* freeBytesAvailable, _ULARGE_INTEGER* totalNumberOfBytes, _ULARGE_INTEGER* totalNumberOfFreeBytes);

    [DllImport("advapi32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AdjustTokenPrivileges(void* tokenHandle, int disableAllPrivileges, _TOKEN_PRIVILEGES* newState, uint bufferLength, _TOKEN_PRIVILEGES* previousState, uint* returnLength);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int wcscpy_s(char* destination, uint destinationSize, char* source);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetFileAttributesExW(char* fileName, _GET_FILEEX_INFO_LEVELS infoLevelId, void* fileInformation);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _ftime64_s(__timeb64* time);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FindNextFileW(void* findFile, _WIN32_FIND_DATAW* findFileData);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* realloc(void* memory, uint size);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int wcscat_s(char* destination, uint destinationSize, char* source);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DeviceIoControl(void* device, uint ioControlCode, void* inBuffer, uint inBufferSize, void* outBuffer, uint outBufferSize, uint* bytesReturned, _OVERLAPPED* overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* FindFirstVolumeMountPointW(char* rootPathName, char* volumeMountPoint, uint bufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FindClose(void* findFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FindVolumeMountPointClose(void* findVolumeMountPoint);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetLastError();

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FlushFileBuffers(void* file);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FindNextVolumeMountPointW(void* findVolumeMountPoint, char* volumeMountPoint, uint bufferLength);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint fread(void* buffer, uint size, uint count, _iobuf* stream);

    [DllImport("advapi32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int LookupPrivilegeValueW(char* systemName, char* name, _LUID* luid);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CreateFileW(char* fileName, uint desiredAccess, uint shareMode, _SECURITY_ATTRIBUTES* securityAttributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ReadFile(void* file, void* buffer, uint numberOfBytesToRead, uint* numberOfBytesRead, _OVERLAPPED* overlapped);

    /// <summary>
    /// The character is marshalled as an unsigned 16-bit value so that it matches the wchar_t
    /// parameter of the C function.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* wcsrchr(char* text, [MarshalAs(UnmanagedType.U2)] char character);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint FormatMessageW(uint flags, void* source, uint messageId, uint languageId, char* buffer, uint size, sbyte** arguments);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);

    [DllImport("advapi32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int RegQueryValueExW(HKEY__* key, char* valueName, uint* reserved, uint* type, byte* data, uint* dataSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetVolumePathNameW(char* fileName, char* volumePathName, uint bufferLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int RegCreateKeyExW(HKEY__* key, char* subKey, uint reserved, char* className, uint options, uint desiredAccess, _SECURITY_ATTRIBUTES* securityAttributes, HKEY__** result, uint* disposition);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void GetSystemTimeAsFileTime(_FILETIME* systemTimeAsFileTime);

    /// <summary>
    /// Blocks from malloc, realloc and _wcsdup live on this runtime's heap, so they must be
    /// released with the free declared below and not with a Marshal allocator.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint size);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _wcsnicmp(char* first, char* second, uint count);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint GetLogicalDriveStringsW(uint bufferLength, char* buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* GetCurrentProcess();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void free(void* memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SystemTimeToFileTime(_SYSTEMTIME* systemTime, _FILETIME* fileTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint GetDriveTypeW(char* rootPathName);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* FindFirstFileW(char* fileName, _WIN32_FIND_DATAW* findFileData);

    [DllImport("advapi32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int OpenProcessToken(void* processHandle, uint desiredAccess, void** tokenHandle);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int wcsncpy_s(char* destination, uint destinationSize, char* source, uint count);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _strnicmp(sbyte* first, sbyte* second, uint count);

    [DllImport("kernel32.dll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DosDateTimeToFileTime(ushort fatDate, ushort fatTime, _FILETIME* fileTime);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _wcsicmp(char* first, char* second);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* wcschr(char* text, [MarshalAs(UnmanagedType.U2)] char character);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _wfopen_s(_iobuf** file, char* fileName, char* mode);

    /// <summary>
    /// Case-insensitive substring search over null-terminated byte strings. Returns a pointer into
    /// Haystack at the first match, or null when either argument is null or nothing matches.
    /// Example: Haystack "ABcd" with Needle "bc" fails at index 0 and matches at index 1, so the
    /// result is Haystack + 1.
    /// </summary>
    internal static unsafe sbyte* stristr(sbyte* Haystack, sbyte* Needle)
    {
        if (Haystack != null && Needle != null)
        {
            sbyte* position = Haystack;
            sbyte* needleEnd = Needle;
            // Advances needleEnd to the terminator, so the pointer difference gives the needle's
            // length without calling strlen.
            if (*Needle != 0)
            {
                do
                {
                    needleEnd++;
                }
                while (*needleEnd != 0);
            }
            uint length = (uint)(needleEnd - Needle);
            // An empty Haystack returns null even for an empty Needle. A non-empty Haystack with
            // an empty Needle matches at once, because a zero-count compare returns 0.
            if (*Haystack != 0)
            {
                do
                {
                    // _strnicmp stops at either string's terminator, so a partial match that runs
                    // off the end of the haystack compares unequal instead of reading past it.
                    if (_strnicmp(position, Needle, length) == 0)
                    {
                        return position;
                    }
                    position++;
                }
                while (*position != 0);
            }
        }
        return null;
    }

    /// <summary>
    /// Wide-character version of stristr with the same null, empty and match rules. It compares
    /// with _wcsnicmp, and its length counts UTF-16 code units, not bytes.
    /// </summary>
    internal static unsafe char* stristrW(char* Haystack, char* Needle)
    {
        if (Haystack != null && Needle != null)
        {
            char* position = Haystack;
            char* needleEnd = Needle;
            if (*Needle != '\0')
            {
                do
                {
                    needleEnd++;
                }
                while (*needleEnd != '\0');
            }
            uint length = (uint)(needleEnd - Needle);
            if (*Haystack != '\0')
            {
                do
                {
                    // A zero result means the next length characters match ignoring case, and the
                    // pointer to this position is returned.
                    if (_wcsnicmp(position, Needle, length) == 0)
                    {
                        return position;
                    }
                    position++;
                }
                while (*position != '\0');
            }
        }
        return null;
    }

    /// <summary>
    /// Appends a copy of NewString to a null-terminated array of string pointers and returns the
    /// array. realloc may move the array, so the caller must use the returned pointer in place of
    /// the old one. The array and the copies come from this C runtime's heap. A null NewString
    /// returns Array unchanged. When memory runs out, null is returned, except that an array that
    /// was already grown comes back with its old strings and without the new one.
    /// </summary>
    internal static unsafe char** AddArrayString(char** Array, char* NewString)
    {
        if (NewString == null)
            return Array;

        if (Array == null)
        {
            // Eight bytes give two 4-byte slots: one for the copied string and one for the null
            // that ends the array.
            char** result = (char**)malloc(8U);
            if (result == null)
            {
                return null;
            }
            char* copy = _wcsdup(NewString);
            *(int*)result = (int)copy;
            // The copy's pointer is already stored; on failure the fresh block is freed so that
            // nothing is left allocated.
            if (copy == null)
            {
                free(result);
                return null;
            }
            *(int*)((byte*)result + 4) = 0;
            return result;
        }
        // Counts the existing entries up to the null slot. An empty array holding only its
        // terminator gives i = 0.
        int i = 0;
        if (*(int*)Array != 0)
        {
            do
            {
                i++;
            }
            while (*(int*)((byte*)Array + i * 4) != 0);
        }
        // Room for i old entries, the new one and a terminator. With two strings, i is 2 and the
        // new size is 2 * 4 + 8 = 16 bytes, so the copy goes at offset 8 and the terminator at
        // offset 12.
        char** grownArray = (char**)realloc(Array, (uint)(i * 4 + 8));
        if (grownArray == null)
        {
            return null;
        }
        // Duplicates are not checked, so adding the same text twice stores two separate copies.
        char* newCopy = _wcsdup(NewString);
        *(int*)((byte*)grownArray + i * 4) = (int)newCopy;
        if (newCopy == null)
        {
            // The null copy now ends the array, which keeps its old strings.
            return grownArray;
        }
        *(int*)((byte*)grownArray + i * 4 + 4) = 0;
        return grownArray;
    }

    /// <summary>
    /// Returns the 64-bit value stored at the start of the item's first extent whose value is not
    /// -1. A null item, an empty list, or a list holding only -1 extents gives 0, which cannot be
    /// told apart from a real value of 0.
    /// </summary>
    internal static unsafe ulong GetItemLogicalClusterNumber(ItemStruct* Item)
    {
        if (Item == null)
        {
            return 0UL;
        }
        FileFragmentsStruct* fragment = (FileFragmentsStruct*)*(int*)((byte*)Item + 72);
        while (fragment != null)
        {
            // Extents holding -1 are skipped, so the result comes from the first extent that has a
            // real cluster number.
            if (*(long*)fragment != -1L)
            {
                return (ulong)*(long*)fragment;
            }
            // The extent's next pointer sits at byte offset 16.
            fragment = (FileFragmentsStruct*)*(int*)((byte*)fragment + 16);
        }
        return 0UL;
    }

    /// <summary>
    /// Follows the smaller-child pointer at offset 4 until it is null, which yields the leftmost
    /// node of the subtree under Top. A null Top gives null.
    /// </summary>
    internal static unsafe ItemStruct* GetFirstFile(ItemStruct* Top)
    {
        if (Top == null)
        {
            return null;
        }
        ItemStruct* smaller = (ItemStruct*)*(int*)((byte*)Top + 4);
        while (smaller != null)
        {
            Top = smaller;
            smaller = (ItemStruct*)*(int*)((byte*)Top + 4);
        }
        return Top;
    }

    /// <summary>
    /// Mirror of GetFirstFile: it follows the larger-child pointer at offset 8 to the rightmost
    /// node.
    /// </summary>
    internal static unsafe ItemStruct* GetLastFile(ItemStruct* Top)
    {
        if (Top == null)
        {
            return null;
        }
        ItemStruct* bigger = (ItemStruct*)*(int*)((byte*)Top + 8);
        while (bigger != null)
        {
            Top = bigger;
            bigger = (ItemStruct*)*(int*)((byte*)Top + 8);
        }
        return Top;
    }

    /// <summary>
    /// Direction 0 selects the first item. Any other value, not only 1, selects the last.
    /// </summary>
    internal static unsafe ItemStruct* GetFirstOrLastFile(ItemStruct* Top, int Direction)
    {
        if (Direction == 0)
        {
            return GetFirstFile(Top);
        }
        return GetLastFile(Top);
    }

    /// <summary>
    /// In-order predecessor. It takes the largest node of the left subtree if one exists. Otherwise
    /// it climbs parents until it arrives from a larger-child link. Returns null when Here is the
    /// first item.
    /// </summary>
    internal static unsafe ItemStruct* GetPreviousItem(ItemStruct* Here)
    {
        if (Here == null)
        {
            return null;
        }
        ItemStruct* smaller = (ItemStruct*)*(int*)((byte*)Here + 4);
        if (smaller != null)
        {
            Here = smaller;
            ItemStruct* bigger = (ItemStruct*)*(int*)((byte*)Here + 8);
            while (bigger != null)
            {
                Here = bigger;
                bigger = (ItemStruct*)*(int*)((byte*)Here + 8);
            }
            return Here;
        }
        ItemStruct* child;
        // Each step moves to the parent at offset 0. The loop continues while the node just left
        // is that parent's smaller child, because such a parent sorts after it.
        do
        {
            child = Here;
            Here = (ItemStruct*)*(int*)Here;
        }
        while (Here != null && *(int*)((byte*)Here + 4) == (int)child);
        return Here;
    }

    /// <summary>
    /// In-order successor, mirroring GetPreviousItem: it takes the smallest node of the right
    /// subtree, or else climbs until it arrives from a smaller-child link. Returns null after the
    /// last item.
    /// </summary>
    internal static unsafe ItemStruct* GetNextItem(ItemStruct* Here)
    {
        if (Here == null)
        {
            return null;
        }
        ItemStruct* bigger = (ItemStruct*)*(int*)((byte*)Here + 8);
        if (bigger != null)
        {
            Here = bigger;
            ItemStruct* smaller = (ItemStruct*)*(int*)((byte*)Here + 4);
            while (smaller != null)
            {
                Here = smaller;
                smaller = (ItemStruct*)*(int*)((byte*)Here + 4);
            }
            return Here;
        }
        ItemStruct* child;
        do
        {
            child = Here;
            Here = (ItemStruct*)*(int*)Here;
        }
        while (Here != null && *(int*)((byte*)Here + 8) == (int)child);
        return Here;
    }

    /// <summary>
    /// Direction 0 steps forward with GetNextItem. Any other value steps backward with
    /// GetPreviousItem.
    /// </summary>
    internal static unsafe ItemStruct* GetNextItemPrev(ItemStruct* Here, int Direction)
    {
        if (Direction == 0)
        {
            return GetNextItem(Here);
        }
        return GetPreviousItem(Here);
    }

    /// <summary>
    /// Counts the runs of physically contiguous clusters in the item's extent list. Item must not
    /// be null. Example: extents (cluster 100, ends VCN 10), (110, 20), (500, 25). The second
    /// extent continues at 110 and the third breaks from the expected 120, giving one break plus
    /// the final run, so the count is 2.
    /// </summary>
    internal static unsafe int FragmentCount(ItemStruct* Item)
    {
        int fragments = 0;
        ulong nextLcn = 0UL;
        ulong lastVcn = 0UL;
        FileFragmentsStruct* fragment = (FileFragmentsStruct*)*(int*)((byte*)Item + 72);
        if (fragment != null)
        {
            do
            {
                ulong lcn = *(ulong*)fragment;
                // Extents holding -1 add no run and leave nextLcn alone. Because lastVcn still
                // moves past them, the extent after them is measured from the right virtual
                // position.
                if (lcn != ulong.MaxValue)
                {
                    if (nextLcn != 0UL && lcn != nextLcn)
                    {
                        fragments++;
                    }
                    // The length is the extent's end VCN minus the previous end. Adding it to the
                    // start gives the cluster at which a contiguous next extent must begin.
                    nextLcn = *(ulong*)((byte*)fragment + 8) - lastVcn + lcn;
                }
                lastVcn = *(ulong*)((byte*)fragment + 8);
                fragment = (FileFragmentsStruct*)*(int*)((byte*)fragment + 16);
            }
            while (fragment != null);
            // A nonzero nextLcn means at least one real extent was seen, and the run still open at
            // the end counts once. An item with only -1 extents returns 0.
            if (nextLcn != 0UL)
            {
                fragments++;
            }
        }
        return fragments;
    }

    /// <summary>
    /// Returns 1 when the range of Size clusters starting at Offset crosses a break between
    /// contiguous runs, else 0. Offset counts only real clusters in list order. Item must not be
    /// null. Example: runs of 10 and 5 clusters hold positions 0–9 and 10–14. Offset 8, Size 4
    /// covers 8–11 and crosses 10, giving 1; Offset 2, Size 3 gives 0.
    /// </summary>
    internal static unsafe int IsFragmented(ItemStruct* Item, ulong Offset, ulong Size)
    {
        ulong fragmentBegin = 0UL;
        ulong fragmentEnd = 0UL;
        ulong nextLcn = 0UL;
        ulong lastVcn = 0UL;
        ulong end;
        ulong lastCluster;
        FileFragmentsStruct* fragment = (FileFragmentsStruct*)*(int*)((byte*)Item + 72);
        while (fragment != null)
        {
            ulong lcn = *(ulong*)fragment;
            if (lcn != ulong.MaxValue)
            {
                // A break ends the run covering positions fragmentBegin up to but not including
                // fragmentEnd. The run is checked against the range before the current extent is
                // added.
                if (nextLcn != 0UL && lcn != nextLcn)
                {
                    end = Offset + Size;
                    // The run starts at or past the range's end. No earlier run found a crossing,
                    // so the range lies inside one run.
                    if (fragmentBegin >= end)
                    {
                        return 0;
                    }
                    // The run starts inside the range, after Offset, so the range began in an
                    // earlier run and crosses into this one.
                    if (fragmentBegin > Offset)
                    {
                        return 1;
                    }
                    // Adding ulong.MaxValue wraps around and subtracts 1. lastCluster is the run's
                    // final position, and end + ulong.MaxValue is the range's final position. A
                    // run ending inside the range but before its last position means the range
                    // crosses this break.
                    lastCluster = fragmentEnd + ulong.MaxValue;
                    if (lastCluster >= Offset && lastCluster < end + ulong.MaxValue)
                    {
                        return 1;
                    }
                    // No crossing here, so the next run starts where this one ended.
                    fragmentBegin = fragmentEnd;
                }
                // Contiguous extents keep adding to fragmentEnd without a reset, so they merge
                // into one run.
                ulong length = *(ulong*)((byte*)fragment + 8) - lastVcn;
                fragmentEnd += length;
                nextLcn = length + lcn;
            }
            lastVcn = *(ulong*)((byte*)fragment + 8);
            fragment = (FileFragmentsStruct*)*(int*)((byte*)fragment + 16);
        }
        // The last run is checked the same way, since no later break triggers it. An item with no
        // real extents always returns 0 here.
        end = Offset + Size;
        if (fragmentBegin >= end)
        {
            return 0;
        }
        if (fragmentBegin <= Offset)
        {
            lastCluster = fragmentEnd + ulong.MaxValue;
            if (lastCluster < Offset || lastCluster >= end + ulong.MaxValue)
            {
                return 0;
            }
        }
        return 1;
    }

    /// <summary>
    /// Orders two items, first by the field picked by SortField and then by a fixed tie-break
    /// chain. It returns negative, zero or positive. The name pointer sits at offset 16 and the
    /// numeric keys are 64-bit values at offsets 32, 64, 56 and 48. A SortField outside 0–4 skips
    /// the primary key and goes straight to the chain.
    /// </summary>
    internal static unsafe int CompareItems(ItemStruct* Item1, ItemStruct* Item2, int SortField)
    {
        // A null Item1 sorts first even when Item2 is also null. A null Item2 then sorts last.
        if (Item1 == null)
        {
            return -1;
        }
        if (Item2 == null)
        {
            return 1;
        }
        if (Item1 == Item2)
        {
            return 0;
        }
        char* name1 = (char*)*(int*)((byte*)Item1 + 16);
        char* name2 = (char*)*(int*)((byte*)Item2 + 16);
        ulong value1;
        ulong value2;
        if (SortField == 0)
        {
            // With name sorting, missing names sort before present ones and two missing names are
            // equal.
            if (name1 == null && name2 == null)
            {
                return 0;
            }
            if (name1 == null)
            {
                return -1;
            }
            if (name2 == null)
            {
                return 1;
            }
            // _wcsicmp ignores case, so names that differ only in case fall through to the numeric
            // tie-breakers.
            int result = _wcsicmp(name1, name2);
            if (result != 0)
            {
                return result;
            }
        }
        else if (SortField == 1)
        {
            value1 = *(ulong*)((byte*)Item1 + 32);
            value2 = *(ulong*)((byte*)Item2 + 32);
            if (value1 < value2)
            {
                return -1;
            }
            if (value1 > value2)
            {
                return 1;
            }
        }
        else if (SortField == 2)
        {
            // This field alone is compared in descending order: a larger value at offset 64
            // returns -1.
            value1 = *(ulong*)((byte*)Item1 + 64);
            value2 = *(ulong*)((byte*)Item2 + 64);
            if (value1 > value2)
            {
                return -1;
            }
            if (value1 < value2)
            {
                return 1;
            }
        }
        else if (SortField == 3)
        {
            value1 = *(ulong*)((byte*)Item1 + 56);
            value2 = *(ulong*)((byte*)Item2 + 56);
            if (value1 < value2)
            {
                return -1;
            }
            if (value1 > value2)
            {
                return 1;
            }
        }
        else if (SortField == 4)
        {
            value1 = *(ulong*)((byte*)Item1 + 48);
            value2 = *(ulong*)((byte*)Item2 + 48);
            if (value1 < value2)
            {
                return -1;
            }
            if (value1 > value2)
            {
                return 1;
            }
        }

        // The chain runs name, offset 32, offset 64 (ascending here), offset 56 and offset 48.
        // When only one name is null, the name step is skipped, not ordered.
        if (name1 != null && name2 != null)
        {
            int result = _wcsicmp(name1, name2);
            if (result != 0)
            {
                return result;
            }
        }
        value1 = *(ulong*)((byte*)Item1 + 32);
        value2 = *(ulong*)((byte*)Item2 + 32);
        if (value1 < value2)
        {
            return -1;
        }
        if (value1 > value2)
        {
            return 1;
        }
        value1 = *(ulong*)((byte*)Item1 + 64);
        value2 = *(ulong*)((byte*)Item2 + 64);
        if (value1 < value2)
        {
            return -1;
        }
        if (value1 > value2)
        {
            return 1;
        }
        value1 = *(ulong*)((byte*)Item1 + 56);
        value2 = *(ulong*)((byte*)Item2 + 56);
        if (value1 < value2)
        {
            return -1;
        }
        if (value1 > value2)
        {
            return 1;
        }
        value1 = *(ulong*)((byte*)Item1 + 48);
        value2 = *(ulong*)((byte*)Item2 + 48);
        if (value1 < value2)
        {
            return -1;
        }
        if (value1 > value2)
        {
            return 1;
        }
        // The last tie-breaker is the first real cluster from GetItemLogicalClusterNumber. Items
        // equal in every key return 0.
        if (GetItemLogicalClusterNumber(Item1) < GetItemLogicalClusterNumber(Item2))
        {
            return -1;
        }
        if (GetItemLogicalClusterNumber(Item1) > GetItemLogicalClusterNumber(Item2))
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Empty body: it takes the same parameters as ShowMove and ignores them.
    /// </summary>
    internal static unsafe void ShowMoveDummy(ItemStruct* Item, ulong Clusters, ulong FromLcn, ulong ToLcn, ulong FromVcn)
    {
    }

    /// <summary>
    /// Empty body matching ShowAnalyze's parameters.
    /// </summary>
    internal static unsafe void ShowAnalyzeDummy(FragmentationDataStruct* Data, ItemStruct* Item)
    {
    }

    /// <summary>
    /// Empty body matching DrawCluster's parameters.
    /// </summary>
    internal static unsafe void DrawClusterDummy(FragmentationDataStruct* Data, ulong ClusterStart, ulong ClusterEnd, int Color)
    {
    }

    /// <summary>
    /// Empty body matching ShowStatus's parameters.
    /// </summary>
    internal static unsafe void ShowStatusDummy(FragmentationDataStruct* Data)
    {
    }

    /// <summary>
    /// Moves the flag from 0 to 1 and then polls every 100 ms until another thread sets it to 2. A
    /// negative TimeOut returns without waiting, zero waits without limit, and a positive value
    /// gives a bounded wait. Example: TimeOut 250 gives up after the third sleep, when waited is
    /// 300, so about 300 ms pass.
    /// </summary>
    internal static unsafe void StopDefragmenterSub(int* Running, int TimeOut)
    {
        if (Running == null)
        {
            return;
        }
        // Only 0 is changed. A flag already at 1 or 2 keeps its value, and at 2 the loop below
        // exits before sleeping.
        if (*Running == 0)
        {
            *Running = 1;
        }
        int waited = 0;
        if (TimeOut < 0)
        {
            return;
        }
        while (*Running != 2)
        {
            Sleep(100U);
            // With TimeOut 0, waited never grows, so the break below can never fire.
            if (TimeOut > 0)
            {
                waited += 100;
            }
            // The test is strictly greater, so the wait always runs at least one 100 ms step past
            // TimeOut.
            if (waited > TimeOut)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Frees every stream record on the inode's list, with the head at offset 64, next at 0, name
    /// at 4 and extents at 12. It then sets the head to null so the inode holds no freed pointer.
    /// Each extent list is freed only when CleanupFragments is exactly 1; any other value leaves
    /// those extent nodes allocated.
    /// </summary>
    internal static unsafe void CleanupStreams(InodeDataStruct* InodeData, int CleanupFragments)
    {
        StreamStruct* stream = (StreamStruct*)*(int*)((byte*)InodeData + 64);
        while (stream != null)
        {
            void* streamName = (void*)*(int*)((byte*)stream + 4);
            if (streamName != null)
            {
                free(streamName);
            }
            if (CleanupFragments == 1)
            {
                FileFragmentsStruct* fragment = (FileFragmentsStruct*)*(int*)((byte*)stream + 12);
                while (fragment != null)
                {
                    FileFragmentsStruct* current = fragment;
                    // The next pointer is read before the node is freed, since the freed block
                    // must not be touched again.
                    fragment = (FileFragmentsStruct*)*(int*)((byte*)fragment + 16);
                    free(current);
                }
            }
            // The stream's next pointer at offset 0 is saved the same way before its record is
            // released.
            StreamStruct* currentStream = stream;
            stream = (StreamStruct*)*(int*)stream;
            free(currentStream);
        }
        *(int*)((byte*)InodeData + 64) = 0;
    }

    /// <summary>
    /// Computes the rotate-and-add checksum that FAT long-name entries keep for an 8.3 short name.
    /// It reads exactly 11 bytes and ignores any terminator, so Name must point to at least 11
    /// bytes.
    /// </summary>
    internal static unsafe byte CalculateShortNameCheckSum(byte* Name)
    {
        byte sum = 0;
        short count = 11;
        do
        {
            // The byte sum is rotated right by one bit and the next byte is added modulo 256.
            // Example: sum 0x03 rotates to 0x81 before the add.
            sum = (byte)(*Name + (((sum & 1) << 7) + (sum >> 1)));
            Name++;
            count--;
        }
        while (count != 0);
        return sum;
    }

    /// <summary>
    /// Passes each move report to the shared DefragWrapper instance unchanged.
    /// </summary>
    internal static unsafe void ShowMove(ItemStruct* Item, ulong Clusters, ulong FromLcn, ulong ToLcn, ulong FromVcn)
    {
        HDDObserver.Implementation.DF.DefragWrapper.Instance.ShowMove(Item, Clusters, FromLcn, ToLcn, FromVcn);
    }

    /// <summary>
    /// Analysis progress goes to the wrapper's ReadData together with the item being analysed.
    /// </summary>
    internal static unsafe void ShowAnalyze(FragmentationDataStruct* Data, ItemStruct* Item)
    {
        HDDObserver.Implementation.DF.DefragWrapper.Instance.ReadData(Data, Item);
    }

    internal static unsafe void DrawCluster(FragmentationDataStruct* Data, ulong ClusterStart, ulong ClusterEnd, int Color)
    {
        HDDObserver.Implementation.DF.DefragWrapper.Instance.DrawCluster(Data, ClusterStart, ClusterEnd, Color);
    }

    /// <summary>
    /// Uses the same ReadData entry as ShowAnalyze but passes a null item, so only the data record
    /// is reported.
    /// </summary>
    internal static unsafe void ShowStatus(FragmentationDataStruct* Data)
    {
        HDDObserver.Implementation.DF.DefragWrapper.Instance.ReadData(Data, null);
    }
}
