using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Settings
{
    /// <summary>
    /// Base of the rows of the settings window: which setting the row edits and where its value is
    /// stored (LanbeNoSettings key and value name).
    /// </summary>
    public abstract class SettingsItemViewModel : BaseViewModel
    {
        public SettingsTypeId TypeId { get; set; }

        public string PersistantStorageKeyName { get; set; }

        public string PersistantStorageValueName { get; set; }

        /// <summary>
        /// Extra text the settings search matches besides the title.
        /// </summary>
        public string SearchableText { get; set; }
    }

    public interface ISettingsItemLightBoxViewModel : IViewModel
    {
        bool SelectStateWithKey(string key);
        bool SelectColorWithKey(string key);
    }

    public interface ISettingsItemStaticTextViewModel : IViewModel
    {
        string Title { get; }
        string Value { get; }
    }

    /// <summary>
    /// A heading between the rows of a settings category.
    /// </summary>
    public class SettingsGroupHeaderViewModel : SettingsItemViewModel
    {
        public SettingsGroupHeaderViewModel(string title)
        {
            Title = title;
        }

        public string Title { get; }
    }
}
