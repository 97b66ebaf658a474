// Stand-in for the controller's passthrough protocol types: only the members that the library
// calls. On a site these come from the controller's own libraries.
using System;

namespace Nova.LCT.CorrectionProtocol
{
    public enum RequestType
    {
        ReadRegister,
        WriteRegister,
        ReadData,
        WriteData
    }

    public enum PassthroughRequestResult
    {
        DataAccessedOK,
        PassthroughOk
    }

    /// <summary>
    /// What a reply carries back to the handlers.
    /// </summary>
    public class PassthroughPackEventArgs : EventArgs
    {
        public string PackSN { get; set; }
        public ushort ScanAddr { get; set; }
        public RequestType RequestType { get; set; }
        public int DataLength { get; set; }
        public byte[] Data { get; set; }
        public PassthroughRequestResult PassthroughRequestResult { get; set; }
    }

    /// <summary>
    /// One passthrough request; the controller raises its reply as a pack too.
    /// </summary>
    public class PassthroughPack : PassthroughPackEventArgs
    {
        public string ComPort { get; set; }
        public ushort SenderIndex { get; set; }
        public ushort PortAddr { get; set; }
        public uint RegisterAddr { get; set; }
        public int TimeOut { get; set; }
    }

    public delegate void PassthroughDataEventHandler(object sender, PassthroughPackEventArgs e);

    /// <summary>
    /// Where a scanning card hangs: sender, port of the sender, and the card's place on that port.
    /// </summary>
    public class MrvInfo
    {
        public ushort SenderIndex { get; set; }
        public ushort PortIndex { get; set; }
        public ushort ConnectIndex { get; set; }
    }
}
