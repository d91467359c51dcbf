/*
 * Compares the game folder with the release described by the update server's surum.json, downloads
 * whatever is missing or changed, and then records that release locally. Callers run Hazirla to
 * load the installed record into Kurulu and SurumAl to fetch the server release into Son. Eksik
 * then picks the files to fetch and Guncelle downloads them, finishing with Tamam, which writes
 * Son as the new record. KendiniYenile uses the same Son to swap the launcher's own executable,
 * and Ilerle, when set, receives progress while files stream in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BelvaVel
{
    // sunucudaki surum.json ile oyun klasorundeki surum.json ayni bicimde
    internal sealed class Surum
    {
        public string surum;
        public List<SurumNotu> notlar;
        public List<Dosya> dosyalar;
        public Dosya baslatici;
    }

    internal sealed class SurumNotu
    {
        public string surum, tarih;
        public List<string> maddeler;
    }

    internal sealed class Dosya
    {
        public string ad;                       // oyun klasorune gore, '/' ile
        public long boy;
        public string sha;                      // SHA-256, hex
    }

    /// <summary>
    /// Reads the release from the update server and brings the game folder and the launcher up to
    /// it. Server layout: surum.json, dosyalar/&lt;ad&gt; for each game file and &lt;baslatici.ad&gt;
    /// for the newest launcher.
    /// </summary>
    internal sealed class Guncelleyici
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Formats progress numbers with a decimal comma, so 8.4 is shown as "8,4".
        /// </summary>
        private static readonly NumberFormatInfo Virgul = new NumberFormatInfo { NumberDecimalSeparator = "," };
        private readonly string sunucu;
        public readonly string Oyun, Exe;
        /// <summary>
        /// Receives a title, the finished fraction from 0 to 1 and a text line; it is optional and
        /// skipped when null.
        /// </summary>
        public Action<string, double, string> Ilerle;
        /// <summary>
        /// Kurulu starts empty, so its null surum differs from any server version until a record is
        /// loaded or written.
        /// </summary>
        public Surum Kurulu = new Surum(), Son;

        public Guncelleyici(string sunucu, string oyun)
        {
            this.sunucu = sunucu;
            Oyun = oyun;
            Exe = Path.Combine(oyun, "Oyun.exe");
        }

        private string Kayit { get { return Path.Combine(Oyun, "surum.json"); } }

        public void Hazirla()
        {
            // Clearing Son first means a failed SurumAl afterwards leaves it null rather than
            // holding an older release.
            Son = null;
            Directory.CreateDirectory(Oyun);
            // With no record yet Kurulu.surum is null, so the next Eksik compares the hash of
            // every file that has the right size.
            Kurulu = File.Exists(Kayit) ? Json.Deserialize<Surum>(File.ReadAllText(Kayit)) : new Surum();
        }

        public void SurumAl()
        {
            using (var w = new WebClient { Encoding = Encoding.UTF8 })
                Son = Json.Deserialize<Surum>(w.DownloadString(sunucu + "surum.json"));
        }

        // Returns true when the launcher at exe was replaced; the old one stays as exe + ".eski".
        public bool KendiniYenile(string exe)
        {
            var b = Son.baslatici;
            // Esit ignores case, so a lowercase hash from the server matches the uppercase hex
            // made by Sha.
            if (b == null || Esit(Sha(exe), b.sha)) return false;
            string gelen = exe + ".yeni", eski = exe + ".eski";
            // Downloading to a side file first means a failed download leaves the launcher at exe
            // untouched.
            using (var w = new WebClient()) w.DownloadFile(sunucu + b.ad, gelen);
            // Any earlier backup is removed because File.Move fails when its target exists.
            File.Delete(eski);
            File.Move(exe, eski);
            File.Move(gelen, exe);
            return true;
        }

        public bool OyunAcik()
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)).Length > 0;
        }

        // tam ya da surum degistiyse boyu tutan dosyalarin SHA'si da denetlenir
        public List<Dosya> Eksik(bool tam)
        {
            // Size alone is trusted only when the installed version equals the server's; on repair
            // or a version change, hashes are compared too.
            bool sha = tam || Kurulu.surum != Son.surum;
            return Son.dosyalar.Where(d =>
            {
                var yol = Path.Combine(Oyun, d.ad);
                // The checks short-circuit left to right, so a file is hashed only when it exists,
                // has the listed size and sha is set.
                return !File.Exists(yol) || new FileInfo(yol).Length != d.boy || sha && !Esit(Sha(yol), d.sha);
            }).ToList();
        }

        public void Guncelle(List<Dosya> liste)
        {
            // hepsi comes from the listed sizes while biten counts bytes actually read, so the
            // fraction follows what the server really sends.
            long hepsi = liste.Sum(d => d.boy), biten = 0;
            var sure = Stopwatch.StartNew();
            var tampon = new byte[81920];
            using (var w = new WebClient())
                foreach (var d in liste)
                {
                    var yol = Path.Combine(Oyun, d.ad);
                    // Names with '/' may hold subfolders, as in veri/harita.txt, and those folders
                    // must exist before File.Create.
                    Directory.CreateDirectory(Path.GetDirectoryName(yol));
                    using (var giris = w.OpenRead(sunucu + "dosyalar/" + d.ad))
                    using (var cikis = File.Create(yol))
                        for (int n; (n = giris.Read(tampon, 0, tampon.Length)) > 0; )
                        {
                            cikis.Write(tampon, 0, n);
                            biten += n;
                            Bildir(biten, hepsi, sure.Elapsed.TotalSeconds);
                        }
                }
            // This extra report covers an empty list, where the loop never runs and the shown
            // fraction is 1.
            Bildir(biten, hepsi, sure.Elapsed.TotalSeconds);
            // Reached only when every file has downloaded; an exception before it leaves
            // surum.json and Kurulu as they were.
            Tamam();
        }

        // "41,6 / 67,1 MB     8,4 MB/sn     3 sn"
        private void Bildir(long biten, long hepsi, double saniye)
        {
            if (Ilerle == null) return;
            const double MB = 1024 * 1024;
            // The floor of 0.001 s avoids dividing by zero at the first read. Example: 40 MB of
            // 100 MB after 5 s gives 8 MB/sn, fraction 0.4 and remaining Ceiling(60 / 8) = 8 sn.
            double hiz = biten / Math.Max(saniye, 0.001);
            // With no bytes yet the speed is 0, and the remaining time is shown as 0 instead of
            // being divided out.
            long kalan = hiz > 0 ? (long)Math.Ceiling((hepsi - biten) / hiz) : 0;
            Ilerle("Güncelleniyor", hepsi > 0 ? (double)biten / hepsi : 1,
                string.Format(Virgul, "{0:0.0} / {1:0.0} MB     {2:0.0} MB/sn     {3} sn", biten / MB, hepsi / MB, hiz / MB, kalan));
        }

        public void Tamam()
        {
            var metin = Json.Serialize(Son);
            File.WriteAllText(Kayit, metin);
            // Kurulu is a copy, so changing it (as Pencere.Resim does) leaves Son as it is.
            Kurulu = Json.Deserialize<Surum>(metin);
        }

        private static bool Esit(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Sha(string yol)
        {
            using (var s = File.OpenRead(yol))
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "");
        }
    }
}
