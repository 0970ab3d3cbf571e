// Stand-in for the launched product (TCAD Viewer), not the product itself: it appends its command line
// to launched.txt beside it and, after an update (TALRONEX_UPDATE_NONCE set), writes the start-up
// receipt that ZalraTix waits for, then stays running about two seconds. With TCADVIEWER_STANDIN_FAIL
// set, such a first start after an update fails at once with code 1 and no receipt.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

internal static class TCADViewer
{
    private static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory, nonce = Environment.GetEnvironmentVariable("TALRONEX_UPDATE_NONCE");
        File.AppendAllText(Path.Combine(folder, "launched.txt"), String.Join(" ", args) + Environment.NewLine);
        if (nonce != null)
        {
            if (Environment.GetEnvironmentVariable("TCADVIEWER_STANDIN_FAIL") != null) return 1;
            object product = ((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(folder, "installed-release.json"))))["product"];
            File.WriteAllText(Path.Combine(folder, ".updates", "ready-" + nonce + ".txt"), Process.GetCurrentProcess().Id + "|" + product);
        }
        Thread.Sleep(2000);
        return 0;
    }
}
