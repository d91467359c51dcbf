/*
 * Tests the updater against a release laid out on local disk and read through a file URI, each
 * test using its own temporary root kok that Dispose deletes. Sunucu writes two game files and
 * surum.json the way the server serves them and returns a Guncelleyici whose Kurulu is empty and
 * whose Son holds that release. Tests can change the server data or the installed state before
 * calling Eksik, Guncelle or KendiniYenile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

namespace BelvaVel
{
    public class GuncelleyiciTests : IDisposable
    {
        private readonly string kok = Path.Combine(Path.GetTempPath(), "baslatici-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Tests may add notes or a launcher to this release before calling Sunucu, which
        /// serializes it.
        /// </summary>
        private readonly Surum surum = new Surum { surum = "2.0", dosyalar = new List<Dosya>() };

        public void Dispose() { Directory.Delete(kok, true); }

        private static string Sha(byte[] veri)
        {
            // Lowercase on purpose, so every comparison also checks that hashes match regardless
            // of case.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(veri)).Replace("-", "").ToLowerInvariant();
        }

        private static Dosya Yaz(string yol, string ad, string metin)
        {
            var veri = System.Text.Encoding.UTF8.GetBytes(metin);
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            File.WriteAllBytes(yol, veri);
            // boy is the UTF-8 byte count, which differs from the character count when text holds
            // letters such as ç.
            return new Dosya { ad = ad, boy = veri.Length, sha = Sha(veri) };
        }

        // Lays the release under kok/sunucu, as the update server serves it, and reads it.
        private Guncelleyici Sunucu()
        {
            var s = Path.Combine(kok, "sunucu");
            surum.dosyalar.Add(Yaz(Path.Combine(s, "dosyalar", "Oyun.exe"), "Oyun.exe", "oyun"));
            surum.dosyalar.Add(Yaz(Path.Combine(s, "dosyalar", "veri", "harita.txt"), "veri/harita.txt", "kuzey geçidi"));
            File.WriteAllText(Path.Combine(s, "surum.json"), new JavaScriptSerializer().Serialize(surum));
            // The trailing slash is needed because Guncelleyici appends names straight onto the
            // server address.
            var g = new Guncelleyici(new Uri(s).AbsoluteUri + "/", Path.Combine(kok, "Oyun"));
            g.Hazirla();
            g.SurumAl();
            return g;
        }

        [Fact]
        public void UpdatesAnEmptyGameFolderWithProgress()
        {
            var g = Sunucu();
            var olay = new List<Tuple<double, string>>();
            // Only the fraction and the text are kept; the title is ignored.
            g.Ilerle = (a, o, d) => olay.Add(Tuple.Create(o, d));
            Assert.Null(g.Kurulu.surum);
            g.Guncelle(g.Eksik(false));

            Assert.Equal("kuzey geçidi", File.ReadAllText(Path.Combine(g.Oyun, "veri", "harita.txt")));
            Assert.True(File.Exists(g.Exe));
            // The last report must show completion and a remaining time of 0 sn, formatted with
            // decimal commas.
            Assert.Equal(1.0, olay.Last().Item1);
            Assert.Matches(@"^\d+,\d / \d+,\d MB     \d+,\d MB/sn     0 sn$", olay.Last().Item2);
            // Reloading reads surum.json back, showing that Tamam recorded the release.
            g.Hazirla();
            Assert.Equal("2.0", g.Kurulu.surum);
        }

        [Fact]
        public void ShaIsCheckedOnRepairOrNewVersionOnly()
        {
            var g = Sunucu();
            g.Guncelle(g.Eksik(false));
            // This has the same byte count as "kuzey geçidi", 13 bytes, so only a hash check can
            // find the change.
            File.WriteAllText(Path.Combine(g.Oyun, "veri", "harita.txt"), "bozuk dosya!!");   // same length in bytes
            Assert.Empty(g.Eksik(false));
            Assert.Equal("veri/harita.txt", g.Eksik(true).Single().ad);
            // A differing installed version turns hash checks on without asking for a repair.
            g.Kurulu.surum = "1.0";
            Assert.Single(g.Eksik(false));
            File.Delete(g.Exe);
            g.Kurulu.surum = "2.0";
            // With the versions equal again the corrupt map is not hashed, but the deleted exe is
            // still found missing.
            Assert.Equal("Oyun.exe", g.Eksik(false).Single().ad);
        }

        [Fact]
        public void UnreachableServerThrowsWebException()
        {
            // Nothing is expected to answer at this address, so the download fails.
            var g = new Guncelleyici("http://127.0.0.1:9/", Path.Combine(kok, "Oyun"));
            g.Hazirla();
            Assert.Throws<WebException>(() => g.SurumAl());
            // Son stays null because Hazirla cleared it and the failed download never assigned it.
            Assert.Null(g.Son);
        }

        [Fact]
        public void FileMissingOnServerFailsTheUpdate()
        {
            var g = Sunucu();
            // Listed in the release but absent from the server folder, so opening it fails partway
            // through the update.
            g.Son.dosyalar.Add(new Dosya { ad = "yok.dat", boy = 3, sha = "00" });
            Assert.ThrowsAny<Exception>(() => g.Guncelle(g.Eksik(false)));
            // Because the update threw, Tamam never ran and no record was written.
            Assert.Null(g.Kurulu.surum);
        }

        [Fact]
        public void SelfUpdateReplacesOnlyADifferingLauncher()
        {
            var yeni = Yaz(Path.Combine(kok, "sunucu", "Baslatici.exe"), "Baslatici.exe", "yeni baslatici");
            surum.baslatici = yeni;
            var g = Sunucu();
            var exe = Path.Combine(kok, "kurulu", "Baslatici.exe");
            // A stale backup already exists, showing that it is replaced rather than blocking the
            // move.
            Yaz(exe + ".eski", "", "daha eski");
            Yaz(exe, "", "eski baslatici");

            Assert.True(g.KendiniYenile(exe));
            Assert.Equal("yeni baslatici", File.ReadAllText(exe));
            Assert.Equal("eski baslatici", File.ReadAllText(exe + ".eski"));
            // The new launcher now matches the listed hash, so nothing is replaced.
            Assert.False(g.KendiniYenile(exe));
            // With no launcher listed at all, KendiniYenile returns false without hashing.
            g.Son.baslatici = null;
            Assert.False(g.KendiniYenile(exe));
        }

        [Fact]
        public void GameOpenCheckFindsAProcessNamedAfterTheExe()
        {
            var g = new Guncelleyici("", Path.Combine(kok, "Oyun"));
            Directory.CreateDirectory(kok);
            var oyun = Path.Combine(kok, "Oyun");
            // The copy is named Oyun with no extension, so its process name matches the one
            // OyunAcik derives from Oyun.exe; /bin/sleep requires a Unix host.
            File.Copy("/bin/sleep", oyun);
            Assert.False(g.OyunAcik());
            using (var p = Process.Start(oyun, "30"))
            {
                // Gives the started process time to appear in the process list.
                System.Threading.Thread.Sleep(300);
                Assert.True(g.OyunAcik());
                p.Kill();
                p.WaitForExit();
            }
            Assert.False(g.OyunAcik());
        }

        [Fact]
        public void ResimSavesBothScreenshots()
        {
            surum.notlar = new List<SurumNotu> { new SurumNotu { surum = "2.0", tarih = "1.1.2027", maddeler = new List<string> { "yeni zindan" } } };
            var g = Sunucu();
            var yol = Path.Combine(kok, "resim");
            // Both flags are true, matching how Program builds Pencere for --resim.
            using (var p = new Pencere(g, true, true)) p.Resim(yol);
            Assert.True(new FileInfo(yol + "0.png").Length > 0);
            Assert.True(new FileInfo(yol + "1.png").Length > 0);
        }
    }
}
