using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Telbezo.Evdavia.Update.Tests
{
    public class InstallJobTests : DeviceTest
    {
        [Fact]
        public void PackFileInstallsTheApplication()
        {
            Assert.Equal(0, Run("-u", "-file", AppPack("1.1.0.0"), "-gui"));

            Assert.Equal("base 1.1.0.0", Read("FlashDisk", "Application", "Base.dll"));
            Assert.Equal("<Settings>1.1.0.0</Settings>", Read("FlashDisk", "Data", "Settings.xml"));
            Assert.Equal("preset", Read("FlashDisk", "Presets", "Standard.preset"));
            Assert.Contains("Eeprom=" + new string('F', 0x60 * 2) + "01000000010000000000000000000000", Read("Device.ini"));
            Assert.Contains("[slot 3] Updating software. You can now safely remove the external memory device.", Display);
            Assert.Contains("[slot 2] Type: Application, Version: 1.1.0.0", Display);
            Assert.Contains("package Application install package", Log);
        }
    }
}
