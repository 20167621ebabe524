// Stand-in for the delivery portal's server (no sign-in): GET /orders/history renders the history
// page from a JSON data file, read at each request; anything else is 404. HTTPS on 127.0.0.1 with a
// self-signed certificate made at start with openssl.
// Usage: node stubs/portal/server.mjs <data.json> [port, default 8443]
import { createServer } from 'node:https';
import { execFileSync } from 'node:child_process';
import { mkdtempSync, readFileSync } from 'node:fs';
import { tmpdir } from 'node:os';
import { join } from 'node:path';

const [dataFile, port = '8443'] = process.argv.slice(2);
const dir = mkdtempSync(join(tmpdir(), 'portal-'));
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-subj', '/CN=self.baemin.com',
  '-keyout', join(dir, 'key.pem'), '-out', join(dir, 'cert.pem')], { stdio: 'ignore' });

const escape = (value) => String(value).replace(/[&<>"]/g, (c) => `&#${c.charCodeAt(0)};`);
const pair = (label, value) => (value === undefined ? '' : `<dt>${label}</dt><dd>${escape(value)}</dd>`);

function historyPage({ shop_id, store_name, orders }) {
  const items = orders.map((order) => `<li><button>[음식배달] ${escape(store_name)} ${escape(order.status)} ${escape((order.ordered_at || '').slice(11))}</button>`
    + `<dl hidden>${pair('주문번호', order.order_no)}${pair('주문일시', order.ordered_at)}`
    + `${pair('결제금액', order.amount === undefined ? undefined : `${order.amount.toLocaleString('en-US')}원`)}</dl></li>`);
  return `<!doctype html><html lang="ko"><meta charset="utf-8"><title>주문내역</title><a href="/shops/${escape(shop_id)}/manage">가게 관리</a>`
    + `<button onclick="document.querySelectorAll('dl').forEach((d) => { d.hidden = false; })">모두 펼쳐보기</button><ul>${items.join('')}</ul></html>`;
}

createServer({ key: readFileSync(join(dir, 'key.pem')), cert: readFileSync(join(dir, 'cert.pem')) }, (request, response) => {
  if (request.method !== 'GET' || new URL(request.url, 'https://self.baemin.com').pathname !== '/orders/history') {
    response.writeHead(404).end('not found');
    return;
  }
  response.writeHead(200, { 'content-type': 'text/html; charset=utf-8' }).end(historyPage(JSON.parse(readFileSync(dataFile, 'utf8'))));
}).listen(Number(port), '127.0.0.1', () => console.log(`portal stand-in: https://127.0.0.1:${port}/orders/history`));
