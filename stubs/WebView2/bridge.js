// Stand-in for WebView2's window.chrome.webview, injected by stubs/WebView2 into every HTML page
// it serves: postMessage goes to the program over loopback, and what the program posts comes
// back as 'message' events. Messages posted before the page learns where the list stands wait.
(function () {
  var webview = new EventTarget();
  var cursor = null, outbox = [];

  function send(message) {
    fetch('/__webview/post', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json', 'X-Page': location.pathname },
      body: JSON.stringify(message)
    });
  }

  webview.postMessage = function (message) {
    if (cursor === null) outbox.push(message); else send(message);
  };
  window.chrome = window.chrome || {};
  window.chrome.webview = webview;

  function poll() {
    fetch('/__webview/poll?after=' + cursor).then(function (r) { return r.json(); }).then(function (r) {
      cursor = r.cursor;
      r.messages.forEach(function (m) {
        if (m && m.__reload) { location.reload(); return; }
        webview.dispatchEvent(new MessageEvent('message', { data: m }));
      });
      poll();
    }, function () { setTimeout(poll, 1000); });
  }

  fetch('/__webview/poll?after=-1').then(function (r) { return r.json(); }).then(function (r) {
    cursor = r.cursor;
    outbox.splice(0).forEach(send);
    poll();
  });
})();
