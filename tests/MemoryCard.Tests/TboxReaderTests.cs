using System;
using Xunit;

namespace MemoryCard.Tests
{
    /// <summary>
    /// The T2 cash register reader (TBOX). It hands each command's data to the device through the
    /// file GBTAX in the application folder, which the device finds in the current directory, so
    /// each test works in the folder it passes as appDir, as the host does.
    /// </summary>
    public class TboxReaderTests : IDisposable
    {
        private readonly string _oldDir = Environment.CurrentDirectory;

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDir;
        }

        /// <summary>
        /// A CardManager initialised for TBOX with the given keys, in its application folder.
        /// </summary>
        private static CardManager Init(string M1PWD, string basePWD = "")
        {
            CardManager card = Host.Init("T2收款机", basePWD, M1PWD);
            Environment.CurrentDirectory = McContext.GetMcContext().appDir;
            return card;
        }

        /// <summary>
        /// TBOX's BlankOut only gives the card its factory key back and leaves the blocks as they
        /// are, so the test clears them itself; a balance of 0 is the nearest TBOX can write to a
        /// blank block, and it reads the same.
        /// </summary>
        [Fact]
        public void RoundTrip()
        {
            CardManager card = Init("135790");
            Host.MakeAndFill(card);
            Assert.Equal("0", card.BlankOut("8800123", "1"));
            Assert.StartsWith("失败#读卡号失败！编号：", card.Read("0", "1"));
            Assert.Equal("0", card.MakCard("1"));
            Assert.Equal("8800123", card.Read("0", "1"));
            Assert.Equal("0", card.Write("8800123", "", "2", "1"));
            Assert.Equal("0", card.Write("8800123", "0", "1", "1"));
            Assert.Equal("0", card.Write("", "", "0", "1"));
            Assert.Equal("", card.Read("2", "1"));
            Assert.Equal("0", card.BlankOut("", "1"));
        }

        /// <summary>
        /// Made with one working key, the card refuses another, and MakCard's factory key no
        /// longer opens it.
        /// </summary>
        [Fact]
        public void OtherKeyIsRefused()
        {
            Assert.Equal("0", Init("135790").MakCard("1"));
            CardManager other = Init("246801");
            Assert.StartsWith("失败#读卡号失败！编号：", other.Read("0", "1"));
            Assert.StartsWith("失败#更改读写密码失败！编号：", other.MakCard("1"));
            Assert.Equal("0", Init("135790").BlankOut("", "1"));
        }

        [Fact]
        public void BalanceForAnotherCardNumberIsRefused()
        {
            CardManager card = Init("135790");
            Assert.Equal("0", card.MakCard("1"));
            Host.RefusesBalanceForAnotherNumber(card);
            Assert.Equal("0", card.Write("", "", "0", "1"));
            Assert.Equal("0", card.BlankOut("", "1"));
        }

        /// <summary>
        /// A balance block that holds text but not an encrypted number, here the card number put
        /// there by the device itself, is refused; a blank one reads as 0.
        /// </summary>
        [Fact]
        public void BalanceThatIsNotANumberIsRefused()
        {
            CardManager card = Init("135790");
            Assert.Equal("0", card.MakCard("1"));
            Assert.Equal("0", card.Read("1", "1"));
            byte[] request = new byte[18];
            request[0] = 2;
            request[1] = 1;
            System.Text.Encoding.ASCII.GetBytes("8800123").CopyTo(request, 2);
            System.IO.File.WriteAllBytes("GBTAX", request);
            Assert.Equal(0, TBOX.TaxComm("RF_WRITE_CARD_EX", 0, 0));
            Assert.Equal("失败#卡内金额格式错误！", card.Read("1", "1"));
            Assert.Equal("0", card.Write("", "", "0", "1"));
            Assert.Equal("0", card.Write("", "0", "1", "1"));
            Assert.Equal("0", card.BlankOut("", "1"));
        }
    }
}
