using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BelvaVel
{
    static class Program
    {
        // --yeni: started by its own self-update; --deneme: trial run, no self-update;
        // --resim <yol>: saves the two screenshots <yol>0.png and <yol>1.png and exits.
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var g = new Guncelleyici(ConfigurationManager.AppSettings["sunucu"], Path.Combine(Application.StartupPath, "Oyun"));
            int resim = Array.IndexOf(args, "--resim");
            if (resim >= 0)
            {
                g.Hazirla();
                g.SurumAl();
                using (var p = new Pencere(g, true, true)) p.Resim(args[resim + 1]);
                return;
            }
            Application.Run(new Pencere(g, args.Contains("--yeni"), args.Contains("--deneme")));
        }
    }
}
