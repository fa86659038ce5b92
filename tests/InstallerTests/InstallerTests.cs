/*
 * Three xUnit facts check shared installer code: path validation through InstallTools, string
 * fallback through Locale, and that the bundled resources of two UI assemblies load. Each passes
 * or fails on fixed expected values, so changed resources or path rules show up here.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using InstallerCommon;
using Xunit;

namespace InstallerTests
{
    public class InstallerTests
    {
        [Fact]
        public void ValidateInstallTargetPathKeepsOnlyAbsoluteFoldersBelowARoot()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Selsarex Utilities");
            // GetFullPath resolves the "..", so the result equals the plain folder path.
            Assert.Equal(folder, InstallTools.ValidateInstallTargetPath(Path.Combine(folder, "..", "Selsarex Utilities")));

            Assert.Equal("", InstallTools.ValidateInstallTargetPath(null));
            Assert.Equal("", InstallTools.ValidateInstallTargetPath(""));
            Assert.Equal("", InstallTools.ValidateInstallTargetPath("   "));
            // A bare name isn't rooted and is refused.
            Assert.Equal("", InstallTools.ValidateInstallTargetPath("Selsarex Utilities"));
            // A root alone trims to itself and is refused.
            Assert.Equal("", InstallTools.ValidateInstallTargetPath(Path.GetPathRoot(folder)));
        }

        [Fact]
        public void LocaleWithoutStringsOfItsOwnFallsBackToTheNeutralStrings()
        {
            var locale = new Locale("de-de");

            Assert.Equal("Selsarex Utilities Setup", locale.GetString("NUPTitle"));
            string conflict = locale.GetString("ConflictTitle_TextBlock1");
            // GetString returns placeholders unreplaced.
            Assert.Contains("{ConflictingProduct}", conflict);
            Assert.Contains("{ProductName}", conflict);
            // Unknown keys give null, not an empty string.
            Assert.Null(locale.GetString("NoSuchString"));
        }

        [Fact]
        public void EveryNamedResourceAndTheSettingsLoad()
        {
            var properties = typeof(InstallerNUPUI.Properties.Resources)
                .GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(Bitmap) || p.PropertyType == typeof(string))
                .ToList();

            // Adding or removing a bitmap or string resource changes this count and fails the
            // test.
            Assert.Equal(40, properties.Count);
            foreach (var property in properties)
            {
                // Static properties take a null target.
                object value = property.GetValue(null);
                if (property.PropertyType == typeof(Bitmap))
                    Assert.IsType<Bitmap>(value);
                else
                    Assert.False(string.IsNullOrEmpty((string)value), property.Name);
            }

            Assert.NotNull(InstallerSMUDUI.Properties.Settings.Default);
        }
    }
}
