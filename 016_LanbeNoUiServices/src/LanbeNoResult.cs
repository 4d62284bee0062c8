/*
 * Carries a status code and a text description as an immutable result whose success is judged by
 * the code alone.
 */
using System.Diagnostics;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class LanbeNoResult : ILanbeNoResult
    {
        [DebuggerStepThrough]
        public LanbeNoResult()
        {
            // The parameterless constructor leaves StatusCode at its default value of 0, so such a
            // result reports Success with an empty description.
            StatusDescription = "";
        }

        [DebuggerStepThrough]
        public LanbeNoResult(StatusCode statusCode, string description)
        {
            StatusCode = statusCode;
            StatusDescription = description;
        }

        /// <summary>
        /// Success depends only on the code; a description does not change it.
        /// </summary>
        public bool Success => StatusCode == 0;
        public string StatusDescription { get; }
        public StatusCode StatusCode { get; }

        public override string ToString()
        {
            // For example, a code named X with description "d" formats as 'X':'d'.
            return $"'{StatusCode}':'{StatusDescription}'";
        }
    }
}
