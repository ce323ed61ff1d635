/*
 * Decides whether a package listed in the local subscription file applies to this machine.
 * SubscriptionManager loads and caches the subscription XML from the program data folder and finds
 * packages by name. SubscribedPackageManager checks a package's applicability filter against
 * machine and tag data gathered once when the class is first used. Failures in either class are
 * logged and return null or false instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.CoreTypes.Services;
using Evritra.Modern.Utilities.Services;
using Evritra.Vantage.SetupUtility.Model;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.InstallerHelper.Services
{
    public class SubscribedPackageManager
    {
        /// <summary>
        /// Computed once, on first use of the class, and reused for every package checked.
        /// </summary>
        private static readonly MachineInformation MachineInfo =
            GetSystemInformation(Device.Smbios, Device.Os);

        private static readonly AppAndTagCollection AppsAndTags = GetAppsAndTags(Device.Tag);

        public static bool IsPackageApplicable(Package package)
        {
            if (package == null)
            {
                return false;
            }

            var isPackageApplicable = false;

            try
            {
                // Only the first matching filter entry counts, and only when its value is
                // non-empty and reads as true; no match, an empty value or false all leave the
                // result false.
                var firstMatch = EligibilityFilter.GetFirstApplicableMatch(package.ApplicabilityFilter,
                    MachineInfo, AppsAndTags);

                if (firstMatch != null && !string.IsNullOrEmpty(firstMatch.Value))
                {
                    if (firstMatch.GetValueAsBool() == true)
                    {
                        isPackageApplicable = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception while IsPackageApplicable: " + package.PackageInformation.Name +
                             ". ErrMsg: " + e.Message);
            }

            return isPackageApplicable;
        }

        private static AppAndTagCollection GetAppsAndTags(IDeviceTagAgent tagAgent)
        {
            return new AppAndTagCollection()
            {
                Tags = tagAgent.AllTags.Select(tag => new Tag(tag.Key, tag.Value)).ToArray()
            };
        }

        /// <summary>
        /// Brand and enclosure are converted by enum name from the device types to the model types;
        /// a name with no counterpart leaves TryParse's out value at the enum's default.
        /// Manufacturer is stored in upper case.
        /// </summary>
        private static MachineInformation GetSystemInformation(ISmbInfo smb, IWindowsInfo winInfo)
        {
            Enum.TryParse(smb.Brand.ToString(), out BrandType brandType);
            Enum.TryParse(smb.EvritraEnclosureType.ToString(), out EnclosureType enclosureType);

            return new MachineInformation
            {
                Manufacturer = smb.Manufacturer.ToUpperInvariant(),
                Brand = brandType,

                CountryCode = winInfo.CurrentGeo,

                SubBrand = smb.SubBrand,
                Family = smb.Family,
                MTM = smb.Mtm,
                MT = smb.Mt,
                Enclosure = enclosureType,
                SerialNumber = smb.EvritraSerialNumber,
                SKU = smb.Sku,

                BiosDate = smb.BiosDate,
                BiosVersion = smb.BiosVersion,
                ECVersion = smb.EcVersion,

                Locale = winInfo.CurrentLocale,
                OperatingSystemVerion = winInfo.OsFullVersion,
                OperatingSystemBitness = winInfo.OsBitness,
            };
        }
    }

    public class SubscriptionManager
    {
        private const string ImControllerFolder = @"%PROGRAMDATA%\CALTETIX\ImController";
        private const string SubscriptionFileName = "ImControllerSubscription.xml";
        /// <summary>
        /// Created eagerly; the private constructor makes GetInstance the only way to reach it.
        /// </summary>
        private static readonly SubscriptionManager Instance = new SubscriptionManager();

        private PackageSubscription _cachedPackageSubscription;

        private SubscriptionManager()
        {
        }

        public static SubscriptionManager GetInstance()
        {
            return Instance;
        }

        public Package GetPackage(string packageName)
        {
            var packageSubscription = GetSubscription();
            if (packageSubscription == null)
            {
                return null;
            }

            // The name match ignores case, and the first entry wins when names repeat; returns
            // null when there is no match.
            return packageSubscription.PackageList.FirstOrDefault(x =>
                x.PackageInformation.Name.Equals(packageName, StringComparison.InvariantCultureIgnoreCase));
        }

        private PackageSubscription GetSubscription()
        {
            // Only a successful parse is cached, so a missing or unreadable file is read again on
            // each call, and the result stays null until that read succeeds.
            if (_cachedPackageSubscription == null)
            {
                var subscriptionContent = string.Empty;
                var filePath = Path.Combine(Environment.ExpandEnvironmentVariables(ImControllerFolder),
                    SubscriptionFileName);
                try
                {
                    subscriptionContent = File.ReadAllText(filePath);
                    _cachedPackageSubscription = Serializer.Deserialize<PackageSubscription>(subscriptionContent);
                }
                catch (Exception e)
                {
                    Logger.Info("Exception while GetSubscription. ErrMsg: " + e.Message);
                }
            }

            return _cachedPackageSubscription;
        }
    }
}
