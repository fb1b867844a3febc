/*
 * Maps each active display's GDI device name to its friendly name, pixel size and primary flag by
 * calling the Windows display configuration API. Query first asks for the path and mode counts,
 * fills both arrays, and then for each path makes two device-info requests: the source name
 * becomes the map key and the target name becomes the friendly name. Size and origin come from the
 * mode entry that the path's source points to. A failed call gives an empty map, a skipped display
 * or a blank field, never an exception. The private structs mirror the native layouts field by
 * field, so their order and sizes must not change.
 */
using System.Runtime.InteropServices;

namespace TradeSystem.Recorder;

/// <summary>
/// Reads the active displays from the Windows display configuration: for each display device name
/// (\\.\DISPLAY1 …) the monitor's friendly name, the size in pixels and whether it is the primary
/// display (the one placed at 0,0). Where that API is absent (not Windows) or the query fails, the map
/// is empty, and the names come from the displays the recorder reports.
/// </summary>
internal static class MonitorNames
{
    private const uint QDC_ONLY_ACTIVE_PATHS = 0x2;
    private const uint DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;

    public static Dictionary<string, MonitorDetails> Query()
    {
        var result = new Dictionary<string, MonitorDetails>(StringComparer.OrdinalIgnoreCase);
        // On other platforms this returns before any P/Invoke, so user32 is never loaded there.
        if (!OperatingSystem.IsWindows()) return result;

        // A non-zero result is a Win32 error code, so the map stays empty.
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var pathCount, out var modeCount) != 0) return result;
        var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
        // The counts are in/out and may come back lower than the array lengths, which is why the
        // loop and the mode bound use pathCount and modeCount rather than the array lengths.
        if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) return result;

        for (var i = 0; i < pathCount; i++)
        {
            var path = paths[i];
            var source = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
            source.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
            // The header size must equal the marshalled size of this request type, or the call
            // rejects the packet.
            source.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>();
            source.header.adapterId = path.sourceInfo.adapterId;
            source.header.id = path.sourceInfo.id;
            // A display whose source name cannot be read is skipped, since that name is the key.
            if (DisplayConfigGetDeviceInfo(ref source) != 0 || string.IsNullOrEmpty(source.viewGdiDeviceName)) continue;

            var target = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
            target.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
            target.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>();
            target.header.adapterId = path.targetInfo.adapterId;
            target.header.id = path.targetInfo.id;
            // If the target query fails, the display is still kept, with an empty friendly name.
            var details = new MonitorDetails
            {
                FriendlyName = DisplayConfigGetDeviceInfo(ref target) == 0 ? target.monitorFriendlyDeviceName : string.Empty
            };

            // The source mode holds the desktop size and position of this display.
            if (path.sourceInfo.modeInfoIdx < modeCount)
            {
                // The bound check above keeps an out-of-range index from throwing; such a display
                // keeps zero width and height.
                var mode = modes[path.sourceInfo.modeInfoIdx];
                // Only a source-type mode carries the desktop size and position in this layout, so
                // any other type leaves the defaults.
                if (mode.infoType == DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
                {
                    details.Width = (int)mode.width;
                    details.Height = (int)mode.height;
                    // For example, a display at 0,0 is primary and one at -1920,0 is not.
                    details.IsPrimary = mode.positionX == 0 && mode.positionY == 0;
                }
            }

            // Keys ignore case, and if two paths share a source name, the later path's details
            // replace the earlier one's.
            result[source.viewGdiDeviceName] = details;
        }

        return result;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPathArrayElements,
        [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements,
        [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        IntPtr currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public uint refreshRateNumerator;
        public uint refreshRateDenominator;
        public uint scanLineOrdering;
        public int targetAvailable;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    /// <summary>64 bytes; only the source-mode part of the union (size and position) is read.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        public uint infoType;
        public uint id;
        public LUID adapterId;
        public uint width;
        public uint height;
        public uint pixelFormat;
        /// <summary>
        /// Signed because displays placed left of or above the origin have negative coordinates.
        /// </summary>
        public int positionX;
        public int positionY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        /// <summary>
        /// A fixed inline buffer of 32 UTF-16 characters, as in the native struct; the marshaller
        /// ends the string at the first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;
        /// <summary>
        /// Both name fields are fixed inline buffers, 64 and 128 characters, that keep the native
        /// field offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitorDevicePath;
    }
}
