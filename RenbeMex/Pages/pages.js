// Lien avec la fenêtre RenbeMex : la page envoie { type, … }, l'hôte répond { type, data }.
const host = {
  handlers: {},
  send(type, args) { window.chrome?.webview?.postMessage({ type, ...args }); },
  on(type, handler) { this.handlers[type] = handler; },
};

window.chrome?.webview?.addEventListener('message', e => {
  const msg = e.data;
  if (!msg || !msg.type) return;
  if (msg.type === 'theme') {
    for (const [name, value] of Object.entries(msg.data || {})) document.documentElement.style.setProperty(name, value);
  }
  host.handlers[msg.type]?.(msg.data);
});

// Chaque page demande le thème à son chargement.
host.send('theme');

function el(id) { return document.getElementById(id); }

function say(id, text, kind) {
  const node = el(id);
  node.textContent = text;
  node.className = kind || 'muted';
}
