/*
 * Verification progress: unverified, verifying, verified or failed.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum VerificationState
    {
        Unverified,
        Verifying,
        Verified,
        Failed
    }
}
