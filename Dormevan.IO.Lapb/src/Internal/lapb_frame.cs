/*
 * Plain record filled when a LAPB frame is decoded; control holds two bytes.
 */
namespace Dormevan.IO.Lapb.Internal
{
    class lapb_frame
    {
        public FrameType type;
        public int nr;
        public int ns;
        public CommandResponseBit cr;
        public PollBit pf;
        public byte[] control = new byte[2];
    }
}
