// Stand-in for the vendor's relay websocket server: a plain local relay, not its behaviour.
// The first two clients that open the same /rconn_<ticket> path are paired: each gets the server
// message "0{"cmd":"DisposableBind","role":N}" (role 0 for the first, 1 for the second), then every
// text and binary frame one sends reaches the other, and a close of one closes the other.
// Listens on 127.0.0.1 at the port given as the first argument or RELAY_PORT (default 8765).
const { WebSocketServer } = require('ws');

const port = Number(process.argv[2] || process.env.RELAY_PORT || 8765);
const server = new WebSocketServer({ host: '127.0.0.1', port });
const rooms = new Map();

server.on('connection', (socket, request) => {
  const path = request.url;
  const room = rooms.get(path) || [];
  if (!path.startsWith('/rconn_') || room.length >= 2) {
    socket.close(1008, 'no room');
    return;
  }
  room.push(socket);
  rooms.set(path, room);
  console.log(`open ${path} ${socket.protocol} (${room.length})`);

  socket.on('message', (data, isBinary) => {
    const peer = room.find((other) => other !== socket);
    if (peer && peer.readyState === peer.OPEN) peer.send(data, { binary: isBinary });
  });
  socket.on('close', () => {
    console.log(`close ${path}`);
    room.splice(room.indexOf(socket), 1);
    if (room.length === 0) rooms.delete(path);
    room.forEach((other) => other.close());
  });

  if (room.length === 2) {
    room.forEach((member, role) => member.send('0' + JSON.stringify({ cmd: 'DisposableBind', role })));
  }
});

server.on('listening', () => console.log(`relay listening on 127.0.0.1:${port}`));
