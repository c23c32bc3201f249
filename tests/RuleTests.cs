/*
 * Checks the navigation, version and staging rules by calling their static entry points with
 * table-driven cases. Each staging case first calls Site.Serve, so the links in its payload point
 * at freshly written files. Payload expands the short quote-free payload text into real JSON.
 */
using System.Text.Json;
using Xunit;

namespace ObveZo.Tests;

/// <summary>The rules the jobs rest on, called directly.</summary>
public class RuleTests
{
    /// <summary>
    /// The host match ignores case and /pricingx is not taken as /pricing. A surface query sends
    /// the root path out of the panel, and relative or file URLs never stay in it.
    /// </summary>
    [Theory]
    [InlineData("https://app-studio.example/projects/1", true)]
    [InlineData("https://rhino-studio.example/pricingx", true)]
    [InlineData("http://localhost:3000/", true)]
    [InlineData("https://checkout.razorpay.com/", true)]
    [InlineData("https://accounts.google.com/o/oauth2/auth", true)]
    [InlineData("https://app-studio.example/pricing", false)]
    [InlineData("https://APP-STUDIO.example/Press/kit", false)]
    [InlineData("https://app-studio.example/?surface=rhino", false)]
    [InlineData("https://example.org/projects/1", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("/projects/1", false)]
    public void Navigation_stays_in_the_panel_only_on_app_paths_of_allowed_hosts(string url, bool inPanel) =>
        Assert.Equal(inPanel, NavigationPolicy.ShouldOpenInPanel(url));

    [Fact]
    public void Only_the_app_hosts_are_Solvolin_hosts()
    {
        Assert.True(NavigationPolicy.IsSolvolinHost("WWW.App-Studio.example"));
        Assert.False(NavigationPolicy.IsSolvolinHost("checkout.razorpay.com"));
    }

    /// <summary>
    /// Versions compare by number per component, so 0.10.0 beats 0.2.1 where text order would not.
    /// A bare 1 and 0.2.2-beta both count as newer, and a non-numeric tag does not.
    /// </summary>
    [Theory]
    [InlineData("0.3.0", true)]
    [InlineData("0.10.0", true)]
    [InlineData("1", true)]
    [InlineData("0.2.2-beta", true)]
    [InlineData("0.2.1", false)]
    [InlineData("0.2.0", false)]
    [InlineData("latest", false)]
    public void A_manifest_version_is_newer_by_number(string candidate, bool newer) =>
        Assert.Equal(newer, VersionCheck.IsNewer(candidate, "0.2.1"));

    [Theory]
    // STEP is the metal; gem-named part GLBs beat the whole GLB, and parts from other hosts are dropped.
    [InlineData("{'stepUrl':'$aria.step','glbUrl':'$aria.glb','parts':[{'name':'Band','glbUrl':'$stone.glb'}," +
                "{'name':'Center Stone','glbUrl':'$stone.glb'},{'name':'Melee','glbUrl':'https://example.org/m.glb'}]}",
                ".step Metal | .glb Center Stone gem scaled")]
    [InlineData("{'stepUrl':'$aria.step','glbUrl':'$aria.glb'}", ".step Metal | .glb Gemstones gem scaled gems-only")]
    [InlineData("{'nurbs3dmUrl':'$ring.3dm','parts':[{'name':'Band','glbUrl':'$stone.glb'},{'name':'Accent','glbUrl':'$stone.glb'}]}",
                ".glb Band scaled | .glb Accent gem scaled")]
    [InlineData("{'nurbs3dmUrl':'$ring.3dm','glbUrl':'$aria.glb','parts':[{'name':'Band','glbUrl':'$stone.glb'}]}", ".3dm Model")]
    [InlineData("{'glbUrl':'$aria.glb'}", ".glb Model scaled")]
    public async Task Send_to_Rhino_stages_the_best_format(string payload, string staged)
    {
        Site.Serve();
        var import = await SendToRhino.StageAsync(Payload(payload));
        // Each part is reduced to its extension, name and flags. In the second case, that gives a
        // .step named Metal and a .glb named Gemstones that is marked gem, scaled and gems-only.
        Assert.Equal(staged, string.Join(" | ", import.Parts.Select(p => Path.GetExtension(p.FilePath) + " " + p.Name +
            (p.IsGem ? " gem" : "") + (p.NeedsGlbUnitFix ? " scaled" : "") + (p.GemsOnly ? " gems-only" : ""))));
    }

    [Theory]
    [InlineData("{'stepUrl':'https://example.org/aria.step'}", "Untrusted model host: example.org")]
    [InlineData("{'projectName':'Aria','glbUrl':''}", "The payload carries no importable format.")]
    [InlineData("['$aria.glb']", "The payload carries no importable format.")]
    public async Task Send_to_Rhino_refuses_what_it_cannot_stage(string payload, string message)
    {
        // The message is compared word for word, so rewording a refusal in StageAsync breaks these
        // cases.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => SendToRhino.StageAsync(Payload(payload)));
        Assert.Equal(message, refusal.Message);
    }

    private static JsonElement Payload(string json) =>
        JsonDocument.Parse(json.Replace('\'', '"').Replace("$", Site.Url)).RootElement.Clone();
}
