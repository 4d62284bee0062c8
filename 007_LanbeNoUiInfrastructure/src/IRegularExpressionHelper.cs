namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Makes it easier and less error prone to generate regular ex
    /// </summary>
    public interface IRegularExpressionHelper
    {
        /// <summary>
        /// Builds a valid regular expression from a filter-like string.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        string RegexFromFilter(string filter);
    }
}
