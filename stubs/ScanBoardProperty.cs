// Stand-in for the controller library's cabinet configuration types: only the members that the
// library reads. XmlSerializer reads a cabinet file into them.
using System.Collections.Generic;

namespace Nova.LCT.GigabitSystem.Common
{
    public class ScanBoardProperty
    {
        public FlashTopology FlashPTopology { get; set; }
        public bool IsIrRegular { get; set; }
    }

    /// <summary>
    /// The flashes of a cabinet's modules, in the order that their IDs are written.
    /// </summary>
    public class FlashTopology
    {
        public List<FlashTopologyMessage> FlashTopologyAndMeaasges { get; set; } = new List<FlashTopologyMessage>();
    }

    public class FlashTopologyMessage
    {
        public int SerialNumOfThisBus { get; set; }
        public int FlashSerialNumOnThisBus { get; set; }
        public int TotalFlashCascadedOnThisBus { get; set; }
    }
}
