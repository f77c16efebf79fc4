/*
 * Finds the scanner among the present HID device interfaces and drives it in fixed-size reports,
 * keeping all state in the HSMLLIO_internal block reached through Internal. FindDevice must run
 * before Open: GetHIDParams stores the device path at +8416 and the report lengths at +148/+152.
 * Open then refuses while +148 is still zero, and it opens overlapped handles and events from that
 * path. Write cuts a command into output reports, and Read passes the work to ReadWithTimeout.
 */
using System;
using System.Runtime.InteropServices;

namespace DeviceInterface
{
    public unsafe partial class USBHIDInterfaceImp
    {
        /// <summary>
        /// The scanner's USB vendor id.
        /// </summary>
        private const ushort VendorId = 0x0C2E;

        /// <summary>
        /// Looks through the HID interfaces for the first whose vendor id is the scanner's; its path
        /// goes to +8416 and its report lengths to +148/+152.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected bool GetHIDParams()
        {
            HSMLLIO_internal* pI = Internal;
            _GUID guid;
            CommunicationLib.HidD_GetHidGuid(&guid);
            // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
            void* hDevInfo = CommunicationLib.SetupDiGetClassDevsW(&guid, null, null, 0x12U);
            if (hDevInfo == (void*)-1)
            {
                return false;
            }
            bool bFound = false;
            _SP_DEVICE_INTERFACE_DATA data;
            data.cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DATA);
            for (uint i = 0U; !bFound && CommunicationLib.SetupDiEnumDeviceInterfaces(hDevInfo, null, &guid, i, &data) != 0; i++)
            {
                uint nSize = 0U;
                // This first call has no buffer and only reports the needed size into nSize, so
                // its result is ignored.
                CommunicationLib.SetupDiGetDeviceInterfaceDetailW(hDevInfo, &data, null, 0U, &nSize, null);
                _SP_DEVICE_INTERFACE_DETAIL_DATA_W* pDetail = (_SP_DEVICE_INTERFACE_DETAIL_DATA_W*)CommunicationLib.malloc(nSize);
                // cbSize takes the fixed size of the structure, not nSize, which also covers the
                // path's length.
                pDetail->cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DETAIL_DATA_W);
                if (CommunicationLib.SetupDiGetDeviceInterfaceDetailW(hDevInfo, &data, pDetail, nSize, null, null) != 0)
                {
                    // The handle is opened only to read the attributes and capabilities, and it is
                    // closed again at the end of this iteration.
                    void* hDevice = CommunicationLib.CreateFileW(&pDetail->DevicePath, 0xC0000000U, 3U, null, 3U, 0U, null);
                    if (hDevice != (void*)-1)
                    {
                        _HIDD_ATTRIBUTES attributes;
                        attributes.Size = (uint)sizeof(_HIDD_ATTRIBUTES);
                        _HIDP_PREPARSED_DATA* pPreparsed;
                        _HIDP_CAPS caps;
                        // Preparsed data is fetched only for a matching vendor, which is why
                        // freeing it sits inside this branch.
                        if (CommunicationLib.HidD_GetAttributes(hDevice, &attributes) != 0 && attributes.VendorID == VendorId
                            && CommunicationLib.HidD_GetPreparsedData(hDevice, &pPreparsed) != 0)
                        {
                            // HIDP_STATUS_SUCCESS
                            if (CommunicationLib.HidP_GetCaps(pPreparsed, &caps) == 0x00110000)
                            {
                                // Open later reads this zero-terminated copy at +8416 to reopen
                                // the device for reads and writes.
                                SetPath(pI, new string(&pDetail->DevicePath));
                                *(int*)((byte*)pI + 148) = caps.InputReportByteLength;
                                *(int*)((byte*)pI + 152) = caps.OutputReportByteLength;
                                // The loop condition checks bFound, so the first matching
                                // interface wins and the rest are not looked at.
                                bFound = true;
                            }
                            // This runs whether or not HidP_GetCaps succeeded, so the preparsed
                            // data is released either way.
                            CommunicationLib.HidD_FreePreparsedData(pPreparsed);
                        }
                        CommunicationLib.CloseHandle(hDevice);
                    }
                }
                CommunicationLib.free(pDetail);
            }
            // The device list is released on both the found and the not-found path.
            CommunicationLib.SetupDiDestroyDeviceInfoList(hDevInfo);
            return bFound;
        }

        /// <summary>
        /// Opens the interface FindDevice found, for overlapped reads and writes; the line settings
        /// do not apply to HID. False when none was found or it cannot be opened.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Open(Int32 nPort, Int32 nBaudrate, Int32 nParity, Int32 nStopBit, Int32 nFlowControl, Int32 nDataBits)
        {
            HSMLLIO_internal* pI = Internal;
            // The block starts zeroed, so zero here means GetHIDParams never found a device.
            if (*(int*)((byte*)pI + 148) == 0)
            {
                return false;
            }
            // FILE_FLAG_OVERLAPPED
            void* hRead = CommunicationLib.CreateFileW((char*)((byte*)pI + 8416), 0xC0000000U, 3U, null, 3U, 0x40000000U, null);
            // Both handles are stored before the check at 580, so the ResetLink call there sees
            // whichever handles were made.
            void* hWrite = CommunicationLib.CreateFileW((char*)((byte*)pI + 8416), 0x40000000U, 3U, null, 3U, 0x40000000U, null);
            *(int*)((byte*)pI + 140) = (int)(long)hRead;
            *(int*)((byte*)pI + 144) = (int)(long)hWrite;
            *(int*)((byte*)pI + 132) = (int)(long)CommunicationLib.CreateEventA(null, 1, 0, null);
            *(int*)((byte*)pI + 136) = (int)(long)CommunicationLib.CreateEventA(null, 1, 0, null);
            *(int*)((byte*)pI + 4) = 1;
            *(int*)((byte*)pI + 32) = 1;
            if (hRead == (void*)-1 || hWrite == (void*)-1)
            {
                CommunicationLib.ResetLink(pI);
                return false;
            }
            *(int*)((byte*)pI + 10468) = 1;
            // The open flag at +10468 and m_bOpened are set only once both handles exist.
            m_bOpened = true;
            return true;
        }

        /// <summary>
        /// Sends the zero-terminated command in output reports: byte 1 the count, up to 56 data
        /// bytes from byte 2. The count sent, or -1.
        /// </summary>
        public override Int32 Write(Byte* arrData)
        {
            HSMLLIO_internal* pI = Internal;
            if (!m_bOpened)
            {
                return -1;
            }
            void* hWrite = (void*)(uint)(*(int*)((byte*)pI + 144));
            void* hEvent = (void*)(uint)(*(int*)((byte*)pI + 136));
            _OVERLAPPED* pOv = (_OVERLAPPED*)((byte*)pI + 192);
            uint nReport = (uint)(*(int*)((byte*)pI + 152));
            // The buffer takes the device's output report length from +152, so each WriteFile
            // sends exactly one report.
            byte* pReport = stackalloc byte[(int)nReport];
            int nSent = 0;
            do
            {
                int nPiece = 0;
                // The report is cleared on every pass, so a short last piece carries no bytes left
                // from the previous one.
                for (uint i = 0U; i < nReport; i++)
                {
                    pReport[i] = 0;
                }
                // For example, a 130-byte command goes out as pieces of 56, 56 and 18 bytes in
                // three reports, and 130 is returned.
                while (nPiece < 56 && arrData[nSent + nPiece] != 0)
                {
                    pReport[2 + nPiece] = arrData[nSent + nPiece];
                    nPiece++;
                }
                pReport[1] = (byte)nPiece;
                *pOv = default(_OVERLAPPED);
                pOv->hEvent = hEvent;
                CommunicationLib.ResetEvent(hEvent);
                uint nWritten = 0U;
                // Error 997 means the write is still pending; it is given 1000 ms on the event,
                // and any other failure returns -1 even after earlier reports went out.
                if (CommunicationLib.WriteFile(hWrite, pReport, nReport, &nWritten, pOv) == 0
                    && (CommunicationLib.GetLastError() != 997U || CommunicationLib.WaitForSingleObject(hEvent, 1000U) != 0U
                        || CommunicationLib.GetOverlappedResult(hWrite, pOv, &nWritten, 0) == 0))
                {
                    CommunicationLib.CancelIo(hWrite);
                    return -1;
                }
                nSent += nPiece;
            }
            while (arrData[nSent] != 0);
            return nSent;
        }

        /// <summary>
        /// Fills arrData with up to 1024 bytes read within 500 ms, through ReadWithTimeout: the
        /// count, -1 when nothing came, -2 when the device is gone or was never opened.
        /// </summary>
        public override Int32 Read(Byte* arrData)
        {
            // The buffer limit is 1024 bytes and the deadline is 500 ms; ReadWithTimeout supplies
            // the -1 and -2 results.
            return CommunicationLib.ReadWithTimeout(Internal, arrData, 1024U, 500U);
        }
    }
}
