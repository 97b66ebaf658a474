// Stand-in for the controller library's interface: only the members that the library calls.
// ControllerStandIn implements it here; on a site the caller hands in the real controller.
using System;
using Nova.LCT.CorrectionProtocol;

namespace LCT3Lib
{
    public interface ICorrection
    {
        bool IsConnect { get; }

        event PassthroughDataEventHandler ReadPassthroughDataEvent;

        event PassthroughDataEventHandler SendPassthroughDataEvent;

        Int64 LCT3_ReadPassthroughData(PassthroughPack pack);

        Int64 LCT3_SendPassthroughData(PassthroughPack pack);
    }
}
