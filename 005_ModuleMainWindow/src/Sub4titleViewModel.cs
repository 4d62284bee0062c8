/*
 * Concrete TextbaseView with no added behaviour, like the other title sub-view classes.
 */
namespace ModuleMainWindow
{
    public class Sub4titleViewModel : TextbaseView
    {
        public Sub4titleViewModel()
        {

        }
    }
}
