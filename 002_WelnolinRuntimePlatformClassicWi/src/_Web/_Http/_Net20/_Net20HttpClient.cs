/*
 * Specializes the common _Net20HttpClient so that pre-authentication is on from construction.
 */
namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Web._Http._Net20
{
    internal sealed class _Net20HttpClient: Runtime.Platform.Common._Web._Http._Net20._Net20HttpClient
    {
        public _Net20HttpClient(LogWriter log): base(log)
        {
            base.PreAuthenticate = true;
        }
    }
}
