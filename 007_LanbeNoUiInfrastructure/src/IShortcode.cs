/*
 * A searchable shortcode with a description, a code and two default values. Each one is paired
 * with a Have flag that tells whether it is present.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IShortcode : IContentItem, IContentSearch
    {
        bool HaveTitle { get; }


        string Description { get; }

        bool HaveDescription { get; }


        string Code { get; }

        bool HaveCode { get; }


        string DefaultValue1 { get; }

        bool HaveDefaultValue1 { get; }


        string DefaultValue2 { get; }

        bool HaveDefaultValue2 { get; }
    }
}
