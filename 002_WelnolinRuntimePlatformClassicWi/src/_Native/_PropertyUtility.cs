/*
 * Maps Windows property keys to values of the _Property enum, either by GUID alone or by the exact
 * pair of GUID and property number. The GUID fields are shared building blocks: each one appears
 * as a key in ms_KnownGuids, as the ID half of the keys in ms_KnownProperties, or in both.
 * TryGetGuid answers the coarser question of which group a key's GUID belongs to. TryGetProperty
 * needs both halves to match, so a key can succeed in the first and fail in the second. Both
 * tables are built once in static initializers and are only read afterwards, and
 * ms_KnownProperties depends on PropertyKeyComparer for its lookups.
 */
using System;
using System.Collections.Generic;
using CSCore.Win32;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Native
{
    internal static class _PropertyUtility
    {
        /// <summary>
        /// Several GUIDs can share one group: Audio1, Audio2 and Audio3 all map to _Property.Audio
        /// in ms_KnownGuids. Audio1 carries most of the audio entries in ms_KnownProperties, with
        /// property numbers 2 and 4 through 10.
        /// </summary>
        private static readonly Guid ms_PKEY_Audio1 = new Guid(0x64440490, 0x4c8b, 0x11d1, 0x8b, 0x70, 0x08, 0x00, 0x36, 0xb1, 0x1a, 0x03);

        /// <summary>
        /// Audio2 and Audio3 are each paired with property number 100, so only the GUID tells
        /// Audio_IsVariableBitRate apart from Audio_PeakValue. This is why the comparer has to
        /// compare both halves of a key.
        /// </summary>
        private static readonly Guid ms_PKEY_Audio2 = new Guid(0xe6822fee, 0x8c17, 0x4d62, 0x82, 0x3c, 0x8e, 0x9c, 0xfc, 0xbd, 0x1d, 0x5c);

        private static readonly Guid ms_PKEY_Audio3 = new Guid(0x2579e5d0, 0x1116, 0x4084, 0xbd, 0x9a, 0x9b, 0x4f, 0x7c, 0xb4, 0xdf, 0x5e);

        /// <summary>
        /// AudioEndpoint is paired with property numbers 0 through 6, and AudioEngine only with 0.
        /// Zero is a valid property number in these tables.
        /// </summary>
        private static readonly Guid ms_PKEY_AudioEndpoint = new Guid(0x1da5d803, 0xd492, 0x4edd, 0x8c, 0x23, 0xe0, 0xc0, 0xff, 0xee, 0x7f, 0x0e);

        private static readonly Guid ms_PKEY_AudioEngine = new Guid(0xf19f064d, 0x082c, 0x4e27, 0xbc, 0x73, 0x68, 0x82, 0xa1, 0xbb, 0x8e, 0x4c);

        /// <summary>
        /// Device1 through Device8 all map to _Property.Device, except Device5, which has no entry
        /// in ms_KnownGuids. Device1 covers property numbers 2, 3, 4, 6 and 9 through 38.
        /// </summary>
        private static readonly Guid ms_PKEY_Device1 = new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0);

        private static readonly Guid ms_PKEY_Device2 = new Guid(0x4340a6c5, 0x93fa, 0x4706, 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7);

        private static readonly Guid ms_PKEY_Device3 = new Guid(0x80497100, 0x8c73, 0x48b9, 0xaa, 0xd9, 0xce, 0x38, 0x7e, 0x19, 0xc5, 0x6e);

        /// <summary>
        /// Device4 is paired with property numbers 2 through 15, 17 and 18. A key with number 16
        /// gets no exact match, but TryGetGuid still returns _Property.Device for it.
        /// </summary>
        private static readonly Guid ms_PKEY_Device4 = new Guid(0xa8b865dd, 0x2e3d, 0x4094, 0xad, 0x97, 0xe5, 0x93, 0xa7, 0x0c, 0x75, 0xd6);

        /// <summary>
        /// Device5 holds the same GUID value as ms_PKEY_DeviceDisplay, so TryGetGuid on that GUID
        /// returns _Property.DeviceDisplay. Listing both fields in ms_KnownGuids would add a
        /// duplicate key and throw while the class initializes. In ms_KnownProperties they can both
        /// appear because their property numbers differ: 256 for Device5, against 68, 74, 90, 98,
        /// 99 and 101 for DeviceDisplay.
        /// </summary>
        private static readonly Guid ms_PKEY_Device5 = new Guid(0x78c34fc8, 0x104a, 0x4aca, 0x9e, 0xa4, 0x52, 0x4d, 0x52, 0x99, 0x6e, 0x57);

        private static readonly Guid ms_PKEY_Device6 = new Guid(0x80d81ea6, 0x7473, 0x4b0c, 0x82, 0x16, 0xef, 0xc1, 0x1a, 0x2c, 0x4c, 0x8b);

        private static readonly Guid ms_PKEY_Device7 = new Guid(0x83da6326, 0x97a6, 0x4088, 0x94, 0x53, 0xa1, 0x92, 0x3f, 0x57, 0x3b, 0x29);

        private static readonly Guid ms_PKEY_Device8 = new Guid(0xafd97640, 0x86a3, 0x4210, 0xb6, 0x7c, 0x28, 0x9c, 0x41, 0xaa, 0xbe, 0x55);

        /// <summary>
        /// Numa and DrvPkg each form a group of their own. Numa has a single property, number 1,
        /// and DrvPkg covers numbers 2 through 7.
        /// </summary>
        private static readonly Guid ms_PKEY_Numa = new Guid(0x540b947e, 0x8b40, 0x45bc, 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2);

        private static readonly Guid ms_PKEY_DrvPkg = new Guid(0xcf73bb51, 0x3abf, 0x44a2, 0x85, 0xe0, 0x9a, 0x3d, 0xc7, 0xa1, 0x21, 0x32);

        /// <summary>
        /// DeviceClass1 through DeviceClass3 map to _Property.DeviceClass. DeviceClass1 uses
        /// property numbers 19, 20 and 25 through 29, and DeviceClass2 uses 2 through 12.
        /// </summary>
        private static readonly Guid ms_PKEY_DeviceClass1 = new Guid(0x4321918b, 0xf69e, 0x470d, 0xa5, 0xde, 0x4d, 0x88, 0xc7, 0x5a, 0xd2, 0x4b);

        private static readonly Guid ms_PKEY_DeviceClass2 = new Guid(0x259abffc, 0x50a7, 0x47ce, 0xaf, 0x08, 0x68, 0xc9, 0xa7, 0xd7, 0x33, 0x66);

        private static readonly Guid ms_PKEY_DeviceClass3 = new Guid(0x713d1703, 0xa2e2, 0x49f5, 0x92, 0x14, 0x56, 0x47, 0x2e, 0xf3, 0xda, 0x5c);

        /// <summary>
        /// DeviceClass4 appears only in ms_KnownProperties, paired with number 2. So TryGetGuid
        /// returns false for its GUID, while TryGetProperty finds DeviceClass_DHPRebalanceOptOut
        /// for the exact pair.
        /// </summary>
        private static readonly Guid ms_PKEY_DeviceClass4 = new Guid(0xd14d3ef3, 0x66cf, 0x4ba2, 0x9d, 0x38, 0x0d, 0xdb, 0x37, 0xab, 0x47, 0x01);

        /// <summary>
        /// DeviceInterface covers property numbers 2 through 4 and DeviceInterfaceClass only number
        /// 2. Each of the two maps to its own group in ms_KnownGuids.
        /// </summary>
        private static readonly Guid ms_PKEY_DeviceInterface = new Guid(0x026e516e, 0xb814, 0x414b, 0x83, 0xcd, 0x85, 0x6d, 0x6f, 0xef, 0x48, 0x22);

        private static readonly Guid ms_PKEY_DeviceInterfaceClass = new Guid(0x14c83a99, 0x0b3f, 0x44b7, 0xbe, 0x4c, 0xa1, 0x78, 0xd3, 0x99, 0x05, 0x64);

        private static readonly Guid ms_PKEY_DeviceDisplay = new Guid(0x78c34fc8, 0x104a, 0x4aca, 0x9e, 0xa4, 0x52, 0x4d, 0x52, 0x99, 0x6e, 0x57);

        /// <summary>
        /// This group table is keyed by GUID alone and uses Guid's own value equality. Keys must be
        /// distinct: the collection initializer calls Add for each pair, and a repeated GUID would
        /// throw ArgumentException, which surfaces as a TypeInitializationException on first use of
        /// the class.
        /// </summary>
        private static readonly IReadOnlyDictionary<Guid, _Property> ms_KnownGuids = new Dictionary<Guid, _Property>
        {
            { ms_PKEY_Audio1, _Property.Audio },
            { ms_PKEY_Audio2, _Property.Audio },
            { ms_PKEY_Audio3, _Property.Audio },
            { ms_PKEY_AudioEndpoint, _Property.AudioEndpoint },
            { ms_PKEY_AudioEngine, _Property.AudioEngine },
            { ms_PKEY_Device1, _Property.Device },
            { ms_PKEY_Device2, _Property.Device },
            { ms_PKEY_Device3, _Property.Device },
            { ms_PKEY_Device4, _Property.Device },
            { ms_PKEY_Device6, _Property.Device },
            { ms_PKEY_Device7, _Property.Device },
            { ms_PKEY_Device8, _Property.Device },
            { ms_PKEY_Numa, _Property.Numa },
            { ms_PKEY_DrvPkg, _Property.DrvPkg },
            { ms_PKEY_DeviceClass1, _Property.DeviceClass },
            { ms_PKEY_DeviceClass2, _Property.DeviceClass },
            { ms_PKEY_DeviceClass3, _Property.DeviceClass },
            { ms_PKEY_DeviceInterface, _Property.DeviceInterface },
            { ms_PKEY_DeviceInterfaceClass, _Property.DeviceInterfaceClass },
            { ms_PKEY_DeviceDisplay, _Property.DeviceDisplay }
        };

        /// <summary>
        /// This exact table is keyed by GUID and property number together. One GUID may appear with
        /// many numbers and one number with many GUIDs, but each pair may occur only once, or Add
        /// throws during initialization. PropertyKeyComparer makes equality and hashing depend only
        /// on ID and PropertyID, the two members that every key here is built from.
        /// </summary>
        private static readonly IReadOnlyDictionary<PropertyKey, _Property> ms_KnownProperties = new Dictionary<PropertyKey, _Property>(new PropertyKeyComparer())
        {
            { new PropertyKey(ms_PKEY_Audio1, 7), _Property.Audio_ChannelCount },
            { new PropertyKey(ms_PKEY_Audio1, 10), _Property.Audio_Compression },
            { new PropertyKey(ms_PKEY_Audio1, 4), _Property.Audio_EncodingBitrate },
            { new PropertyKey(ms_PKEY_Audio1, 2), _Property.Audio_Format },
            { new PropertyKey(ms_PKEY_Audio2, 100), _Property.Audio_IsVariableBitRate },
            { new PropertyKey(ms_PKEY_Audio3, 100), _Property.Audio_PeakValue },
            { new PropertyKey(ms_PKEY_Audio1, 5), _Property.Audio_SampleRate },
            { new PropertyKey(ms_PKEY_Audio1, 6), _Property.Audio_SampleSize },
            { new PropertyKey(ms_PKEY_Audio1, 9), _Property.Audio_StreamName },
            { new PropertyKey(ms_PKEY_Audio1, 8), _Property.Audio_StreamNumber },
            { new PropertyKey(ms_PKEY_AudioEndpoint, 0), _Property.AudioEndpoint_FormFactor },
            { new PropertyKey(ms_PKEY_AudioEndpoint, 1), _Property.AudioEndpoint_ControlPanelPageProvider },
            { new PropertyKey(ms_PKEY_AudioEndpoint, 2), _Property.AudioEndpoint_Association },
            { new PropertyKey(ms_PKEY_AudioEndpoint, 3), _Property.AudioEndpoint_PhysicalSpeakers },
            { new PropertyKey(ms_PKEY_AudioEndpoint, 4), _Property.AudioEndpoint_GUID },
            { new PropertyKey(ms_PKEY_AudioEndpoint, 5), _Property.AudioEndpoint_Disable_SysFx },
            { new PropertyKey(ms_PKEY_AudioEndpoint, 6), _Property.AudioEndpoint_FullRangeSpeakers },
            { new PropertyKey(ms_PKEY_AudioEngine, 0), _Property.AudioEngine_DeviceFormat },
            { new PropertyKey(ms_PKEY_Device1, 2), _Property.Device_DeviceDesc },
            { new PropertyKey(ms_PKEY_Device1, 3), _Property.Device_HardwareIds },
            { new PropertyKey(ms_PKEY_Device1, 4), _Property.Device_CompatibleIds },
            { new PropertyKey(ms_PKEY_Device1, 6), _Property.Device_Service },
            { new PropertyKey(ms_PKEY_Device1, 9), _Property.Device_Class },
            { new PropertyKey(ms_PKEY_Device1, 10), _Property.Device_ClassGuid },
            { new PropertyKey(ms_PKEY_Device1, 11), _Property.Device_Driver },
            { new PropertyKey(ms_PKEY_Device1, 12), _Property.Device_ConfigFlags },
            { new PropertyKey(ms_PKEY_Device1, 13), _Property.Device_Manufacturer },
            { new PropertyKey(ms_PKEY_Device1, 14), _Property.Device_FriendlyName },
            { new PropertyKey(ms_PKEY_Device1, 15), _Property.Device_LocationInfo },
            { new PropertyKey(ms_PKEY_Device1, 16), _Property.Device_PDOName },
            { new PropertyKey(ms_PKEY_Device1, 17), _Property.Device_Capabilities },
            { new PropertyKey(ms_PKEY_Device1, 18), _Property.Device_UINumber },
            { new PropertyKey(ms_PKEY_Device1, 19), _Property.Device_UpperFilters },
            { new PropertyKey(ms_PKEY_Device1, 20), _Property.Device_LowerFilters },
            { new PropertyKey(ms_PKEY_Device1, 21), _Property.Device_BusTypeGuid },
            { new PropertyKey(ms_PKEY_Device1, 22), _Property.Device_LegacyBusType },
            { new PropertyKey(ms_PKEY_Device1, 23), _Property.Device_BusNumber },
            { new PropertyKey(ms_PKEY_Device1, 24), _Property.Device_EnumeratorName },
            { new PropertyKey(ms_PKEY_Device1, 25), _Property.Device_Security },
            { new PropertyKey(ms_PKEY_Device1, 26), _Property.Device_SecuritySDS },
            { new PropertyKey(ms_PKEY_Device1, 27), _Property.Device_DevType },
            { new PropertyKey(ms_PKEY_Device1, 28), _Property.Device_Exclusive },
            { new PropertyKey(ms_PKEY_Device1, 29), _Property.Device_Characteristics },
            { new PropertyKey(ms_PKEY_Device1, 30), _Property.Device_Address },
            { new PropertyKey(ms_PKEY_Device1, 31), _Property.Device_UINumberDescFormat },
            { new PropertyKey(ms_PKEY_Device1, 32), _Property.Device_PowerData },
            { new PropertyKey(ms_PKEY_Device1, 33), _Property.Device_RemovalPolicy },
            { new PropertyKey(ms_PKEY_Device1, 34), _Property.Device_RemovalPolicyDefault },
            { new PropertyKey(ms_PKEY_Device1, 35), _Property.Device_RemovalPolicyOverride },
            { new PropertyKey(ms_PKEY_Device1, 36), _Property.Device_InstallState },
            { new PropertyKey(ms_PKEY_Device1, 37), _Property.Device_LocationPaths },
            { new PropertyKey(ms_PKEY_Device1, 38), _Property.Device_BaseContainerId },
            { new PropertyKey(ms_PKEY_Device2, 2), _Property.Device_DevNodeStatus },
            { new PropertyKey(ms_PKEY_Device2, 3), _Property.Device_ProblemCode },
            { new PropertyKey(ms_PKEY_Device2, 4), _Property.Device_EjectionRelations },
            { new PropertyKey(ms_PKEY_Device2, 5), _Property.Device_RemovalRelations },
            { new PropertyKey(ms_PKEY_Device2, 6), _Property.Device_PowerRelations },
            { new PropertyKey(ms_PKEY_Device2, 7), _Property.Device_BusRelations },
            { new PropertyKey(ms_PKEY_Device2, 8), _Property.Device_Parent },
            { new PropertyKey(ms_PKEY_Device2, 9), _Property.Device_Children },
            { new PropertyKey(ms_PKEY_Device2, 10), _Property.Device_Siblings },
            { new PropertyKey(ms_PKEY_Device2, 11), _Property.Device_TransportRelations },
            { new PropertyKey(ms_PKEY_Device3, 2), _Property.Device_Reported },
            { new PropertyKey(ms_PKEY_Device3, 3), _Property.Device_Legacy },
            { new PropertyKey(ms_PKEY_Device5, 256), _Property.Device_InstanceId },
            { new PropertyKey(ms_PKEY_Device6, 2), _Property.Device_ModelId },
            { new PropertyKey(ms_PKEY_Device6, 3), _Property.Device_FriendlyNameAttributes },
            { new PropertyKey(ms_PKEY_Device6, 4), _Property.Device_ManufacturerAttributes },
            { new PropertyKey(ms_PKEY_Device6, 5), _Property.Device_PresenceNotForDevice },
            { new PropertyKey(ms_PKEY_Numa, 1), _Property.Numa_Proximity_Domain },
            { new PropertyKey(ms_PKEY_Device4, 2), _Property.Device_DriverDate },
            { new PropertyKey(ms_PKEY_Device4, 3), _Property.Device_DriverVersion },
            { new PropertyKey(ms_PKEY_Device4, 4), _Property.Device_DriverDesc },
            { new PropertyKey(ms_PKEY_Device4, 5), _Property.Device_DriverInfPath },
            { new PropertyKey(ms_PKEY_Device4, 6), _Property.Device_DriverInfSection },
            { new PropertyKey(ms_PKEY_Device4, 7), _Property.Device_DriverInfSectionExt },
            { new PropertyKey(ms_PKEY_Device4, 8), _Property.Device_MatchingDeviceId },
            { new PropertyKey(ms_PKEY_Device4, 9), _Property.Device_DriverProvider },
            { new PropertyKey(ms_PKEY_Device4, 10), _Property.Device_DriverPropPageProvider },
            { new PropertyKey(ms_PKEY_Device4, 11), _Property.Device_DriverCoInstallers },
            { new PropertyKey(ms_PKEY_Device4, 12), _Property.Device_ResourcePickerTags },
            { new PropertyKey(ms_PKEY_Device4, 13), _Property.Device_ResourcePickerExceptions },
            { new PropertyKey(ms_PKEY_Device4, 14), _Property.Device_DriverRank },
            { new PropertyKey(ms_PKEY_Device4, 15), _Property.Device_DriverLogoLevel },
            { new PropertyKey(ms_PKEY_Device4, 17), _Property.Device_NoConnectSound },
            { new PropertyKey(ms_PKEY_Device4, 18), _Property.Device_GenericDriverInstalled },
            { new PropertyKey(ms_PKEY_Device7, 6), _Property.Device_SessionId },
            { new PropertyKey(ms_PKEY_Device7, 100), _Property.Device_InstallDate },
            { new PropertyKey(ms_PKEY_Device7, 101), _Property.Device_FirstInstallDate },
            { new PropertyKey(ms_PKEY_Device8, 2), _Property.Device_SafeRemovalRequired },
            { new PropertyKey(ms_PKEY_Device8, 3), _Property.Device_SafeRemovalRequiredOverride },
            { new PropertyKey(ms_PKEY_DrvPkg, 2), _Property.DrvPkg_Model },
            { new PropertyKey(ms_PKEY_DrvPkg, 3), _Property.DrvPkg_VendorWebSite },
            { new PropertyKey(ms_PKEY_DrvPkg, 4), _Property.DrvPkg_DetailedDescription },
            { new PropertyKey(ms_PKEY_DrvPkg, 5), _Property.DrvPkg_DocumentationLink },
            { new PropertyKey(ms_PKEY_DrvPkg, 6), _Property.DrvPkg_Icon },
            { new PropertyKey(ms_PKEY_DrvPkg, 7), _Property.DrvPkg_BrandingIcon },
            { new PropertyKey(ms_PKEY_DeviceClass1, 19), _Property.DeviceClass_UpperFilters },
            { new PropertyKey(ms_PKEY_DeviceClass1, 20), _Property.DeviceClass_LowerFilters },
            { new PropertyKey(ms_PKEY_DeviceClass1, 25), _Property.DeviceClass_Security },
            { new PropertyKey(ms_PKEY_DeviceClass1, 26), _Property.DeviceClass_SecuritySDS },
            { new PropertyKey(ms_PKEY_DeviceClass1, 27), _Property.DeviceClass_DevType },
            { new PropertyKey(ms_PKEY_DeviceClass1, 28), _Property.DeviceClass_Exclusive },
            { new PropertyKey(ms_PKEY_DeviceClass1, 29), _Property.DeviceClass_Characteristics },
            { new PropertyKey(ms_PKEY_DeviceClass2, 2), _Property.DeviceClass_Name },
            { new PropertyKey(ms_PKEY_DeviceClass2, 3), _Property.DeviceClass_ClassName },
            { new PropertyKey(ms_PKEY_DeviceClass2, 4), _Property.DeviceClass_Icon },
            { new PropertyKey(ms_PKEY_DeviceClass2, 5), _Property.DeviceClass_ClassInstaller },
            { new PropertyKey(ms_PKEY_DeviceClass2, 6), _Property.DeviceClass_PropPageProvider },
            { new PropertyKey(ms_PKEY_DeviceClass2, 7), _Property.DeviceClass_NoInstallClass },
            { new PropertyKey(ms_PKEY_DeviceClass2, 8), _Property.DeviceClass_NoDisplayClass },
            { new PropertyKey(ms_PKEY_DeviceClass2, 9), _Property.DeviceClass_SilentInstall },
            { new PropertyKey(ms_PKEY_DeviceClass2, 10), _Property.DeviceClass_NoUseClass },
            { new PropertyKey(ms_PKEY_DeviceClass2, 11), _Property.DeviceClass_DefaultService },
            { new PropertyKey(ms_PKEY_DeviceClass2, 12), _Property.DeviceClass_IconPath },
            { new PropertyKey(ms_PKEY_DeviceClass3, 2), _Property.DeviceClass_ClassCoInstallers },
            { new PropertyKey(ms_PKEY_DeviceClass4, 2), _Property.DeviceClass_DHPRebalanceOptOut },
            { new PropertyKey(ms_PKEY_DeviceInterface, 2), _Property.DeviceInterface_FriendlyName },
            { new PropertyKey(ms_PKEY_DeviceInterface, 3), _Property.DeviceInterface_Enabled },
            { new PropertyKey(ms_PKEY_DeviceInterface, 4), _Property.DeviceInterface_ClassGuid },
            { new PropertyKey(ms_PKEY_DeviceInterfaceClass, 2), _Property.DeviceInterfaceClass_DefaultInterface },
            { new PropertyKey(ms_PKEY_DeviceDisplay, 68), _Property.DeviceDisplay_IsShowInDisconnectedState },
            { new PropertyKey(ms_PKEY_DeviceDisplay, 74), _Property.DeviceDisplay_IsNotInterestingForDisplay },
            { new PropertyKey(ms_PKEY_DeviceDisplay, 90), _Property.DeviceDisplay_Category },
            { new PropertyKey(ms_PKEY_DeviceDisplay, 98), _Property.DeviceDisplay_UnpairUninstall },
            { new PropertyKey(ms_PKEY_DeviceDisplay, 99), _Property.DeviceDisplay_RequiresUninstallElevation },
            { new PropertyKey(ms_PKEY_DeviceDisplay, 101), _Property.DeviceDisplay_AlwaysShowDeviceAsConnected }
        };

        /// <summary>
        /// Matches on key.ID alone and ignores PropertyID. For example, a key of Audio1 with
        /// property number 3 has no exact entry, yet this returns true with _Property.Audio. On a
        /// miss it returns false and leaves property at the enum's default value.
        /// </summary>
        public static bool TryGetGuid(PropertyKey key, out _Property property)
        {
            return ms_KnownGuids.TryGetValue(key.ID, out property);
        }

        /// <summary>
        /// Both the GUID and the property number must match through PropertyKeyComparer. Audio1
        /// with number 7 yields Audio_ChannelCount, while Audio1 with 3 returns false and leaves
        /// property at its default value.
        /// </summary>
        public static bool TryGetProperty(PropertyKey key, out _Property property)
        {
            return ms_KnownProperties.TryGetValue(key, out property);
        }

        /// <summary>
        /// Supplies the equality and hashing that the exact lookup table uses, defined over the two
        /// members that identify a property key: the GUID and the property number.
        /// </summary>
        private sealed class PropertyKeyComparer : IEqualityComparer<PropertyKey>
        {
            public bool Equals(PropertyKey x, PropertyKey y)
            {
                // Both halves must agree: Audio2 with 100 and Audio3 with 100 share a property
                // number but differ in GUID, so they are different keys.
                return x.PropertyID == y.PropertyID && x.ID.Equals(y.ID);
            }

            public int GetHashCode(PropertyKey obj)
            {
                // XORs the two hashes, so keys that are equal under Equals always hash alike.
                // Int32 hashes to its own value, so for property number 100 the result is the GUID
                // hash XOR 100. Colliding hashes only cost extra Equals calls.
                return obj.ID.GetHashCode() ^ obj.PropertyID.GetHashCode();
            }
        }
    }
}
