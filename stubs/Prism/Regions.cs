// Stands in for Prism's regions (Prism.Regions): the region manager, its RegionName attached property and the view registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using CommonServiceLocator;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]

namespace Prism.Regions
{
    public interface IRegion
    {
        string Name { get; }

        IEnumerable<object> Views { get; }
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
    }

    public interface IRegionViewRegistry
    {
        event EventHandler<ViewRegisteredEventArgs> ContentRegistered;

        IEnumerable<object> GetContents(string regionName);

        void RegisterViewWithRegion(string regionName, Type viewType);
    }

    public class ViewRegisteredEventArgs : EventArgs
    {
        public ViewRegisteredEventArgs(string regionName, Func<object> getView)
        {
            RegionName = regionName;
            GetView = getView;
        }

        public string RegionName { get; }

        public Func<object> GetView { get; }
    }

    /// <summary>Remembers which views go into which named region; the views are made through the service locator.</summary>
    public class RegionViewRegistry : IRegionViewRegistry
    {
        private readonly IServiceLocator _locator;
        private readonly List<KeyValuePair<string, Type>> _registrations = new List<KeyValuePair<string, Type>>();

        public RegionViewRegistry(IServiceLocator locator)
        {
            _locator = locator;
        }

        public event EventHandler<ViewRegisteredEventArgs> ContentRegistered;

        public IEnumerable<object> GetContents(string regionName)
            => _registrations.Where(r => r.Key == regionName).Select(r => _locator.GetInstance(r.Value)).ToList();

        public void RegisterViewWithRegion(string regionName, Type viewType)
        {
            _registrations.Add(new KeyValuePair<string, Type>(regionName, viewType));
            ContentRegistered?.Invoke(this, new ViewRegisteredEventArgs(regionName, () => _locator.GetInstance(viewType)));
        }
    }

    /// <summary>A named region; its views are shown in the control that carries the region name.</summary>
    public class Region : IRegion
    {
        private readonly List<object> _views = new List<object>();
        private readonly DependencyObject _host;

        public Region(string name, DependencyObject host)
        {
            Name = name;
            _host = host;
        }

        public string Name { get; }

        public IEnumerable<object> Views => _views;

        public void Add(object view)
        {
            _views.Add(view);
            if (_host != null) Show(view);
        }

        // A content control shows the first view, an items control lists them all.
        private void Show(object view)
        {
            if (_host is ContentControl contentControl)
            {
                if (contentControl.Content == null) contentControl.Content = view;
            }
            else if (_host is ItemsControl itemsControl)
                itemsControl.Items.Add(view);
            // The view may hold regions of its own.
            RegionManager.UpdateRegions();
        }
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

        // Controls named as regions that no region manager has taken yet.
        private static readonly List<DependencyObject> PendingHosts = new List<DependencyObject>();

        private readonly IRegionViewRegistry _registry;
        private readonly RegionCollection _regions = new RegionCollection();

        public RegionManager(IRegionViewRegistry registry)
        {
            _registry = registry;
            registry.ContentRegistered += (sender, e) =>
            {
                foreach (Region region in _regions.Where(r => r.Name == e.RegionName).ToList())
                    region.Add(e.GetView());
            };
        }

        public IRegionCollection Regions => _regions;

        public static string GetRegionName(DependencyObject element) => (string)element.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject element, string value) => element.SetValue(RegionNameProperty, value);

        public static IRegionManager GetRegionManager(DependencyObject element) => (IRegionManager)element.GetValue(RegionManagerProperty);

        public static void SetRegionManager(DependencyObject element, IRegionManager value) => element.SetValue(RegionManagerProperty, value);

        /// <summary>Hands every named control that now has a region manager above it to that manager as a region.</summary>
        public static void UpdateRegions()
        {
            foreach (var host in PendingHosts.ToList())
            {
                if (FindRegionManager(host) is RegionManager manager && PendingHosts.Remove(host))
                    manager.AddRegion(new Region(GetRegionName(host), host));
            }
        }

        private static void OnRegionNameChanged(DependencyObject host, DependencyPropertyChangedEventArgs e)
        {
            PendingHosts.Add(host);
            if (host is FrameworkElement element) element.Loaded += (sender, args) => UpdateRegions();
            UpdateRegions();
        }

        private static IRegionManager FindRegionManager(DependencyObject element)
        {
            for (var current = element; current != null;
                 current = LogicalTreeHelper.GetParent(current) ?? (current is Visual ? VisualTreeHelper.GetParent(current) : null))
            {
                var manager = GetRegionManager(current);
                if (manager != null) return manager;
            }
            return null;
        }

        private void AddRegion(Region region)
        {
            // A second region of the same name is kept beside the first here, while Prism's region
            // collection throws an ArgumentException for a name it already holds.
            _regions.Add(region);
            foreach (var view in _registry.GetContents(region.Name))
                region.Add(view);
        }

        private class RegionCollection : List<IRegion>, IRegionCollection
        {
            public IRegion this[string regionName]
                => this.FirstOrDefault(r => r.Name == regionName)
                   ?? throw new KeyNotFoundException($"The region manager does not contain the {regionName} region.");
        }
    }
}
