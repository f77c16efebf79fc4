using System;
using System.Runtime.InteropServices;

namespace Helpers
{
    /// <summary>
    /// Native objects on the C++ heap, as new and delete make them.
    /// </summary>
    internal static unsafe class SafeHelper
    {
        internal static void* CreateNativeCObject(int nSize)
        {
            return CommunicationLib.@new((uint)nSize);
        }

        internal static void DeleteObject(void* pObject)
        {
            CommunicationLib.delete(pObject);
        }
    }
}

namespace DeviceInterface
{
    public unsafe partial class RS232InterfaceImp
    {
        public RS232InterfaceImp()
        {
            m_pInterface = CommunicationLib.ConstructHSMLLIO((HSMLLIO*)Helpers.SafeHelper.CreateNativeCObject(sizeof(HSMLLIO)));
            m_bOpened = false;
        }

        private protected HSMLLIO_internal* Internal
        {
            get { return *(HSMLLIO_internal**)m_pInterface; }
        }

        /// <summary>
        /// Opens \\.\COM(nPort). nParity: 0 none, 1 odd, 2 even, 3 mark, 4 space; nStopBit: 0 one,
        /// 1 one and a half, 2 two; nFlowControl: nonzero for RTS/CTS; nDataBits: 5 to 8. False
        /// when the port cannot be opened or will not take the settings.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Open(Int32 nPort, Int32 nBaudrate, Int32 nParity, Int32 nStopBit, Int32 nFlowControl, Int32 nDataBits)
        {
            Close();
            HSMLLIO_internal* pI = Internal;
            void* hCom = CommunicationLib.CreateFileW(SetPath(pI, "\\\\.\\COM" + nPort), 0xC0000000U, 0U, null, 3U, 0U, null);
            if (hCom == (void*)-1)
            {
                return false;
            }
            *(int*)((byte*)pI + 128) = (int)(long)hCom;
            _DCB dcb;
            _COMMTIMEOUTS timeouts;
            // A read waits up to 500 ms for the first byte and ends 50 ms after the last one.
            timeouts.ReadIntervalTimeout = 50U;
            timeouts.ReadTotalTimeoutMultiplier = 0U;
            timeouts.ReadTotalTimeoutConstant = 500U;
            timeouts.WriteTotalTimeoutMultiplier = 0U;
            timeouts.WriteTotalTimeoutConstant = 1000U;
            if (CommunicationLib.SetupComm(hCom, 4096U, 4096U) == 0 || CommunicationLib.GetCommState(hCom, &dcb) == 0)
            {
                Close();
                return false;
            }
            dcb.BaudRate = (uint)nBaudrate;
            dcb.ByteSize = (byte)nDataBits;
            dcb.Parity = (byte)nParity;
            dcb.StopBits = (byte)nStopBit;
            // fBinary, and fParity when a parity is checked.
            dcb.Flags = (dcb.Flags & ~3U) | 1U | (nParity != 0 ? 2U : 0U);
            if (CommunicationLib.SetCommState(hCom, &dcb) == 0 || CommunicationLib.SetCommTimeouts(hCom, &timeouts) == 0)
            {
                Close();
                return false;
            }
            CommunicationLib.PurgeComm(hCom, 15U);
            *(int*)((byte*)pI + 4) = 2;
            *(int*)((byte*)pI + 32) = 1;
            *(int*)((byte*)pI + 10468) = 1;
            // RTS/CTS handshake is the flow control line setting that SetFlowControl switches.
            *(int*)((byte*)pI + 44) = 2;
            CommunicationLib.SetFlowControl(m_pInterface, nFlowControl);
            m_bOpened = true;
            return true;
        }

        /// <summary>
        /// Sends the zero-terminated command in arrData; the count sent, or -1.
        /// </summary>
        public override Int32 Write(Byte* arrData)
        {
            uint nLen = 0U;
            while (arrData[nLen] != 0)
            {
                nLen++;
            }
            uint nWritten = 0U;
            if (!m_bOpened || CommunicationLib.WriteFile((void*)(uint)(*(int*)((byte*)Internal + 128)), arrData, nLen, &nWritten, null) == 0)
            {
                return -1;
            }
            return (int)nWritten;
        }

        /// <summary>
        /// Fills arrData with up to 1024 bytes that arrive within the read timeout; the count, or -1.
        /// </summary>
        public override Int32 Read(Byte* arrData)
        {
            uint nRead = 0U;
            if (!m_bOpened || CommunicationLib.ReadFile((void*)(uint)(*(int*)((byte*)Internal + 128)), arrData, 1024U, &nRead, null) == 0)
            {
                return -1;
            }
            return (int)nRead;
        }

        public override void Close()
        {
            CommunicationLib.ResetLink(Internal);
            m_bOpened = false;
        }

        /// <summary>
        /// Opens the port at each rate in turn and sends ENQ; the first rate that gets an answer,
        /// else -1.
        /// </summary>
        public override Int32 GetAutobaudrate(Int32 nPort, Int32 nParity, Int32 nStopBit, Int32 nFlowControl, Int32 nDataBits)
        {
            int[] rates = { 9600, 19200, 38400, 57600, 115200 };
            byte* query = stackalloc byte[2];
            byte* answer = stackalloc byte[1024];
            query[0] = 5;
            query[1] = 0;
            foreach (int rate in rates)
            {
                if (Open(nPort, rate, nParity, nStopBit, nFlowControl, nDataBits))
                {
                    int n = Write(query) == 1 ? Read(answer) : -1;
                    Close();
                    if (n > 0)
                    {
                        return rate;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// The path into +8416, zero-terminated; returns where it stands.
        /// </summary>
        private protected static char* SetPath(HSMLLIO_internal* pI, string strPath)
        {
            char* pPath = (char*)((byte*)pI + 8416);
            for (int i = 0; i < strPath.Length; i++)
            {
                pPath[i] = strPath[i];
            }
            pPath[strPath.Length] = '\0';
            return pPath;
        }
    }
}
