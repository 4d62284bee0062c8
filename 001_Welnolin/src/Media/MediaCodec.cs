/*
 * Describes a codec by name, channel count and sample rate, with extra settings read by string
 * key.
 */
namespace Welnolin.Media
{
    [TODO("this is actually audio codec; at least regarding to channels")]
    [TODO("add property for MediaClass")]
    public interface MediaCodec
    {
        /// <summary>
        /// A byte, so at most 255 channels.
        /// </summary>
        byte AudioChannels { get; }
        string Name { get; }
        int SampleRate { get; }
        
        bool TryGetInt32(string key, out int value);        
        bool TryGetString(string key, out string value);
    }
}
