/*
 * Wraps an ILanbeNoResult for asynchronous callers; Success is true only when its StatusCode
 * equals StatusCode.Success.
 */
using System.Diagnostics;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    [DebuggerStepThrough]
    public class LanbeNoAsyncResult : ILanbeNoAsyncResult
    {
        public LanbeNoAsyncResult(ILanbeNoResult result)
        {
            Result = result;
        }

        public ILanbeNoResult Result { get; }
        public bool Success => Result.StatusCode == StatusCode.Success;
    }
}
