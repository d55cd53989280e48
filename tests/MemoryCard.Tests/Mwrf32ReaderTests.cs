using Xunit;

namespace MemoryCard.Tests
{
    /// <summary>
    /// The readers that call mwrf32.dll (stubs/mwrf32.c): 明华RF-35LT (RW_X86_MW_RF35LT_M1, also
    /// 明华澳汉M1-U010), SMARTCARD D3-U (its subclass), URF-35H (hands on to it) and 明华澳汉M3-U010
    /// (RW_X86_MW_U010_M3). All share the stand-in's one card, which each test leaves new.
    /// </summary>
    public class Mwrf32ReaderTests
    {
        [Theory]
        [InlineData("明华RF-35LT")]
        [InlineData("SMARTCARD D3-U")]
        [InlineData("URF-35H")]
        [InlineData("明华澳汉M3-U010")]
        public void RoundTrip(string rwType)
        {
            Host.RoundTrip(rwType);
        }

        /// <summary>
        /// A card made with one working key refuses another, and its balance can't be written
        /// under another card number.
        /// </summary>
        [Theory]
        [InlineData("明华RF-35LT")]
        [InlineData("明华澳汉M3-U010")]
        public void WrongKeyAndOtherCardNumberAreRefused(string rwType)
        {
            CardManager card = Host.Init(rwType, "", "135790");
            Assert.Equal("0", card.MakCard("1"));
            Host.RefusesBalanceForAnotherNumber(card);

            Assert.Equal("失败#验证卡密码失败!", Host.Init(rwType, "", "246802").Read("0", "1"));

            Assert.Equal("0", Host.Init(rwType, "", "135790").BlankOut("8800123", "1"));
        }

        [Fact]
        public void BalanceThatDoesNotParseIsRefused()
        {
            CardManager card = Host.Init("明华RF-35LT", "", "135790");
            Assert.Equal("失败#金额[abc]转换格式失败", card.Write("8800123", "abc", "1", "1"));
        }
    }
}
