// Stand-in for the Node.js parent program of norsaBex: node stubs/node-host.js PORT
// Listens on 127.0.0.1:PORT, prints each frame the program sends, and sends each typed line
// `ACTION TEXT` as one frame. End of input closes the connection.
const net = require('net');
const os = require('os');
const readline = require('readline');

// Frames use the machine's byte order, as the program writes them.
const readInt32 = `readInt32${os.endianness()}`;
const writeInt32 = `writeInt32${os.endianness()}`;
let socket = null;

const server = net.createServer((connection) => {
  socket = connection;
  console.log('program connected');
  let buffered = Buffer.alloc(0);
  connection.on('data', (chunk) => {
    buffered = Buffer.concat([buffered, chunk]);
    while (buffered.length >= 4) {
      const length = buffered[readInt32](0);
      if (buffered.length < 4 + length) {
        break;
      }
      const action = buffered[readInt32](4);
      const body = buffered.subarray(8, 4 + length);
      console.log(`action ${action} hex [${body.toString('hex')}] text ${JSON.stringify(body.toString('utf8'))}`);
      buffered = buffered.subarray(4 + length);
    }
  });
  connection.on('close', () => console.log('program disconnected'));
  connection.on('error', (error) => console.log(`connection error: ${error.message}`));
});
server.listen(Number(process.argv[2]), '127.0.0.1', () => console.log(`listening on 127.0.0.1:${process.argv[2]}`));

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const match = /^(\d+) ?(.*)$/.exec(line);
  if (!match || !socket || socket.destroyed) {
    console.log(match ? 'no program connected' : 'type ACTION TEXT, for example: 3 hello');
    return;
  }
  const body = Buffer.from(match[2], 'utf8');
  const header = Buffer.alloc(8);
  header[writeInt32](4 + body.length, 0);
  header[writeInt32](Number(match[1]), 4);
  socket.write(Buffer.concat([header, body]));
}).on('close', () => {
  if (socket) {
    socket.end();
  }
  server.close();
});
