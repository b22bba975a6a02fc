// Injected into every page: window.fastshell talks to Bridge through window.chrome.webview.
(() => {
    const webview = window.chrome.webview;
    const pending = new Map();
    const handlers = {};
    let nextId = 1;

    webview.addEventListener("message", e => {
        const msg = e.data;
        if (msg.id === undefined) {
            (handlers[msg.event] || []).forEach(h => h(msg.payload));
            return;
        }
        const call = pending.get(msg.id);
        pending.delete(msg.id);
        if (msg.error !== undefined) call?.reject(new Error(msg.error));
        else call?.resolve(msg.result);
    });

    window.fastshell = {
        invoke: (method, ...args) => new Promise((resolve, reject) => {
            const id = nextId++;
            pending.set(id, { resolve, reject });
            webview.postMessage({ id, method, args });
        }),
        on: (event, handler) => (handlers[event] ||= []).push(handler),
    };

    const report = (...args) => webview.postMessage({ method: "__jsError", args: args.map(String) });
    window.addEventListener("error", e => report(e.message, e.filename, e.lineno));
    window.addEventListener("unhandledrejection", e => report(e.reason));
})();
