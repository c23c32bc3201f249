/*
 * Injects a script into every document the WebView creates that defines the page-side API object,
 * then routes each web message from the page by its type field. Build acknowledgements and notify
 * messages drive BuildWatchdog and print to the Rhino command line. Send requests go to
 * BridgeContract.HandleSendToRhino, whose callback posts a result carrying the same request id. On
 * the page, each sendToRhino promise waits in a map keyed by an increasing id until the matching
 * result or a five-minute timer resolves it, whichever comes first.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Rhino;

namespace ObveZo;

/// <summary>
/// Wires the page-side <c>window.obveZo</c> API. The page posts
/// <c>solvolin:sendToRhino</c> with a package that gets imported natively;
/// the result goes back as a reply message with the same requestId.
/// </summary>
public static class RhinoBridge
{
    /// <summary>
    /// Has to run before the first navigation, because AddScriptToExecuteOnDocumentCreatedAsync
    /// only affects documents created after it is registered.
    /// </summary>
    public static async Task AttachAsync(CoreWebView2 core)
    {
        string rhinoVersion = RhinoApp.Version.ToString();
        // Braces are doubled only to escape the C# interpolation. The early return keeps a second
        // run in the same document from replacing the object and its pending map. Ids start at 1,
        // and a result whose requestId is no longer pending is ignored.
        string script = $@"(() => {{
  if (window.obveZo) return;
  const pending = new Map();
  let nextId = 1;
  window.chrome.webview.addEventListener('message', (e) => {{
    const msg = e.data;
    if (!msg || msg.type !== 'solvolin:result' || !pending.has(msg.requestId)) return;
    const {{ resolve }} = pending.get(msg.requestId);
    pending.delete(msg.requestId);
    resolve({{ ok: !!msg.ok, message: msg.message || '' }});
  }});
  window.obveZo = {{
    isRhino: true,
    rhinoVersion: '{rhinoVersion}',
    pluginVersion: '{SolvolinPlugin.PluginVersion}',
    bridgeApi: {BridgeContract.BridgeApiVersion},
    ackBuild() {{
      window.chrome.webview.postMessage({{ type: 'solvolin:ack-build' }});
    }},
    notify(message, live) {{
      const body = {{ type: 'solvolin:notify', message: String(message || '') }};
      if (live !== undefined) body.live = !!live;
      window.chrome.webview.postMessage(body);
    }},
    sendToRhino(payload) {{
      return new Promise((resolve) => {{
        const requestId = nextId++;
        pending.set(requestId, {{ resolve }});
        window.chrome.webview.postMessage({{ type: 'solvolin:sendToRhino', requestId, payload }});
        // Never leave the UI hanging: a 5-minute local timeout resolves honestly.
        setTimeout(() => {{
          if (pending.has(requestId)) {{
            pending.delete(requestId);
            resolve({{ ok: false, message: 'Rhino did not respond (timeout).' }});
          }}
        }}, 300000);
      }});
    }},
  }};
}})();";
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script);

        // These delegates capture this core, so a later AttachAsync call replaces them.
        PanelChannel.ExecuteScript = (js) => core.ExecuteScriptAsync(js);
        PanelChannel.ReloadPage = () => core.Reload();

        core.WebMessageReceived += (_, e) =>
        {
            JsonElement msg;
            // A message that is not valid JSON, or that has no type property, is dropped without a
            // reply.
            try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
            catch { return; }
            if (!msg.TryGetProperty("type", out var t)) return;

            if (t.GetString() == "solvolin:ack-build")
            {
                BuildWatchdog.AckReceived();
                RhinoApp.WriteLine(
                    "Solvolin: brief accepted — building now (2D graphic → CAD sheet → 3D). " +
                    "The piece will appear in your viewport (~3-5 minutes; progress prints here).");
                return;
            }

            // Build feedback posted by the page's notify(): `live: true` keeps
            // the build alive, `live: false` ends it, no flag is a plain pulse.
            if (t.GetString() == "solvolin:notify")
            {
                // Only a JSON true counts as alive. Any other present value, such as false, null
                // or "yes", calls Complete.
                if (msg.TryGetProperty("live", out var lv))
                {
                    if (lv.ValueKind == JsonValueKind.True) BuildWatchdog.PulseAlive();
                    else BuildWatchdog.Complete();
                }
                else
                {
                    BuildWatchdog.Pulse();
                }
                // A notify with no message still prints the prefix alone.
                RhinoApp.WriteLine("Solvolin: " + (msg.TryGetProperty("message", out var message) ? message.GetString() : ""));
                return;
            }

            if (t.GetString() != "solvolin:sendToRhino") return;

            // A missing id becomes 0, which the page never issues because its ids start at 1, so
            // that reply resolves nothing. The payload is cloned because the handler may finish
            // after this callback returns.
            int requestId = msg.TryGetProperty("requestId", out var rid) ? rid.GetInt32() : 0;
            JsonElement payload = msg.TryGetProperty("payload", out var p) ? p.Clone() : default;

            BridgeContract.HandleSendToRhino(payload, (ok, resultMessage) =>
            {
                string respond = JsonSerializer.Serialize(new
                {
                    type = "solvolin:result",
                    requestId,
                    ok,
                    message = resultMessage,
                });
                // Any exception from posting is swallowed, so a failed reply never reaches Rhino.
                try { core.PostWebMessageAsJson(respond); } catch { /* panel closed mid-import */ }
            });
        };
    }
}
