/*
 * Disposable name resolver: ResolveName reports results through executeFunc, and exact extension
 * matching is off unless requested.
 */
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoNameResolution : IDisposable
    {
        void ResolveName(string extension, Func<string, ILanbeNoNameResolutionItem, bool> executeFunc, bool requireExactExtension = false);
    }
}
