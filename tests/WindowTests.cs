/*
 * Checks the window with no phone or server involved: the guide text for each model tile, which
 * version tiles and whether the code box are enabled, how the code box formats input, how
 * command-line arguments preselect tiles, and the --shot mode that saves a screenshot. Controls
 * are found by name through Ui, and the guide is read as plain text from its RichTextBox.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void OpensWithTheGuideForF25Demo()
    {
        using (MainForm f = Ui.Open())
        {
            string guide = Ui.Get<RichTextBox>(f, "guide").Text;
            Assert.Contains("01   Включите отладку по USB", guide);
            Assert.Contains("Нажмите «Установить»", guide);
            Assert.Contains("Красная кнопка на F25", guide);
            // Demo is the default and takes no code, so the code box starts read-only.
            Assert.True(Ui.Get<TextBox>(f, "code").ReadOnly);
        }
    }

    [Fact]
    public void PickingAModelChangesTheGuide()
    {
        using (MainForm f = Ui.Open())
        {
            RichTextBox guide = Ui.Get<RichTextBox>(f, "guide");
            Ui.Click(Ui.Get<Tile>(f, "tF22"));
            Assert.Contains("Если прошивка закрыла установку с компьютера", guide.Text);
            Assert.Contains("Красная кнопка на F22", guide.Text);
            Ui.Click(Ui.Get<Tile>(f, "tR77"));
            Assert.Contains("На DOOV R77 клавиатура не блокируется", guide.Text);
            // Choosing R77 replaces the guide rather than adding to it, so the F22 step is gone.
            Assert.DoesNotContain("Если прошивка закрыла", guide.Text);
        }
    }

    [Fact]
    public void RootHasNoDemoAndOnlyFullTakesACode()
    {
        using (MainForm f = Ui.Open())
        {
            Tile demo = Ui.Get<Tile>(f, "tDemo"), full = Ui.Get<Tile>(f, "tFull");
            TextBox code = Ui.Get<TextBox>(f, "code");
            // Root disables and deselects demo, moves the choice to full and unlocks the code box.
            Ui.Click(Ui.Get<Tile>(f, "tRoot"));
            Assert.False(demo.Enabled);
            Assert.False(demo.Selected);
            Assert.True(full.Selected);
            Assert.False(code.ReadOnly);
            Assert.Contains("Нужен Qin F25 с Magisk", Ui.Get<RichTextBox>(f, "guide").Text);

            // Demo becomes usable only after F25 is picked again, and selecting it makes the code
            // box read-only once more.
            Ui.Click(Ui.Get<Tile>(f, "tF25"));
            Ui.Click(demo);
            Assert.True(demo.Enabled);
            Assert.True(demo.Selected);
            Assert.True(code.ReadOnly);
        }
    }

    [Fact]
    public void CodeKeepsSixteenDigitsInGroupsOfFour()
    {
        using (MainForm f = Ui.Open("full"))
        {
            TextBox code = Ui.Get<TextBox>(f, "code");
            // Letters, spaces and dashes are dropped; of the eighteen digits, the first sixteen,
            // 1234567890123456, are kept in groups of four.
            code.Text = "12ab34 5678-9012345678";
            Assert.Equal("1234-5678-9012-3456", code.Text);
        }
    }

    [Fact]
    public void SwitchesSelectTheirTilesOnceShown()
    {
        using (MainForm f = Ui.Open("r77", "full"))
        {
            // The r77 and full arguments replace the F25 and demo defaults once the form is shown.
            Assert.True(Ui.Get<Tile>(f, "tR77").Selected);
            Assert.False(Ui.Get<Tile>(f, "tF25").Selected);
            Assert.True(Ui.Get<Tile>(f, "tFull").Selected);
            Assert.False(Ui.Get<Tile>(f, "tDemo").Selected);
        }
    }

    [Fact]
    public void ShotSavesTheWindowAndCloses()
    {
        string png = Path.Combine(Path.GetTempPath(), "setup-shot-test.png");
        // Deleted first, so a file from an earlier run cannot pass the check.
        File.Delete(png);
        using (MainForm f = Ui.Open("--shot", png))
        {
            // The form disposes itself after saving the picture; Until waits for that.
            Ui.Until(() => f.IsDisposed, 30);
            byte[] head = File.ReadAllBytes(png);
            // The first four bytes must match the start of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { head[0], head[1], head[2], head[3] });
        }
    }
}
