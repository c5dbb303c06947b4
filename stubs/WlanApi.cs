// Stand-in for the Windows Native Wi-Fi API (PInvoke.WlanApi; no package serves it). It serves
// the machine file's "WlanInterfaces" (InterfaceGuid, InterfaceDescription, RadioState), laying
// each answer out in unmanaged memory as the API does, freed by WlanFreeMemory.
using System.Runtime.InteropServices;
using System.Text.Json;
using Stubs;

namespace PInvoke
{
    public static class WlanApi
    {
        private const int ErrorNotFound = 1168;

        public enum WlanIntfOpcode : uint
        {
            RadioState = 4
        }

        public enum Dot11RadioState : uint
        {
            Unknown = 0,
            On = 1,
            Off = 2
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanInterfaceInfoListHeader
        {
            public uint NumberOfItems;
            public uint Index;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanInterfaceInfo
        {
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string InterfaceDescription;
            public uint State;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanPhyRadioState
        {
            public uint PhyIndex;
            public Dot11RadioState Dot11SoftwareRadioState;
            public Dot11RadioState Dot11HardwareRadioState;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanRadioState
        {
            public uint NumberOfPhys;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public WlanPhyRadioState[] PhyRadioState;
        }

        private static List<JsonElement> Interfaces() => Machine.Items(Machine.Section("WlanInterfaces")).ToList();

        public static uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle)
        {
            negotiatedVersion = clientVersion;
            // The handle is always 1 and the requested version is echoed back, whereas Windows
            // negotiates a version and issues a real handle; WlanCloseHandle likewise does nothing
            // here.
            clientHandle = new IntPtr(1);
            return 0;
        }

        public static uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved) => 0;

        public static int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList)
        {
            List<JsonElement> interfaces = Interfaces();
            int headerSize = Marshal.SizeOf<WlanInterfaceInfoListHeader>();
            int infoSize = Marshal.SizeOf<WlanInterfaceInfo>();
            interfaceList = Marshal.AllocHGlobal(headerSize + interfaces.Count * infoSize);
            Marshal.StructureToPtr(new WlanInterfaceInfoListHeader { NumberOfItems = (uint)interfaces.Count }, interfaceList, false);
            for (int i = 0; i < interfaces.Count; i++)
            {
                var info = new WlanInterfaceInfo
                {
                    InterfaceGuid = Guid.Parse(interfaces[i].Text("InterfaceGuid")!),
                    InterfaceDescription = interfaces[i].Text("InterfaceDescription") ?? string.Empty
                };
                Marshal.StructureToPtr(info, interfaceList + headerSize + i * infoSize, false);
            }
            return 0;
        }

        public static void WlanFreeMemory(IntPtr memory) => Marshal.FreeHGlobal(memory);

        public static int WlanQueryInterface(IntPtr hClientHandle, ref Guid pInterfaceGuid, WlanIntfOpcode opCode, IntPtr pReserved,
                                             out uint pdwDataSize, ref IntPtr ppData, IntPtr pWlanOpcodeValueType)
        {
            Guid guid = pInterfaceGuid;
            JsonElement wlan = Interfaces().FirstOrDefault(i => Guid.Parse(i.Text("InterfaceGuid")!) == guid);
            pdwDataSize = 0;
            // Only the radio-state opcode is served; Windows answers many other opcodes, but here
            // any other opcode, like an unknown GUID, gives 1168.
            if (opCode != WlanIntfOpcode.RadioState || wlan.ValueKind == JsonValueKind.Undefined)
            {
                return ErrorNotFound;
            }

            Dot11RadioState state = Enum.Parse<Dot11RadioState>(wlan.Text("RadioState") ?? nameof(Dot11RadioState.Unknown), true);
            var radio = new WlanRadioState { NumberOfPhys = 1, PhyRadioState = new WlanPhyRadioState[64] };
            // One PHY is reported, and its software and hardware states both take the file's
            // single RadioState, whereas Windows reports each PHY's two switches separately.
            radio.PhyRadioState[0] = new WlanPhyRadioState { Dot11SoftwareRadioState = state, Dot11HardwareRadioState = state };
            pdwDataSize = (uint)Marshal.SizeOf<WlanRadioState>();
            ppData = Marshal.AllocHGlobal((int)pdwDataSize);
            Marshal.StructureToPtr(radio, ppData, false);
            return 0;
        }
    }
}
