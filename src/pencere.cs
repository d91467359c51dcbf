/*
 * Draws a borderless, DPI-scaled launcher window and runs the game check on a background thread,
 * while a 33 ms timer repaints whatever progress that thread has reported. Baslat resets the
 * status, then the worker calls g's Hazirla, SurumAl, optionally KendiniYenile, then OyunAcik,
 * Eksik and either Guncelle or Tamam, in that order. The worker writes the shared hal, asama, oran
 * and ayrinti fields, and OnPaint reads them on the UI thread. Painting and mouse hit-testing
 * (Bul) use the same fixed rectangles, and the play, repair and folder actions are gated on hal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace BelvaVel
{
    internal sealed class Pencere : Form
    {
        /// <summary>
        /// The status texts in OnPaint show the meaning of each state: Hazir and Cevrimdisi both
        /// allow playing, Hata offers a retry, and Acik waits for the running game to close.
        /// </summary>
        private enum Hal { Kontrol, Guncelle, Hazir, Cevrimdisi, Hata, Acik }
        private readonly Guncelleyici g;
        /// <summary>
        /// Baslat skips the KendiniYenile step when either flag is set.
        /// </summary>
        private readonly bool yeni, deneme;
        /// <summary>
        /// DPI scale relative to 96 dpi, never below 1, and every layout coordinate and font size
        /// is multiplied by it; at 144 dpi k is 1.5, so the window becomes 1410x810.
        /// </summary>
        private readonly float k;
        private Image arka, amblem;
        private Hal hal = Hal.Kontrol;
        private string asama = "Sürüm denetleniyor", ayrinti = "";
        /// <summary>
        /// Progress fraction from 0 to 1; a negative value makes OnPaint draw a sliding block
        /// instead of a fill.
        /// </summary>
        private double oran = -1;
        private string ust;                     // uzerine gelinen dugme
        /// <summary>
        /// Advanced by each timer tick; drives the sine pulses of the progress bar and the play
        /// button.
        /// </summary>
        private float t;                        // animasyon zamani
        /// <summary>
        /// Client-space point where a left drag began; OnMouseMove moves the window by the cursor's
        /// offset from it while surukle is set.
        /// </summary>
        private Point tut;
        private bool surukle;
        /// <summary>
        /// Scroll offset of the notes panel in unscaled design pixels, clamped in OnMouseWheel.
        /// </summary>
        private int kaydir;
        private readonly Timer saat = new Timer { Interval = 33 };
        private readonly Font fB, fO, fK, fBuyuk;
        /// <summary>
        /// Counts ticks only in the Acik state, so OyunAcik is polled once every 30 ticks, roughly
        /// once a second.
        /// </summary>
        private int acikBak;

        private static readonly Color Altin = Color.FromArgb(244, 206, 122);
        private static readonly Color AltinK = Color.FromArgb(146, 92, 50);
        private static readonly Color Krem = Color.FromArgb(240, 228, 200);
        private static readonly Color Soluk = Color.FromArgb(146, 156, 176);
        private static readonly Color Mavi = Color.FromArgb(76, 164, 240);

        public Pencere(Guncelleyici g, bool yeni, bool deneme)
        {
            this.g = g; this.yeni = yeni; this.deneme = deneme;
            // Math.Max keeps k at 1 on displays below 96 dpi, so the layout never shrinks.
            using (var b = CreateGraphics()) k = Math.Max(1f, b.DpiX / 96f);

            Text = "Tengrath";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size((int)(940 * k), (int)(540 * k));
            DoubleBuffered = true;
            BackColor = Color.FromArgb(4, 8, 18);
            // A failed icon extraction is ignored, so the window still opens.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            arka = KaynakResim("arka.png");
            amblem = KaynakResim("amblem.png");
            // Pixel units are not adjusted by the system DPI, so multiplying by k is the only
            // scaling the fonts get.
            fB = new Font("Segoe UI", 15f * k, FontStyle.Bold, GraphicsUnit.Pixel);
            fO = new Font("Segoe UI", 13f * k, FontStyle.Regular, GraphicsUnit.Pixel);
            fK = new Font("Segoe UI", 11.5f * k, FontStyle.Regular, GraphicsUnit.Pixel);
            fBuyuk = new Font("Segoe UI", 23f * k, FontStyle.Bold, GraphicsUnit.Pixel);

            // The callback only stores values; it runs on the caller's thread and touches no
            // control, and the next tick's Invalidate displays the values.
            g.Ilerle = (a, o, d) => { asama = a; oran = o; ayrinti = d; };
            saat.Tick += (s, e) =>
            {
                t += 0.033f;
                // In Acik, every 30th tick checks the game again and, once it is no longer
                // running, restarts the non-repair check.
                if (hal == Hal.Acik && ++acikBak % 30 == 0 && !g.OyunAcik()) Baslat(false);
                Invalidate();
            };
            saat.Start();
            // Starting from Shown means the window handle exists before the worker can call
            // BeginInvoke.
            Shown += (s, e) => Baslat(false);
        }

        // kaynak yoksa null doner; GDI+ akisi resim yasadikca okudugu icin akistan bagimsiz bir kopya doner
        private static Image KaynakResim(string ad)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ad))
            {
                if (s == null) return null;
                using (var b = new Bitmap(s)) return new Bitmap(b);
            }
        }

        /// <summary>
        /// Renders the window twice into PNG files named yol plus 0 and yol plus 1 (for example
        /// shot0.png and shot1.png): first in Guncelle at 0.62 progress with a detail line, then in
        /// Hazir showing the latest version. The timer is stopped first and left stopped, and
        /// g.Kurulu.surum keeps the value written on the last pass.
        /// </summary>
        public void Resim(string yol)
        {
            saat.Stop();
            for (int i = 0; i < 2; i++)
            {
                hal = i == 0 ? Hal.Guncelle : Hal.Hazir;
                asama = "Güncelleniyor";
                oran = 0.62;
                ayrinti = i == 0 ? "41,6 / 67,1 MB     8,4 MB/sn     3 sn" : "";
                g.Kurulu.surum = i == 0 ? "4.5" : g.Son.surum;
                // Fixing t gives both images the same animation phase.
                t = 1f;
                using (var b = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    // DrawToBitmap runs OnPaint into the bitmap using the state set just above.
                    DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
                    b.Save(yol + i + ".png");
                }
            }
        }

        /// <summary>
        /// tam is forwarded to Eksik; only the repair link passes true.
        /// </summary>
        private void Baslat(bool tam)
        {
            // The status is reset on the UI thread before the worker starts, so the bar shows the
            // indeterminate slider right away.
            hal = Hal.Kontrol;
            asama = "Sürüm denetleniyor";
            ayrinti = "";
            oran = -1;
            new System.Threading.Thread(() =>
            {
                try
                {
                    g.Hazirla();
                    g.SurumAl();
                    // On a normal launch, a true result from KendiniYenile relaunches the
                    // executable with --yeni and closes this window through BeginInvoke, because
                    // Close must run on the UI thread. Errors in this step are swallowed so the
                    // game check continues.
                    if (!yeni && !deneme)
                        try
                        {
                            if (g.KendiniYenile(Application.ExecutablePath))
                            {
                                Process.Start(Application.ExecutablePath, "--yeni");
                                BeginInvoke(new Action(Close));
                                return;
                            }
                        }
                        catch (Exception) { }
                    // A running game stops the worker in Acik, and the timer's polling restarts
                    // the check later.
                    if (g.OyunAcik()) { hal = Hal.Acik; return; }
                    var liste = g.Eksik(tam);
                    // hal becomes Guncelle before the update runs, so the bar fills from oran
                    // while files are processed.
                    if (liste.Count > 0) { hal = Hal.Guncelle; g.Guncelle(liste); }
                    else g.Tamam();
                    hal = Hal.Hazir;
                }
                catch (Exception e)
                {
                    // A WebException gets a fixed network message; any other error shows its own
                    // message.
                    ayrinti = e is WebException ? "Sunucuya ulaşılamadı. İnternetini denetle." : e.Message;
                    // Falls back to Cevrimdisi, which still allows playing, only when the game
                    // executable exists and g.Son is null; otherwise the state is Hata.
                    hal = File.Exists(g.Exe) && g.Son == null ? Hal.Cevrimdisi : Hal.Hata;
                }
            }) { IsBackground = true }.Start();
        }

        private void Oyna()
        {
            try
            {
                // Starts g.Exe directly with g.Oyun as the working directory. The launcher closes
                // only if the start succeeds; a failure becomes Hata with the error text.
                Process.Start(new ProcessStartInfo(g.Exe) { WorkingDirectory = g.Oyun, UseShellExecute = false });
                Close();
            }
            catch (Exception e) { hal = Hal.Hata; ayrinti = "Oyun açılamadı: " + e.Message; }
        }

        // tasarim 940x540'i baz aliyor; baska dpi'da her sey birlikte buyuyor
        private RectangleF R(float x, float y, float w, float h)
        {
            // For example, R(700, 446, 210, 64) at k = 1.5 gives 1050, 669, 315 by 96.
            return new RectangleF(x * k, y * k, w * k, h * k);
        }

        /// <summary>
        /// These rectangles drive both painting and Bul, so moving one moves its click area too.
        /// </summary>
        private RectangleF rOyna { get { return R(700, 446, 210, 64); } }
        private RectangleF rKapat { get { return R(904, 10, 26, 24); } }
        private RectangleF rKucult { get { return R(874, 10, 26, 24); } }
        private RectangleF rOnar { get { return R(30, 510, 96, 18); } }
        private RectangleF rKlasor { get { return R(136, 510, 96, 18); } }
        private RectangleF rNot { get { return R(600, 92, 310, 330); } }

        /// <summary>
        /// x and y are design units. The text is drawn twice: a translucent black copy offset by
        /// one scaled pixel as a shadow, then the real color.
        /// </summary>
        private void Yazi(Graphics c, string s, Font f, Color r, float x, float y, StringAlignment h = StringAlignment.Near)
        {
            using (var gd = new SolidBrush(Color.FromArgb(190, 0, 0, 0)))
            using (var b = new SolidBrush(r))
            using (var sf = new StringFormat { Alignment = h })
            {
                c.DrawString(s, f, gd, x * k + k, y * k + k, sf);
                c.DrawString(s, f, b, x * k, y * k, sf);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var c = e.Graphics;
            c.SmoothingMode = SmoothingMode.AntiAlias;
            c.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            c.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (arka != null) c.DrawImage(arka, 0, 0, ClientSize.Width, ClientSize.Height);
            // Darkens the bottom band behind the status line, going from transparent at the top to
            // nearly opaque at the window edge.
            using (var vr = new LinearGradientBrush(R(0, 360, 940, 181), Color.FromArgb(0, 2, 5, 12), Color.FromArgb(248, 2, 5, 12), 90f))
                c.FillRectangle(vr, R(0, 361, 940, 180));

            Notlar(c);

            // True for both states in which the game may be started.
            bool hazir = hal == Hal.Hazir || hal == Hal.Cevrimdisi;
            string r1 = hal == Hal.Hazir ? "Oyun güncel" : hal == Hal.Cevrimdisi ? "Sunucuya ulaşılamadı, kurulu sürüm açılabilir" : hal == Hal.Hata ? "Bir sorun oldu" : hal == Hal.Acik ? "Oyun açık, kapanınca güncellenir" : asama;
            Yazi(c, r1, fB, hal == Hal.Hata ? Color.FromArgb(255, 140, 120) : Krem, 30, 446);
            // Prefers the installed version, then the latest known one, and otherwise shows
            // nothing.
            string surum = g.Kurulu.surum != null ? "Sürüm " + g.Kurulu.surum : g.Son != null ? "Sürüm " + g.Son.surum : "";
            Yazi(c, surum, fK, Soluk, 676, 449, StringAlignment.Far);

            // ilerleme cubugu
            var cub = R(30, 474, 646, 14);
            using (var kg = new SolidBrush(Color.FromArgb(220, 16, 14, 16))) c.FillRectangle(kg, cub);
            // Full when ready, oran while checking or updating, and empty in Hata and Acik; a
            // negative oran means unknown progress.
            double dolu = hazir ? 1 : (hal == Hal.Kontrol || hal == Hal.Guncelle ? oran : 0);
            if (dolu < 0)
            {
                // p swings between 0 and 0.78, so the block, which is 0.22 of the bar wide, ends
                // exactly at the right edge at its peak.
                float p = (float)((Math.Sin(t * 2.4) * .5 + .5) * .78);
                using (var kb = new SolidBrush(AltinK)) c.FillRectangle(kb, cub.X + cub.Width * p, cub.Y, cub.Width * .22f, cub.Height);
            }
            else if (dolu > 0)
                using (var kb = new LinearGradientBrush(new RectangleF(cub.X - 1, cub.Y - 1, cub.Width + 2, cub.Height + 2), hazir ? Color.FromArgb(20, 62, 124) : Color.FromArgb(150, 96, 30), hazir ? Mavi : Altin, 0f))
                    c.FillRectangle(kb, cub.X, cub.Y, (float)(cub.Width * dolu), cub.Height);
            using (var kc = new Pen(AltinK, k)) c.DrawRectangle(kc, cub.X, cub.Y, cub.Width, cub.Height);

            if (ayrinti != "") Yazi(c, ayrinti, fK, Soluk, 30, 491);

            // The play button is enabled when ready or in Hata, and in Hata its label turns into
            // retry.
            Dugme(c, rOyna, hal == Hal.Hata ? "YENİDEN DENE" : "OYNA", hazir || hal == Hal.Hata, "oyna");
            Bag(c, rOnar, "Dosyaları onar", "onar", hazir || hal == Hal.Hata);
            Bag(c, rKlasor, "Oyun klasörü", "klasor", true);
            Simge(c, rKapat, "kapat", true);
            Simge(c, rKucult, "kucult", false);
            using (var cer = new Pen(AltinK, 2f * k))
                c.DrawRectangle(cer, k, k, ClientSize.Width - 2f * k, ClientSize.Height - 2f * k);
        }

        /// <summary>
        /// Clips the note list to an inner area shifted up by kaydir, and afterwards records in
        /// notBoy how far the content reaches below that area.
        /// </summary>
        private void Notlar(Graphics c)
        {
            var r = rNot;
            using (var bz = new SolidBrush(Color.FromArgb(214, 6, 10, 20))) c.FillRectangle(bz, r);
            using (var pk = new Pen(Color.FromArgb(150, AltinK), k)) c.DrawRectangle(pk, r.X, r.Y, r.Width, r.Height);
            Yazi(c, "YENİLİKLER", fB, Altin, 616, 102);

            var alan = new RectangleF(r.X + 16 * k, r.Y + 38 * k, r.Width - 32 * k, r.Height - 50 * k);
            // Save and Restore undo the clip, so drawing after the panel is not clipped.
            var onceki = c.Save();
            c.SetClip(alan);
            float y = alan.Y - kaydir * k;
            if (g.Son != null && g.Son.notlar != null)
                foreach (var sur in g.Son.notlar)
                {
                    using (var bz = new SolidBrush(Mavi)) c.DrawString("Sürüm " + sur.surum, fO, bz, alan.X, y);
                    using (var bz = new SolidBrush(Soluk))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Far })
                        c.DrawString(sur.tarih ?? "", fK, bz, new RectangleF(alan.X, y + k, alan.Width, 20 * k), sf);
                    y += 23 * k;
                    // A null item list is treated as empty, and a null date as an empty string.
                    foreach (var m in sur.maddeler ?? new List<string>())
                    {
                        // The wrapped height decides how far y advances, so a multi-line item
                        // pushes the next one down.
                        var oy = c.MeasureString(m, fK, (int)(alan.Width - 14 * k));
                        using (var bz = new SolidBrush(AltinK)) c.FillEllipse(bz, alan.X + 2 * k, y + 6 * k, 4 * k, 4 * k);
                        using (var bz = new SolidBrush(Krem)) c.DrawString(m, fK, bz, new RectangleF(alan.X + 12 * k, y, alan.Width - 12 * k, oy.Height + 4));
                        y += oy.Height + 4 * k;
                    }
                    y += 10 * k;
                }
            c.Restore(onceki);
            // Content bottom without scrolling minus the area bottom, in scaled pixels; negative
            // when everything fits. Content ending 500 px below alan.Y in a 268 px area gives 232.
            notBoy = y + kaydir * k - alan.Y - alan.Height;
        }

        private float notBoy;

        /// <summary>
        /// bas is true only when the button is enabled and hovered, and it selects the lighter
        /// gradient. Enabled buttons also get a pulsing outer glow whose alpha runs from 60 to 150.
        /// </summary>
        private void Dugme(Graphics c, RectangleF r, string s, bool acik, string id)
        {
            bool bas = acik && ust == id;
            using (var fk = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1f, r.Width, r.Height + 2f),
                !acik ? Color.FromArgb(40, 44, 52) : bas ? Color.FromArgb(70, 150, 232) : Color.FromArgb(40, 108, 196),
                !acik ? Color.FromArgb(26, 28, 34) : bas ? Color.FromArgb(24, 72, 152) : Color.FromArgb(14, 44, 104), 90f))
                c.FillRectangle(fk, r);
            if (acik)
            {
                float d = (float)(Math.Sin(t * 3) * .5 + .5);
                using (var dis = new Pen(Color.FromArgb((int)(60 + 90 * d), 120, 196, 255), 4f * k)) c.DrawRectangle(dis, r.X, r.Y, r.Width, r.Height);
            }
            using (var erk = new Pen(acik ? Altin : Color.FromArgb(80, 70, 60), 2f * k)) c.DrawRectangle(erk, r.X, r.Y, r.Width, r.Height);
            // Labels longer than six characters use the smaller bold font, so the retry label fits
            // while OYNA uses the large one.
            var f = s.Length > 6 ? fB : fBuyuk;
            var oy = c.MeasureString(s, f);
            // Coordinates are divided by k because Yazi scales again; the measured height centres
            // the text vertically.
            Yazi(c, s, f, acik ? Color.FromArgb(255, 246, 220) : Color.FromArgb(110, 100, 92), (r.X + r.Width / 2) / k, (r.Y + (r.Height - oy.Height) / 2) / k, StringAlignment.Center);
        }

        /// <summary>
        /// Grey when disabled, gold when hovered, otherwise Soluk.
        /// </summary>
        private void Bag(Graphics c, RectangleF r, string s, string id, bool acik)
        {
            Yazi(c, s, fK, !acik ? Color.FromArgb(90, 84, 78) : ust == id ? Altin : Soluk, r.X / k, r.Y / k);
        }

        /// <summary>
        /// carpi draws an X with a reddish hover fill; otherwise a low horizontal line.
        /// </summary>
        private void Simge(Graphics c, RectangleF r, string id, bool carpi)
        {
            using (var fk = new SolidBrush(ust == id ? (carpi ? Color.FromArgb(220, 160, 50, 40) : Color.FromArgb(190, 70, 62, 54)) : Color.FromArgb(120, 10, 10, 14)))
                c.FillRectangle(fk, r);
            using (var p = new Pen(Krem, 1.6f * k))
            {
                float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, o = 5f * k;
                if (carpi) { c.DrawLine(p, cx - o, cy - o, cx + o, cy + o); c.DrawLine(p, cx - o, cy + o, cx + o, cy - o); }
                else c.DrawLine(p, cx - o, cy + o * .7f, cx + o, cy + o * .7f);
            }
        }

        /// <summary>
        /// Checks the rectangles in a fixed order and returns the first id that matches; the ids
        /// match ust and the cases in OnMouseUp.
        /// </summary>
        private string Bul(Point p)
        {
            if (rOyna.Contains(p)) return "oyna";
            if (rKapat.Contains(p)) return "kapat";
            if (rKucult.Contains(p)) return "kucult";
            if (rOnar.Contains(p)) return "onar";
            if (rKlasor.Contains(p)) return "klasor";
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            ust = Bul(e.Location);
            Cursor = ust != null ? Cursors.Hand : Cursors.Default;
            // Moving the window by the cursor's offset from the anchor keeps the grabbed point
            // under the cursor.
            if (surukle) Location = new Point(Location.X + e.X - tut.X, Location.Y + e.Y - tut.Y);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A drag starts only on empty window area, never on a control or the notes panel.
            if (e.Button == MouseButtons.Left && Bul(e.Location) == null && !rNot.Contains(e.Location)) { surukle = true; tut = e.Location; }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release ends a drag, even one that triggers no action.
            surukle = false;
            if (e.Button != MouseButtons.Left) return;
            bool hazir = hal == Hal.Hazir || hal == Hal.Cevrimdisi;
            switch (Bul(e.Location))
            {
                case "kapat": Close(); break;
                case "kucult": WindowState = FormWindowState.Minimized; break;
                // Play acts only when ready; in Hata the same button reruns the check.
                case "oyna": if (hazir) Oyna(); else if (hal == Hal.Hata) Baslat(false); break;
                case "onar": if (hazir || hal == Hal.Hata) Baslat(true); break;
                case "klasor":
                    // The folder is created first so Explorer has a path to open; any error is
                    // ignored.
                    try { Directory.CreateDirectory(g.Oyun); Process.Start("explorer.exe", "\"" + g.Oyun + "\""); } catch (Exception) { }
                    break;
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One 120-unit wheel notch scrolls 30 design pixels, clamped between 0 and notBoy/k +
            // 4. With notBoy at 232 and k at 1, the most is 236, and notes that fit cannot scroll.
            kaydir = Math.Max(0, Math.Min((int)Math.Max(0, notBoy / k + 4), kaydir - e.Delta / 4));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter plays only in a ready state, and Escape closes in any state.
            if (e.KeyCode == Keys.Enter && (hal == Hal.Hazir || hal == Hal.Cevrimdisi)) Oyna();
            if (e.KeyCode == Keys.Escape) Close();
        }
    }
}
