/*
 * Starts a host process with the plug-in loaded, types commands into it and lets tests block until
 * a matching output line appears. Site writes a new temporary folder holding a version manifest
 * and sample models, then passes that folder to stubs/serve.sh. Stop passes stop to the same
 * script instead.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;
using Xunit.Sdk;

// The tests share one server stand-in and start host processes: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObveZo.Tests;

/// <summary>The start: the Rhino stand-in's host with the plug-in loaded, typed to on stdin.</summary>
internal sealed class RhinoHost : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// _lines is also the lock and monitor that Expect waits on, and _read is the first line Expect
    /// has not yet scanned.
    /// </summary>
    private readonly List<string> _lines = new();
    private int _read;

    public RhinoHost()
    {
        var dir = AppContext.BaseDirectory;
        _process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(dir, "Rhino.exe")}\" \"{Path.Combine(dir, "ObveZo.dll")}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        })!;
        // A null Data marks the end of the stream and is kept as an empty line. PulseAll wakes any
        // waiting Expect.
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_lines)
            {
                _lines.Add(e.Data ?? "");
                Monitor.PulseAll(_lines);
            }
        };
        _process.BeginOutputReadLine();
        // stderr lines don't pulse, so a waiting Expect only scans them when a stdout line arrives
        // or its wait times out.
        _process.ErrorDataReceived += (_, e) =>
        {
            lock (_lines) _lines.Add("stderr: " + e.Data);
        };
        _process.BeginErrorReadLine();
    }

    public string[] Lines
    {
        get { lock (_lines) return _lines.ToArray(); }
    }

    public void Type(params string[] lines)
    {
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Waits for the next line, after the last one expected, that contains the text.</summary>
    public string Expect(string text, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (true)
            {
                // A match moves _read past itself, so two Expect calls with the same text need two
                // matching lines.
                for (; _read < _lines.Count; _read++)
                {
                    if (_lines[_read].Contains(text)) return _lines[_read++];
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new XunitException($"No line with \"{text}\" after:\n{string.Join("\n", _lines)}");
                // Wait releases the lock so the handlers can add lines, and it returns on a pulse
                // or at the deadline. Once the deadline has passed, the rescan fails with every
                // line seen so far.
                Monitor.Wait(_lines, left);
            }
        }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the host has already exited, and that case is
        // ignored.
        try { _process.Kill(); } catch (InvalidOperationException) { }
    }
}

/// <summary>The server stand-in (stubs/serve.sh) serving a new folder: the manifest and the models the tests send.</summary>
internal static class Site
{
    public const string Url = "https://app-studio.example/";

    /// <summary>
    /// With the defaults, the manifest reads {"version": "0.2.1", "bridge": {"api": 1}}. The folder
    /// is named by a new GUID, so no test sees another test's files.
    /// </summary>
    public static void Serve(string version = "0.2.1", int api = 1)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obvezo-site-" + Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "api", "plugin"));
        File.WriteAllText(Path.Combine(dir, "api", "plugin", "version"), $"{{\"version\": \"{version}\", \"bridge\": {{\"api\": {api}}}}}");
        File.WriteAllText(Path.Combine(dir, "aria.step"), "ISO-10303-21;\nDATA;\n#1=CARTESIAN_POINT('',(0.,0.,0.));\n" +
            "#2=CARTESIAN_POINT('',(20.,20.,2.));\n#3=MANIFOLD_SOLID_BREP('Band',#1);\nENDSEC;\nEND-ISO-10303-21;\n");
        File.WriteAllBytes(Path.Combine(dir, "aria.glb"), Glb(("Shank", 10), ("Center Stone", 1.5)));
        File.WriteAllBytes(Path.Combine(dir, "stone.glb"), Glb(("Stone", 1)));
        File.WriteAllText(Path.Combine(dir, "ring.3dm"), "3D Geometry File Format       8");
        File.WriteAllText(Path.Combine(dir, "broken.glb"), "not a model");
        Run(dir);
    }

    public static void Stop() => Run("stop");

    private static void Run(string argument)
    {
        // Walks up from the output folder until stubs/serve.sh is found. Trimming the slash makes
        // GetDirectoryName return the parent. A non-zero exit from the script fails the test.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "serve.sh"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        using var serve = Process.Start("bash", $"\"{Path.Combine(root, "stubs", "serve.sh")}\" \"{argument}\"")!;
        serve.WaitForExit();
        Assert.Equal(0, serve.ExitCode);
    }

    /// <summary>A binary glTF: one mesh node a part, its POSITION extent ±size across and 0 to 2·size up.</summary>
    private static byte[] Glb(params (string Name, double Size)[] parts)
    {
        // Node i uses mesh i, whose POSITION is accessor i. Size 10 gives min (-10,-10,0) and max
        // (10,10,20).
        var json = JsonSerializer.Serialize(new
        {
            asset = new { version = "2.0" },
            nodes = parts.Select((p, i) => new { name = p.Name, mesh = i }),
            meshes = parts.Select((_, i) => new { primitives = new[] { new { attributes = new { POSITION = i } } } }),
            accessors = parts.Select(p => new { componentType = 5126, count = 2, type = "VEC3", min = new[] { -p.Size, -p.Size, 0 }, max = new[] { p.Size, p.Size, 2 * p.Size } }),
        });
        // Pads the JSON chunk with spaces to a multiple of four, so 101 characters gain 3 and
        // become 104.
        var body = Encoding.UTF8.GetBytes(json + new string(' ', (4 - json.Length % 4) % 4));
        using var glb = new MemoryStream();
        using var writer = new BinaryWriter(glb);
        writer.Write(0x46546C67);
        writer.Write(2);
        // The 20 is the 12-byte header plus the 8-byte chunk header (length, type) written next.
        writer.Write(20 + body.Length);
        writer.Write(body.Length);
        writer.Write(0x4E4F534A);
        writer.Write(body);
        return glb.ToArray();
    }
}
