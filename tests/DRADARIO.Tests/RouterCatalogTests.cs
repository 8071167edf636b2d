/*
 * Checks the router catalog's key format and how one DeviceListItemViewModel row picks its
 * section, clickability and status text. The connected flag and the coming-soon flag together
 * decide the row's section, and changing IsConnected must notify the derived properties so a bound
 * list can move the row.
 */
using DRADARIO.Plugin;
using DRADARIO.Plugin.ViewModels;
using Xunit;

namespace DRADARIO.Tests
{
    public class RouterCatalogTests
    {
        /// <summary>
        /// Every row uses the same vendor and product, and only comingSoon varies. IsConnected
        /// starts false unless a test sets it.
        /// </summary>
        private static DeviceListItemViewModel Row(bool comingSoon = false) =>
            new DeviceListItemViewModel("Wheel", null, 0x1FC9, 0x8349, "V133", "DRADARIO.Plugin.V133", comingSoon: comingSoon);

        [Fact]
        public void CatalogKeyIsUppercaseFourHexDigits()
        {
            // Each ID is padded to four uppercase hex digits, so 0xAB becomes "00AB" and 0xC
            // becomes "000C", joined by a colon.
            Assert.Equal("1FC9:8349", RouterCatalogState.MakeKey(0x1FC9, 0x8349));
            Assert.Equal("00AB:000C", RouterCatalogState.MakeKey(0xAB, 0xC));
        }

        [Fact]
        public void ConnectedReleasedRowIsInConnectedSectionAndClickable()
        {
            var row = Row();
            row.IsConnected = true;
            // A released row that is connected goes to Connected and can be clicked.
            Assert.Equal(DeviceCatalogSection.Connected, row.Section);
            Assert.True(row.IsClickable);
            Assert.Equal("Connected", row.StatusText);
        }

        [Fact]
        public void DisconnectedReleasedRowIsRecentAndNotClickable()
        {
            // The same row left disconnected falls back to Recent, not Catalog, and cannot be
            // clicked.
            var row = Row();
            Assert.Equal(DeviceCatalogSection.Recent, row.Section);
            Assert.True(row.IsRecent);
            Assert.False(row.IsClickable);
        }

        [Fact]
        public void ComingSoonRowStaysInCatalogEvenWhenConnected()
        {
            // Coming soon outranks connected: the row stays in Catalog, cannot be clicked and is
            // not recent.
            var row = Row(comingSoon: true);
            row.IsConnected = true;
            Assert.Equal(DeviceCatalogSection.Catalog, row.Section);
            Assert.False(row.IsClickable);
            Assert.False(row.IsRecent);
            Assert.Equal("Coming soon", row.StatusText);
        }

        [Fact]
        public void ConnectingRaisesSectionChange()
        {
            var row = Row();
            var raised = new System.Collections.Generic.List<string>();
            // The names are collected so the test can confirm that changing IsConnected also
            // notifies the derived Section and IsClickable, not only IsConnected itself.
            row.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            row.IsConnected = true;
            Assert.Contains(nameof(DeviceListItemViewModel.Section), raised);
            Assert.Contains(nameof(DeviceListItemViewModel.IsClickable), raised);
        }
    }
}
