using Xunit;

namespace ObveZo.Tests;

/// <summary>Each job from the start, as a user types it.</summary>
public class JobTests
{
    /// <summary>
    /// The host splits a line into at most three words, so everything after "Page post " stays one
    /// argument even if the JSON holds spaces.
    /// </summary>
    private const string Post = "Page post ";
    /// <summary>
    /// Left open after requestId: a test appends the id, then AriaPayload or its own payload and a
    /// closing brace.
    /// </summary>
    private const string Send = Post + "{\"type\":\"solvolin:sendToRhino\",\"requestId\":";
    /// <summary>
    /// Its two final braces close the payload and then the message.
    /// </summary>
    private const string AriaPayload = ",\"payload\":{\"projectName\":\"Aria\",\"metal\":\"rose_gold\"," +
        "\"stepUrl\":\"" + Site.Url + "aria.step\",\"glbUrl\":\"" + Site.Url + "aria.glb\"}}";

    [Fact]
    public void Plugin_load_succeeds_and_registers_the_panel()
    {
        using var rhino = new RhinoHost();
        rhino.Expect("SolvolinPlugin: OnLoad Success");
        // The host prints the captions followed by ". Commands:", so this matches only while
        // Solvolin is the one registered panel.
        rhino.Expect("Panels: Solvolin.");
    }

    [Fact]
    public void Solvolin_opens_the_panel_on_PanelHome_with_the_bridge()
    {
        using var rhino = new RhinoHost();
        rhino.Type("Solvolin");
        rhino.Expect("Page: loaded " + NavigationPolicy.PanelHome + " (1 script(s) run on document created)");
        rhino.Expect("Solvolin: Success");
    }

    [Fact]
    public void Page_navigations_new_windows_and_permissions_follow_the_policy()
    {
        using var rhino = new RhinoHost();
        rhino.Type("Solvolin", "Page navigate https://app-studio.example/projects/1", "Page navigate https://app-studio.example/pricing",
            "Page open https://example.org/", "Page permission https://app-studio.example/", "Page permission https://example.org/");
        rhino.Expect("Page: loaded https://app-studio.example/projects/1");
        // Same host as /projects/1 yet cancelled, so the policy looks past the host to the path.
        rhino.Expect("Page: cancelled https://app-studio.example/pricing");
        rhino.Expect("Page: new window https://example.org/ handled");
        rhino.Expect("Page: permission https://app-studio.example/ Allow");
        rhino.Expect("Page: permission https://example.org/ Deny");
    }

    [Fact]
    public void SolvolinBuild_dispatches_the_brief_and_opens_a_closed_panel()
    {
        using var rhino = new RhinoHost();
        // ClosePanel disposes the panel, so this SolvolinBuild only reopens it and asks to be run
        // again.
        rhino.Type("Solvolin", "ClosePanel", "SolvolinBuild");
        rhino.Expect("Panels closed");
        rhino.Expect("Page: loaded " + NavigationPolicy.PanelHome);
        rhino.Expect("Solvolin: opening the panel — run SolvolinBuild again");
        // The first run is answered with an empty line and expected to end in Cancel; the second
        // answer ends in a backslash, so the edit box joins it and "in platinum" with a newline.
        rhino.Type("SolvolinBuild", "", "SolvolinBuild", "a \"halo\" ring\\", "in platinum", "SolvolinBuild");
        rhino.Expect("SolvolinBuild: Cancel");
        rhino.Expect("Page: script (function(){ window.__solvolinBuildAck = false; window.dispatchEvent(new CustomEvent('solvolin:rhino-build'," +
                     " { detail: {\"text\":\"a \\u0022halo\\u0022 ring\\nin platinum\"} }));");
        rhino.Expect("Solvolin: brief sent");
        // The default now holds a newline, so only the prompt's first line ends in "ring".
        rhino.Expect("Describe the jewellery to build: <a \"halo\" ring");
    }

    [Fact]
    public void Page_ack_and_notify_print_on_the_command_line()
    {
        using var rhino = new RhinoHost();
        rhino.Type("Solvolin", "SolvolinBuild", "ring", Post + "{\"type\":\"solvolin:ack-build\"}",
            Post + "{\"type\":\"solvolin:notify\",\"message\":\"CAD sheet ready\",\"live\":true}");
        rhino.Expect("Solvolin: brief accepted");
        rhino.Expect("Solvolin: CAD sheet ready");
    }

    [Fact]
    public void Watchdog_phases_follow_the_page_messages()
    {
        // Without an ack, or with only a plain pulse (ignored while awaiting the ack), the 12 s check fires.
        var cases = new (string? Message, bool Fires)[]
        {
            (null, true),
            ("{\"type\":\"solvolin:notify\",\"message\":\"m\"}", true),
            ("{\"type\":\"solvolin:ack-build\"}", false),
            ("{\"type\":\"solvolin:notify\",\"message\":\"m\",\"live\":true}", false),
            ("{\"type\":\"solvolin:notify\",\"message\":\"m\",\"live\":false}", false),
        };
        // All five hosts run side by side so that one wait covers every case.
        var hosts = new List<RhinoHost>();
        try
        {
            foreach (var (message, _) in cases)
            {
                var host = new RhinoHost();
                hosts.Add(host);
                host.Type("Solvolin", "SolvolinBuild", "ring");
                if (message is not null) host.Type(Post + message);
                host.Expect("Solvolin: brief sent");
            }
            // 14 s leaves 2 s of margin past the 12 s check.
            Thread.Sleep(14_000);
            for (int i = 0; i < cases.Length; i++)
            {
                Assert.True(cases[i].Fires == hosts[i].Lines.Any(l => l.Contains("the panel did not confirm the brief")), cases[i].Message);
            }
        }
        finally
        {
            // In finally, so a failing Expect still disposes every host started so far.
            hosts.ForEach(h => h.Dispose());
        }
    }

