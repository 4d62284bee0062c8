/*
 * Concrete TextbaseView with no added behaviour; ContentItemBaseViewModel creates two, as
 * Sub3titleView and Sub4titleView.
 */
namespace ModuleMainWindow
{
    public class Sub3titleViewModel : TextbaseView
    {
        public Sub3titleViewModel()
        {

        }
    }
}
