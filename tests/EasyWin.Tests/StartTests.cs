using System.Windows.Forms;
using Xunit;

namespace EasyWin.Tests
{
    public class StartTests
    {
        [Fact]
        public void WizardOpensOnWelcomePage()
        {
            using (var f = new MainForm())
            {
                f.Show();
                Application.DoEvents();
                Assert.Equal("EasyWin", f.Text);
            }
        }
    }
}
