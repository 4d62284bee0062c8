namespace ModuleMainWindow.Properties
{
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Properties/Resources.resx, embedded as
    /// "ModuleMainWindow.Properties.Resources.resources". 005 names this class (the _Resources
    /// aliases in ContentViewModel.cs and ForgotPasswordViewModel.cs) but reads no string from it.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("ModuleMainWindow.Properties.Resources", typeof(Resources).Assembly));
    }
}
