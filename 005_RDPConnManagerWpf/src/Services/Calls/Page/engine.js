// The call engine's page script. CallEngine posts {id, op, args}; each op answers
// {re: id, ok, result} or {re: id, ok: false, error, message}. Events go up as {ev, ...}.
'use strict';
const host = window.chrome.webview;
const post = m => host.postMessage(m);
const ctx = new AudioContext();
const peers = new Map();
const sounds = new Map();
const playing = new Map();
let settings = {};
let mic = null;
let micTest = false;
let camera = null;
let screen = null;
let preview = null;
let ring = null;
let muted = false;

function fail(name, message) { const e = new Error(message || name); e.name = name; return e; }
const clamp = (v, d) => Number.isFinite(v) ? Math.min(Math.max(v, 0), 1) : d;

function audioConstraints(s) {
  return {
    deviceId: s.microphoneId ? { exact: s.microphoneId } : undefined,
    echoCancellation: s.echoCancellation !== false,
    noiseSuppression: s.noiseSuppression !== false,
    autoGainControl: s.autoGainControl !== false,
  };
}

function videoConstraints(s) {
  const height = { '1080': 1080, '720': 720, '480': 480 }[s.videoResolution];
  return { deviceId: s.cameraId ? { exact: s.cameraId } : undefined, height: height ? { ideal: height } : undefined };
}

function analyser(stream) {
  const node = ctx.createAnalyser();
  node.fftSize = 512;
  ctx.createMediaStreamSource(stream).connect(node);
  return node;
}

function level(node) {
  if (!node) return 0;
  const data = new Float32Array(node.fftSize);
  node.getFloatTimeDomainData(data);
  let sum = 0;
  for (const v of data) sum += v * v;
  return Math.min(1, Math.sqrt(sum / data.length) * 4);
}

// The microphone as it is sent: the raw capture through a gain node.
async function getMic(s) {
  if (mic && mic.deviceId === (s.microphoneId || '')) return mic;
  closeMic();
  const raw = await navigator.mediaDevices.getUserMedia({ audio: audioConstraints(s) });
  const gain = ctx.createGain();
  gain.gain.value = Number.isFinite(s.microphoneGain) ? s.microphoneGain : 1;
  const out = ctx.createMediaStreamDestination();
  ctx.createMediaStreamSource(raw).connect(gain).connect(out);
  const track = out.stream.getAudioTracks()[0];
  track.enabled = !muted;
  mic = { raw, gain, track, stream: out.stream, analyser: analyser(raw), deviceId: s.microphoneId || '' };
  for (const p of peers.values()) {
    const sender = p.pc.getSenders().find(x => x.track && x.track.kind === 'audio');
    if (sender) await sender.replaceTrack(track);
  }
  return mic;
}

function closeMic() {
  if (!mic) return;
  mic.raw.getTracks().forEach(t => t.stop());
  mic = null;
}

// An <audio> element playing a stream or URL on the chosen output device.
async function output(source, sinkId, volume, loop) {
  const audio = new Audio();
  if (typeof source === 'string') audio.src = source; else audio.srcObject = source;
  audio.volume = clamp(volume, 1);
  audio.loop = !!loop;
  if (sinkId && audio.setSinkId) await audio.setSinkId(sinkId).catch(() => {});
  await audio.play();
  return audio;
}

// A tone pattern [hz, ms] rendered live, repeated when loop is set.
function tone(pattern, loop) {
  const dest = ctx.createMediaStreamDestination();
  const total = pattern.reduce((n, [, ms]) => n + ms, 0);
  const schedule = () => {
    let at = ctx.currentTime;
    for (const [hz, ms] of pattern) {
      if (hz > 0) {
        const osc = ctx.createOscillator();
        const env = ctx.createGain();
        osc.frequency.value = hz;
        env.gain.setValueAtTime(0.4, at);
        env.gain.linearRampToValueAtTime(0, at + ms / 1000);
        osc.connect(env).connect(dest);
        osc.start(at);
        osc.stop(at + ms / 1000);
      }
      at += ms / 1000;
    }
  };
  schedule();
  const timer = loop ? setInterval(schedule, total) : null;
  return { stream: dest.stream, stop: () => clearInterval(timer) };
}