    [Fact]
    public void Send_to_Rhino_imports_the_model_and_replies_to_the_page()
    {
        Site.Serve();
        using var rhino = new RhinoHost();
        rhino.Type("Solvolin", Send + "7" + AriaPayload);
        rhino.Expect("Page: message {\"type\":\"solvolin:result\",\"requestId\":7,\"ok\":true");
        rhino.Type("List");
        rhino.Expect("Layer \"Solvolin — Aria\" material none");
        rhino.Expect("Layer \"Solvolin — Aria::Metal\" material Solvolin Rose Gold");
        rhino.Expect("Layer \"Solvolin — Aria::Gemstones\" material Solvolin Gem");
        // STEP metal keeps its millimetres; of the whole GLB only the gem-named part stays, scaled metres → mm.
        rhino.Expect("Object \"Band\" layer \"Solvolin — Aria::Metal\" extent (0,0,0) to (20,20,2)");
        // In millimetres, so the GLB's bounds were -0.0015 to 0.0015 and 0 to 0.003 metres, each
        // times 1000.
        rhino.Expect("Object \"Center Stone\" layer \"Solvolin — Aria::Gemstones\" extent (-1.5,-1.5,0) to (1.5,1.5,3)");
        rhino.Expect("2 object(s)");
        // A second send of the same project replaces the first: its reply says so and the count
        // stays at 2.
        rhino.Type(Send + "8" + AriaPayload);
        Assert.Contains("replaced the previous version", rhino.Expect("\"requestId\":8,\"ok\":true"));
        rhino.Type("List");
        rhino.Expect("2 object(s)");
    }

    [Fact]
    public void Send_to_Rhino_refusals_reply_ok_false()
    {
        Site.Serve();
        using var rhino = new RhinoHost();
        rhino.Type("Solvolin");
        // Each payload is paired with text its ok:false reply must contain: an unlisted host, no
        // model URL, a served file that yields no objects.
        var refusals = new[]
        {
            ("{\"glbUrl\":\"https://example.org/aria.glb\"}", "Could not fetch the model: Untrusted model host: example.org"),
            ("{\"projectName\":\"Aria\"}", "The payload carries no importable format."),
            ("{\"glbUrl\":\"" + Site.Url + "broken.glb\"}", "Import produced no objects."),
        };
        for (int id = 0; id < refusals.Length; id++)
        {
            rhino.Type(Send + id + ",\"payload\":" + refusals[id].Item1 + "}");
            Assert.Contains(refusals[id].Item2, rhino.Expect($"\"requestId\":{id},\"ok\":false"));
        }
    }

    [Fact]
    public void SolvolinSend_dispatches_the_viewport_capture()
    {
        using var rhino = new RhinoHost();
        rhino.Type("SolvolinSend");
        rhino.Expect("Solvolin: opening the panel — run SolvolinSend again");
        rhino.Type("SolvolinSend");
        var script = rhino.Expect("Page: script window.dispatchEvent(new CustomEvent('solvolin:rhino-reference', { detail: {\"imageDataUrl\":\"data:image/png;base64,iVBOR");
        Assert.Contains("\"viewport\":\"Perspective viewport\"", script);
        rhino.Expect("SolvolinSend: Success");
    }

    [Fact]
    public void SolvolinReload_reloads_the_open_page_or_opens_the_panel()
    {
        using var rhino = new RhinoHost();
        rhino.Type("SolvolinReload", "SolvolinReload");
        rhino.Expect("Solvolin: the panel was not open — opening it now");
        rhino.Expect("Page: reload");
        rhino.Expect("Page: loaded " + NavigationPolicy.PanelHome);
        rhino.Expect("Solvolin: reloading the panel page");
    }

    [Fact]
    public void Version_check_nudges_marks_a_stale_bridge_and_is_silent_offline()
    {
        // Served 0.3.0 against the plug-in's 0.2.1, the nudge comes at start with nothing typed.
        Site.Serve("0.3.0");
        using (var rhino = new RhinoHost())
        {
            rhino.Expect("Solvolin: version 0.3.0 is available (you have 0.2.1)");
        }

        Site.Serve(api: 2);
        using (var rhino = new RhinoHost())
        {
            rhino.Expect("Solvolin: this plugin is too old for the current Solvolin server");
            rhino.Type("Solvolin", Send + "1" + AriaPayload);
            Assert.Contains("The Solvolin plugin is outdated for this server", rhino.Expect("\"requestId\":1,\"ok\":false"));
        }

        // Offline, commands still run and after 2 s no line mentions a version.
        Site.Stop();
        using (var rhino = new RhinoHost())
        {
            rhino.Type("Solvolin");
            rhino.Expect("Solvolin: Success");
            Thread.Sleep(2000);
            Assert.DoesNotContain(rhino.Lines, l => l.Contains("version") || l.Contains("too old"));
        }
        // Restores the default site for tests that run after this one.
        Site.Serve();
    }
}
