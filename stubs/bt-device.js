// Stand-in for the Bluetooth serial device, behind the library stand-in of stubs/InTheHand.Net:
// node stubs/bt-device.js ADDRESS PORT
// Listens on 127.0.0.1:PORT; each connection first gets ADDRESS and '\n' (its pairing request),
// then what arrives is printed, and each typed line is sent as bytes. End of input drops the link.
const net = require('net');
const readline = require('readline');

const [address, port] = process.argv.slice(2);
const sockets = new Set();

const server = net.createServer((socket) => {
  sockets.add(socket);
  console.log('program connected');
  socket.write(`${address}\n`);
  socket.on('data', (data) => console.log(`received ${JSON.stringify(data.toString('utf8'))}`));
  socket.on('close', () => {
    sockets.delete(socket);
    console.log('program disconnected');
  });
  socket.on('error', (error) => console.log(`connection error: ${error.message}`));
});
server.listen(Number(port), '127.0.0.1', () => console.log(`device ${address} listening on 127.0.0.1:${port}`));

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  sockets.forEach((socket) => socket.write(line));
}).on('close', () => {
  sockets.forEach((socket) => socket.destroy());
  server.close();
});
