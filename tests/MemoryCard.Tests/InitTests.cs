using System;
using System.IO;
using Xunit;

namespace MemoryCard.Tests
{
    public class InitTests
    {
        [Fact]
        public void UnknownProductIsRefused()
        {
            string result = new CardManager().Init(" Foo ", "", "", "", Host.AppDir("明华RF-35LT"));
            Assert.Equal("失败#传入的产品标识值[foo]不在支持的产品列表中。", result);
        }

        [Fact]
        public void KeysMustHaveSixCharacters()
        {
            string dir = Host.AppDir("明华RF-35LT");
            Assert.Equal("传入的出厂密码错误，必须是6位长度密码！", new CardManager().Init("zm9", "12345", "", "", dir));
            Assert.Equal("传入的M1卡密码错误，必须是6位长度密码！", new CardManager().Init("zm9", "", "1234567", "", dir));
        }

        [Theory]
        [InlineData("明华澳汉M3-U010", "明华澳汉M3-U010")]
        [InlineData("明泰MRF-35", "明华RF-35LT")]
        [InlineData("天宝TBOX", "T2收款机")]
        public void ReaderSettingsComeFromTheIniFile(string inFile, string rwType)
        {
            Assert.Equal("0", new CardManager().Init("ZM9", "", "", "", Host.AppDir(inFile, "COM3", "SLE4428")));
            SettingParam p = McContext.GetMcContext().SParam;
            Assert.Equal(rwType, p.RWType);
            Assert.Equal("COM3", p.RWPort);
            Assert.Equal(9600, p.RWBaudRate);
            Assert.Equal("SLE4428", p.CardType);
        }

        [Fact]
        public void SixCharacterKeysBecomeTheCardKeys()
        {
            Assert.Equal("0", new CardManager().Init("zm9", "123456", "abcdef", "", Host.AppDir("明华RF-35LT")));
            SettingParam p = McContext.GetMcContext().SParam;
            Assert.Equal(new byte[] { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36 }, p.BaseRwPass);
            Assert.Equal(new byte[] { 0x61, 0x62, 0x63, 0x64, 0x65, 0x66 }, p.RwPass);
        }

        [Fact]
        public void NoReaderTypeIsReported()
        {
            Assert.Equal("未设置读写卡器！", new CardManager().Init("zm9", "", "", "", Host.AppDir(null)));
            Assert.Equal("NONE", McContext.GetMcContext().SParam.RWType);
        }

        [Fact]
        public void FailureIsLoggedUnderTheAppDir()
        {
            string dir = Host.AppDir("明华RF-35LT");
            string result = new CardManager().Init("nosuch", "", "", "", dir);
            string log = Path.Combine(dir, "MemoryCardErrLog", DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains(result, File.ReadAllText(log));
        }
    }
}
