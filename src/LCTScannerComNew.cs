/*
 * Reads and writes module IDs kept in module flash by sending passthrough packets over an
 * ICorrection connection, blocking after each request until a reply event arrives or timeOut
 * elapses. Before each request the code stores the pack's PackSN and ScanAddr in packSN and
 * uScanAddr, clears _bCommunicateOK and resets manualResetEvent. The reply handler compares the
 * reply against those fields, sets the flag only for a matching passthrough-OK reply, and signals
 * the event either way. Each ID is a 256-byte block: UTF-8 text in bytes 0–239, a 16-bit additive
 * checksum (low byte first) and two marker bytes. Because this correlation state is per instance,
 * overlapping calls on one instance would overwrite each other's packSN and flag.
 */
using LCT3Lib;
using Nova.Correct.Log;
using Nova.LCT.CorrectionProtocol;
using Nova.LCT.GigabitSystem.Common;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace BriraRia.Correct.LCTScannerCommunicate
{
    /// <summary>
    /// 通过透传读写模组FLASH中的模组ID
    /// </summary>
    public class LCTScannerComNew
    {
        #region 变量

        /// <summary>
        /// Static, so it is shared by every instance; it is the wait limit in milliseconds for each
        /// reply in all three methods and the pack TimeOut for most packs
        /// (GetScanBoardSupportMoudleID and the ReadID pack use a literal 5000 instead).
        /// </summary>
        public static int timeOut = 5000;
        /// <summary>
        /// Milliseconds slept after each module's write command is acknowledged, before the next
        /// module's block is sent.
        /// </summary>
        public static int writeSingleIDWT = 500;

        /// <summary>
        /// 模组ID 字节长度(含校验位)
        /// </summary>
        const int MODULEIDLENGTH = 256;

        /// <summary>
        /// ReadModuleID allocates this at the expected length; OnReadPassthroughDataEvent replaces
        /// it with the reply's Data only when the reply length matches.
        /// </summary>
        private byte[] _ReadOKByte;


        /// <summary>
        /// 是否成功响应透传
        /// </summary>
        private bool _bCommunicateOK = false;
        /// <summary>
        /// 阻塞请求回复
        /// </summary>
        private ManualResetEvent manualResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// 接收透传对比 扫描板地址 检索回复请求
        /// </summary>
        private UInt16 uScanAddr = 0;
        /// <summary>
        /// 接收透传对比 包标识 发送检索回复请求
        /// </summary>
        private string packSN = "";
        #endregion

        #region 公有方法

        public LCTScannerComNew()
        {

        }

        /// <summary>
        /// 获取扫描卡是否支持模组ID功能
        /// </summary>
        /// <param name="lctCorrection"></param>
        /// <param name="COM"></param>
        /// <param name="mrvInfoList"></param>
        /// <param name="isSupport"></param>
        /// <returns></returns>
        public LCTScannerComErr GetScanBoardSupportMoudleID(ICorrection lctCorrection, string COM, List<MrvInfo> mrvInfoList, out bool isSupport)
        {
            // Starts false so every early return reports no support.
            isSupport = false;
            if (!lctCorrection.IsConnect)
            {
                return LCTScannerComErr.NetError;
            }
            // Checked before the handler is attached, so these returns have nothing to detach.
            if (mrvInfoList == null || mrvInfoList.Count <= 0)
            {
                return LCTScannerComErr.ParaError;
            }
            // Detaching before attaching keeps a handler left over from an earlier call from being
            // subscribed twice.
            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.ReadPassthroughDataEvent += new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            // One flag per board, all false at first; boards not reached after a break stay false
            // and so count as unsupported.
            bool[] boardReadOK = new bool[mrvInfoList.Count];
            //准备读取回复数据
            for (int i = 0; i < mrvInfoList.Count; i++)
            {
                // Both are cleared per board so a previous board's reply cannot satisfy this
                // board's wait.
                _bCommunicateOK = false;
                manualResetEvent.Reset(); //令线程堵塞起来，复位手动

                PassthroughPack readDataPack = new PassthroughPack();
                readDataPack.ComPort = COM;//"COMX" 透传串口
                readDataPack.DataLength = 1;
                // The read handler tests packSN for this text to choose the support branch, where
                // success also needs the first reply byte to be 0x55.
                readDataPack.PackSN = "ReadSupportMoudleID";
                readDataPack.PortAddr = mrvInfoList[i].PortIndex;
                readDataPack.RegisterAddr = 33554897U;
                readDataPack.RequestType = RequestType.ReadData;
                // Each board is addressed by its connect index. The handler matches on the same
                // value, so the reply has to carry it back unchanged.
                readDataPack.ScanAddr = mrvInfoList[i].ConnectIndex;
                uScanAddr = readDataPack.ScanAddr;
                readDataPack.SenderIndex = mrvInfoList[i].SenderIndex;//Sender序号
                packSN = readDataPack.PackSN;
                readDataPack.TimeOut = 5000;//透传时间

                // A nonzero code ends the whole check with NetError, leaving isSupport false.
                long err = lctCorrection.LCT3_ReadPassthroughData(readDataPack);
                if (err != 0L)
                {
                    ErrMessageWrite.OutputErrorString("LCT3_SendPassthroughData returns error,code: " + err.ToString());
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    return LCTScannerComErr.NetError;
                }

                // If the reply was handled before this call returned, the flag is already set and
                // no wait is needed.
                if (_bCommunicateOK)
                {
                    boardReadOK[i] = true;
                }
                else
                {
                    // WaitOne returns true whenever the handler signals, even for a non-matching
                    // or failed reply, so the flag decides the outcome.
                    if (manualResetEvent.WaitOne(timeOut, false))//监测是否发送超时
                    {
                        if (!_bCommunicateOK)
                        {
                            boardReadOK[i] = false;
                            // Stops at the first board that fails; later boards are not queried.
                            break;
                        }
                        else
                        {
                            boardReadOK[i] = true;
                        }
                    }
                    else
                    {
                        ErrMessageWrite.OutputErrorString("LCT3_SendPassthroughData time out ");
                        boardReadOK[i] = false;
                        break;
                    }
                }
            }
            // A failed or timed-out board gives Success with isSupport false, not an error; e.g.
            // three boards where the second times out leave flags [true, false, false], so
            // isSupport ends false.
            isSupport = true;
            for (int j = 0; j < boardReadOK.Length; j++)
            {
                if (!boardReadOK[j])
                {
                    isSupport = false;
                    break;
                }
            }
            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            return LCTScannerComErr.Success;
        }

        /// <summary>
        /// 将模组ID写入模组FLASH 
        /// </summary>
        /// <param name="lctCorrection"></param>
        /// <param name="COM"></param>
        /// <param name="mrvInfo"></param>
        /// <param name="idList"></param>
        /// <param name="flashTopology"></param>
        /// <returns></returns>
        public LCTScannerComErr WriteMoudleIDToFlash(ICorrection lctCorrection, string COM, MrvInfo mrvInfo, List<string> idList, FlashTopology flashTopology)
        {

            // Logs every requested ID before any validation.
            for (int j = 0; idList != null && j < idList.Count; j++)
            {
                ErrMessageWrite.OutputErrorString("++++++++++++++++++灯板ID：" + idList[j] + ",第几个：" + j.ToString());
            }

            if (!lctCorrection.IsConnect)
            {
                return LCTScannerComErr.NetError;
            }
            // flashTopology is used without a null check; its entry count is the number of
            // modules, and idList must hold exactly one ID per entry, e.g. 4 entries with 3 IDs
            // return ParaError.
            int flashCount = flashTopology.FlashTopologyAndMeaasges.Count;
            if (idList == null || idList.Count == 0 || idList.Count != flashCount)
            {
                return LCTScannerComErr.ParaError;
            }
            uScanAddr = mrvInfo.ConnectIndex;
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent += new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            // Each module takes two acknowledged packs: the 256-byte ID block written to one
            // register, then an 11-byte command to another register naming the target flash.
            for (int i = 0; i < flashCount; i++)
            {
                // Each module gets a new zeroed buffer, so a shorter ID keeps none of the last one's
                // bytes.
                byte[] data = new byte[MODULEIDLENGTH];
                _bCommunicateOK = false;
                manualResetEvent.Reset();

                PassthroughPack sendPack = new PassthroughPack();
                sendPack.ComPort = COM;
                sendPack.DataLength = MODULEIDLENGTH;
                // The 1-based module number in PackSN keeps a late reply for an earlier module
                // from matching this module's packSN.
                sendPack.PackSN = "SendSDRAMData" + (i + 1).ToString();
                sendPack.PortAddr = mrvInfo.PortIndex;
                sendPack.RegisterAddr = 369098752U;
                sendPack.RequestType = RequestType.WriteData;
                sendPack.ScanAddr = mrvInfo.ConnectIndex;
                sendPack.SenderIndex = mrvInfo.SenderIndex;
                // Fills data with the ID's UTF-8 bytes and appends the checksum and marker bytes.
                GetByteFromID(idList[i], ref data);
                sendPack.Data = data;
                sendPack.TimeOut = timeOut;
                uScanAddr = sendPack.ScanAddr;
                packSN = sendPack.PackSN;

                long err = lctCorrection.LCT3_SendPassthroughData(sendPack);//透传第一个数据包
                if (err != 0L)
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.NetError;
                }
                // A signal without a matching OK reply returns NetError, no signal within timeOut
                // returns TimeOut, and the handler is detached before either return.
                if (manualResetEvent.WaitOne(timeOut, false))//监测是否发送超时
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
                // Reset again so the first pack's signal cannot end the wait for the second pack.
                manualResetEvent.Reset();
                _bCommunicateOK = false;

                sendPack = new PassthroughPack();
                sendPack.ComPort = COM;
                sendPack.DataLength = 11;
                sendPack.PackSN = "SendWriteCommand" + (i + 1).ToString();
                sendPack.PortAddr = mrvInfo.PortIndex;
                sendPack.RegisterAddr = 16777337U;                           //发送写flash命令
                sendPack.RequestType = RequestType.WriteData;
                sendPack.ScanAddr = mrvInfo.ConnectIndex;
                sendPack.SenderIndex = mrvInfo.SenderIndex;
                // Bytes 2–4 are placeholders overwritten from the topology below; byte 1 stays 0;
                // byte 0 is 0x01 here but 0x00 in ReadModuleID's otherwise similar command.
                byte[] databyte = new byte[11];
                databyte[0] = 0x01;
                databyte[2] = 0xff;
                databyte[3] = 0xff;
                databyte[4] = 0xff;
                databyte[5] = 0x00;
                databyte[6] = 0x00;
                databyte[7] = 0x20;
                databyte[8] = 0x00;

                // The block length goes into bytes 9–10 low byte first: 256 gives byte 9 = 0x00
                // and byte 10 = 0x01.
                UInt16 moudleIDByteLen = MODULEIDLENGTH;
                databyte[9] = (byte)moudleIDByteLen;
                databyte[10] = (byte)(moudleIDByteLen >> 8);
                // The casts keep only the low byte of each topology value.
                databyte[2] = (byte)flashTopology.FlashTopologyAndMeaasges[i].SerialNumOfThisBus;//总线序号
                databyte[3] = (byte)flashTopology.FlashTopologyAndMeaasges[i].FlashSerialNumOnThisBus;//flash在总线上的序号
                databyte[4] = (byte)flashTopology.FlashTopologyAndMeaasges[i].TotalFlashCascadedOnThisBus;//flash在总线上级联总个数
                sendPack.Data = databyte;
                sendPack.TimeOut = timeOut;
                uScanAddr = sendPack.ScanAddr;
                packSN = sendPack.PackSN;
                err = lctCorrection.LCT3_SendPassthroughData(sendPack);//透传第二个数据包
                if (err != 0L)
                {
                    lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                    return LCTScannerComErr.NetError;
                }

                if (manualResetEvent.WaitOne(timeOut, false))//监测是否发送超时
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
                // Runs only after both packs of this module succeed.
                Thread.Sleep(writeSingleIDWT);
            }
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            return LCTScannerComErr.Success;
        }

        /// <summary>
        /// 读取模组ID
        /// </summary>
        /// <param name="lctCorrection"></param>
        /// <param name="COM"></param>
        /// <param name="mrvInfo"></param>
        /// <param name="flashTopology">当前模组FLASH布局</param>
        /// <param name="idList">返回ID列表内容</param>
        /// <returns></returns>
        public LCTScannerComErr ReadModuleID(ICorrection lctCorrection, string COM, MrvInfo mrvInfo, FlashTopology flashTopology, out List<string> idList)
        {
            // idList is never null; it stays empty on every failure return.
            idList = new List<string>();
            // The read runs in two phases: a command pack acknowledged through the send event,
            // then a data read through the read event.
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            lctCorrection.SendPassthroughDataEvent += new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
            uScanAddr = mrvInfo.ConnectIndex;
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            PassthroughPack sendPack = new PassthroughPack();
            sendPack.ComPort = COM;
            sendPack.DataLength = 11;
            sendPack.PackSN = "SendReadCommand";
            sendPack.PortAddr = mrvInfo.PortIndex;
            sendPack.RegisterAddr = 16777337U;
            sendPack.RequestType = RequestType.WriteData;
            sendPack.ScanAddr = mrvInfo.ConnectIndex;
            sendPack.SenderIndex = mrvInfo.SenderIndex;
            // Same layout as the write command, except byte 0 is 0x00 and bytes 2–4 stay 0xff
            // instead of being taken from the topology.
            byte[] databyte = new byte[11];
            databyte[0] = 0x00;
            databyte[2] = 0xff;
            databyte[3] = 0xff;
            databyte[4] = 0xff;
            databyte[5] = 0x00;
            databyte[6] = 0x00;
            databyte[7] = 0x20;
            databyte[8] = 0x00;
            UInt16 moudleIDByteLen = MODULEIDLENGTH;
            databyte[9] = (byte)moudleIDByteLen;
            databyte[10] = (byte)(moudleIDByteLen >> 8);
            sendPack.Data = databyte;
            sendPack.TimeOut = timeOut;
            uScanAddr = sendPack.ScanAddr;
            packSN = sendPack.PackSN;

            long err = lctCorrection.LCT3_SendPassthroughData(sendPack);
            if (err != 0L)
            {
                lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }
            if (manualResetEvent.WaitOne(timeOut, false))//监测是否发送超时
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
            // The send handler is detached before the read phase so a stray send reply cannot
            // signal the shared event during the read.
            lctCorrection.SendPassthroughDataEvent -= new PassthroughDataEventHandler(OnSendPassthroughDataEvent);


            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            lctCorrection.ReadPassthroughDataEvent += new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            _bCommunicateOK = false;
            manualResetEvent.Reset();

            sendPack = new PassthroughPack();
            sendPack.ComPort = COM;
            // All blocks are read in one request; e.g. 3 flash entries give 3 × 256 = 768 bytes.
            sendPack.DataLength = flashTopology.FlashTopologyAndMeaasges.Count * MODULEIDLENGTH;
            sendPack.PackSN = "ReadID";
            sendPack.PortAddr = mrvInfo.PortIndex;
            sendPack.RegisterAddr = 369098752U;
            sendPack.RequestType = RequestType.ReadData;
            sendPack.ScanAddr = mrvInfo.ConnectIndex;
            uScanAddr = sendPack.ScanAddr;
            sendPack.SenderIndex = mrvInfo.SenderIndex;
            packSN = sendPack.PackSN;
            // The pack's timeout is fixed at 5000 while the wait below uses timeOut.
            sendPack.TimeOut = 5000;

            // A new buffer is made for every read because the read handler copies data only when
            // the reply length equals this length, so nothing of an earlier read is left in it.
            _ReadOKByte = new byte[sendPack.DataLength];

            err = lctCorrection.LCT3_ReadPassthroughData(sendPack);
            if (err != 0L)
            {
                lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                return LCTScannerComErr.NetError;
            }


            if (manualResetEvent.WaitOne(timeOut, false))
            {
                if (!_bCommunicateOK)
                {
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    return LCTScannerComErr.NetError;
                }
                // The handler may set the flag without copying when the reply length differs; the
                // buffer then stays zeroed, and each zero block fails IsCheckOk at the marker
                // bytes and decodes to an empty string.
                if (_ReadOKByte.Length != flashTopology.FlashTopologyAndMeaasges.Count * MODULEIDLENGTH)
                {
                    lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                    return LCTScannerComErr.NetError;
                }
                // Block i is taken from offset i × 256, e.g. the third block is bytes 512–767.
                for (int i = 0; i < flashTopology.FlashTopologyAndMeaasges.Count; i++)
                {
                    byte[] moudleIDByte = new byte[MODULEIDLENGTH];
                    for (int j = 0; j < MODULEIDLENGTH; j++)
                    {
                        moudleIDByte[j] = _ReadOKByte[i * MODULEIDLENGTH + j];
                    }
                    idList.Add(GetIDFromByte(moudleIDByte));
                }
            }
            else
            {
                lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
                return LCTScannerComErr.TimeOut;
            }
            lctCorrection.ReadPassthroughDataEvent -= new PassthroughDataEventHandler(OnReadPassthroughDataEvent);
            return LCTScannerComErr.Success;
        }
        #endregion

        #region 私有函数
        /// <summary>
        /// 接收回复事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSendPassthroughDataEvent(object sender, PassthroughPackEventArgs e)
        {
            // The event argument is treated as the reply pack itself.
            PassthroughPack reply = e as PassthroughPack;
            if (reply.PackSN == packSN && reply.ScanAddr == uScanAddr && reply.PassthroughRequestResult == PassthroughRequestResult.PassthroughOk)
            {
                _bCommunicateOK = true;
            }
            // Signals even for a non-matching or failed reply, which ends the caller's wait with
            // the flag still false, and the caller treats that as failure.
            manualResetEvent.Set();
        }

        /// <summary>
        /// 接收回复事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnReadPassthroughDataEvent(object sender, PassthroughPackEventArgs e)
        {
            PassthroughPack reply = e as PassthroughPack;
            if (reply.PackSN == packSN && reply.ScanAddr == uScanAddr && reply.PassthroughRequestResult == PassthroughRequestResult.PassthroughOk)
            {
                // Only the support check needs a specific first data byte; any other matching OK
                // reply counts as success.
                if (packSN.Contains("ReadSupportMoudleID"))
                {
                    if (reply.Data[0] == 0x55)
                    {
                        _bCommunicateOK = true;
                    }
                }
                else
                {
                    // The flag is set even when the lengths differ, leaving _ReadOKByte as the
                    // zeroed buffer ReadModuleID allocated.
                    if (reply.DataLength == _ReadOKByte.Length)
                    {
                        _ReadOKByte = reply.Data;
                    }
                    _bCommunicateOK = true;
                }
            }
            manualResetEvent.Set();
        }

        /// <summary>
        /// 获取发送的数据包
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        private void GetByteFromID(string id, ref byte[] data)
        {
            // Because data is passed by ref, a missing or wrongly sized array is replaced and the
            // caller receives the new one.
            if (data == null || data.Length != MODULEIDLENGTH)
            {
                data = new byte[MODULEIDLENGTH];
            }
            byte[] temp = Encoding.UTF8.GetBytes(id);
            // Up to 256 bytes are copied, but GetCheckAndMark then overwrites bytes 240–243, and
            // only bytes 0–239 are decoded on read.
            int cpyLen = temp.Length > MODULEIDLENGTH ? MODULEIDLENGTH : temp.Length;
            Array.Copy(temp, data, cpyLen);
            data = GetCheckAndMark(data);
        }

        /// <summary>
        /// 得到ID
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string GetIDFromByte(byte[] data)
        {
            // A block whose checksum or markers do not match reads back as an empty string rather
            // than an error.
            if (!IsCheckOk(data))
                return "";
            byte[] res = new byte[MODULEIDLENGTH - 16];
            Array.Copy(data, res, res.Length);
            // Only the 240 text bytes are decoded; the trailer is excluded.
            string s = Encoding.UTF8.GetString(res);

            // The trailing zero padding decodes to '\0', and a multibyte character cut off at byte
            // 240 decodes to U+FFFD; both are trimmed from the ends.
            return s.Trim('\uFFFD').Trim('\0');
        }

        /// <summary>
        /// Writes the checksum of bytes 0–239 to bytes 240 (low) and 241 (high) and the markers
        /// 0x5A and 0xA5 to bytes 242–243; bytes 244–255 are left as they are. For the ID "AB" the
        /// sum is 0x41 + 0x42 = 0x83, so byte 240 = 0x83 and byte 241 = 0x00.
        /// </summary>
        private byte[] GetCheckAndMark(byte[] data)
        {
            byte[] res = new byte[MODULEIDLENGTH - 16];
            Array.Copy(data, res, res.Length);
            UInt16 check = GetCheck(res);
            data[res.Length] = (byte)check;
            data[res.Length + 1] = (byte)(check >> 8);
            data[res.Length + 2] = 0x5A;
            data[res.Length + 3] = 0xA5;
            return data;

        }

        /// <summary>
        /// 获取校验值
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private UInt16 GetCheck(byte[] data)
        {
            // The sum is a UInt16 that would wrap modulo 65536, but 240 bytes sum to at most 240 ×
            // 255 = 61200, so it never wraps here.
            UInt16 check = 0;
            for (int i = 0; i < data.Length; i++)
            {
                check += data[i];
            }
            return check;
        }

        /// <summary>
        /// 判断校验是否正确
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool IsCheckOk(byte[] data)
        {
            byte[] temp = new byte[MODULEIDLENGTH - 16];
            Array.Copy(data, temp, temp.Length);
            // Rebuilds the stored checksum from the low and high bytes written by GetCheckAndMark.
            UInt16 check = (UInt16)(data[temp.Length] + (data[temp.Length + 1] << 8));
            if (check == GetCheck(temp))
            {
                // Both marker bytes must match as well as the checksum, which rejects an all-zero
                // block whose checksum of zero would otherwise pass.
                if (data[temp.Length + 2] == 0x5A && data[temp.Length + 3] == 0xA5)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion


    }
}
