/*
 * Imports an exported jewellery model into the active Rhino document in two phases. StageAsync
 * reads a JSON payload and picks which URLs to fetch by a fixed precedence: STEP plus gem parts,
 * then several part GLBs, then a .3dm, then one GLB. It downloads each chosen file to a temp file
 * and returns a StagedImport without touching Rhino. ImportStaged then runs on the main thread. It
 * clears or creates a project layer and imports each staged file onto its own child layer with a
 * metal or gem material. It rescales GLB geometry, selects and zooms to the new objects, and wraps
 * all of it in one undo record.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ObveZo
{
    /// <summary>
    /// "Send to Rhino" — imports the page's export payload: a STEP file (exact metal NURBS), a .3dm,
    /// or GLBs (per part for gemstones, or one whole model when nothing editable exists).
    /// </summary>
    public static class SendToRhino
    {
        /// <summary>
        /// One client serves every download; the two-minute timeout makes a stalled download throw
        /// out of StageAsync rather than hang it.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
        /// <summary>
        /// Case-insensitive substring match, so names like "CenterStone" or "Accent_2" count as
        /// gems; it classifies payload part names here and filters imported object names in
        /// ImportStaged.
        /// </summary>
        private static readonly Regex GemName = new("stone|gem|diamond|accent|melee|center", RegexOptions.IgnoreCase);

        // ---- Phase 1: fetch + unpack, Rhino not touched yet. -------------------------------------

        public static async Task<StagedImport> StageAsync(JsonElement payload)
        {
            // Str yields null only for a missing or non-string property, so the defaults apply
            // only then; an empty string passes through unchanged.
            var projectName = Str(payload, "projectName") ?? "Solvolin";
            var metal = Str(payload, "metal") ?? "yellow_gold";
            var step = Str(payload, "stepUrl");
            var step3dm = Str(payload, "nurbs3dmUrl");
            var glb = Str(payload, "glbUrl");

            var staged = new List<StagedPart>();
            // gemParts is always a subset of allParts: both hold only parts with a non-empty URL
            // that passed the host check.
            var gemParts = new List<(string Url, string Name)>();
            var allParts = new List<(string Url, string Name)>();
            if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in parts.EnumerateArray())
                {
                    // JsonElement.GetString throws when the value is neither a string nor null, so
                    // a numeric glbUrl aborts the whole staging.
                    var url = p.TryGetProperty("glbUrl", out var u) ? u.GetString() : null;
                    var n = p.TryGetProperty("name", out var nm) ? (nm.GetString() ?? "Part") : "Part";
                    // Parts on other hosts are dropped silently here, whereas StageOne throws for
                    // the same case; a relative or malformed URL makes the Uri constructor throw.
                    if (!string.IsNullOrEmpty(url) && IsTrustedHost(url))
                    {
                        allParts.Add((url, n));
                        if (GemName.IsMatch(n)) gemParts.Add((url, n));
                    }
                }
            }

            // Branch order sets precedence; only the first matching branch stages anything.
            if (!string.IsNullOrEmpty(step))
            {
                // Metal comes from STEP; gemstones from the gem-named part GLBs, else from the
                // whole GLB with only its gem-named geometry kept.
                staged.Add(await StageOne(step!, ".step", "Metal", false, false));
                // With STEP plus parts "Band" and "Center Stone", only "Center Stone" is fetched
                // beside the STEP; with no gem-named parts, the whole GLB is fetched and flagged
                // GemsOnly.
                if (gemParts.Count > 0)
                    foreach (var (u, n) in gemParts) staged.Add(await StageOne(u, ".glb", n, true, true));
                else if (!string.IsNullOrEmpty(glb))
                    staged.Add(await StageOne(glb!, ".glb", "Gemstones", true, true) with { GemsOnly = true });
            }
            else if (allParts.Count > 1 || (allParts.Count == 1 && string.IsNullOrEmpty(step3dm) && string.IsNullOrEmpty(glb)))
            {
                // No STEP — the per-part GLBs beat one blob; a single part is staged when nothing else is.
                foreach (var (u, n) in allParts) staged.Add(await StageOne(u, ".glb", n, GemName.IsMatch(n), true));
            }
            else if (!string.IsNullOrEmpty(step3dm))
            {
                // A .3dm gets no unit scaling, unlike every GLB path.
                staged.Add(await StageOne(step3dm!, ".3dm", "Model", false, false));
            }
            else if (!string.IsNullOrEmpty(glb))
            {
                staged.Add(await StageOne(glb!, ".glb", "Model", false, true));
            }

            // Reached when every URL was absent, or when the part list was empty or filtered out
            // by the host check.
            if (staged.Count == 0)
                throw new InvalidOperationException("The payload carries no importable format.");

            return new StagedImport(projectName, staged, metal);
        }

        /// <summary>
        /// The host is checked again because the top-level step, .3dm and GLB URLs were never
        /// checked in StageAsync. The whole body is read into memory and written to a uniquely
        /// named temp file. ImportStaged deletes the file after a successful import.
        /// </summary>
        private static async Task<StagedPart> StageOne(string url, string ext, string name, bool isGem, bool glbFix)
        {
            if (!IsTrustedHost(url))
                throw new InvalidOperationException($"Untrusted model host: {new Uri(url).Host}");
            var bytes = await Http.GetByteArrayAsync(url);
            // The extension is kept because ImportStaged tests for ".step" to choose its final
            // message.
            var path = Path.Combine(Path.GetTempPath(), $"solvolin-{Guid.NewGuid():N}{ext}");
            File.WriteAllBytes(path, bytes);
            return new StagedPart(path, name, isGem, glbFix);
        }

        private static bool IsTrustedHost(string url)
        {
            // Accepts hosts approved by NavigationPolicy.IsSolvolinHost or ending in the listed
            // storage suffixes, compared ignoring case.
            var host = new Uri(url).Host;
            return NavigationPolicy.IsSolvolinHost(host)
                   || host.EndsWith(".blob.vercel-storage.com", StringComparison.OrdinalIgnoreCase)
                   || host.EndsWith(".public.blob.vercel-storage.com", StringComparison.OrdinalIgnoreCase);
        }

        // ---- Phase 2: import into Rhino — on the main thread only. --------------------------------

        public static Outcome ImportStaged(StagedImport staged)
        {
            // A null ActiveDoc returns before any undo record is opened.
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) return new Outcome(false, "No active Rhino document.");

            // Every change below becomes one undo step; the finally closes the record even on the
            // early "no objects" return.
            var undo = doc.BeginUndoRecord("Solvolin build — " + staged.ProjectName);
            try
            {
                var layerName = "Solvolin — " + staged.ProjectName;
                // The group layer is top-level, so its full path equals its name; re-importing the
                // same project finds it and empties it instead of adding a second group.
                var groupIndex = doc.Layers.FindByFullPath(layerName, -1);
                int replaced = 0;
                // replaced counts deleted objects, not layers, and only drives the wording of the
                // final message.
                if (groupIndex >= 0) replaced = ClearLayerTree(doc, groupIndex);
                else
                {
                    var group = new Layer { Name = layerName };
                    groupIndex = doc.Layers.Add(group);
                }
                var groupId = doc.Layers[groupIndex].Id;

                var metalMat = EnsureMetalMaterial(doc, staged.Metal);
                var gemMat = EnsureGemMaterial(doc);
                // The current layer is saved here and restored after the loop, because each part
                // switches it.
                var prevLayer = doc.Layers.CurrentLayerIndex;
                // This document-wide snapshot later picks out everything added across all parts
                // for selection and zooming.
                var before = new HashSet<Guid>(doc.Objects.Select(o => o.Id));
                var anyStep = staged.Parts.Any(p => p.FilePath.EndsWith(".step", StringComparison.OrdinalIgnoreCase));

                int importedTotal = 0;
                foreach (var part in staged.Parts)
                {
                    // Each part gets a fresh child layer whose render material is the gem or the
                    // metal material.
                    var pl = new Layer { Name = part.Name, ParentLayerId = groupId, RenderMaterialIndex = part.IsGem ? gemMat : metalMat };
                    var partLayer = doc.Layers.Add(pl);
                    // Layers.Add returns a negative index on failure, for example when two parts
                    // share a name under the same parent; that part's objects then go onto the
                    // group layer.
                    if (partLayer < 0) partLayer = groupIndex;
                    doc.Layers.SetCurrentLayerIndex(partLayer, true);

                    // This per-part snapshot isolates the objects this one import adds.
                    var partBefore = new HashSet<Guid>(doc.Objects.Select(o => o.Id));
                    // One file per -Import run, ended with _Enter.
                    if (RhinoApp.RunScript($"-_Import \"{part.FilePath}\" _Enter", false))
                    {
                        var newObjs = doc.Objects.Where(o => !partBefore.Contains(o.Id)).ToList();
                        if (part.GemsOnly && newObjs.Count > 0)
                        {
                            // Keep gem-named geometry and drop the rest, or the setting shows up
                            // twice (metal NURBS + GLB mesh).
                            var gems = newObjs.Where(o => GemName.IsMatch(o.Attributes.Name ?? "")).ToList();
                            foreach (var o in newObjs.Except(gems)) doc.Objects.Delete(o.Id, true);
                            if (gems.Count == 0)
                                RhinoApp.WriteLine("Solvolin: no gem-named parts found in the model file — metal only this time.");
                            newObjs = gems;
                        }
                        // Scales about the origin by 0.001, so a vertex at x = 25 ends up at x =
                        // 0.025.
                        if (part.NeedsGlbUnitFix && newObjs.Count > 0)
                        {
                            var s = Transform.Scale(Point3d.Origin, 0.001);
                            foreach (var obj in newObjs) doc.Objects.Transform(obj.Id, s, true);
                            // The list is rebuilt from the document after transforming, so the
                            // layer loop works on the objects as they are now stored; deleted
                            // non-gems are already gone and stay excluded.
                            newObjs = doc.Objects.Where(o => !partBefore.Contains(o.Id)).ToList();
                        }
                        foreach (var obj in newObjs)
                        {
                            obj.Attributes.LayerIndex = partLayer;
                            // MaterialFromLayer makes each object render with its part layer's
                            // material instead of any material that came with the file.
                            obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
                            obj.CommitChanges();
                        }
                        importedTotal += newObjs.Count;
                        try { File.Delete(part.FilePath); } catch { /* staged temp files are disposable */ }
                    }
                }
                doc.Layers.SetCurrentLayerIndex(prevLayer, true);

                // The group layer stays created or cleared in this case; undo reverts it.
                if (importedTotal == 0)
                    return new Outcome(false, "Import produced no objects.");

                var added = doc.Objects.Where(o => !before.Contains(o.Id)).ToList();
                doc.Objects.UnselectAll();
                foreach (var obj in added) obj.Select(true);

                // FindByName returns null when no mode has that name; the views are then only
                // zoomed.
                var shaded = Rhino.Display.DisplayModeDescription.FindByName("Shaded");
                // The arguments request standard model views, not page views.
                foreach (var view in doc.Views.GetViewList(true, false))
                {
                    if (shaded is not null && view.ActiveViewport.DisplayMode.Id != shaded.Id)
                        view.ActiveViewport.DisplayMode = shaded;
                    view.ActiveViewport.ZoomExtentsSelected();
                }
                doc.Views.Redraw();

                var replacedNote = replaced > 0 ? " (replaced the previous version — your own layers untouched)" : "";
                var msg = anyStep
                    ? $"Solvolin: {staged.ProjectName} is in your document — exact NURBS metal + gemstones, {MetalLabel(staged.Metal)} and gem materials applied{replacedNote}."
                    : $"Solvolin: {staged.ProjectName} imported as mesh (editable NURBS not available for this design yet) — {MetalLabel(staged.Metal)} and gem materials applied{replacedNote}.";
                RhinoApp.WriteLine(msg);
                return new Outcome(true, msg);
            }
            finally { doc.EndUndoRecord(undo); }
        }

        /// <summary>Deletes the objects of a layer and its direct child layers, then those child layers — reversible via the undo record.</summary>
        private static int ClearLayerTree(RhinoDoc doc, int parentIndex)
        {
            var parentId = doc.Layers[parentIndex].Id;
            var indices = new List<int> { parentIndex };
            // Every index is scanned, and deleted layers are skipped, to find children by parent
            // id.
            for (int i = 0; i < doc.Layers.Count; i++)
            {
                var l = doc.Layers[i];
                if (l != null && !l.IsDeleted && l.ParentLayerId == parentId) indices.Add(i);
            }
            int deleted = 0;
            foreach (var li in indices)
            {
                // FindByLayer can return null for an empty layer, so an empty array stands in.
                foreach (var ro in doc.Objects.FindByLayer(doc.Layers[li]) ?? Array.Empty<RhinoObject>())
                {
                    doc.Objects.Delete(ro.Id, true);
                    deleted++;
                }
            }
            // Child layers are removed only after their objects are gone.
            foreach (var li in indices.Where(li => li != parentIndex))
                doc.Layers.Delete(li, true);
            return deleted;
        }

        private static string? Str(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// Any unlisted value, including the default "yellow_gold", reads as "gold".
        /// </summary>
        private static string MetalLabel(string m) => m switch
        {
            "white_gold" => "white gold",
            "rose_gold" => "rose gold",
            "platinum" => "platinum",
            "silver" => "silver",
            _ => "gold"
        };

        // ---- Materials ---------------------------------------------------------------------------

        private static int EnsureMetalMaterial(RhinoDoc doc, string metal)
        {
            // Colour components lie in 0..1; an unknown metal falls back to the gold entry.
            var (name, r, g, b, rough) = metal switch
            {
                "white_gold" => ("Solvolin White Gold", 0.86f, 0.86f, 0.88f, 0.24),
                "rose_gold" => ("Solvolin Rose Gold", 0.76f, 0.47f, 0.38f, 0.24),
                "platinum" => ("Solvolin Platinum", 0.80f, 0.82f, 0.85f, 0.28),
                "silver" => ("Solvolin Silver", 0.91f, 0.92f, 0.93f, 0.20),
                _ => ("Solvolin Gold", 0.83f, 0.67f, 0.22f, 0.22)
            };
            // An existing material with this name is reused as is, so changing the values above
            // has no effect on documents that already hold it.
            var idx = doc.Materials.Find(name, true);
            if (idx >= 0) return idx;
            var m = new Material { Name = name };
            // If no physically based view is available, the material is still added, carrying only
            // its name.
            m.ToPhysicallyBased();
            var pbr = m.PhysicallyBased;
            if (pbr is not null)
            {
                pbr.BaseColor = new Rhino.Display.Color4f(r, g, b, 1f);
                pbr.Metallic = 1.0;
                pbr.Roughness = rough;
            }
            return doc.Materials.Add(m);
        }

        /// <summary>
        /// Same find-or-create rule as the metal material: it is shared by every gem layer and is
        /// never refreshed once it exists.
        /// </summary>
        private static int EnsureGemMaterial(RhinoDoc doc)
        {
            var idx = doc.Materials.Find("Solvolin Gem", true);
            if (idx >= 0) return idx;
            var m = new Material { Name = "Solvolin Gem" };
            m.ToPhysicallyBased();
            var pbr = m.PhysicallyBased;
            if (pbr is not null)
            {
                pbr.BaseColor = new Rhino.Display.Color4f(0.95f, 0.97f, 1.0f, 1f);
                pbr.Metallic = 0.0;
                pbr.Roughness = 0.03;
                pbr.Opacity = 0.25;
                pbr.OpacityIOR = 2.42;
            }
            return doc.Materials.Add(m);
        }

        // ---- DTOs --------------------------------------------------------------------------------

        /// <summary>One file ready to import — <see cref="GemsOnly"/> keeps just its gem-named
        /// geometry (set on the whole GLB when STEP arrived without gem part GLBs).</summary>
        public sealed record StagedPart(string FilePath, string Name, bool IsGem, bool NeedsGlbUnitFix, bool GemsOnly = false);
        /// <summary>
        /// Metal defaults to "yellow_gold", which EnsureMetalMaterial and MetalLabel both treat as
        /// gold.
        /// </summary>
        public sealed record StagedImport(string ProjectName, IReadOnlyList<StagedPart> Parts, string Metal = "yellow_gold");
        /// <summary>
        /// Ok is false both for a missing document and for an import that created no objects;
        /// Message is shown to the user.
        /// </summary>
        public sealed record Outcome(bool Ok, string Message);
    }
}
