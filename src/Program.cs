/*
 * Drives one motor node over CAN through the PUSICANControl API: it connects the adapter,
 * registers callbacks, opens the port at 125 kbps, waits for a node to come online, sets it to
 * position mode, and runs relative moves. The library's callbacks reach Main only through static
 * fields and two ManualResetEvents. The slave-change callback records the node ID and signals
 * online. The TPDO callback signals idle when a status bit is set. Each step that fails after the
 * port opens closes the port before returning.
 */
using System;
using ManagedDll;
using static ManagedDll.PUSICANControl;
using System.Runtime.InteropServices;
using System.Threading;

namespace MotionControlCSDemo
{
    class Program
    {
        /// <summary>
        /// Written by SlaveChangeCallback on each online report, so a later node coming online
        /// replaces an earlier one. Main sends every command to it, and TPDOCallback filters on it.
        /// </summary>
        public static uint m_dwNodeID = 0;
        /// <summary>
        /// Filled by PCAN_GetGPIOValue through ref; only bit 0x80 is read, to choose whether the
        /// external-stop block runs.
        /// </summary>
        public static uint m_dwGPIOValue = 0;

        /// <summary>
        /// Both events stay signalled until Reset. The online event is never reset. The idle event
        /// is reset before each move.
        /// </summary>
        public static ManualResetEvent m_eSlaveOnline = new ManualResetEvent(false);
        public static ManualResetEvent m_eSlaveIdle = new ManualResetEvent(false);

        /// <summary>
        /// Offline reports are ignored, so m_dwNodeID keeps the last node that came online.
        /// </summary>
        public static PCANResult SlaveChangeCallback(UInt32 dwNodeID, bool bOnline)
        {
            if (bOnline == true)
            {
                m_dwNodeID = dwNodeID;
                m_eSlaveOnline.Set();
            }

            return PCANResult.PCAN_SUCCESS;
        }

        public static PCANResult TraceCallback(string szTrace)
        {
            Console.WriteLine(szTrace);
            return PCANResult.PCAN_SUCCESS ;
        }

        /// <summary>
        /// SizeParamIndex = 3 tells the marshaller to size pTPDOData from dwLen. Only channel 0 of
        /// the tracked node is handled. Indexing bytes 1 and 2 assumes at least three bytes.
        /// </summary>
        public static PCANResult TPDOCallback(UInt32 dwNodeID, UInt32 dwTPDOChannel, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]byte[] pTPDOData, UInt32 dwLen)
        {
            if ((m_dwNodeID == dwNodeID)&&(dwTPDOChannel == 0))
            {
                Console.WriteLine("TPDO:{0}",pTPDOData[2]);
                // Bit 0x08 of byte 1 marks idle. For example, 0x0C & 0x08 = 0x08, so idle is
                // signalled; 0x04 & 0x08 = 0, so busy is printed.
                if ( ( pTPDOData[1] & 0x08 )!=0)
                {              
                    Console.WriteLine("{0}# enter idle.", dwNodeID);
                    m_eSlaveIdle.Set();
                }
                else
                {
                    Console.WriteLine("{0}# enter busy.", dwNodeID);
                }
            }            

            return PCANResult.PCAN_SUCCESS;
        }


