using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Globalization;
using Xunit;

namespace Mods.Tests {
    public class WinCftTests {
        [Fact]
        public void CsvToCftToCsvAsUsersRunIt() {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // cells that open with a comma or with a quote and a comma, and floats where the decimal point is a comma
            string csv = "3,id,이름,f\r\n4,2,1,4\r\n1,7,plain,1.5\r\n2,-3,\"a,b \"\"q\"\"\",2\r\n3,4,\",x\",-0.25\r\n4,5,\"\"\",x\",0\r\n";
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            File.WriteAllText(Path.Combine(dir, "t.csv"), csv);
            var main = System.Reflection.Assembly.Load("win_cft").EntryPoint;

            main.Invoke(null, new object[] { new[] { Path.Combine(dir, "t.csv") } });
            byte[] cft = File.ReadAllBytes(Path.Combine(dir, "t.CFT"));
            Assert.Equal(0x73 ^ 16, cft[0]);
            Assert.Equal((byte)(0xC0 ^ 16), cft[14 + 64 * 1]); // 이 in EUC-KR is C0 CC

            main.Invoke(null, new object[] { new[] { Path.Combine(dir, "t.CFT") } });
            Thread.CurrentThread.CurrentCulture = culture;
            Assert.Equal(csv, File.ReadAllText(Path.Combine(dir, "t.CSV")));
            Directory.Delete(dir, true);
        }
    }
}
