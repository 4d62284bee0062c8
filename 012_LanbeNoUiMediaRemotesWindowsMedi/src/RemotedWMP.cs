using System;
using System.Runtime.InteropServices;
using Welnolin;

namespace LanbeNo.Ui.Media.Remotes.WindowsMediaPlayer
{
    /// <summary>
    /// The player object of the WMPLib type library, remoted: a COM player asks its client site
    /// for IWMPRemoteMediaServices, and the service type "Remote" makes it attach to the player the
    /// user runs instead of playing on its own. A player that is no COM object has no client site.
    /// </summary>
    public class RemotedWMP : IOleServiceProvider, IOleClientSite, IWMPRemoteMediaServices
    {
        /// <summary>
        /// HRESULT values returned across the COM boundary.
        /// </summary>
        private const int S_OK = 0;
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        private readonly LogWriter _log;
        private WMPLib.WindowsMediaPlayer _player;

        public RemotedWMP(LogWriter log)
        {
            _log = log;
        }

        /// <summary>
        /// Creates the player once; the client site is set as soon as it exists.
        /// </summary>
        public void CreateControl()
        {
            // A second call keeps the existing player and does not set the site again.
            if (_player != null) return;
            _player = new WMPLib.WindowsMediaPlayer();
            // A failure here is logged, and the player is left without this client site.
            try
            {
                (_player as IOleObject)?.SetClientSite(this);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to set the client site of the player control", ex);
            }
        }

        public object GetOcx() => _player;

        /// <summary>
        /// Only drops the reference; the COM player is not released here.
        /// </summary>
        public void Dispose() => _player = null;

        int IOleServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            // Only IWMPRemoteMediaServices is served. guidService is not checked, so any service
            // id asking for that interface gets it.
            if (riid != typeof(IWMPRemoteMediaServices).GUID)
                return E_NOINTERFACE;

            // GetComInterfaceForObject returns a counted reference, which the COM caller releases.
            ppvObject = Marshal.GetComInterfaceForObject(this, typeof(IWMPRemoteMediaServices));
            return S_OK;
        }

        int IWMPRemoteMediaServices.GetServiceType(out string type)
        {
            type = "Remote";
            return S_OK;
        }

        int IWMPRemoteMediaServices.GetApplicationName(out string name)
        {
            name = "LanbeNo";
            return S_OK;
        }

        /// <summary>
        /// E_NOTIMPL tells the player there is no scripting object and no custom UI to use.
        /// </summary>
        int IWMPRemoteMediaServices.GetScriptableObject(out string name, out object dispatch)
        {
            name = null;
            dispatch = null;
            return E_NOTIMPL;
        }

        int IWMPRemoteMediaServices.GetCustomUIMode(out string file)
        {
            file = null;
            return E_NOTIMPL;
        }

        int IOleClientSite.SaveObject() => E_NOTIMPL;

        int IOleClientSite.GetMoniker(uint assign, uint whichMoniker, out object moniker)
        {
            moniker = null;
            return E_NOTIMPL;
        }

        int IOleClientSite.GetContainer(out object container)
        {
            // Reports no container; the player runs without one.
            container = null;
            return E_NOINTERFACE;
        }

        /// <summary>
        /// Requests to show the object or its window are accepted and ignored.
        /// </summary>
        int IOleClientSite.ShowObject() => S_OK;
        int IOleClientSite.OnShowWindow(bool show) => S_OK;
        int IOleClientSite.RequestNewObjectLayout() => E_NOTIMPL;
    }

    /// <summary>
    /// GUIDs and method order must match the native interfaces exactly, because COM calls methods
    /// by slot.
    /// </summary>
    [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleServiceProvider
    {
        /// <summary>
        /// PreserveSig hands the returned int back as the HRESULT, so E_NOINTERFACE reaches the
        /// caller unchanged.
        /// </summary>
        [PreserveSig] int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject);
    }

    [ComImport, Guid("00000118-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleClientSite
    {
        [PreserveSig] int SaveObject();
        [PreserveSig] int GetMoniker(uint assign, uint whichMoniker, [MarshalAs(UnmanagedType.Interface)] out object moniker);
        [PreserveSig] int GetContainer([MarshalAs(UnmanagedType.Interface)] out object container);
        [PreserveSig] int ShowObject();
        [PreserveSig] int OnShowWindow(bool show);
        [PreserveSig] int RequestNewObjectLayout();
    }

    /// <summary>Only the first method of IOleObject, the one called.</summary>
    [ComImport, Guid("00000112-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleObject
    {
        /// <summary>
        /// Must stay the only or first method so it keeps the first slot after IUnknown; a method
        /// declared above it would be called instead.
        /// </summary>
        void SetClientSite(IOleClientSite site);
    }

    [ComImport, Guid("CBB92747-741F-44FE-AB5B-F1A48F3B2A59"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWMPRemoteMediaServices
    {
        [PreserveSig] int GetServiceType([MarshalAs(UnmanagedType.BStr)] out string type);
        [PreserveSig] int GetApplicationName([MarshalAs(UnmanagedType.BStr)] out string name);
        [PreserveSig] int GetScriptableObject([MarshalAs(UnmanagedType.BStr)] out string name, [MarshalAs(UnmanagedType.IDispatch)] out object dispatch);
        [PreserveSig] int GetCustomUIMode([MarshalAs(UnmanagedType.BStr)] out string file);
    }
}
