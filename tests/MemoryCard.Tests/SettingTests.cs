using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MemoryCard.Tests
{
    public class SettingTests
    {
        /// <summary>
        /// Calls CardManager.Setting as the host does; once the dialog is up, a timer on the same
        /// thread lets act do what a person would do in it.
        /// </summary>
        private static string WithDialog(string dir, System.Action<FrmSetting> act)
        {
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                FrmSetting f = Application.OpenForms.OfType<FrmSetting>().FirstOrDefault();
                if (f != null && f.Visible)
                {
                    timer.Stop();
                    act(f);
                }
            };
            timer.Start();
            return new CardManager().Setting(dir);
        }

        [Fact]
        public void OkSavesTheChosenValuesAndInitReadsThem()
        {
            string dir = Host.AppDir(null);
            Assert.Equal("未设置读写卡器！", new CardManager().Init("zm9", "", "", "", dir));
            Assert.Equal("0", WithDialog(dir, f =>
            {
                f.cmbRWType.Text = "龙飞RF-01";
                f.cmbPort.Text = "COM2";
                f.cmbBaud.Text = "19200";
                f.cmbCardType.Text = "SLE4442";
                f.btnOK.PerformClick();
            }));
            Assert.Equal("0", new CardManager().Init("zm9", "", "", "", dir));
            SettingParam p = McContext.GetMcContext().SParam;
            Assert.Equal("龙飞RF-01", p.RWType);
            Assert.Equal("COM2", p.RWPort);
            Assert.Equal(19200, p.RWBaudRate);
            Assert.Equal("SLE4442", p.CardType);

            // A baud left empty is saved as the 9600 default.
            Assert.Equal("0", WithDialog(dir, f =>
            {
                f.cmbBaud.Text = "";
                f.btnOK.PerformClick();
            }));
            Assert.Equal("0", new CardManager().Init("zm9", "", "", "", dir));
            Assert.Equal(9600, McContext.GetMcContext().SParam.RWBaudRate);
        }

        [Fact]
        public void DialogShowsTheFileAndCancelKeepsIt()
        {
            string dir = Host.AppDir("明华澳汉X3-U110LM", "COM4", "SLE4428");
            string shown = null;
            WithDialog(dir, f =>
            {
                shown = f.cmbRWType.Text + "|" + f.cmbPort.Text + "|" + f.cmbBaud.Text + "|" + f.cmbCardType.Text;
                f.cmbRWType.Text = "URF-35H";
                f.btnCancel.PerformClick();
            });
            Assert.Equal("明华澳汉X3-U110LM|COM4|9600|SLE4428", shown);
            Assert.Equal("0", new CardManager().Init("zm9", "", "", "", dir));
            Assert.Equal("明华澳汉X3-U110LM", McContext.GetMcContext().SParam.RWType);
        }
    }
}
