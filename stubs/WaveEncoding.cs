// Stand-in for the maker's BraraTia.SoundFoundation library, which no registry serves:
// the encodings a wave can be written in, numbered as the FWAV INFO block stores them.
namespace BraraTia.SoundFoundation.Projects
{
    public enum WaveEncoding
    {
        Pcm8 = 0,
        Pcm16 = 1,
        DspAdpcm = 2,
    }
}
