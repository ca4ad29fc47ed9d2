using DataSyncUtils;
using EcoSystemConfiguration;
using SetUp.Utils;
using SetUp.Windows;
using Xunit;

namespace SetUp.Tests
{
    public class VisibilityTests
    {
        /// <summary>A host where every set-up gate is open, then the one named closed.</summary>
        internal static void SetHost(string closedGate = null)
        {
            // The country gate closes by switching the company country from US to UK.
            ManagedCommon.Utils.ProxyToQb.CompanyCountry = closedGate == "country" ? "UK" : "US";
            ProxyToQB.IniShowsIPPWindow = closedGate != "ini";
            ProxyToQB.SupportedSku = closedGate != "sku";
            ProxyToQB.SingleLicense = closedGate != "seats";
            ProxyToQB.AdminUser = closedGate != "admin";
            // The sample-file flag is the only one where true closes the gate.
            ProxyToQB.SampleCompanyFile = closedGate == "sample";
            QBEcoSystemConfiguration.Instance().EcoSystemEnableInESI = closedGate != "config";
            QBEcoSystemConfiguration.Instance().EcoSystemEnableInUpgrade = closedGate != "upgrade";
        }

        [Fact]
        public void SetUpMayShowWhenEveryGateIsOpen()
        {
            SetHost();
            IIPPVisibilityManagerInterface manager = IPPVisibilityMgrFactory.Instance(false);
            Assert.True(manager.DoSystemCheck());
            Assert.True(manager.IsReadyToShowIPP());
            Assert.True(IPPVisibilityManager.IsIAMMandatory());
        }

        [Theory]
        [InlineData("country", "country")]
        [InlineData("ini", "INI")]
        [InlineData("sku", "SKU")]
        [InlineData("seats", "multi licence")]
        [InlineData("config", "configuration")]
        [InlineData("sample", "sample company")]
        public void EachClosedGateKeepsTheSetUpHiddenAndWarns(string gate, string message)
        {
            SetHost(gate);
            IIPPVisibilityManagerInterface manager = IPPVisibilityMgrFactory.Instance(false);
            // The check's return value is not asserted here; the warning text is what names the
            // closed gate.
            manager.DoSystemCheck();
            Assert.False(manager.IsReadyToShowIPP());
            Assert.Contains(message, ESIUtility.LastWarning);
        }

        [Fact]
        public void UpgradeSwitchAndAdminUserAreGatesToo()
        {
            SetHost("upgrade");
            // With the upgrade switch off, the manager built for upgrade still passes its system
            // check but is not ready to show.
            IIPPVisibilityManagerInterface upgrade = IPPVisibilityMgrFactory.Instance(true);
            Assert.True(upgrade.DoSystemCheck());
            Assert.False(upgrade.IsReadyToShowIPP());
            SetHost("admin");
            // For a non-admin user the first mandatory check turns false while the second stays
            // true.
            Assert.False(IPPVisibilityManager.IsIAMMandatory());
            Assert.True(IPPVisibilityManager.IsIAMMandatory2());
        }
    }
}
