/*
 * Runs one module ID round trip against a ControllerStandIn with a single card at sender 0, port
 * 0, scan address 0, which matches the all-zero default MrvInfo. It reads the cabinet's flash
 * topology from the XML file named first, asks whether the card supports module IDs, then writes
 * the remaining arguments as IDs and reads them back. The same topology object goes to both the
 * write and the read. The exit code is 0 only when the read-back succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriraRia.Correct.LCTScannerCommunicate;
using LCT3Lib;
using Nova.LCT.CorrectionProtocol;
using Nova.LCT.GigabitSystem.Common;

namespace Example
{
    /// <summary>
    /// Writes module IDs into the flashes of a cabinet and reads them back, as a correction program
    /// does, against the controller stand-in with one card that supports module IDs.
    /// Usage: Example.exe CABINET.xml ID...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only the cabinet path is checked here. The IDs are handed on as given, and the tests
            // show that two IDs against three flashes come back as ParaError.
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Example.exe CABINET.xml ID...");
                return 1;
            }
            const string COM = "COM1";
            ControllerStandIn controller = new ControllerStandIn(COM);
            // Sets up the byte that GetScanBoardSupportMoudleID looks for, as
            // LCTScannerComNewTests does, so that the support query reports true.
            controller.AddCard(0, 0, 0).Write(0x020001D1, new byte[] { 0x55 });
            MrvInfo mrvInfo = new MrvInfo();
            LCTScannerComNew scannerCom = new LCTScannerComNew();

            FlashTopology flashTopology;
            if (!MrvFilesOperation.DecryptionMrvFile(args[0], out flashTopology))
            {
                Console.WriteLine("DecryptionMrvFile: cannot read " + args[0]);
                return 1;
            }
            Console.WriteLine("DecryptionMrvFile: Success, flashes: " + flashTopology.FlashTopologyAndMeaasges.Count);

            bool isSupport;
            LCTScannerComErr err = scannerCom.GetScanBoardSupportMoudleID(controller, COM, new List<MrvInfo> { mrvInfo }, out isSupport);
            Console.WriteLine("GetScanBoardSupportMoudleID: " + err + ", supported: " + isSupport);

            err = scannerCom.WriteMoudleIDToFlash(controller, COM, mrvInfo, args.Skip(1).ToList(), flashTopology);
            Console.WriteLine("WriteMoudleIDToFlash: " + err);
            // Stops before the read-back so that a failed write is not masked by reading stale
            // flash contents.
            if (err != LCTScannerComErr.Success)
            {
                return 1;
            }

            List<string> idList;
            err = scannerCom.ReadModuleID(controller, COM, mrvInfo, flashTopology, out idList);
            Console.WriteLine("ReadModuleID: " + err);
            foreach (string id in idList)
            {
                Console.WriteLine("  " + id);
            }
            return err == LCTScannerComErr.Success ? 0 : 1;
        }
    }
}
