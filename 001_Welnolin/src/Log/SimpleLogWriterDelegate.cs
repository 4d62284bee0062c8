/*
 * Callback that receives log output one string line at a time.
 */
namespace Welnolin.Log
{
    public delegate void SimpleLogWriterDelegate(string line);
}
