namespace ModuleMainWindow
{
    /// <summary>
    /// A view model whose content follows a data context set from outside.
    /// </summary>
    public interface IHasDataContext
    {
        object Context { get; set; }
    }
}
