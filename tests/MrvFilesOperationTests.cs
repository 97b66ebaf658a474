/*
 * Tests that MrvFilesOperation reads the flash topology and the IsIrRegular flag from cabinet XML.
 * Each test writes its cabinet text into a temporary file and passes the path. Both a missing file
 * and truncated XML must make each call return false, and DecryptionMrvFile must also leave its
 * out value null.
 */
using System.IO;
using BriraRia.Correct.LCTScannerCommunicate;
using Nova.LCT.GigabitSystem.Common;
using Xunit;

namespace LCTScannerCommunicate.Tests
{
    public class MrvFilesOperationTests
    {
        /// <summary>
        /// GetTempFileName creates an empty file with a unique name, which is then overwritten with
        /// the given text.
        /// </summary>
        private static string WriteCabinet(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        private static string Cabinet(bool isIrRegular)
        {
            // Element names follow the ScanBoardProperty property names. The cabinet has one flash
            // on bus 0 with two cascaded and one on bus 1 at position 3 of 4, and only the
            // IsIrRegular text changes between calls.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ScanBoardProperty>\n  <FlashPTopology>\n    <FlashTopologyAndMeaasges>\n"
                + "      <FlashTopologyMessage><SerialNumOfThisBus>0</SerialNumOfThisBus><FlashSerialNumOnThisBus>0</FlashSerialNumOnThisBus><TotalFlashCascadedOnThisBus>2</TotalFlashCascadedOnThisBus></FlashTopologyMessage>\n"
                + "      <FlashTopologyMessage><SerialNumOfThisBus>1</SerialNumOfThisBus><FlashSerialNumOnThisBus>3</FlashSerialNumOnThisBus><TotalFlashCascadedOnThisBus>4</TotalFlashCascadedOnThisBus></FlashTopologyMessage>\n"
                + "    </FlashTopologyAndMeaasges>\n  </FlashPTopology>\n  <IsIrRegular>" + (isIrRegular ? "true" : "false") + "</IsIrRegular>\n</ScanBoardProperty>\n";
        }

        [Fact]
        public void DecryptionMrvFile_ReadsTheFlashesInOrder()
        {
            FlashTopology topology;
            Assert.True(MrvFilesOperation.DecryptionMrvFile(WriteCabinet(Cabinet(false)), out topology));

            // Checks that both entries are read and stay in file order, with every field of the
            // second one carried over.
            Assert.Equal(2, topology.FlashTopologyAndMeaasges.Count);
            Assert.Equal(0, topology.FlashTopologyAndMeaasges[0].SerialNumOfThisBus);
            Assert.Equal(2, topology.FlashTopologyAndMeaasges[0].TotalFlashCascadedOnThisBus);
            Assert.Equal(1, topology.FlashTopologyAndMeaasges[1].SerialNumOfThisBus);
            Assert.Equal(3, topology.FlashTopologyAndMeaasges[1].FlashSerialNumOnThisBus);
            Assert.Equal(4, topology.FlashTopologyAndMeaasges[1].TotalFlashCascadedOnThisBus);
        }

        [Fact]
        public void GetCabinetIsIrRegular_ReadsTheFlag()
        {
            bool isIrRegular;
            Assert.True(MrvFilesOperation.GetCabinetIsIrRegular(WriteCabinet(Cabinet(false)), out isIrRegular));
            Assert.False(isIrRegular);
            Assert.True(MrvFilesOperation.GetCabinetIsIrRegular(WriteCabinet(Cabinet(true)), out isIrRegular));
            Assert.True(isIrRegular);
        }

        [Fact]
        public void MissingOrMalformedFile_ReturnsFalse()
        {
            // A random name in the temp folder that is never created, so the file does not exist.
            string missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The XML is cut off after an opening element, so deserialization cannot complete.
            string malformed = WriteCabinet("<ScanBoardProperty><FlashPTopology>");
            FlashTopology topology;
            bool isIrRegular;

            Assert.False(MrvFilesOperation.DecryptionMrvFile(missing, out topology));
            Assert.Null(topology);
            Assert.False(MrvFilesOperation.DecryptionMrvFile(malformed, out topology));
            Assert.Null(topology);
            Assert.False(MrvFilesOperation.GetCabinetIsIrRegular(missing, out isIrRegular));
            Assert.False(MrvFilesOperation.GetCabinetIsIrRegular(malformed, out isIrRegular));
        }
    }
}
