using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GalvoRaStandIn
{
    /// <summary>
    /// A stand-in for the game GalvoRa, which is a Unity program and is not rebuilt here. The stand-in
    /// service publishes it as GalvoRa.exe, so that PLAY can be seen to start the game for the account
    /// the launcher signed in: it reads the launcher's account.dat (in the data folder, one above the
    /// game folder) and writes one line beside itself naming the player.
    /// </summary>
    static class Program
    {
        // The entropy and the JSON inside are the stored sign-in's documented format (src/AccountStore.cs).
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GalvoRa account v1");

        static int Main()
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string line;
            try
            {
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(here, "..", "account.dat")), Entropy, DataProtectionScope.CurrentUser);
                var account = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(plain));
                line = "GalvoRa (stand-in) started for " + account["name"] + " at " + DateTime.Now.ToString("u");
            }
            catch (Exception e)
            {
                line = "GalvoRa (stand-in) started, but nobody is signed in (" + e.GetType().Name + ")";
            }
            File.WriteAllText(Path.Combine(here, "player.txt"), line + Environment.NewLine);
            Console.WriteLine(line);
            return 0;
        }
    }
}
