// The answer page: draws what RenderController posts, and posts back "ready", image and link
// clicks, and its scroll metrics. Text is only ever set as text, never as HTML.
(function () {
  "use strict";
  var view = window.chrome && window.chrome.webview;
  var thread = document.getElementById("thread");
  var block = document.getElementById("block");
  var live = null;        // the answer element of the in-flight turn
  var following = false;  // the page was sent to the bottom and not scrolled up since
  var lastTop = 0;

  function post(msg) { if (view) view.postMessage(typeof msg === "string" ? msg : JSON.stringify(msg)); }

  function el(tag, cls, text) {
    var e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text != null) e.textContent = text;
    return e;
  }

  // Answer text: fenced blocks (an open fence runs to the end while streaming) and inline code
  // spans are set apart as pills; the rest stays plain text.
  function fill(target, text) {
    target.textContent = "";
    var fence = /```[^\n]*\n?([\s\S]*?)(?:```|$)/g, last = 0, m;
    while ((m = fence.exec(text)) !== null) {
      inline(target, text.slice(last, m.index));
      var pre = el("pre"); pre.appendChild(el("code", null, m[1].replace(/\n$/, "")));
      target.appendChild(pre);
      last = fence.lastIndex;
      if (m[0].length === 0) break;
    }
    inline(target, text.slice(last));
  }

  function inline(target, text) {
    var parts = text.split(/`([^`\n]+)`/);
    for (var i = 0; i < parts.length; i++) {
      if (i % 2) target.appendChild(el("code", null, parts[i]));
      else if (parts[i]) target.appendChild(document.createTextNode(parts[i]));
    }
  }

  // An index without an image is a screenshot whose file is gone; an image without an index has
  // nothing saved to open.
  function image(entry, into) {
    if (!entry.image) {
      if (entry.imageIndex != null) into.appendChild(el("div", "thumb missing", "Screenshot missing"));
      return;
    }
    var img = el("img", "thumb");
    // A thumbnail grows the page once it loads: a followed answer stays in view, and the overlay's
    // scroll strip gets the new height.
    img.addEventListener("load", function () { if (following) toBottom(); metrics(); });
    img.src = entry.image;
    img.alt = "Screenshot";
    if (entry.imageIndex != null)
      img.addEventListener("click", function () { post({ type: "openImage", index: entry.imageIndex }); });
    else img.style.cursor = "default";
    into.appendChild(img);
  }

  function card(entry) {
    var e = el("section", "entry");
    e.appendChild(el("div", "ts", entry.ts));
    if (entry.type === "note") {
      var note = el("div", "note", entry.text);
      image(entry, note);
      e.appendChild(note);
      return e;
    }
    var prompt = el("div", "prompt", entry.prompt);
    image(entry, prompt);
    e.appendChild(prompt);
    var answer = el("div", "answer");
    if (entry.response == null) answer.classList.add("pending");
    else fill(answer, entry.response);
    e.appendChild(answer);
    return e;
  }

  function render(entries, padBottom) {
    thread.textContent = "";
    live = null;
    (entries || []).forEach(function (entry) { thread.appendChild(card(entry)); });
    pad(padBottom);
  }

  function pad(px) { if (typeof px === "number") document.body.style.paddingBottom = Math.max(0, px) + "px"; }

  function atBottom() {
    var s = document.scrollingElement;
    return s.scrollHeight - s.scrollTop - s.clientHeight < 24;
  }

  function toBottom() { var s = document.scrollingElement; s.scrollTop = s.scrollHeight; following = true; lastTop = s.scrollTop; }

  function metrics() {
    var s = document.scrollingElement;
    post({ type: "scrollmetrics", top: Math.round(s.scrollTop), height: Math.round(s.scrollHeight), client: Math.round(s.clientHeight) });
  }

  function setClass(light) {
    var keep = document.body.classList.contains("colored");
    document.documentElement.className = light ? "light" : "dark";
    document.body.className = (light ? "light" : "dark") + (keep ? " colored" : "");
  }

  var handlers = {
    theme: function (m) { setClass(!!m.light); },
    pills: function (m) {
      document.documentElement.style.setProperty("--block-alpha", m.blockAlpha);
      document.documentElement.style.setProperty("--code-alpha", m.codeAlpha);
    },
    textColor: function (m) {
      document.body.classList.toggle("colored", !!m.color);
      if (m.color) document.body.style.setProperty("--text-color", m.color);
    },
    renderThread: function (m) { render(m.entries, m.padBottom); },
    streamStart: function (m) {
      render(m.entries, m.padBottom);
      var e = card(m.turn);
      thread.appendChild(e);
      live = e.querySelector(".answer");
      toBottom();
    },
    streamToken: function (m) {
      if (!live) return;
      var follow = atBottom();
      live.classList.remove("pending");
      fill(live, m.text);
      if (follow) toBottom();
    },
    error: function (m) {
      if (!live) { var e = el("section", "entry"); live = el("div", "answer"); e.appendChild(live); thread.appendChild(e); }
      live.classList.remove("pending");
      live.classList.add("error");
      live.textContent = m.message;
      live = null;
      toBottom();
    },
    block: function (m) {
      block.hidden = !m.show;
      document.getElementById("block-message").textContent = m.message || "";
      if (m.show) toBottom();
    },
    reset: function () { render([], undefined); block.hidden = true; document.scrollingElement.scrollTop = 0; },
    pad: function (m) { pad(m.padBottom); },
    scrollTo: function (m) { document.scrollingElement.scrollTop = m.top; },
    remetrics: function () { }
  };

  document.getElementById("block-upgrade").addEventListener("click", function (e) {
    e.preventDefault();
    post({ type: "openUrl" });
  });

  if (view) view.addEventListener("message", function (e) {
    var m = typeof e.data === "string" ? JSON.parse(e.data) : e.data;
    var h = m && handlers[m.type];
    if (!h) return;
    h(m);
    metrics();
  });

  // Only a move up stops following: content that grows under the view does not scroll it.
  window.addEventListener("scroll", function () {
    var top = document.scrollingElement.scrollTop;
    if (top < lastTop) following = false; else if (atBottom()) following = true;
    lastTop = top;
    metrics();
  }, { passive: true });
  window.addEventListener("resize", metrics);
  setClass(document.documentElement.className === "light");
  post("ready");
  metrics();
})();
