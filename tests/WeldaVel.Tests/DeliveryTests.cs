using System.IO;
using System.Linq;
using WeldaVel;
using Xunit;

namespace WeldaVel.Tests
{
    public class DeliveryTests
    {
        // A temp tree free of digits before the delivery folder, because the key takes the
        // path's first number.
        private static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "weldavel", new string(Path.GetRandomFileName().Where(char.IsLetter).ToArray()));
            Directory.CreateDirectory(Path.Combine(root, "Basic Install"));
            return root;
        }

        [Fact]
        public void DeliveryHashRoundTripsAndDetectsAChange()
        {
            string root = NewRoot();
            string delivery = Path.Combine(root, "DAVIEW170");
            Directory.CreateDirectory(Path.Combine(delivery, "bin"));
            File.WriteAllText(Path.Combine(delivery, "bin", "a.dll"), "one");

            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.SetHashOfDelivery(delivery));
            bool res;
            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.CheckHashOfDelivery(delivery, out res));
            Assert.True(res);

            File.WriteAllText(Path.Combine(delivery, "bin", "a.dll"), "two");
            BrilariaSmart.CheckHashOfDelivery(delivery, out res);
            Assert.False(res);
        }

        [Fact]
        public void InstallerHashRoundTrips()
        {
            string root = NewRoot();
            string delivery = Path.Combine(root, "DAVIEW170");
            Directory.CreateDirectory(delivery);
            File.WriteAllText(Path.Combine(root, "BrilariaInstaller.exe"), "installer");

            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.SetHashOfInstaller(delivery, "170"));
            bool res;
            Assert.Equal(BrilariaReturn.OK, BrilariaSmart.CheckHashOfInstaller(Path.Combine(root, "BrilariaInstaller.exe"), out res));
            Assert.True(res);
        }
    }
}
