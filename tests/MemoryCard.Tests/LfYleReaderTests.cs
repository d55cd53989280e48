using Xunit;

namespace MemoryCard.Tests
{
    /// <summary>
    /// The 龙飞RF-01 reader (LFlf_01_M1 on the lf_pos_dll stand-in) and the YLE-280 reader
    /// (YLE_280 on the YLE280_API stand-in), through CardManager. Each stand-in holds one M1 card
    /// for the whole test process, so every test leaves it new: factory key, blocks cleared.
    /// </summary>
    public class LfYleReaderTests
    {
        private const string Lf = "龙飞RF-01";
        private const string Yle = "非接触IC卡(YLE-280)";

        [Theory]
        [InlineData(Lf)]
        [InlineData(Yle)]
        public void RoundTrip(string rwType)
        {
            Host.RoundTrip(rwType);
        }

        /// <summary>
        /// A card made with one working key does not open with another.
        /// </summary>
        [Theory]
        [InlineData(Lf)]
        [InlineData(Yle)]
        public void OtherKeyIsRefusedAfterMakCard(string rwType)
        {
            Assert.Equal("0", Host.Init(rwType, "", "135790").MakCard("1"));
            Assert.Equal("失败#验证卡密码失败!", Host.Init(rwType, "", "246801").Read("0", "1"));
            Assert.Equal("0", Host.Init(rwType, "", "135790").BlankOut("", "1"));
        }

        /// <summary>
        /// A balance goes only on the card whose number is given; the card keeps its balance.
        /// </summary>
        [Theory]
        [InlineData(Lf)]
        [InlineData(Yle)]
        public void BalanceForAnotherCardNumberIsRefused(string rwType)
        {
            CardManager card = Host.Init(rwType);
            Host.RefusesBalanceForAnotherNumber(card);
            Assert.Equal("0", card.Write("", "", "0", "1"));
        }
    }
}
