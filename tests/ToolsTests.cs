extern alias svc;

using System.IO;
using svc::com.garlavia.rsm.service;
using Xunit;

namespace Tests
{
    public class ToolsTests
    {
        [Fact]
        public void ReadIntAndReadStringFailWhenTheStreamEndsEarly()
        {
            Assert.Throws<IOException>(() => Tools.ReadInt(new MemoryStream(new byte[] { 1, 0, 0 })));
            Assert.Throws<IOException>(() => Tools.ReadString(new MemoryStream(new byte[] { 5, 0, 0, 0, 65, 66 })));
        }

        [Fact]
        public void CheckPasswordRefusesEmptyAndWrongAnswers()
        {
            Assert.True(Tools.SavePassword("secret"));
            Assert.False(Tools.CheckPassword("", "seed"));
            Assert.False(Tools.CheckPassword(Tools.Sha512(Tools.Sha512(Tools.GetUid() + "other").ToLower() + "seed").ToLower(), "seed"));
            Assert.True(Tools.CheckPassword(Tools.Sha512(Tools.Sha512(Tools.GetUid() + "secret").ToLower() + "seed").ToLower(), "seed"));
        }
    }
}
