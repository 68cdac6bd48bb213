// Injected into every document: the page's only way to the desktop program. Messages use
// protocol 1; a request is settled by the reply that carries its id.
(function () {
    var webview = window.chrome && window.chrome.webview;
    if (!webview || window.shopDesktop) return;
    var next = 0, pending = {}, handlers = {};
    webview.addEventListener('message', function (e) {
        var message = e.data;
        if (!message || message.protocol !== 1) return;
        if (message.reply !== undefined && pending[message.reply]) {
            var request = pending[message.reply];
            delete pending[message.reply];
            if (message.ok) request.resolve(message.data); else request.reject(new Error(message.error));
        } else if (message.event !== undefined) {
            (handlers[message.event] || []).forEach(function (handler) { handler(message.data); });
        }
    });
    Object.defineProperty(window, 'shopDesktop', { value: Object.freeze({
        request: function (type, fields) {
            var id = 'r' + (++next);
            return new Promise(function (resolve, reject) {
                pending[id] = { resolve: resolve, reject: reject };
                webview.postMessage(Object.assign({}, fields, { protocol: 1, id: id, type: type }));
            });
        },
        on: function (event, handler) { (handlers[event] = handlers[event] || []).push(handler); }
    }) });
})();
