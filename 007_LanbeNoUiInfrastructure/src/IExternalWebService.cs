/*
 * A named web search target identified by its address.
 */
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IExternalWebService
    {
        string DisplayName { get; }
        Uri Address { get; }
    }
}
