using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace CalteTo
{
    /// <summary>
    /// A stand-in for the game's web service, which cannot be had here: it hosts the launcher's own
    /// FakeService (src/FakeService.cs) on this machine, publishes builds of the stand-in game
    /// (stubs/game), holds one account, and answers the server status and the news. Each line typed on
    /// its console publishes the next build. Usage: StandInService.exe [--launcher-update VERSION]
    /// </summary>
    static class StandInProgram
    {
        const string Email = "player@example.com";

        static int Main(string[] args)
        {
            FakeService s = FakeService.Start();
            if (args.Length == 2 && args[0] == "--launcher-update")
            {
                s.LauncherVersion = args[1];
                s.LauncherInstaller = Encoding.UTF8.GetBytes("Stand-in launcher installer " + args[1] + " (not a real .msi)\r\n");
            }
            s.AddAccount(Email, "Speedy", 7);
            s.Status = new ServerStatus { Online = true, Players = 42, Matches = 7, Servers = 3 };
            s.News = "Stand-in service news\r\nThis bulletin comes from the stand-in service on this machine.\r\n"
                + "Type a line in its console to publish the next build, then press UPDATE.\r\n";

            byte[] game = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalvoRa.exe"));
            FakeBuild build = new FakeBuild("standin-0001")
                .Set("GalvoRa.exe", game)
                .Set("UnityPlayer.dll", Noise(100, 200000))
                .Set("GalvoRa_Data/globalgamemanagers", Noise(1, 60000))
                .Set("GalvoRa_Data/sharedassets0.assets", Noise(2, 300000))
                .Set("GalvoRa_Data/level1", Noise(3, 150000));
            s.SetBuild(build);

            Console.WriteLine("Stand-in service for the game's web service.");
            Console.WriteLine("  start the launcher with: --service " + s.Base);
            Console.WriteLine("  sign in with e-mail " + Email + " and code " + FakeService.GoodCode);
            if (s.LauncherInstaller != null) Console.WriteLine("  offers launcher " + s.LauncherVersion);
            Console.WriteLine("Published build " + build.Name + ". Press Enter to publish the next one; Ctrl+C stops.");
            for (int n = 2; Console.ReadLine() != null; n++)
            {
                // Two files change, one is added and one removed, so UPDATE fetches only those.
                build = build.CopyAs("standin-" + n.ToString("0000", CultureInfo.InvariantCulture))
                    .Set("GalvoRa_Data/globalgamemanagers", Noise(n * 10 + 1, 60000))
                    .Set("GalvoRa_Data/sharedassets0.assets", Noise(n * 10 + 2, 300000))
                    .Remove("GalvoRa_Data/level" + (n - 1).ToString(CultureInfo.InvariantCulture))
                    .Set("GalvoRa_Data/level" + n.ToString(CultureInfo.InvariantCulture), Noise(n * 10 + 3, 150000));
                s.SetBuild(build);
                Console.WriteLine("Published build " + build.Name + ": 2 files changed, level" + n + " added, level" + (n - 1) + " removed.");
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static byte[] Noise(int seed, int size)
        {
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }
    }
}
