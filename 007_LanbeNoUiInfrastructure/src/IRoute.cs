/*
 * A searchable route with an activation flag, a description and async activation.
 */
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IRoute : IContentItem, IContentSearch
    {
        bool Activated { get; }

        string ActivationDescription { get; }

        Task<bool> ActivateAsync();
    }
}
