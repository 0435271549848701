using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace SollaLin.Core;

/// <summary>A TCP port something is listening on, and the process that owns it.</summary>
public sealed record TcpListener(IPAddress Address, int Port, int Pid);

/// <summary>The Wi-Fi connection of one adapter; the algorithms are Windows' DOT11_AUTH_ALGORITHM and DOT11_CIPHER_ALGORITHM values.</summary>
public sealed record WifiConnection(string Ssid, int AuthAlgorithm, int CipherAlgorithm, bool SecurityEnabled);

/// <summary>
/// Network facts that only Windows' own APIs give: listening sockets with their owners
/// (IP Helper) and Wi-Fi connections and saved profiles (Native Wifi).
/// </summary>
public static class NetNative
{
    private const int AfInet = 2, AfInet6 = 23, TcpTableOwnerPidListener = 3;

    public static List<TcpListener> TcpListeners()
    {
        var list = new List<TcpListener>();
        // IPv4 rows are 24 bytes (state, address, port, remote address, remote port, pid); IPv6 rows 56.
        ReadTable(AfInet, 24, row => list.Add(new TcpListener(
            new IPAddress((uint)Marshal.ReadInt32(row, 4)), Port(Marshal.ReadInt32(row, 8)), Marshal.ReadInt32(row, 20))));
        ReadTable(AfInet6, 56, row =>
        {
            var address = new byte[16];
            Marshal.Copy(row, address, 0, 16);
            list.Add(new TcpListener(new IPAddress(address), Port(Marshal.ReadInt32(row, 20)), Marshal.ReadInt32(row, 52)));
        });
        return list;
    }

    /// <summary>The port sits in network byte order in the low two bytes.</summary>
    private static int Port(int raw) => ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);

    private static void ReadTable(int family, int rowSize, Action<IntPtr> onRow)
    {
        var size = 0;
        // The first call only reports the size; the table can grow in between, hence the loop.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
            try
            {
                var rc = GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidListener, 0);
                if (rc == 122) continue; // ERROR_INSUFFICIENT_BUFFER
                if (rc != 0) throw new InvalidOperationException($"GetExtendedTcpTable failed ({rc})");
                var count = Marshal.ReadInt32(buffer);
                for (var i = 0; i < count; i++) onRow(buffer + 4 + i * rowSize);
                return;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    /// <summary>Every adapter that is connected to Wi-Fi now; empty without Wi-Fi or its service.</summary>
    public static List<WifiConnection> CurrentWifi()
    {
        var list = new List<WifiConnection>();
        WithInterfaces((handle, id) =>
        {
            if (WlanQueryInterface(handle, ref id, 7 /* current_connection */, IntPtr.Zero, out _, out var data, IntPtr.Zero) != 0) return;
            try
            {
                // WLAN_CONNECTION_ATTRIBUTES: the SSID starts at 520, the security attributes at 588.
                var ssidLength = Math.Min(Marshal.ReadInt32(data, 520), 32);
                var ssid = new byte[ssidLength];
                Marshal.Copy(data + 524, ssid, 0, ssidLength);
                list.Add(new WifiConnection(Encoding.UTF8.GetString(ssid),
                    Marshal.ReadInt32(data, 596), Marshal.ReadInt32(data, 600), Marshal.ReadInt32(data, 588) != 0));
            }
            finally { WlanFreeMemory(data); }
        });
        return list;
    }

    /// <summary>Saved Wi-Fi profiles as (name, profile XML), once per name.</summary>
    public static List<(string Name, string Xml)> SavedProfiles()
    {
        var list = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        WithInterfaces((handle, id) =>
        {
            if (WlanGetProfileList(handle, ref id, IntPtr.Zero, out var profiles) != 0) return;
            try
            {
                var count = Marshal.ReadInt32(profiles);
                for (var i = 0; i < count; i++)
                {
                    // WLAN_PROFILE_INFO: a 256-character name and a flags DWORD, after an 8-byte header.
                    var name = Marshal.PtrToStringUni(profiles + 8 + i * 516) ?? "";
                    if (!seen.Add(name)) continue;
                    var flags = 0;
                    if (WlanGetProfile(handle, ref id, name, IntPtr.Zero, out var xml, ref flags, out _) != 0) continue;
                    try { list.Add((name, Marshal.PtrToStringUni(xml) ?? "")); }
                    finally { WlanFreeMemory(xml); }
                }
            }
            finally { WlanFreeMemory(profiles); }
        });
        return list;
    }

    private static void WithInterfaces(Action<IntPtr, Guid> onInterface)
    {
        // A PC without Wi-Fi has no running WLAN service; that is "no Wi-Fi", not an error.
        if (WlanOpenHandle(2, IntPtr.Zero, out _, out var handle) != 0) return;
        try
        {
            if (WlanEnumInterfaces(handle, IntPtr.Zero, out var interfaces) != 0) return;
            try
            {
                var count = Marshal.ReadInt32(interfaces);
                // WLAN_INTERFACE_INFO: a GUID, a 256-character description, then the state (1 = connected).
                for (var i = 0; i < count; i++)
                {
                    var item = interfaces + 8 + i * 532;
                    var guid = new byte[16];
                    Marshal.Copy(item, guid, 0, 16);
                    onInterface(handle, new Guid(guid));
                }
            }
            finally { WlanFreeMemory(interfaces); }
        }
        finally { WlanCloseHandle(handle, IntPtr.Zero); }
    }

    [DllImport("iphlpapi.dll")]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(int clientVersion, IntPtr reserved, out int negotiatedVersion, out IntPtr handle);

    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(IntPtr handle, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr interfaceList);

    [DllImport("wlanapi.dll")]
    private static extern int WlanQueryInterface(IntPtr handle, ref Guid interfaceGuid, int opCode, IntPtr reserved, out int dataSize, out IntPtr data, IntPtr opcodeValueType);

    [DllImport("wlanapi.dll")]
    private static extern int WlanGetProfileList(IntPtr handle, ref Guid interfaceGuid, IntPtr reserved, out IntPtr profileList);

    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
    private static extern int WlanGetProfile(IntPtr handle, ref Guid interfaceGuid, string profileName, IntPtr reserved, out IntPtr profileXml, ref int flags, out int grantedAccess);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr memory);
}
