/*
 * Defines an abstract contract for opening, reading, writing and closing a device port, with a
 * static factory that picks an implementation from an integer code. The RS232 class holds the
 * native interface pointer and open flag that its subclasses share. The USB HID subclass builds
 * that native object in its constructor and answers FindDevice through GetHIDParams, while the USB
 * serial subclass adds nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace DeviceInterface
{
    public abstract unsafe class IDeviceInterface
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool Open(Int32 nPort, Int32 nBaudrate, Int32 nParity, Int32 nStopBit, Int32 nFlowControl, Int32 nDataBits);

        public abstract Int32 Read(Byte* arrData);

        public abstract Int32 Write(Byte* arrData);

        public abstract void Close();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool FindDevice();

        public abstract void GetDeviceInfo();

        public abstract Int32 GetAutobaudrate(Int32 nPort, Int32 nParity, Int32 nStopBit, Int32 nFlowControl, Int32 nDataBits);

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool GetPath(char* wchPath, UInt32 nSize);

        /// <summary>
        /// Maps 0 to RS232, 1 to USB HID and 2 to USB serial; any other code, such as 3 or -1,
        /// yields null, so callers must check the result.
        /// </summary>
        public static IDeviceInterface CreateInterface(Int32 nInterface)
        {
            switch (nInterface)
            {
                case 0:
                    return new RS232InterfaceImp();
                case 1:
                    return new USBHIDInterfaceImp();
                case 2:
                    return new USBSerialInterfaceImp();
                default:
                    return null;
            }

        }
    }

    public unsafe partial class USBHIDInterfaceImp:RS232InterfaceImp
    {
        public USBHIDInterfaceImp()
        {
            // Allocation takes two native steps: the outer object, then an inner one whose pointer
            // is written into the outer object's first pointer-sized slot.
            m_pInterface = (HSMLLIO*)Helpers.SafeHelper.CreateNativeCObject(sizeof(HSMLLIO));
            if (m_pInterface != (HSMLLIO*)0)
            {
                try
                {
                    HSMLLIO_internal* pInternal = (HSMLLIO_internal*)Helpers.SafeHelper.CreateNativeCObject(sizeof(HSMLLIO_internal));
                    if (pInternal != (HSMLLIO_internal*)0)
                    {
                        try
                        {
                            *pInternal = new HSMLLIO_internal();
                        }
                        catch
                        {
                            // Frees the inner block before rethrowing, so the outer catch only has
                            // to release the outer block.
                            Helpers.SafeHelper.DeleteObject(pInternal);
                            throw;
                        }
                    }
                    *(HSMLLIO_internal**)m_pInterface = pInternal;
                }
                catch (Exception)
                {
                    // Clears the field after freeing so it never holds a released address, and the
                    // exception still leaves the constructor.
                    Helpers.SafeHelper.DeleteObject(m_pInterface);
                    m_pInterface = (HSMLLIO*)0;
                    throw;
                }
            }
            m_bOpened = false;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public override bool FindDevice()
        {
            return GetHIDParams();
        }

        /// <summary>
        /// A one-argument overload, separate from the abstract five-argument method; it returns -1.
        /// </summary>
        public virtual Int32 GetAutobaudrate(Int32 nPort)
        {
            return -1;
        }
    }

    public unsafe class USBSerialInterfaceImp : RS232InterfaceImp
    {
    }

    
    public unsafe partial class RS232InterfaceImp:IDeviceInterface
    {
        protected HSMLLIO* m_pInterface;
        /// <summary>
        /// GetPath checks this flag before touching the native pointer; the HID constructor starts
        /// it at false.
        /// </summary>
        protected bool m_bOpened;

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool FindDevice()
        {
            return false;
        }

        public override void GetDeviceInfo()
        {
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool GetPath(char* wchPath, UInt32 nSize)
        {
            if (this.m_bOpened)
            {
                // The method reports true whenever the flag is set, whatever GetDevicePath wrote
                // into the buffer.
                m_pInterface->GetDevicePath(wchPath, nSize);
                return true;
            }
            else
            {
                return false;
            }

        }

    }
}
