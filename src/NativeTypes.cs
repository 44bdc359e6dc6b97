/// <summary>
/// The structures that Module1 names in its signatures. Module1 reaches each of them only through
/// pointers at byte offsets, documented where it reads them, so none declares fields here.
/// </summary>
internal struct ItemStruct { }

internal struct FileFragmentsStruct { }

internal struct FragmentationDataStruct { }

internal struct InodeDataStruct { }

internal struct StreamStruct { }

internal struct _FILETIME { }

internal struct _SYSTEMTIME { }

internal struct HKEY__ { }

internal struct _BY_HANDLE_FILE_INFORMATION { }

internal struct _ULARGE_INTEGER { }

internal struct _TOKEN_PRIVILEGES { }

internal struct __timeb64 { }

internal struct _WIN32_FIND_DATAW { }

internal struct _OVERLAPPED { }

internal struct _iobuf { }

internal struct _LUID { }

internal struct _SECURITY_ATTRIBUTES { }

internal enum _GET_FILEEX_INFO_LEVELS { }
