// Joins the Blazor viewer to the desktop host's bridge (window.__dtsxVsCodeHost, "dtsx-file-payload"
// events, window.chrome.webview.postMessage).
window.dtsxViewerBridge = {
    register(viewer) {
        const load = (payload) => payload && viewer.invokeMethodAsync("LoadAsync", JSON.stringify(payload));
        window.addEventListener("dtsx-file-payload", (event) => load(event.detail));
        window.dtsxViewer = {
            locateProfileTask: (entryPath, dtsId) => viewer.invokeMethodAsync("LocateProfileTaskAsync", entryPath ?? "", dtsId ?? "")
        };
        load(window.__dtsxVsCodeHost?.getLatestPayload());
    },
    post(json) {
        window.chrome?.webview?.postMessage(JSON.parse(json));
    }
};
