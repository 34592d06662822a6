using System;
using System.IO;
using System.Text;
using Xunit;

namespace Mods.Tests {
    public class WinCftTests {
        [Fact]
        public void CsvToCftToCsvAsUsersRunIt() {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string csv = "2,id,이름\r\n2,2,1\r\n1,7,plain\r\n2,-3,\"a,b \"\"q\"\"\"\r\n";
            File.WriteAllText(Path.Combine(dir, "t.csv"), csv);
            var main = System.Reflection.Assembly.Load("win_cft").EntryPoint;

            main.Invoke(null, new object[] { new[] { Path.Combine(dir, "t.csv") } });
            byte[] cft = File.ReadAllBytes(Path.Combine(dir, "t.CFT"));
            Assert.Equal(0x73 ^ 16, cft[0]);
            Assert.Equal((byte)(0xC0 ^ 16), cft[14 + 64 * 1]); // 이 in EUC-KR is C0 CC

            main.Invoke(null, new object[] { new[] { Path.Combine(dir, "t.CFT") } });
            Assert.Equal(csv, File.ReadAllText(Path.Combine(dir, "t.CSV")));
            Directory.Delete(dir, true);
        }
    }
}
