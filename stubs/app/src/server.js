// Stand-in for the AIIAT01 web app that the installer carries (the real app is another product): one page on port 3848.
const http = require('http');

const port = 3848;
http.createServer((req, res) => {
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end('<!doctype html><title>AIIAT01 - AI Control Objectives</title><h1>AIIAT01 - AI Control Objectives</h1>');
}).listen(port, () => console.log('Listening on http://localhost:' + port));