        static void Main(string[] args)
        {
            PCANResult pcanResult = PCANResult.PCAN_SUCCESS;
            LPPCAN_SLAVECHANGECB cbSlaveChanged = new LPPCAN_SLAVECHANGECB(SlaveChangeCallback);
            LPPCAN_TRACECB cbTrace = new LPPCAN_TRACECB(TraceCallback);
            // These delegates are handed to native code, so they must stay reachable for as long
            // as the port is open, or the callbacks can fail once they are collected; the
            // GC.KeepAlive calls at the end of Main keep them so.
            LPPCAN_TPDOCB cbTPDO = new LPPCAN_TPDOCB(TPDOCallback);          
            // 1、通过PCAN_Init连接硬件
            pcanResult = PCAN_Init(ADAPT_TYPE_T.GC_USBCAN_I, PCAN_TYPE_T.PMC007C6S, 1);
            if (PCANResult.PCAN_SUCCESS != pcanResult)
            {
                Console.WriteLine("PCAN_Init fail!\n");
                return;
            }

            // 2、调用PCAN_SetEventCallback设置事件回调（可选）
            PCAN_SetEventCallback(cbSlaveChanged, cbTrace, cbTPDO);

            // 3、通过PCAN_OpenPort打开端口
            pcanResult = PCAN_OpenPort(BAUDRATE_T.BR_125KBPS);
            if (PCANResult.PCAN_SUCCESS != pcanResult)
            {
                Console.WriteLine("PCAN_OpenPort fail!\n");
                return;
            }

            // Blocks with no timeout until SlaveChangeCallback reports a node, so m_dwNodeID is
            // set before any command below.
            m_eSlaveOnline.WaitOne();


            //设置运动为POS工作模式
            pcanResult = PCAN_SetWorkMode(m_dwNodeID, (uint)WORK_MODE.WM_POS);
            if (PCANResult.PCAN_SUCCESS != pcanResult)
            {
                Console.WriteLine("PCAN_SetWorkMode WM_POS fail!\n");
                PCAN_ClosePort();
                return;
            }

            // 调用PCAN_SetPeakCurrent设置峰值电流
            pcanResult = PCAN_SetPeakCurrent(m_dwNodeID, 1600);
            if (PCANResult.PCAN_SUCCESS != pcanResult)
            {
                Console.WriteLine("PCAN_SetPeakCurrent fail!\n");
                PCAN_ClosePort();
                return;
            }

            // 4、调用PCAN_SetMicroStep设置微步细分数
            pcanResult = PCAN_SetMicroStep(m_dwNodeID, 8);
            if (PCANResult.PCAN_SUCCESS != pcanResult)
            {
                Console.WriteLine("PCAN_SetMicroStep 8 fail!\n");
                PCAN_ClosePort();
                return;
            }

            pcanResult = PCAN_GetGPIOValue(m_dwNodeID, ref m_dwGPIOValue);
            if (PCANResult.PCAN_SUCCESS != pcanResult)
            {
                Console.WriteLine("GetGPIOValue fail!");
                PCAN_ClosePort();
                return;
            }

            // For example, GPIO 0x81 & 0x80 = 0x80 runs this block. GPIO 0x01 gives 0, so control
            // skips to the 32000 speed move.
            if (0 != (m_dwGPIOValue & (0x80)))
            {
                // Configures the external stop with trigger 0 and enable 1, and clears its flag
                // before the 8000-speed move.
                pcanResult = PCAN_SetExtStopTrigger(m_dwNodeID,0);
                if ( PCANResult.PCAN_SUCCESS != pcanResult)
                {
                    Console.WriteLine("SetExtStopTrigger fail!");
                    PCAN_ClosePort();
                    return;
                }

                pcanResult = PCAN_SetExtStopEnable(m_dwNodeID, 1);
                if (PCANResult.PCAN_SUCCESS != pcanResult)
                {
                    Console.WriteLine("SetExtStopEnable fail!");
                    PCAN_ClosePort();
                    return;
                }

                pcanResult = PCAN_ClearExtStopFlag(m_dwNodeID, 1);
                if (PCANResult.PCAN_SUCCESS != pcanResult)
                {
                    Console.WriteLine("ClearExtStopFlag fail!");
                    PCAN_ClosePort();
                    return;
                }

                pcanResult = PCAN_SetMaxSpeed(m_dwNodeID, 8000);
                if (PCANResult.PCAN_SUCCESS != pcanResult)
                {
                    Console.WriteLine("PCAN_SetMaxSpeed fail!");
                    PCAN_ClosePort();
                    return;
                }

                // Reset before the start, so an idle signal left from an earlier TPDO does not
                // release the wait at once.
                m_eSlaveIdle.Reset();
                pcanResult = PCAN_StartRelStep(m_dwNodeID, 64000);
                if (PCANResult.PCAN_SUCCESS != pcanResult)
                {
                    Console.WriteLine("PCAN_StartRelStep fail!");
                    PCAN_ClosePort();
                    return;
                }

                // Returns once TPDOCallback sees the idle bit. After a 50 ms pause the stop flag
                // is cleared again and the current position is set to 0.
                m_eSlaveIdle.WaitOne();
                Thread.Sleep(50);
                pcanResult = PCAN_ClearExtStopFlag(m_dwNodeID, 1);
                if (PCANResult.PCAN_SUCCESS != pcanResult)
                {
                    Console.WriteLine("ClearExtStopFlag fail!\n");
                    PCAN_ClosePort();
                    return;
                }

                pcanResult = PCAN_SetMotorPos(m_dwNodeID, 0);
                if (PCANResult.PCAN_SUCCESS != pcanResult)
                {
                    Console.WriteLine("SetMotorPos fail!\n");
                    PCAN_ClosePort();
                    return;
                }
            }

            // Runs whatever the GPIO bit was; the speed rises from 8000 to 32000 for a second
            // relative move of 64000 steps.
            pcanResult = PCAN_SetMaxSpeed(m_dwNodeID, 32000);
            if (PCANResult.PCAN_SUCCESS != pcanResult)
            {
                Console.WriteLine("PCAN_SetMaxSpeed 32000 fail!\n");
                PCAN_ClosePort();
                return;
            }

            // 调用PCAN_StartRelStep设置目标位置
            m_eSlaveIdle.Reset();
            // The result is tested directly and is not stored in pcanResult.
            if (PCANResult.PCAN_SUCCESS != PCAN_StartRelStep(m_dwNodeID, 64000))
            {
                Console.WriteLine("PCAN_StartRelStep 64000 fail!\n");
                PCAN_ClosePort();
                return;
            }

            // There is no timeout: if no idle TPDO arrives, Main does not reach ClosePort.
            m_eSlaveIdle.WaitOne();

            // The port is closed before the KeepAlive calls, so the delegates stay reachable while
            // callbacks can still arrive.
            PCAN_ClosePort();
            GC.KeepAlive(cbSlaveChanged);
            GC.KeepAlive(cbTrace);
            GC.KeepAlive(cbTPDO);
        }
    }
}
