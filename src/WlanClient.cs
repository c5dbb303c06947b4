/*
 * Wraps the Windows Native WiFi API through the PInvoke WlanApi bindings. The constructor opens
 * one client handle, which the Interfaces property uses to enumerate adapters. Each adapter is
 * returned as a WlanInterface that keeps a reference back to this client, so its RadioState query
 * reuses the same handle. Those queries therefore work only while the client is undisposed.
 * Dispose closes the handle once and zeroes it.
 */
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;
using static PInvoke.WlanApi;

namespace Torritix.GalveVex.Plugins;

/// <summary>
/// Wrapper class for the Windows Native WiFi API.
/// </summary>
public class WlanClient : IDisposable
{
    private readonly IDtpLog _log;
    private IntPtr _clientHandle;
    private readonly uint _negotiatedVersion;

    public WlanClient(IDtpLog log)
    {
        _log = log;
        
        // Call the api to get the handle for it.
        uint returnResult = WlanOpenHandle(1u, IntPtr.Zero, out _negotiatedVersion, out _clientHandle);
        // A nonzero code is only logged, not thrown, so construction still completes and later
        // calls receive whatever handle the open left.
        if(returnResult != 0)
        {
            _log.Error("Failure during the collection of WlanOpenHandle").Debug($"Failed to obtain handle for wireless connection information, error = {returnResult}");
        }
    }

    /// <summary>
    /// Because Dispose is implemented explicitly, it is reachable only through an IDisposable
    /// reference, such as a using statement.
    /// </summary>
    void IDisposable.Dispose()
    {
        GC.SuppressFinalize(this);
        Close();
    }

    private void Close()
    {
        // Zeroing the handle after closing it makes repeated Close calls do nothing.
        if (_clientHandle != IntPtr.Zero) {
            WlanCloseHandle(_clientHandle, IntPtr.Zero);
            _clientHandle = IntPtr.Zero;
        }
    }

    public WlanInterface[] Interfaces
    {
        get
        {
            // On failure this returns null rather than an empty array, so callers must check for
            // null.
            int returnResult = WlanEnumInterfaces(_clientHandle, IntPtr.Zero, out IntPtr pList);
            if(returnResult != 0)
            {
                _log.Error("Failure during the collection of WlanEnumInterfaces.").Debug($"Failed to enumerates WLAN interfaces, error = {returnResult}");
                return null;
            }

            try
            {
                // The native buffer is a header followed by NumberOfItems consecutive
                // WlanInterfaceInfo entries, and listOffset starts just past the header.
                WlanInterfaceInfoListHeader header = (WlanInterfaceInfoListHeader)System.Runtime.InteropServices.Marshal.PtrToStructure(pList, typeof(WlanInterfaceInfoListHeader));
                long listOffset = pList.ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(header); 

                WlanInterface[] interfaceInfoList = new WlanInterface[header.NumberOfItems];
                for(int i = 0; i < header.NumberOfItems; i++)
                {
                    WlanInterfaceInfo info = (WlanInterfaceInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(
                        ptr: new IntPtr(listOffset),
                        structureType: typeof(WlanInterfaceInfo));
                    // Entry i begins at the header size plus i times the marshaled entry size.
                    listOffset += System.Runtime.InteropServices.Marshal.SizeOf(info);

                    WlanInterface interfaceInfo = new WlanInterface(this, info);
                    interfaceInfoList[i] = interfaceInfo;
                }
                return interfaceInfoList;
            }
            finally
            {
                // The buffer is freed even if marshaling throws. Each entry was already copied
                // into a managed struct, so no WlanInterface refers to the freed memory.
                WlanFreeMemory(pList);
            }
        }
    }

    public class WlanInterface
    {
        /// <summary>
        /// Queries read the owning client's handle at call time, so after that client is disposed
        /// they pass a zero handle.
        /// </summary>
        private readonly WlanClient _wLanClient;
        /// <summary>
        /// Kept as a field so that its InterfaceGuid can be passed by ref to WlanQueryInterface.
        /// </summary>
        public WlanInterfaceInfo InterfaceInfo;

        internal WlanInterface(WlanClient client, WlanInterfaceInfo info)
        {
            _wLanClient = client;
            InterfaceInfo = info;
        }

        public WlanRadioState RadioState
        {
            get
            {
                IntPtr opcodeValueType = IntPtr.Zero;
                IntPtr pData = IntPtr.Zero;

                // A failed query leaves pData zero, so it is reported as an error before the
                // structure is read.
                int returnResult = WlanQueryInterface(
                    hClientHandle: _wLanClient._clientHandle,
                    pInterfaceGuid: ref InterfaceInfo.InterfaceGuid,
                    opCode: WlanIntfOpcode.RadioState,
                    pReserved: IntPtr.Zero,
                    pdwDataSize: out uint dataSize,
                    ppData: ref pData,
                    pWlanOpcodeValueType: opcodeValueType);
                // Unlike enumeration, a failed radio-state query throws a Win32Exception that
                // carries the native code.
                if (returnResult != 0)
                {
                    throw new System.ComponentModel.Win32Exception(returnResult, $"Failed to query the radio state, error = {returnResult}");
                }

                WlanRadioState result = (WlanRadioState)System.Runtime.InteropServices.Marshal.PtrToStructure(pData, typeof(WlanRadioState));

                // The radio state has already been copied into result, so the native buffer can be
                // released before returning.
                WlanFreeMemory(pData);

                return result;
            }
        }
    }
}
