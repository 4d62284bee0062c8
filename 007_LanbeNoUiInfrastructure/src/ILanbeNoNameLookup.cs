using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoNameLookup
    {
        /// <summary>
        /// Has the same signature as the executeFunc parameter of
        /// ILanbeNoNameResolution.ResolveName.
        /// </summary>
        Func<string, ILanbeNoNameResolutionItem, bool> ExecuteFunc { get; }
    }
}
