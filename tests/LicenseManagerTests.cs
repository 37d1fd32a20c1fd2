/*
 * Checks the cached licence key's save, load and clear round trip, every wording
 * FormatRemainingExpiry can produce, and the hardware id's shape and stability. Each test gets its
 * own LocalApplicationData from IsolatedFolders.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SybeRel.Core.Tests
{
    public class LicenseManagerTests : IsolatedFolders
    {
        [Fact]
        public void SavedKeyLoadsBack_ClearingEmptiesIt_AndAnUnreadableFileLoadsEmpty()
        {
            // Surrounding spaces are trimmed before the key is stored.
            LicenseManager.SaveCachedKey("  ABCD-1234 ");
            Assert.Equal("ABCD-1234", LicenseManager.LoadCachedKey());

            LicenseManager.ClearCachedKey();
            Assert.Equal("", LicenseManager.SavedKey);
            Assert.Equal("", LicenseManager.LoadCachedKey());

            // A license.dat that isn't in the form SaveCachedKey writes must load as empty instead
            // of throwing.
            File.WriteAllText(Path.Combine(LocalAppData, "SybeRel", "license.dat"), "not protected data");
            Assert.Equal("", LicenseManager.LoadCachedKey());
        }

        [Fact]
        public void FormatRemainingExpiry_CoversEveryBranch()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // 30 s of slack keeps each case inside its bracket while the clock moves on.
            Assert.Equal("مدى الحياة ∞", LicenseManager.FormatRemainingExpiry(now + 3600, true));
            Assert.Equal("مدى الحياة ∞", LicenseManager.FormatRemainingExpiry(0, false));
            Assert.Equal("منتهي الصلاحية ⚠️", LicenseManager.FormatRemainingExpiry(now - 10, false));
            // 90000 s is 86400 for one day plus 3600 for one hour.
            Assert.Equal("يتبقى 1 يوم و 1 ساعة", LicenseManager.FormatRemainingExpiry(now + 90000 + 30, false));
            // Exactly two days leaves no hours, so only days are shown.
            Assert.Equal("يتبقى 2 يوم", LicenseManager.FormatRemainingExpiry(now + 2 * 86400 + 30, false));
            Assert.Equal("يتبقى 3 ساعة و 20 دقيقة", LicenseManager.FormatRemainingExpiry(now + 3 * 3600 + 20 * 60 + 30, false));
            Assert.Equal("يتبقى 50 دقيقة فقط ⚠️", LicenseManager.FormatRemainingExpiry(now + 3000 + 30, false));
            // Only about 30 s remain, yet the text still reads one minute.
            Assert.Equal("يتبقى 1 دقيقة فقط ⚠️", LicenseManager.FormatRemainingExpiry(now + 30, false));
        }

        [Fact]
        public void HardwareIdIs32UpperCaseHexCharacters_AndStable()
        {
            string id = SecurityManager.GetHardwareId();
            Assert.Matches(new Regex("^[0-9A-F]{32}$"), id);
            // A second call must return the same id.
            Assert.Equal(id, SecurityManager.GetHardwareId());
        }
    }
}
