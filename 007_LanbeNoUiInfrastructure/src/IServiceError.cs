namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Provides error information for service failures.
    /// </summary>
    public interface IServiceError
    {
        /// <summary>
        /// Read together with StatusCode to tell failure kinds apart.
        /// </summary>
        string ErrorDescription { get; }

        StatusCode StatusCode { get; }
    }
}
