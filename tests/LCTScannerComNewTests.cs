/*
 * Tests LCTScannerComNew's ID-string calls against a card at sender 1, port 2, scan address 3,
 * addressed through mrvInfo's matching indexes. The topology has two flashes on bus 0 and one on
 * bus 1, so three IDs are expected. Each test gets fresh fields because xUnit builds a new
 * instance per test.
 */
using System.Collections.Generic;
using BriraRia.Correct.LCTScannerCommunicate;
using LCT3Lib;
using Nova.LCT.CorrectionProtocol;
using Nova.LCT.GigabitSystem.Common;
using Xunit;

namespace LCTScannerCommunicate.Tests
{
    public class LCTScannerComNewTests
    {
        private const string COM = "COM3";
        private readonly ControllerStandIn controller = new ControllerStandIn(COM);
        private readonly ScanCard card;
        private readonly MrvInfo mrvInfo = new MrvInfo { SenderIndex = 1, PortIndex = 2, ConnectIndex = 3 };
        private readonly LCTScannerComNew scannerCom = new LCTScannerComNew();
        private readonly FlashTopology topology = new FlashTopology();

        public LCTScannerComNewTests()
        {
            card = controller.AddCard(1, 2, 3);
            // ScanCard keys data-flash records by bus * 256 + flash, so these entries are stored
            // under 0, 1 and 256 and are refilled into the buffer in that order.
            topology.FlashTopologyAndMeaasges.Add(new FlashTopologyMessage { SerialNumOfThisBus = 0, FlashSerialNumOnThisBus = 0, TotalFlashCascadedOnThisBus = 2 });
            topology.FlashTopologyAndMeaasges.Add(new FlashTopologyMessage { SerialNumOfThisBus = 0, FlashSerialNumOnThisBus = 1, TotalFlashCascadedOnThisBus = 2 });
            topology.FlashTopologyAndMeaasges.Add(new FlashTopologyMessage { SerialNumOfThisBus = 1, FlashSerialNumOnThisBus = 0, TotalFlashCascadedOnThisBus = 1 });
        }

        [Fact]
        public void GetScanBoardSupportMoudleID_IsTrueWhenTheCardReads0x55()
        {
            card.Write(0x020001D1, new byte[] { 0x55 });
            bool isSupport;

            Assert.Equal(LCTScannerComErr.Success, scannerCom.GetScanBoardSupportMoudleID(controller, COM, new List<MrvInfo> { mrvInfo }, out isSupport));
            Assert.True(isSupport);
        }

        [Fact]
        public void WriteMoudleIDToFlash_ThenReadModuleID_ReturnsTheIDsInOrder()
        {
            // The third ID has non-ASCII characters, so the round trip must keep multi-byte text
            // intact.
            List<string> ids = new List<string> { "CABINET-0001", "M2", "模组-3" };
            List<string> read;

            Assert.Equal(LCTScannerComErr.Success, scannerCom.WriteMoudleIDToFlash(controller, COM, mrvInfo, ids, topology));
            // Zeroes 768 bytes of the data-flash buffer, so the read can only return IDs if a read
            // command makes ScanCard copy the stored records back.
            card.Write(0x16000000, new byte[768]);
            Assert.Equal(LCTScannerComErr.Success, scannerCom.ReadModuleID(controller, COM, mrvInfo, topology, out read));
            Assert.Equal(ids, read);

            // A reply of another length leaves nothing of the last read behind.
            controller.ReadPassthroughDataEvent += (sender, e) => e.DataLength = 1;
            // The added handler sets each read reply's DataLength to 1. The expected result is
            // three empty strings, one per topology entry, and none of the IDs from the previous
            // read.
            Assert.Equal(LCTScannerComErr.Success, scannerCom.ReadModuleID(controller, COM, mrvInfo, topology, out read));
            Assert.Equal(new List<string> { "", "", "" }, read);
        }

        [Fact]
        public void NotConnectedOrAnotherPort_ReturnsNetError()
        {
            List<string> read;
            bool isSupport;

            Assert.Equal(LCTScannerComErr.NetError, scannerCom.GetScanBoardSupportMoudleID(controller, "COM4", new List<MrvInfo> { mrvInfo }, out isSupport));
            controller.IsConnect = false;
            Assert.Equal(LCTScannerComErr.NetError, scannerCom.WriteMoudleIDToFlash(controller, COM, mrvInfo, new List<string> { "A", "B", "C" }, topology));
            Assert.Equal(LCTScannerComErr.NetError, scannerCom.ReadModuleID(controller, COM, mrvInfo, topology, out read));
            // A refused request surfaces as NetError from LCTScannerCom's WriteMoudleIDToMCU as
            // well.
            Assert.Equal(LCTScannerComErr.NetError, new LCTScannerCom().WriteMoudleIDToMCU(controller, COM, mrvInfo, 3, new byte[64]));
        }

        [Fact]
        public void BadInput_ReturnsParaError()
        {
            bool isSupport;

            // Two IDs for a three-flash topology are refused before any request is sent.
            Assert.Equal(LCTScannerComErr.ParaError, scannerCom.WriteMoudleIDToFlash(controller, COM, mrvInfo, new List<string> { "A", "B" }, topology));
            Assert.Equal(LCTScannerComErr.ParaError, scannerCom.GetScanBoardSupportMoudleID(controller, COM, new List<MrvInfo>(), out isSupport));
            // A 63-byte buffer is not a whole 64-byte block, and it is refused.
            Assert.Equal(LCTScannerComErr.ParaError, new LCTScannerCom().WriteMoudleIDToFlash(controller, COM, mrvInfo, 3, new byte[63]));
        }

        [Fact]
        public void MissingCard_ReturnsTimeOut()
        {
            // timeOut is a static field shared by every instance, so it is lowered to make the
            // wait short and restored in finally so that other tests keep the normal value.
            int saved = LCTScannerComNew.timeOut;
            LCTScannerComNew.timeOut = 100;
            try
            {
                // No card sits at scan address 9. ControllerStandIn accepts the request but never
                // raises a reply, so the call can only end by timing out.
                mrvInfo.ConnectIndex = 9;
                Assert.Equal(LCTScannerComErr.TimeOut, scannerCom.WriteMoudleIDToFlash(controller, COM, mrvInfo, new List<string> { "A", "B", "C" }, topology));
            }
            finally
            {
                LCTScannerComNew.timeOut = saved;
            }
        }
    }
}
