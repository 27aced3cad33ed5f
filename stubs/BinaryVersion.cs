// Stand-in for the maker's BraraTia.SoundFoundation library, which no registry serves:
// the four version bytes that a binary file's header holds.
namespace BraraTia.SoundFoundation.FileFormats.BraraTiaBinary
{
    public class BinaryVersion
    {
        public BinaryVersion(byte major, byte minor, byte micro, byte bugFix)
        {
            this.Bytes = new byte[] { major, minor, micro, bugFix };
        }

        public byte[] Bytes { get; private set; }
    }
}
