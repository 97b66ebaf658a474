/*
 * Tests LCTScannerCom's block-based calls against a single card at sender 0, port 0, scan address
 * 0, checking results either through the library's read calls or directly in the card's memory.
 * Data moves in 64-byte blocks built by Blocks. The assembly attribute turns off parallel test
 * runs, which keeps tests that change shared static state, such as LCTScannerComNew.timeOut, from
 * affecting each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BriraRia.Correct.LCTScannerCommunicate;
using LCT3Lib;
using Nova.LCT.CorrectionProtocol;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LCTScannerCommunicate.Tests
{
    public class LCTScannerComTests
    {
        private const string COM = "COM3";
        private readonly ControllerStandIn controller = new ControllerStandIn(COM);
        private readonly ScanCard card;
        private readonly MrvInfo mrvInfo = new MrvInfo();
        private readonly LCTScannerCom scannerCom = new LCTScannerCom();

        public LCTScannerComTests()
        {
            card = controller.AddCard(0, 0, 0);
        }

        /// <summary>
        /// Builds count * 64 bytes counting up from first and wrapping through the byte cast. For
        /// example, Blocks(2, 1) gives 1 to 128, and Blocks(1, 100) gives 100 to 163.
        /// </summary>
        private static byte[] Blocks(int count, byte first)
        {
            return Enumerable.Range(0, count * 64).Select(i => (byte)(first + i)).ToArray();
        }

        [Fact]
        public void GetScanBoardSupportMoudleID_IsTrueOnlyWhenEveryCardReads5()
        {
            ScanCard second = controller.AddCard(0, 0, 2);
            card.Write(0x0200019A, new byte[] { 5 });
            second.Write(0x0200019A, new byte[] { 5 });
            List<MrvInfo> cards = new List<MrvInfo> { new MrvInfo(), new MrvInfo { ConnectIndex = 2 } };
            bool isSupport;

            Assert.Equal(LCTScannerComErr.Success, scannerCom.GetScanBoardSupportMoudleID(controller, COM, cards, out isSupport));
            Assert.True(isSupport);

            second.Write(0x0200019A, new byte[] { 4 });
            Assert.Equal(LCTScannerComErr.Success, scannerCom.GetScanBoardSupportMoudleID(controller, COM, cards, out isSupport));
            Assert.False(isSupport);
        }

        [Fact]
        public void WriteMoudleIDToFlash_ThenReadModuleID_ReturnsTheBlocks()
        {
            byte[] ids = Blocks(2, 1);
            byte[] read;

            Assert.Equal(LCTScannerComErr.Success, scannerCom.WriteMoudleIDToFlash(controller, COM, mrvInfo, 0, ids));
            // Clears the register-flash buffer so the read must take its bytes from the flash that
            // ScanCard stored. ScanCard refills the buffer only when a read command arrives.
            card.Write(0x12000000, new byte[128]);
            Assert.Equal(LCTScannerComErr.Success, scannerCom.ReadModuleID(controller, COM, mrvInfo, 0, 2, out read));
            Assert.Equal(ids, read);
        }

        [Fact]
        public void WriteSingleMoudleIDToFlash_ThenReadSingleModuleID_ReturnsThatFlashsBlock()
        {
            byte[] block = Blocks(1, 100);
            byte[] read;

            Assert.Equal(LCTScannerComErr.Success, scannerCom.WriteSingleMoudleIDToFlash(controller, COM, mrvInfo, 0, 1, block));
            // A later WriteMoudleIDToFlash with different bytes must not change what
            // ReadSingleModuleID returns for flash 1.
            Assert.Equal(LCTScannerComErr.Success, scannerCom.WriteMoudleIDToFlash(controller, COM, mrvInfo, 0, Blocks(1, 7)));
            Assert.Equal(LCTScannerComErr.Success, scannerCom.ReadSingleModuleID(controller, COM, mrvInfo, 0, 1, out read));
            Assert.Equal(block, read);
        }

        [Fact]
        public void WriteMoudleIDToMCU_LeavesTheIDsAndTheMCUCommand()
        {
            byte[] ids = Blocks(2, 9);

            Assert.Equal(LCTScannerComErr.Success, scannerCom.WriteMoudleIDToMCU(controller, COM, mrvInfo, 0, ids));
            Assert.Equal(ids, card.Read(0x12000000, 128));
            // The IDs remain in the buffer at 0x12000000, and the command byte left at 0x1000091
            // is 1.
            Assert.Equal(new byte[] { 1 }, card.Read(0x1000091, 1));
        }

        [Fact]
        public void WriteBlueCoeffToReceiveCard_LeavesTheCoefficients()
        {
            // The wait comes from TimeOut.txt beside the running program, which under dotnet test
            // is the test host: the file shipped beside the library is put there.
            string beside = Path.Combine(Application.StartupPath, "TimeOut.txt");
            // An existing file beside the test host is left as it is, so a file already placed
            // there keeps its contents.
            if (!File.Exists(beside))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TimeOut.txt"), beside);
            }
            byte[] coefs = Blocks(1, 50);

            Assert.Equal(LCTScannerComErr.Success, scannerCom.WriteBlueCoeffToReceiveCard(controller, COM, mrvInfo, 0, coefs));
            // The coefficients are checked directly in card memory at 0x26000000, not through a
            // read call.
            Assert.Equal(coefs, card.Read(0x26000000, 64));
        }
    }
}
