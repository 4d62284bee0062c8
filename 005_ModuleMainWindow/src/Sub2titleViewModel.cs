/*
 * Concrete TextbaseView with no added behaviour; ContentItemBaseViewModel creates one as
 * Sub2titleView.
 */
namespace ModuleMainWindow
{
    public class Sub2titleViewModel : TextbaseView
    {
        public Sub2titleViewModel()
        {

        }
    }
}
