/*
 * Concrete TextbaseView with no added behaviour; ContentItemBaseViewModel creates one as
 * SubtitleView.
 */
namespace ModuleMainWindow
{
    public class SubtitleViewModel : TextbaseView
    {
        public SubtitleViewModel() : base()
        {

        }
    }
}