function send(peer, kind, value) { post({ ev: 'signal', peer, kind, data: JSON.stringify(value) }); }

function addLocalTracks(p) {
  if (mic) p.pc.addTrack(mic.track, mic.stream);
  if (camera) p.pc.addTrack(camera.getVideoTracks()[0], camera);
  if (screen) p.pc.addTrack(screen.getVideoTracks()[0], screen);
}

function removeTrack(track) {
  for (const p of peers.values())
    for (const s of p.pc.getSenders()) if (s.track === track) p.pc.removeTrack(s);
}

function closePeer(peer) {
  const p = peers.get(peer);
  if (!p) return;
  peers.delete(peer);
  p.pc.close();
  if (p.audio) p.audio.pause();
  renderLayout();
}

let layout = null;
function renderLayout() {
  const root = document.getElementById('call');
  root.replaceChildren();
  if (!layout) return;
  const tiles = [layout.me, ...(layout.peers || [])];
  for (const t of tiles) {
    const div = document.createElement('div');
    div.className = 'tile';
    const stream = t === layout.me ? (screen || camera) : peers.get(t.id)?.video;
    if (stream) {
      const video = document.createElement('video');
      video.autoplay = true; video.muted = true; video.playsInline = true;
      video.srcObject = stream;
      div.append(video);
    }
    const label = document.createElement('span');
    label.textContent = t.name + (t.status ? ' - ' + t.status : '');
    div.append(label);
    root.append(div);
  }
}

