/*
 * Drives scan cards over the passthrough channel of an ICorrection connection. It checks register
 * 0x0200019A on each card and reports support only if every card answers 5. It writes 64-byte ID
 * blocks through the buffer at 0x12000000, either into flash or via register 0x1000091, reads them
 * back, and writes coefficients to 0x26000000. Each public method builds one PassthroughPack per
 * step and records its PackSN and scan address in fields. It then resets a shared
 * ManualResetEvent, sends, and waits for one of the two private handlers to match the reply, set
 * _bCommunicateOK and signal the event. Steps run strictly one after another, and handlers
 * attached at the start are detached before each later return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LCT3Lib;
using Nova.LCT.CorrectionProtocol;
using Nova.Correct.Log;
using System.Windows.Forms;

namespace BriraRia.Correct.LCTScannerCommunicate
{
    /// <summary>
    /// Holds the state of one request at a time. The fields below are shared between the public
    /// methods and the two reply handlers, so one instance must not run two methods at once. A
    /// second call would overwrite packSN, uScanAddr, the flag and the event while the first is
    /// still waiting.
    /// </summary>
    public class LCTScannerCom
    {

        /// <summary>
        /// Result of the current step, written by a reply handler. It is true only when the matched
        /// reply reported DataAccessedOK, and for the support check also a first data byte of 5.
        /// Each step clears it before sending, so a result left from the previous step cannot
        /// count.
        /// </summary>
        private bool _bCommunicateOK = false;
        /// <summary>
        /// Signalled by a handler once a matching reply arrives, whatever its outcome. It is
        /// created unsignalled and reset before each send, so only a reply to the current pack can
        /// wake the waiting method.
        /// </summary>
        private ManualResetEvent manualResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Scan address of the pack in flight. Both handlers ignore replies whose ScanAddr differs,
        /// so a reply from another card does not end the current wait.
        /// </summary>
        private ushort uScanAddr = 0;
        /// <summary>
        /// PackSN of the pack in flight. Apart from the support check, a handler acts only when the
        /// reply's PackSN equals this value and also one of its own fixed names.
        /// </summary>
        private string packSN = "";
        /// <summary>
        /// Data from the last successful Read19B or Read1200000F reply. The read methods look at it
        /// only after their wait returns with the flag set.
        /// </summary>
        private byte[] _ReadOKByte = null;
        /// <summary>
        /// Wait limit in milliseconds for every reply wait in every instance, since the field is
        /// static and public. WriteBlueCoeffToReceiveCard replaces it with the number in
        /// TimeOut.txt, so later waits anywhere use that value. Each pack's own TimeOut stays 5000
        /// except in that method.
        /// </summary>
        public static int timeOut = 5000;

        /// <summary>
        /// 获取扫描卡支持的模组电路板型号
        /// </summary>
        /// <param name="mrvInfoList">MRV控制器消息</param>
        /// <param name="isSupport">扫描卡是否支持读取模组电路板型号</param>
        public LCTScannerComErr GetScanBoardSupportMoudleID(ICorrection lctCorrection, string COM, List<MrvInfo> mrvInfoList, out bool isSupport)
        {
            // Set false first so that every return, including the early error returns, gives a
            // defined value. Only the final loop can set it true.
            isSupport = false;

            // Checked before the handler is attached, so these early returns leave no subscription
            // behind.
            if (!lctCorrection.IsConnect)
            {
                ErrMessageWrite.OutputErrorString("lctCorrection.IsConnect = false");
                return LCTScannerComErr.NetError;
            }
            // An empty or null list is a parameter error. Without this check the final loop would
            // find no false entry and report support for zero cards.
            if (mrvInfoList == null || mrvInfoList.Count <= 0)
            {
                ErrMessageWrite.OutputErrorString("mrvInfoList is null or it's length is zero");
                return LCTScannerComErr.ParaError;
            }

            // Removing before adding keeps repeated calls from stacking copies of the handler.
            // Delegates made from the same method and target compare equal, so the removal finds
            // an earlier one.
            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.ReadPassthroughDataEvent += new PassthroughDataEventHandler(OnReadPassthroughDataEvent);

            // One entry per card. Entries after a break keep false, the default for a bool array.
            bool[] result = new bool[mrvInfoList.Count];

            for (int i = 0; i < mrvInfoList.Count; i++)
            {
                // Flag and event are cleared before the send, not after it. A reply handled while
                // LCT3_ReadPassthroughData is still running would otherwise be wiped out.
                _bCommunicateOK = false;
                manualResetEvent.Reset();

                PassthroughPack pack = new PassthroughPack();
                pack.ComPort = COM;
                pack.DataLength = 1;
                pack.PackSN = "ReadSupportMoudleID";
                pack.PortAddr = mrvInfoList[i].PortIndex;
                // A one-byte read of register 0x0200019A. The handler counts the card as
                // supporting only if that byte is 5.
                pack.RegisterAddr = 0x0200019A;
                pack.RequestType = RequestType.ReadRegister;
                // Each card is addressed by its connect index.
                pack.ScanAddr = mrvInfoList[i].ConnectIndex;
                // Recorded so OnReadPassthroughDataEvent can match the reply. For this PackSN the
                // handler compares the scan address and the request type, but not packSN.
                uScanAddr = pack.ScanAddr;
                pack.SenderIndex = mrvInfoList[i].SenderIndex;
                packSN = pack.PackSN;
                // pack.TimeOut is fixed at 5000, while the wait below uses the static timeOut. The
                // two agree only while timeOut keeps its default.
                pack.TimeOut = 5000;

                // A non-zero return means the pack was not sent. The method then ends with
                // NetError at once, without trying the remaining cards.
                Int64 nResult = lctCorrection.LCT3_ReadPassthroughData(pack);
                if (nResult != 0)
                {
                    ErrMessageWrite.OutputErrorString("LCT3_SendPassthroughData returns error,code: " + nResult);
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    return LCTScannerComErr.NetError;
                }

                // If the handler already ran during the send, the flag is true and no wait is
                // needed. Otherwise the wait ends on the event or after timeOut milliseconds, 5000
                // by default.
                if (!_bCommunicateOK)
                {
                    if (manualResetEvent.WaitOne(timeOut, false))
                    {
                        // The event fired but the access failed or the byte was not 5. This card
                        // is marked unsupported and the loop stops, since one false entry already
                        // decides the result.
                        if (!_bCommunicateOK)
                        {
                            result[i] = false;
                            break;
                        }
                        else
                        {
                            result[i] = true;
                        }
                    }
                    else
                    {
                        // A timeout also counts as unsupported, and the method still returns
                        // Success. Callers must read isSupport, not the return code, to learn that
                        // a card did not answer.
                        ErrMessageWrite.OutputErrorString("LCT3_SendPassthroughData time out ");
                        result[i] = false;
                        break;
                    }
                }
                else
                {
                    result[i] = true;
                }
            }

            // isSupport ends true only when all entries are true. Example with cards answering 5,
            // 5 and 3: result becomes [true, true, false] and the loop stops at index 2. isSupport
            // is then false, while the return value is Success.
            isSupport = true;
            for (int i = 0; i < result.Length; i++)
            {
                if (!result[i])
                {
                    isSupport = false;
                    break;
                }
            }

            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            return LCTScannerComErr.Success;
        }

        /// <summary>
        /// 写进扫描卡Flash
        /// </summary>
        /// <param name="mrvNum">扫描卡索引号</param>
        /// <param name="IDs">将要写进Flash的ID</param>
        public LCTScannerComErr WriteMoudleIDToFlash(ICorrection lctCorrection, string COM, MrvInfo mrvInfo, ushort mrvNum, byte[] IDs)
        {
            //检查
            if (!lctCorrection.IsConnect)
            {
                // Returns before any handler is attached or any field changed.
                return LCTScannerComErr.NetError;
            }

            // IDs must be whole 64-byte blocks: 128 bytes pass as two blocks, while 100 bytes give
            // ParaError. An empty array passes, since 0 % 64 is 0, and is sent with length 0 and a
            // block count of 0.
            if (IDs == null || IDs.Length % 64 != 0)
            {
                return LCTScannerComErr.ParaError;
            }

            // Only the send handler is needed, because every step of this method is a register
            // write.
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent += new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            uScanAddr = mrvNum;
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            //发送AA 5A 操作
            PassthroughPack pack = new PassthroughPack();
            // The four steps must run in this order. First byte 0xAA goes to register 0x200019B,
            // then the ID bytes to 0x12000000, then byte 0x5A to 0x200019B, and last the four-byte
            // command to 0x1000093. Each step waits for its own reply before the next starts. Any
            // failure returns at once without sending the later steps, so the card keeps whatever
            // it already received.
            pack.ComPort = COM;
            pack.DataLength = 1;
            // OnSendPassthroughDataEvent matches on this string. A write step whose PackSN has no
            // branch there never gets its event set and ends in TimeOut.
            pack.PackSN = "SendSDRAMError";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x200019B;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;
            packSN = pack.PackSN;

            pack.Data = new byte[1] { 0xAA };
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendSDRAMError AA Start:");

            // Send result and reply result are separate. A non-zero return is NetError straight
            // away, while the reply's outcome arrives later through the handler.
            Int64 nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                ErrMessageWrite.OutputErrorString("SendSDRAMError AA returns error,code: " + nResult);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                // If the event fired with the flag false, the reply came without DataAccessedOK
                // and is reported as NetError. No event within timeOut is reported as TimeOut.
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            // Cleared again for the next step. The event was left set by the previous reply, and
            // without the Reset the next WaitOne would return at once with the old state.
            _bCommunicateOK = false;
            manualResetEvent.Reset();
            //发送写ID
            pack = new PassthroughPack();
            pack.ComPort = COM;
            // The whole IDs array goes out as one pack, its length already checked to be a
            // multiple of 64.
            pack.DataLength = IDs.Length;
            pack.PackSN = "SendSDRAMData";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x12000000;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            // uScanAddr is reassigned with each pack, but the value is always mrvNum. The handlers
            // therefore match the same card in every step.
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            pack.Data = IDs;
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendSDRAMData Start:");

            packSN = pack.PackSN;
            nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                ErrMessageWrite.OutputErrorString("SendSDRAMData returns error,code: " + nResult);

                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }

                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            _bCommunicateOK = false;
            manualResetEvent.Reset();

            //发送 5A 操作
            pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = 1;
            pack.PackSN = "SendSDRAMOK";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x200019B;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            // The second write to 0x200019B closes the sequence that the 0xAA byte opened. It has
            // its own PackSN, SendSDRAMOK, so its reply goes to a separate handler branch.
            pack.Data = new byte[1] { 0x5A };
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendSDRAMError 5A Start:");

            packSN = pack.PackSN;
            nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            _bCommunicateOK = false;
            manualResetEvent.Reset();

            //发送写操作
            pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = 4;
            pack.PackSN = "SendWriteCommand";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x1000093;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            // Command bytes follow the layout in the comment in ReadModuleID, with 1 in the first
            // byte selecting a write. The last byte is the block count IDs.Length / 64. The cast
            // keeps only the low eight bits, so 192 bytes give 3, but 16384 bytes (256 blocks)
            // give 0.
            pack.Data = new byte[4] { 1, 0xFF, 0x00, (byte)(IDs.Length / 64) };
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendWriteCommand Start:");

            packSN = pack.PackSN;
            nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            // Detached on success as on every failure path, so a later reply cannot change the
            // fields of this instance.
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);

            return LCTScannerComErr.Success;
        }
        /// <summary>
        /// Writes IDs in two steps: the ID bytes to 0x12000000, then byte 0x01 to register
        /// 0x1000091. Unlike WriteMoudleIDToFlash, it sends no 0xAA or 0x5A bytes to 0x200019B and
        /// no command to 0x1000093. Checks and results follow the same pattern. A failed send or
        /// reply gives NetError, no matching reply within timeOut gives TimeOut, and null IDs or a
        /// length not a multiple of 64 gives ParaError.
        /// </summary>
        public LCTScannerComErr WriteMoudleIDToMCU(ICorrection lctCorrection, string COM, MrvInfo mrvInfo, ushort mrvNum, byte[] IDs)
        {
            //检查
            if (!lctCorrection.IsConnect)
            {
                return LCTScannerComErr.NetError;
            }

            if (IDs == null || IDs.Length % 64 != 0)
            {
                return LCTScannerComErr.ParaError;
            }

            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent += new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            uScanAddr = mrvNum;
            //写SDRAM
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            PassthroughPack pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = IDs.Length;
            pack.PackSN = "SendSDRAMData";
            // packSN is set before the send here as well, because the handler compares the reply's
            // PackSN with it.
            packSN = pack.PackSN;
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x12000000;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            pack.Data = IDs;
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendSDRAMData Start:");

            Int64 nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                ErrMessageWrite.OutputErrorString("SendSDRAMData returns error,code: " + nResult);

                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }

                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            _bCommunicateOK = false;
            manualResetEvent.Reset();
            //将ID写入MCU
            pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = 1;
            // This name has its own branch in OnSendPassthroughDataEvent. The reply is judged only
            // on DataAccessedOK.
            pack.PackSN = "SendMoudleIDToMCU";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x1000091;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            pack.Data = new byte[1] { 0x01 };
            packSN = pack.PackSN;
            pack.TimeOut = 5000;
            nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);

            return LCTScannerComErr.Success;
        }

        /// <summary>
        /// 读扫描卡Flash里的ID
        /// </summary>
        /// <param name="mrvNum">扫描卡序号</param>
        /// <param name="modlueNum">Flash里要读取的模组数量</param>
        /// <param name="IDs">返回的ID</param>
        public LCTScannerComErr ReadModuleID(ICorrection lctCorrection, string COM, MrvInfo mrvInfo, ushort mrvNum, int modlueNum, out byte[] IDs)
        {
            // IDs is assigned only after a reply of the expected length. Every error return leaves
            // it null.
            IDs = null;

            if (!lctCorrection.IsConnect)
            {
                ErrMessageWrite.OutputErrorString("lctCorrection.IsConnect = false");
                return LCTScannerComErr.NetError;
            }

            // Both handlers are needed. The command goes out as a register write and is answered
            // through SendPassthroughDataEvent. The status polls and the block read are register
            // reads, answered through ReadPassthroughDataEvent.
            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.ReadPassthroughDataEvent += new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent += new PassthroughDataEventHandler(OnSendPassthroughDataEvent);

            //发送读操作指令
            uScanAddr = mrvNum;
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            PassthroughPack pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = 4;
            pack.PackSN = "SendReadCommand";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x1000093;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            // modlueNum is not range-checked. The cast keeps its low eight bits, so 300 is sent as
            // 44, while the block read below still asks for 300 * 64 = 19200 bytes. A value of 0
            // asks for a zero-length read.
            pack.Data = new byte[4] { 2, 0xFF, 0x00, (byte)modlueNum };//第1个字节 0x1,写数据，0x2，读数据,第三个字节指定A0或者A1flash，第四个字节，读取或者写入块个数
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendReadCommand Start:");

            packSN = pack.PackSN;
            // A non-zero result returns NetError after detaching both handlers, as every later
            // return does.
            Int64 nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            //读取Flash状态
            int nLooptime = 10;
            // Polls register 0x200019B up to ten times, 100 ms apart. A first byte of 91 ends
            // polling with success, a first byte of 171 ends it as described below, and any other
            // value starts another round. The worst case is about 10 × (timeOut + 100) ms, which
            // is 51 seconds with the default 5000.
            bool isReadDone = false;
            while (nLooptime > 0)
            {
                nLooptime--;
                // Cleared on every round, so each status read is judged only by its own reply.
                _bCommunicateOK = false;
                manualResetEvent.Reset();

                pack = new PassthroughPack();
                pack.ComPort = COM;
                pack.DataLength = 1;
                pack.PackSN = "Read19B";
                pack.PortAddr = mrvInfo.PortIndex;
                pack.RegisterAddr = 0x200019B;

                pack.RequestType = RequestType.ReadRegister;
                pack.ScanAddr = mrvNum;
                uScanAddr = pack.ScanAddr;
                pack.SenderIndex = mrvInfo.SenderIndex;
                packSN = pack.PackSN;
                pack.TimeOut = 5000;
                nResult = lctCorrection.LCT3_ReadPassthroughData(pack);
                if (nResult != 0)
                {
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.NetError;
                }

                if (!_bCommunicateOK)
                {
                    if (manualResetEvent.WaitOne(timeOut, false))
                    {
                        if (!_bCommunicateOK)
                        {
                            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                            return LCTScannerComErr.NetError;
                        }
                        else
                        {
                            // After a successful reply _ReadOKByte holds e.Data. Only its first
                            // byte is inspected.
                            if (_ReadOKByte != null)
                            {
                                // The byte is compared through its decimal string, so the test is
                                // simply whether it equals 91.
                                if (_ReadOKByte[0].ToString() == "91")
                                {
                                    isReadDone = true;
                                    break;
                                }

                                // A first byte of 171 also ends polling, but isReadDone stays
                                // false, so the method returns NetError below.
                                if (_ReadOKByte[0].ToString() == "171")
                                {
                                    isReadDone = false;
                                    break;
                                }
                            }

                        }
                    }
                    else
                    {
                        lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.TimeOut;
                    }
                }

                // Reached when a poll gave neither 91 nor 171. A break above skips this pause.
                Thread.Sleep(100);
            }

            // Reached after a 171 status, or after ten polls in which neither value appeared.
            if (!isReadDone)
            {
                lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }


            //读取块ID
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            pack = new PassthroughPack();
            pack.ComPort = COM;
            // Reads modlueNum blocks of 64 bytes from 0x12000000. With modlueNum 4 that is 256
            // bytes, and the reply must be exactly that long.
            pack.DataLength = modlueNum * 64;
            pack.PackSN = "Read1200000F";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x12000000;

            pack.RequestType = RequestType.ReadRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;
            packSN = pack.PackSN;
            pack.TimeOut = 5000;

            nResult = lctCorrection.LCT3_ReadPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                    else
                    {
                        // With modlueNum 2, a 128-byte reply passes. Any other length returns
                        // NetError with IDs still null.
                        if (_ReadOKByte.Length != modlueNum * 64)
                        {
                            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                            return LCTScannerComErr.NetError;
                        }
                        // The bytes are copied so that the result does not share the array held in
                        // _ReadOKByte, which the next read replaces.
                        IDs = new byte[_ReadOKByte.Length];
                        _ReadOKByte.CopyTo(IDs, 0);
                    }
                }
                else
                {
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            return LCTScannerComErr.Success;
        }
        /// <summary>
        /// 写进扫描卡Flash
        /// </summary>
        /// <param name="mrvNum">扫描卡索引号</param>
        /// <param name="IDs">将要写进Flash的ID</param>
        public LCTScannerComErr WriteSingleMoudleIDToFlash(ICorrection lctCorrection, string COM, MrvInfo mrvInfo, ushort mrvNum, ushort flashNum, byte[] IDs)
        {
            //检查
            if (!lctCorrection.IsConnect)
            {
                return LCTScannerComErr.NetError;
            }

            if (IDs == null || IDs.Length % 64 != 0)
            {
                return LCTScannerComErr.ParaError;
            }

            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent += new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            uScanAddr = mrvNum;
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            //发送AA 5A 操作
            PassthroughPack pack = new PassthroughPack();
            // Runs the same four steps as WriteMoudleIDToFlash, in the same order and with the
            // same waits. Only the bytes of the final command differ.
            pack.ComPort = COM;
            pack.DataLength = 1;
            pack.PackSN = "SendSDRAMError";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x200019B;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            pack.Data = new byte[1] { 0xAA };
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendSDRAMError AA Start:");

            packSN = pack.PackSN;
            Int64 nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                ErrMessageWrite.OutputErrorString("SendSDRAMError AA returns error,code: " + nResult);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            // Each step clears the flag and resets the event before its send, for the same reason
            // as in WriteMoudleIDToFlash.
            _bCommunicateOK = false;
            manualResetEvent.Reset();
            //发送写ID
            pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = IDs.Length;
            pack.PackSN = "SendSDRAMData";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x12000000;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            pack.Data = IDs;
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendSDRAMData Start:");

            packSN = pack.PackSN;
            nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                ErrMessageWrite.OutputErrorString("SendSDRAMData returns error,code: " + nResult);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            _bCommunicateOK = false;
            manualResetEvent.Reset();

            //发送 5A 操作
            pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = 1;
            pack.PackSN = "SendSDRAMOK";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x200019B;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            pack.Data = new byte[1] { 0x5A };
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendSDRAMError 5A Start:");

            packSN = pack.PackSN;
            nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            _bCommunicateOK = false;
            manualResetEvent.Reset();

            //发送写操作
            pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = 4;
            pack.PackSN = "SendWriteCommand";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x1000093;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            // Unlike the bulk write, this command names a flash through flashNum, cast to a byte
            // so only its low eight bits are sent. It always gives a count of 1, whatever the
            // length of IDs, and its second byte is 1 instead of 0xFF.
            pack.Data = new byte[4] { 1, 1, (byte)flashNum, 1 };
            ErrMessageWrite.OutputErrorString("SendWriteCommand Start:");

            packSN = pack.PackSN;
            pack.TimeOut = 5000;
            nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            // Detaching here as on the error paths keeps later replies from touching this
            // instance's fields.
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);

            return LCTScannerComErr.Success;
        }

        /// <summary>
        /// 读扫描卡Flash里单个存储块的ID
        /// </summary>
        /// <param name="mrvNum">扫描卡序号</param>
        /// <param name="IDs">返回的ID</param>
        public LCTScannerComErr ReadSingleModuleID(ICorrection lctCorrection, string COM, MrvInfo mrvInfo, ushort mrvNum, ushort flashNum, out byte[] IDs)
        {
            IDs = null;

            if (!lctCorrection.IsConnect)
            {
                ErrMessageWrite.OutputErrorString("lctCorrection.IsConnect = false");
                return LCTScannerComErr.NetError;
            }

            // As in ReadModuleID, the write handler answers the command and the read handler
            // answers the polls and the block read.
            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.ReadPassthroughDataEvent += new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent += new PassthroughDataEventHandler(OnSendPassthroughDataEvent);

            //发送读操作指令
            uScanAddr = mrvNum;
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            PassthroughPack pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = 4;
            pack.PackSN = "SendReadCommand";
            pack.PortAddr = mrvInfo.PortIndex;
            pack.RegisterAddr = 0x1000093;

            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            // Same read command as in ReadModuleID, but with 1 in the second byte, flashNum in the
            // third and a fixed count of 1.
            pack.Data = new byte[4] { 2, 1, (byte)flashNum, 1 };//第1个字节 0x1,写数据，0x2，读数据,第三个字节指定A0或者A1flash，第四个字节，读取或者写入块个数
            pack.TimeOut = 5000;
            ErrMessageWrite.OutputErrorString("SendReadCommand Start:");

            packSN = pack.PackSN;
            Int64 nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            //读取Flash状态
            int nLooptime = 10;
            // Same status polling as ReadModuleID: at most ten reads of 0x200019B, 100 ms apart,
            // stopping on 91 or 171.
            bool isReadDone = false;
            while (nLooptime > 0)
            {
                nLooptime--;
                _bCommunicateOK = false;
                manualResetEvent.Reset();

                pack = new PassthroughPack();
                pack.ComPort = COM;
                pack.DataLength = 1;
                pack.PackSN = "Read19B";
                pack.PortAddr = mrvInfo.PortIndex;
                pack.RegisterAddr = 0x200019B;

                pack.RequestType = RequestType.ReadRegister;
                pack.ScanAddr = mrvNum;
                uScanAddr = pack.ScanAddr;
                pack.SenderIndex = mrvInfo.SenderIndex;
                packSN = pack.PackSN;
                pack.TimeOut = 5000;
                nResult = lctCorrection.LCT3_ReadPassthroughData(pack);
                if (nResult != 0)
                {
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.NetError;
                }

                if (!_bCommunicateOK)
                {
                    if (manualResetEvent.WaitOne(timeOut, false))
                    {
                        if (!_bCommunicateOK)
                        {
                            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                            return LCTScannerComErr.NetError;
                        }
                        else
                        {
                            if (_ReadOKByte != null)
                            {
                                if (_ReadOKByte[0].ToString() == "91")
                                {
                                    isReadDone = true;
                                    break;
                                }

                                if (_ReadOKByte[0].ToString() == "171")
                                {
                                    isReadDone = false;
                                    break;
                                }
                            }

                        }
                    }
                    else
                    {
                        lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.TimeOut;
                    }
                }

                Thread.Sleep(100);
            }

            // Reached after a 171 status, or after ten polls with neither value. Either way the
            // block is not read.
            if (!isReadDone)
            {
                lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            //读取块ID
            int modlueNum = 1;
            // With modlueNum fixed at 1, the block read asks for 64 bytes and the reply must be
            // exactly 64 bytes long.
            _bCommunicateOK = false;
            manualResetEvent.Reset();
            pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = modlueNum * 64;
            pack.PackSN = "Read1200000F";
            pack.PortAddr = mrvInfo.PortIndex;
            // The single-block read starts at the buffer's base, as ReadModuleID does. It reads
            // exactly one 64-byte block.
            pack.RegisterAddr = 0x12000000;

            pack.RequestType = RequestType.ReadRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;
            packSN = pack.PackSN;
            pack.TimeOut = 5000;

            nResult = lctCorrection.LCT3_ReadPassthroughData(pack);
            if (nResult != 0)
            {
                lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                    else
                    {
                        // A reply of any length other than 64 returns NetError with IDs still
                        // null.
                        if (_ReadOKByte.Length != modlueNum * 64)
                        {
                            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                            return LCTScannerComErr.NetError;
                        }
                        IDs = new byte[_ReadOKByte.Length];
                        _ReadOKByte.CopyTo(IDs, 0);
                    }
                }
                else
                {
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }

            // Both handlers are detached on success too, so a late reply cannot overwrite
            // _ReadOKByte or the flag.
            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            return LCTScannerComErr.Success;
        }
        /// <summary>
        /// Completes the wait for every register write. A reply counts only if its PackSN equals
        /// both a branch's name and packSN, and its ScanAddr equals uScanAddr. Anything else is
        /// ignored without setting the event, so a stray reply cannot end the current wait. Each
        /// branch writes the flag before calling Set, so the waiting method sees the final value
        /// once it wakes.
        /// </summary>
        private void OnSendPassthroughDataEvent(object sender, PassthroughPackEventArgs e)
        {
            // All seven branches do the same thing and differ only in the name they compare. A new
            // write step needs its PackSN listed here, or its reply is never recognised and the
            // step ends in TimeOut.
            if (e.PackSN == "SendMoudleIDToMCU" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // Cleared before testing, so a failed reply reports false even if an earlier step
                // left the flag true.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                }
                // Set for failures too, so the caller sees a failure as NetError at once instead
                // of waiting out timeOut.
                manualResetEvent.Set();
            }
            else if (e.PackSN == "SendSDRAMError" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // Answers the 0xAA step of both flash write methods.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                }
                manualResetEvent.Set();
            }
            else if (e.PackSN == "SendSDRAMData" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // Answers the ID data step of both flash writes and of WriteMoudleIDToMCU.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                }
                manualResetEvent.Set();
            }
            else if (e.PackSN == "SendSDRAMOK" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // Answers the 0x5A step of both flash write methods.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                }
                manualResetEvent.Set();
            }
            else if (e.PackSN == "SendWriteCommand" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // Answers the final command to 0x1000093 of both flash writes.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                }
                manualResetEvent.Set();
            }
            else if (e.PackSN == "SendReadCommand" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // Answers the read command of ReadModuleID and ReadSingleModuleID.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                }
                manualResetEvent.Set();
            }
            else if (e.PackSN == "SendBlueCoeffToReceiveCard" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // Answers the single write of WriteBlueCoeffToReceiveCard.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                }
                manualResetEvent.Set();
            }
        }

        /// <summary>
        /// Handles completions of register reads. On success it stores the returned bytes in
        /// _ReadOKByte for the caller to inspect after the wait returns. On failure, Read19B and
        /// Read1200000F leave a one-byte zero array, so a later length check against 64-byte blocks
        /// cannot pass.
        /// </summary>
        private void OnReadPassthroughDataEvent(object sender, PassthroughPackEventArgs e)
        {
            // Unlike the other branches, this one does not compare packSN and requires the request
            // type ReadRegister instead. Support means DataAccessedOK plus a first data byte of 5.
            // The byte is compared as its decimal string, so only the value 5 itself matches.
            if (e.PackSN == "ReadSupportMoudleID" && e.RequestType == RequestType.ReadRegister && e.ScanAddr == uScanAddr)
            {
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK && e.Data[0].ToString() == "5")
                {
                    _bCommunicateOK = true;
                }
                manualResetEvent.Set();
            }
            else if (e.PackSN == "Read19B" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // Status polls store the returned bytes only on success, and the caller checks
                // _bCommunicateOK before looking at the first byte.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                    _ReadOKByte = e.Data;
                }
                else
                {
                    _ReadOKByte = new byte[1];
                }
                manualResetEvent.Set();
            }
            else if (e.PackSN == "Read1200000F" && e.PackSN == packSN && e.ScanAddr == uScanAddr)
            {
                // The block read stores the returned bytes on success, and the caller then
                // compares their length with modlueNum * 64.
                _bCommunicateOK = false;
                if (e.PassthroughRequestResult == PassthroughRequestResult.DataAccessedOK)
                {
                    _bCommunicateOK = true;
                    _ReadOKByte = e.Data;
                }
                else
                {
                    _ReadOKByte = new byte[1];
                }
                manualResetEvent.Set();
            }
        }

        /// <summary>
        /// 写蓝色系数到接收卡
        /// </summary>
        public LCTScannerComErr WriteBlueCoeffToReceiveCard(ICorrection lctCorrection, string COM, MrvInfo mrvInfo, ushort mrvNum, byte[] coefs)
        {
            //检查
            if (!lctCorrection.IsConnect)
            {
                return LCTScannerComErr.NetError;
            }

            // coefs follows the same 64-byte rule as the ID writes: 640 bytes pass, while 650 give
            // ParaError.
            if (coefs == null || coefs.Length % 64 != 0)
            {
                return LCTScannerComErr.ParaError;
            }

            uScanAddr = mrvNum;
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            //蓝色系数
            PassthroughPack pack = new PassthroughPack();
            pack.ComPort = COM;
            pack.DataLength = coefs.Length;
            pack.PackSN = "SendBlueCoeffToReceiveCard";
            // packSN is set before the send, because the handler's SendBlueCoeffToReceiveCard
            // branch compares against it.
            packSN = pack.PackSN;
            pack.PortAddr = mrvInfo.PortIndex;
            // A single write of all coefficient bytes to 0x26000000, with no status poll or
            // follow-up command.
            pack.RegisterAddr = 0x26000000;
            pack.RequestType = RequestType.WriteRegister;
            pack.ScanAddr = mrvNum;
            uScanAddr = pack.ScanAddr;
            pack.SenderIndex = mrvInfo.SenderIndex;

            pack.Data = coefs;
            // This 5000 is replaced two lines below by the value from TimeOut.txt.
            pack.TimeOut = 5000;

            // TimeOut.txt is read from the application's startup folder on every call, using
            // Encoding.Default. A missing file, or text that Int32.Parse rejects such as an empty
            // file, throws out of the method. Whitespace around the number, such as a trailing
            // newline, is accepted by Int32.Parse.
            string timeOutLines = File.ReadAllText(Path.Combine(Application.StartupPath, "TimeOut.txt"), Encoding.Default);
            pack.TimeOut = Int32.Parse(timeOutLines);
            // Assigning the static timeOut changes the wait limit for all later waits, in other
            // methods and other instances too. If the file holds 20000, this pack and every
            // following WaitOne use 20 seconds until a later call reads a different value.
            timeOut = Int32.Parse(timeOutLines);
            // The handler is attached only after the file was read, so a throw above leaves none.
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent += new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            ErrMessageWrite.OutputErrorString("SendBlueCoeffToReceiveCard Start:");

            // A non-zero send result is logged with its code and returned as NetError after the
            // handler is detached.
            Int64 nResult = lctCorrection.LCT3_SendPassthroughData(pack);
            if (nResult != 0)
            {
                ErrMessageWrite.OutputErrorString("SendBlueCoeffToReceiveCard returns error,code: " + nResult);
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }

            // If the event fired with the flag false, the reply lacked DataAccessedOK and the
            // method returns NetError. No matching reply within the new timeOut gives TimeOut.
            if (!_bCommunicateOK)
            {
                if (manualResetEvent.WaitOne(timeOut, false))
                {
                    if (!_bCommunicateOK)
                    {
                        lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                        return LCTScannerComErr.NetError;
                    }
                }
                else
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.TimeOut;
                }
            }
            // The send handler is removed on this path too, so later replies no longer reach this
            // instance.
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            return LCTScannerComErr.Success;
        }
    }

}
