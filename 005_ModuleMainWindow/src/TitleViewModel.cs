/*
 * Concrete TextbaseView with no added behaviour; ContentItemBaseViewModel creates one as
 * TitleView.
 */
namespace ModuleMainWindow
{
    public class TitleViewModel : TextbaseView
    {
        public TitleViewModel() : base()
        {

        }
    }
}
