// Stand-in for the controller and the scanning cards behind it, so that the library's calls run
// without the hardware. It is not the real firmware: it keeps each card's memory and acts on the
// flash commands that the library sends, so that what a call writes can be read back.
using System;
using System.Collections.Generic;
using System.Threading;
using Nova.LCT.CorrectionProtocol;

namespace LCT3Lib
{
    public class ControllerStandIn : ICorrection
    {
        private readonly string comPort;
        private readonly Dictionary<Tuple<ushort, ushort, ushort>, ScanCard> cards = new Dictionary<Tuple<ushort, ushort, ushort>, ScanCard>();

        public ControllerStandIn(string comPort)
        {
            this.comPort = comPort;
            IsConnect = true;
        }

        public bool IsConnect { get; set; }

        public event PassthroughDataEventHandler ReadPassthroughDataEvent;

        public event PassthroughDataEventHandler SendPassthroughDataEvent;

        /// <summary>
        /// Puts a card at (sender, port, scan address) and returns it, so that its memory can be set.
        /// </summary>
        public ScanCard AddCard(ushort senderIndex, ushort portAddr, ushort scanAddr)
        {
            ScanCard card = new ScanCard();
            cards[Tuple.Create(senderIndex, portAddr, scanAddr)] = card;
            return card;
        }

        public Int64 LCT3_ReadPassthroughData(PassthroughPack pack)
        {
            return Request(pack, true);
        }

        public Int64 LCT3_SendPassthroughData(PassthroughPack pack)
        {
            return Request(pack, false);
        }

        /// <summary>
        /// Acts on the request at once and raises the reply from another thread a few milliseconds
        /// later. A request on another port, or while not connected, is refused; a request to an
        /// address with no card gets no reply.
        /// </summary>
        private Int64 Request(PassthroughPack pack, bool isRead)
        {
            if (!IsConnect || pack.ComPort != comPort)
            {
                return 1;
            }
            ScanCard card;
            if (!cards.TryGetValue(Tuple.Create(pack.SenderIndex, pack.PortAddr, pack.ScanAddr), out card))
            {
                return 0;
            }
            PassthroughPack reply = new PassthroughPack();
            reply.PackSN = pack.PackSN;
            reply.ScanAddr = pack.ScanAddr;
            reply.RequestType = pack.RequestType;
            reply.DataLength = pack.DataLength;
            if (pack.RequestType == RequestType.ReadRegister || pack.RequestType == RequestType.ReadData)
            {
                reply.Data = card.Read(pack.RegisterAddr, pack.DataLength);
            }
            else
            {
                card.Write(pack.RegisterAddr, pack.Data);
            }
            bool isRegister = pack.RequestType == RequestType.ReadRegister || pack.RequestType == RequestType.WriteRegister;
            reply.PassthroughRequestResult = isRegister ? PassthroughRequestResult.DataAccessedOK : PassthroughRequestResult.PassthroughOk;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(5);
                PassthroughDataEventHandler handler = isRead ? ReadPassthroughDataEvent : SendPassthroughDataEvent;
                if (handler != null)
                {
                    handler(this, reply);
                }
            });
            return 0;
        }
    }

    /// <summary>
    /// One scanning card's memory and the flashes behind it.
    /// </summary>
    public class ScanCard
    {
        private const uint RegisterFlashCommand = 0x1000093;
        private const uint RegisterFlashBuffer = 0x12000000;
        private const uint RegisterFlashState = 0x200019B;
        private const uint DataFlashCommand = 0x01000079;
        private const uint DataFlashBuffer = 0x16000000;

        private readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();
        private readonly Dictionary<byte, byte[]> registerFlashes = new Dictionary<byte, byte[]>();
        private readonly SortedDictionary<int, byte[]> dataFlashes = new SortedDictionary<int, byte[]>();

        /// <summary>
        /// Stores the bytes at address onward, then acts on a flash command written there.
        /// </summary>
        public void Write(uint address, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                memory[address + (uint)i] = data[i];
            }
            if (address == RegisterFlashCommand)
            {
                // byte 0: 1 write, 2 read; byte 2: flash; byte 3: block count of 64 bytes
                int length = data[3] * 64;
                if (data[0] == 1)
                {
                    registerFlashes[data[2]] = Read(RegisterFlashBuffer, length);
                }
                else if (data[0] == 2)
                {
                    byte[] blocks;
                    registerFlashes.TryGetValue(data[2], out blocks);
                    byte[] buffer = new byte[length];
                    if (blocks != null)
                    {
                        Array.Copy(blocks, buffer, Math.Min(blocks.Length, length));
                    }
                    Write(RegisterFlashBuffer, buffer);
                    Write(RegisterFlashState, new byte[] { 0x5B });
                }
            }
            else if (address == DataFlashCommand)
            {
                // byte 0: 1 write, 0 read; bytes 2-3: bus and flash on the bus; bytes 9-10: length
                if (data[0] == 1)
                {
                    dataFlashes[data[2] * 256 + data[3]] = Read(DataFlashBuffer, data[9] + (data[10] << 8));
                }
                else if (data[0] == 0)
                {
                    uint next = DataFlashBuffer;
                    foreach (byte[] record in dataFlashes.Values)
                    {
                        Write(next, record);
                        next += (uint)record.Length;
                    }
                }
            }
        }

        /// <summary>
        /// The length bytes from address onward, 0 where nothing was written.
        /// </summary>
        public byte[] Read(uint address, int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                memory.TryGetValue(address + (uint)i, out data[i]);
            }
            return data;
        }
    }
}
