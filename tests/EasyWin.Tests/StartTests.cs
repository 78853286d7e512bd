/*
 * Opens MainForm and UninstallForm and finds their controls by walking the control tree. Controls
 * are clicked by calling their protected OnClick through Priv, with no mouse input. Each form is
 * shown and its messages pumped before any control is inspected. The uninstall test waits for the
 * partition card's background search to finish before checking that card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EasyWin.Tests
{
    public class StartTests
    {
        // Every T under root, in the order they were added.
        static List<T> All<T>(Control root) where T : Control
        {
            // Depth-first: each control is added before its descendants, so a parent comes before
            // its children and siblings keep their Controls order.
            var list = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) list.Add((T)c);
                list.AddRange(All<T>(c));
            }
            return list;
        }

        static void Click(Control c)
        {
            Priv.Call(c, "OnClick", EventArgs.Empty);
        }

        [Fact]
        public void WizardOpensOnWelcomePage()
        {
            using (new Stand())
            using (var f = new MainForm())
            {
                f.Show();
                // Runs pending messages after Show so that layout and visibility settle before the
                // asserts.
                Application.DoEvents();
                // The welcome page is the visible GlassPanel that holds the greeting label; Single
                // throws if none or several match.
                Control page = f.Controls.OfType<GlassPanel>().Single(p => p.Visible && All<Label>(p).Any(l => l.Text == "Xin chào!"));
                ChoiceCard windows = All<ChoiceCard>(page).Single(c => c.Title == "Cài đặt Windows");
                ChoiceCard winPe = All<ChoiceCard>(page).Single(c => c.Title == "Cài đặt WinPE");
                // Only one GlassButton on the whole form may have Primary set, or Single throws.
                Button start = All<GlassButton>(f).Single(b => b.Primary);
                Assert.True(start.Visible);
                Assert.Equal("Bắt đầu ›", start.Text);
                Assert.False(start.Enabled);

                // Choosing a card is what enables the start button.
                Click(winPe);
                Assert.True(start.Enabled);
            }
        }

        [Fact]
        public void UninstallerOpensWithIndependentOptions()
        {
            using (new Stand())
            using (var f = new UninstallForm())
            {
                f.Show();
                Application.DoEvents();
                List<ChoiceCard> cards = All<ChoiceCard>(f);
                Assert.Equal(new[] { "Phần mềm EasyWin", "WinPE trong menu khởi động", "Ổ WinPE" }, cards.Select(c => c.Title));
                ChoiceCard app = cards[0], boot = cards[1], part = cards[2];
                // Each click toggles only its own card: app goes off while boot stays on, then
                // boot goes off and app comes back on.
                Click(app);
                Assert.False(app.Checked);
                Assert.True(boot.Checked);
                Click(boot);
                Click(app);
                Assert.True(app.Checked);
                Assert.False(boot.Checked);
                // No WinPE partition made by EasyWin: once the search ends, that card says so, is off and ignores clicks.
                for (int i = 0; i < 500 && part.Description.StartsWith("Đang tìm"); i++) { Thread.Sleep(20); Application.DoEvents(); }
                Assert.Equal("Không có ổ WinPE do EasyWin tạo. Ổ có sẵn từ trước không bị đụng tới.", part.Description);
                Assert.False(part.Enabled);
                // A disabled card must stay unchecked even when OnClick is called on it directly.
                Click(part);
                Assert.False(part.Checked);
            }
        }
    }
}
