// Stand-in for the drive's managed wrapper and the USB-CAN adapter and stepper drive behind it.
// It simulates one drive, set by the environment variables CANSIM_NODE (node id; unset means no
// adapter), CANSIM_GPIO (GPIO input value in hex) and CANSIM_STOP (external stop input, in steps
// from where the drive started). With the real hardware, the real ManagedDll assembly takes its place.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManagedDll
{
    public static class PUSICANControl
    {
        public enum PCANResult { PCAN_SUCCESS = 0, PCAN_FAIL }
        public enum ADAPT_TYPE_T { GC_USBCAN_I }
        public enum PCAN_TYPE_T { PMC007C6S }
        public enum BAUDRATE_T { BR_125KBPS }
        public enum WORK_MODE { WM_POS }

        public delegate PCANResult LPPCAN_SLAVECHANGECB(uint dwNodeID, bool bOnline);
        public delegate PCANResult LPPCAN_TRACECB(string szTrace);
        public delegate PCANResult LPPCAN_TPDOCB(uint dwNodeID, uint dwTPDOChannel, byte[] pTPDOData, uint dwLen);

        static LPPCAN_SLAVECHANGECB m_cbSlaveChanged;
        static LPPCAN_TRACECB m_cbTrace;
        static LPPCAN_TPDOCB m_cbTPDO;

        static bool m_bInit, m_bOpen, m_bExtStopEnable, m_bExtStopFlag;
        static uint m_dwNodeID, m_dwGPIOValue, m_dwSpeed;
        // The position counter, and the external stop input counted the same way.
        static int m_nPos;
        static int? m_nStop;

        public static PCANResult PCAN_Init(ADAPT_TYPE_T adaptType, PCAN_TYPE_T pcanType, uint dwIndex)
        {
            m_bInit = uint.TryParse(Environment.GetEnvironmentVariable("CANSIM_NODE"), out m_dwNodeID);
            m_dwGPIOValue = Convert.ToUInt32(Environment.GetEnvironmentVariable("CANSIM_GPIO") ?? "0", 16);
            string szStop = Environment.GetEnvironmentVariable("CANSIM_STOP");
            m_nStop = szStop == null ? null : int.Parse(szStop);
            return m_bInit ? PCANResult.PCAN_SUCCESS : PCANResult.PCAN_FAIL;
        }

        public static PCANResult PCAN_SetEventCallback(LPPCAN_SLAVECHANGECB cbSlaveChanged, LPPCAN_TRACECB cbTrace, LPPCAN_TPDOCB cbTPDO)
        {
            m_cbSlaveChanged = cbSlaveChanged;
            m_cbTrace = cbTrace;
            m_cbTPDO = cbTPDO;
            return PCANResult.PCAN_SUCCESS;
        }

        public static PCANResult PCAN_OpenPort(BAUDRATE_T baudrate)
        {
            if (!m_bInit)
            {
                return PCANResult.PCAN_FAIL;
            }

            m_bOpen = true;
            Task.Run(() => m_cbSlaveChanged?.Invoke(m_dwNodeID, true));
            return PCANResult.PCAN_SUCCESS;
        }

        public static PCANResult PCAN_ClosePort()
        {
            m_bOpen = false;
            return PCANResult.PCAN_SUCCESS;
        }

        // A drive at rest reports its idle status when it is put in a work mode.
        public static PCANResult PCAN_SetWorkMode(uint dwNodeID, uint dwMode) =>
            OnNode(dwNodeID, "work mode set to " + (WORK_MODE)dwMode, () => SendStatus(dwNodeID, 0x08));

        public static PCANResult PCAN_SetPeakCurrent(uint dwNodeID, uint dwCurrent) =>
            OnNode(dwNodeID, "peak current set to " + dwCurrent, null);

        public static PCANResult PCAN_SetMicroStep(uint dwNodeID, uint dwMicroStep) =>
            OnNode(dwNodeID, "micro step set to " + dwMicroStep, null);

        public static PCANResult PCAN_GetGPIOValue(uint dwNodeID, ref uint dwGPIOValue)
        {
            PCANResult pcanResult = OnNode(dwNodeID, "GPIO value read: " + m_dwGPIOValue.ToString("X"), null);
            if (PCANResult.PCAN_SUCCESS == pcanResult)
            {
                dwGPIOValue = m_dwGPIOValue;
            }

            return pcanResult;
        }

        public static PCANResult PCAN_SetExtStopTrigger(uint dwNodeID, uint dwTrigger) =>
            OnNode(dwNodeID, "external stop trigger set to " + dwTrigger, null);

        public static PCANResult PCAN_SetExtStopEnable(uint dwNodeID, uint dwEnable) =>
            OnNode(dwNodeID, "external stop enable set to " + dwEnable, () => m_bExtStopEnable = dwEnable == 1);

        public static PCANResult PCAN_ClearExtStopFlag(uint dwNodeID, uint dwFlag) =>
            OnNode(dwNodeID, "external stop flag cleared", () => m_bExtStopFlag = false);

        public static PCANResult PCAN_SetMaxSpeed(uint dwNodeID, uint dwSpeed) =>
            OnNode(dwNodeID, "max speed set to " + dwSpeed, () => m_dwSpeed = dwSpeed);

        public static PCANResult PCAN_SetMotorPos(uint dwNodeID, int nPos) =>
            OnNode(dwNodeID, "position set to " + nPos, () =>
            {
                // Only the counter moves: the stop input stays where it is on the drive.
                m_nStop += nPos - m_nPos;
                m_nPos = nPos;
            });

        public static PCANResult PCAN_StartRelStep(uint dwNodeID, int nStep)
        {
            if (m_bExtStopFlag)
            {
                return PCANResult.PCAN_FAIL;
            }

            return OnNode(dwNodeID, "move " + nStep + " steps from " + m_nPos, () =>
            {
                int nFrom = m_nPos, nTo = m_nPos + nStep;
                bool bStop = m_bExtStopEnable && nFrom < m_nStop && nTo >= m_nStop;
                if (bStop)
                {
                    nTo = m_nStop.Value;
                }

                Task.Run(() =>
                {
                    SendStatus(dwNodeID, 0x00);
                    Thread.Sleep(TimeSpan.FromSeconds(Math.Abs(nTo - nFrom) / (double)m_dwSpeed));
                    m_nPos = nTo;
                    m_bExtStopFlag = bStop;
                    m_cbTrace?.Invoke(dwNodeID + "# " + (bStop ? "external stop at " : "reached ") + nTo);
                    SendStatus(dwNodeID, 0x08);
                });
            });
        }

        // A call on a node fails unless the port is open and the node is the drive; when it
        // succeeds it does its work and says so through the trace callback.
        static PCANResult OnNode(uint dwNodeID, string szDone, Action action)
        {
            if (!m_bOpen || dwNodeID != m_dwNodeID)
            {
                return PCANResult.PCAN_FAIL;
            }

            action?.Invoke();
            m_cbTrace?.Invoke(dwNodeID + "# " + szDone);
            return PCANResult.PCAN_SUCCESS;
        }

        // TPDO channel 0: byte 1 is the status (0x08 = idle), byte 2 the external stop flag.
        static void SendStatus(uint dwNodeID, byte byStatus)
        {
            byte[] pTPDOData = new byte[8];
            pTPDOData[1] = byStatus;
            pTPDOData[2] = (byte)(m_bExtStopFlag ? 1 : 0);
            m_cbTPDO?.Invoke(dwNodeID, 0, pTPDOData, (uint)pTPDOData.Length);
        }
    }
}
