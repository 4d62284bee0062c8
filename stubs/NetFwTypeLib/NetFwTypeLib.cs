// Stands in for NetFwTypeLib, the Windows Firewall COM library (hnetcfg.dll, FirewallAPI.dll), as
// plain managed types: the interfaces and enums the firewall manager reads. Windows creates the
// objects from the ProgIDs HNetCfg.FwMgr, HNetCfg.FwPolicy2 and HNetCfg.FWRule; nothing here does.
using System.Collections;
using System.Collections.Generic;

namespace NetFwTypeLib
{
    public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK = 0, NET_FW_ACTION_ALLOW = 1, NET_FW_ACTION_MAX = 2 }

    public enum NET_FW_RULE_DIRECTION_ { NET_FW_RULE_DIR_IN = 1, NET_FW_RULE_DIR_OUT = 2, NET_FW_RULE_DIR_MAX = 3 }

    public enum NET_FW_PROFILE_TYPE_ { NET_FW_PROFILE_DOMAIN = 0, NET_FW_PROFILE_STANDARD = 1, NET_FW_PROFILE_CURRENT = 2, NET_FW_PROFILE_TYPE_MAX = 3 }

    public enum NET_FW_PROFILE_TYPE2_ { NET_FW_PROFILE2_DOMAIN = 1, NET_FW_PROFILE2_PRIVATE = 2, NET_FW_PROFILE2_PUBLIC = 4, NET_FW_PROFILE2_ALL = 0x7fffffff }

    public enum NET_FW_IP_VERSION_ { NET_FW_IP_VERSION_V4 = 0, NET_FW_IP_VERSION_V6 = 1, NET_FW_IP_VERSION_ANY = 2, NET_FW_IP_VERSION_MAX = 3 }

    public enum NET_FW_SCOPE_ { NET_FW_SCOPE_ALL = 0, NET_FW_SCOPE_LOCAL_SUBNET = 1, NET_FW_SCOPE_CUSTOM = 2, NET_FW_SCOPE_MAX = 3 }

    public enum NET_FW_SERVICE_TYPE_ { NET_FW_SERVICE_FILE_AND_PRINT = 0, NET_FW_SERVICE_UPNP = 1, NET_FW_SERVICE_REMOTE_DESKTOP = 2, NET_FW_SERVICE_NONE = 3, NET_FW_SERVICE_TYPE_MAX = 4 }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
        NET_FW_PROFILE_TYPE_ CurrentProfileType { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
        INetFwProfile GetProfileByType(NET_FW_PROFILE_TYPE_ profileType);
    }

    public interface INetFwProfile
    {
        NET_FW_PROFILE_TYPE_ Type { get; }
        bool FirewallEnabled { get; set; }
        INetFwAuthorizedApplications AuthorizedApplications { get; }
    }

    /// <summary>
    /// This stub can only enumerate; the COM collection also has Count, Item, Add and Remove.
    /// </summary>
    public interface INetFwAuthorizedApplications : IEnumerable { }

    public interface INetFwAuthorizedApplication
    {
        string Name { get; set; }
        string ProcessImageFileName { get; set; }
        NET_FW_IP_VERSION_ IpVersion { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        string RemoteAddresses { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwService
    {
        string Name { get; }
        NET_FW_SERVICE_TYPE_ Type { get; }
        bool Customized { get; }
        NET_FW_IP_VERSION_ IpVersion { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwPolicy2
    {
        /// <summary>
        /// An indexed property in COM: read as FirewallEnabled[profileType].
        /// </summary>
        IReadOnlyDictionary<NET_FW_PROFILE_TYPE2_, bool> FirewallEnabled { get; }
        INetFwRules Rules { get; }
    }

    /// <summary>
    /// This stub can only enumerate; the COM collection also has Count, Item, Add and Remove.
    /// </summary>
    public interface INetFwRules : IEnumerable { }

    public interface INetFwRule
    {
        string Name { get; set; }
        string Description { get; set; }
        string ApplicationName { get; set; }
        string serviceName { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        string RemotePorts { get; set; }
        string LocalAddresses { get; set; }
        string RemoteAddresses { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        string InterfaceTypes { get; set; }
        bool Enabled { get; set; }
        int Profiles { get; set; }
        NET_FW_ACTION_ Action { get; set; }
    }
}
