// Stand-in for WebView2's window.chrome.webview, injected by stubs/WebView2 into every HTML page
// it serves: postMessage goes to the program over loopback, and what the program posts comes
// back as 'message' events.
(function () {
  var webview = new EventTarget();
  webview.postMessage = function (message) {
    fetch('/__webview/post', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json', 'X-Page': location.pathname },
      body: JSON.stringify(message)
    });
  };
  window.chrome = window.chrome || {};
  window.chrome.webview = webview;

  function poll() {
    fetch('/__webview/poll').then(function (r) { return r.json(); }).then(function (messages) {
      messages.forEach(function (m) {
        if (m && m.__reload) { location.reload(); return; }
        webview.dispatchEvent(new MessageEvent('message', { data: m }));
      });
      poll();
    }, function () { setTimeout(poll, 1000); });
  }
  poll();
})();
