// Stand-in for the game (not the real one): one small window that stays until it is closed.
// Built with Mono's mcs into stubs/sunucu/dosyalar/Oyun.exe by stubs/baslat.sh.
using System.Drawing;
using System.Windows.Forms;

static class Oyun
{
    static void Main()
    {
        var f = new Form { Text = "Oyun", ClientSize = new Size(320, 120) };
        f.Controls.Add(new Label { Text = "Oyun açık (stand-in). Kapatınca biter.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(f);
    }
}
