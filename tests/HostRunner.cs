// Test helper: runs the built stand-in host (stubs/host/bin/Host.exe) under mono with a data file
// and a command script written to a temporary folder, and returns everything it printed (lines end in \n).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

static class HostRunner
{
    public static string Root
    {
        get
        {
            var dir = Path.GetDirectoryName(typeof(HostRunner).Assembly.Location);
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs/host/Host.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir ?? throw new InvalidOperationException("repository root not found");
        }
    }

    public static string Run(string dataJson, params string[] script)
    {
        var dir = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var data = Path.Combine(dir, "data.json");
        var commands = Path.Combine(dir, "script.txt");
        File.WriteAllText(data, dataJson, new UTF8Encoding(false));
        File.WriteAllLines(commands, script, new UTF8Encoding(false));
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "stubs/host/bin/Host.exe")}\" --data \"{data}\" --script \"{commands}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        using (var p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(120000))
            {
                p.Kill();
                throw new TimeoutException("host did not finish:\n" + output.Result);
            }
            Directory.Delete(dir, true);
            return (output.Result + err.Result).Replace("\r", "");
        }
    }

    // A data file or an expected line written with ' for " (and ` for a \" inside a JSON string).
    public static string Json(string s)
    {
        return s.Replace("`", "\\\"").Replace('\'', '"');
    }

    // The program's clock (Session.Now): the host's time, 8 hours ahead of UTC, so its today differs from the machine's after 16:00 UTC.
    public static DateTime SessionNow { get { return DateTime.UtcNow.AddHours(8); } }

    // How many times the text stands in the output.
    public static int Count(string output, string text)
    {
        return output.Split(new[] { text }, StringSplitOptions.None).Length - 1;
    }
}