const ops = {
  async devices() {
    try { (await navigator.mediaDevices.getUserMedia({ audio: true })).getTracks().forEach(t => t.stop()); } catch { }
    return (await navigator.mediaDevices.enumerateDevices())
      .map(d => ({ id: d.deviceId, label: d.label, kind: d.kind }));
  },
  async micTestStart({ settings: s }) { settings = s || settings; await getMic(settings); micTest = true; },
  async micTestStop() { micTest = false; if (peers.size === 0) closeMic(); },
  async testSound({ settings: s }) {
    const t = tone([[660, 300], [880, 300]], false);
    const audio = await output(t.stream, s.speakerId, s.speakerVolume);
    setTimeout(() => audio.pause(), 700);
  },
  async echoTest({ settings: s, seconds }, id) {
    const progress = (stage, extra) => post({ ev: 'progress', re: id, stage, ...extra });
    progress('connecting');
    const raw = await navigator.mediaDevices.getUserMedia({ audio: audioConstraints(s) });
    const node = analyser(raw);
    const chunks = [];
    const recorder = new MediaRecorder(raw);
    recorder.ondataavailable = e => chunks.push(e.data);
    let peak = 0;
    const meter = setInterval(() => { peak = Math.max(peak, level(node)); }, 100);
    recorder.start();
    for (let left = seconds; left > 0; left--) {
      progress('recording', { seconds: left });
      await new Promise(r => setTimeout(r, 1000));
    }
    const stopped = new Promise(r => recorder.onstop = r);
    recorder.stop();
    await stopped;
    clearInterval(meter);
    raw.getTracks().forEach(t => t.stop());
    progress('playing');
    const audio = await output(URL.createObjectURL(new Blob(chunks)), s.speakerId, s.speakerVolume);
    await new Promise(r => audio.onended = r);
    return { peak };
  },
  async turnTest({ urls, username, credential, policy }) {
    if (!urls || urls.length === 0) return { ok: false, error: 'noUrls' };
    const pc = new RTCPeerConnection({ iceServers: [{ urls, username, credential }], iceTransportPolicy: policy || 'relay' });
    const started = performance.now();
    try {
      return await new Promise(resolve => {
        const timer = setTimeout(() => resolve({ ok: false, error: 'timeout' }), 15000);
        pc.onicecandidate = e => {
          if (e.candidate && e.candidate.type === 'relay') {
            clearTimeout(timer);
            resolve({ ok: true, protocol: e.candidate.relayProtocol || e.candidate.protocol, rtt: Math.round(performance.now() - started) });
          } else if (!e.candidate) {
            clearTimeout(timer);
            resolve({ ok: false, error: 'noRelay' });
          }
        };
        pc.createDataChannel('turn');
        pc.setLocalDescription().catch(() => resolve({ ok: false, error: 'connectFailed' }));
      });
    } finally { pc.close(); }
  },
  async createPeer({ peer, iceServers, policy, settings: s, polite }) {
    settings = s || settings;
    closePeer(peer);
    const pc = new RTCPeerConnection({ iceServers, iceTransportPolicy: policy || 'relay' });
    const p = { pc, polite, makingOffer: false, ignoreOffer: false, audio: null, analyser: null, video: null };
    peers.set(peer, p);
    pc.onicecandidate = e => { if (e.candidate) send(peer, 'candidate', e.candidate); };
    pc.onnegotiationneeded = async () => {
      try {
        p.makingOffer = true;
        await pc.setLocalDescription();
        send(peer, 'description', pc.localDescription);
      } finally { p.makingOffer = false; }
    };
    pc.onconnectionstatechange = () => post({ ev: 'peerState', peer, state: pc.connectionState });
    pc.ontrack = async e => {
      const stream = e.streams[0] || new MediaStream([e.track]);
      if (e.track.kind === 'audio') {
        p.audio = await output(stream, settings.speakerId, settings.speakerVolume);
        p.analyser = analyser(stream);
      } else {
        p.video = stream;
        e.track.onended = () => { p.video = null; renderLayout(); };
        renderLayout();
      }
    };
    await getMic(settings);
    addLocalTracks(p);
  },
  async signal({ peer, kind, data }) {
    const p = peers.get(peer);
    if (!p) throw fail('InvalidStateError', 'no peer ' + peer);
    const value = data ? JSON.parse(data) : null;
    if (kind === 'description') {
      const collision = value.type === 'offer' && (p.makingOffer || p.pc.signalingState !== 'stable');
      p.ignoreOffer = !p.polite && collision;
      if (p.ignoreOffer) return;
      await p.pc.setRemoteDescription(value);
      if (value.type === 'offer') {
        await p.pc.setLocalDescription();
        send(peer, 'description', p.pc.localDescription);
      }
    } else if (kind === 'candidate') {
      try { await p.pc.addIceCandidate(value); } catch (e) { if (!p.ignoreOffer) throw e; }
    }
  },
  async closePeer({ peer }) { closePeer(peer); if (peers.size === 0 && !micTest) closeMic(); },
  async closeAll() {
    for (const peer of [...peers.keys()]) closePeer(peer);
    if (!micTest) closeMic();
  },
  async mute({ muted: m }) { muted = !!m; if (mic) mic.track.enabled = !muted; },
  async applySettings({ settings: s }) {
    settings = s;
    if (mic) {
      if (mic.deviceId !== (s.microphoneId || '')) await getMic(s);
      mic.gain.gain.value = Number.isFinite(s.microphoneGain) ? s.microphoneGain : 1;
    }
    for (const p of peers.values()) {
      if (!p.audio) continue;
      p.audio.volume = clamp(s.speakerVolume, 1);
      if (p.audio.setSinkId) await p.audio.setSinkId(s.speakerId || '').catch(() => {});
    }
  },
  // Background effects need segmentation, which this page does not do: the image is accepted and unused.
  async background() { },
  async ring({ settings: s, incoming }) {
    ops.ringStop();
    const t = incoming ? tone([[440, 1000], [0, 2000]], true) : tone([[425, 1000], [0, 3000]], true);
    const sink = incoming ? (s.ringerId || s.speakerId) : s.speakerId;
    ring = { tone: t, audio: await output(t.stream, sink, incoming ? clamp(s.ringVolume, 0.8) : s.speakerVolume) };
  },
  async ringStop() {
    if (!ring) return;
    ring.tone.stop();
    ring.audio.pause();
    ring = null;
  },
  async soundPlay({ id, key, data, sinkId, volume, loop }) {
    if (data) sounds.set(key, URL.createObjectURL(new Blob([Uint8Array.from(atob(data), c => c.charCodeAt(0))])));
    const url = sounds.get(key);
    if (!url) return { missing: true };
    playing.get(id)?.pause();
    const audio = await output(url, sinkId, volume, loop);
    playing.set(id, audio);
    audio.onended = () => { if (playing.get(id) === audio) playing.delete(id); };
  },
  async soundStop({ id }) { playing.get(id)?.pause(); playing.delete(id); },
  async camera({ settings: s, on }) {
    if (camera) { camera.getTracks().forEach(t => { t.stop(); removeTrack(t); }); camera = null; }
    if (on) {
      camera = await navigator.mediaDevices.getUserMedia({ video: videoConstraints(s) });
      for (const p of peers.values()) p.pc.addTrack(camera.getVideoTracks()[0], camera);
    }
    renderLayout();
    return { camera: !!camera };
  },
  async screenStart() {
    screen = await navigator.mediaDevices.getDisplayMedia({ video: true });
    const track = screen.getVideoTracks()[0];
    for (const p of peers.values()) p.pc.addTrack(track, screen);
    track.onended = () => { removeTrack(track); screen = null; renderLayout(); post({ ev: 'screenEnded' }); };
    renderLayout();
  },
  async screenStop() {
    if (!screen) return;
    screen.getTracks().forEach(t => { t.stop(); removeTrack(t); });
    screen = null;
    renderLayout();
  },
  async previewStart({ settings: s }) {
    ops.previewStop();
    preview = await navigator.mediaDevices.getUserMedia({ video: videoConstraints(s) });
    const video = document.getElementById('previewVideo');
    video.srcObject = preview;
    video.style.transform = s.mirrorPreview === false ? '' : 'scaleX(-1)';
    const track = preview.getVideoTracks()[0];
    const info = track.getSettings();
    return { width: info.width, height: info.height, frameRate: info.frameRate, label: track.label };
  },
  async previewStop() {
    if (!preview) return;
    preview.getTracks().forEach(t => t.stop());
    preview = null;
    document.getElementById('previewVideo').srcObject = null;
  },
  async view({ mode }) { document.body.dataset.mode = mode; },
  async layout({ layout: l }) { layout = l; renderLayout(); },
  // The server's SFU speaks its own protocol, which this page does not carry.
  async sfuJoin() { throw fail('NotSupportedError', 'SFU'); },
  async sfuLeave() { },
};

async function dispatch(message) {
  const { id, op, args } = message;
  try {
    const handler = ops[op];
    if (!handler) throw fail('NotSupportedError', op);
    const result = await handler(args || {}, id);
    post({ re: id, ok: true, result });
  } catch (e) {
    post({ re: id, ok: false, error: e.name || 'Error', message: e.message });
  }
}

window.rcmEngine = { dispatch };
host.addEventListener('message', e => dispatch(e.data));

// Levels for the microphone meter and the speaking rings, a few times a second.
setInterval(() => {
  if (!micTest && peers.size === 0) return;
  const levels = {};
  for (const [peer, p] of peers) levels[peer] = level(p.analyser);
  post({ ev: 'levels', mic: mic && !muted ? level(mic.analyser) : 0, peers: levels });
}, 150);

post({ ev: 'ready' });
