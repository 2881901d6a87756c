#!/usr/bin/env python3
"""Stand-in for the SyroRex platform: remote config, orders XML, postbacks and the REST API
(documents, order attachments). It serves what its data folder holds and checks account and key
against data/settings.json; what it receives goes to the state folder (postbacks.jsonl,
uploads.jsonl, uploads/). It listens on 127.0.0.1 only: HTTP, and HTTPS when given a certificate."""
import argparse, email.parser, email.policy, json, os, re, ssl, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

args = None


def data(name):
    with open(os.path.join(args.data, name), 'rb') as f:
        return f.read()


def record(name, entry):
    with open(os.path.join(args.state, name), 'a', encoding='utf-8') as f:
        f.write(json.dumps(entry, ensure_ascii=False) + '\n')


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, ctype='application/json; charset=utf-8'):
        if isinstance(body, (dict, list)):
            body = json.dumps(body, ensure_ascii=False)
        if isinstance(body, str):
            body = body.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def client_ok(self, q, settings):
        return q.get('account', [''])[0] == settings['account'] and q.get('key', [''])[0] == settings['key']

    def do_GET(self):
        url = urlsplit(self.path)
        q = parse_qs(url.query, keep_blank_values=True)
        settings = json.loads(data('settings.json'))
        config = json.loads(data('config.json'))
        if url.path == '/_integrator/config.php':
            if not self.client_ok(q, settings):
                return self.reply(200, {'message': {'statusType': 'failure', 'errorType': '2003', 'errorMessage': 'Nieprawidłowe konto lub klucz'}})
            return self.reply(200, config)
        if url.path == urlsplit(config['syrorex']['orders_url']).path:
            if not self.client_ok(q, settings):
                return self.reply(403, 'Nieprawidłowe konto lub klucz', 'text/plain; charset=utf-8')
            return self.reply(200, data('orders.xml'), 'application/xml; charset=utf-8')
        if url.path in (urlsplit(config['syrorex']['postback_url_success']).path, urlsplit(config['syrorex']['postback_url_failure']).path):
            entry = {k: v[0] for k, v in q.items()}
            record('postbacks.jsonl', entry)
            ok = entry.get('client[account]') == settings['account'] and entry.get('client[key]') == settings['key']
            return self.reply(200 if ok else 403, 'OK' if ok else 'Nieprawidłowe konto lub klucz', 'text/plain; charset=utf-8')
        if url.path.endswith('/documents'):
            if q.get('key', [''])[0] != settings['api_key']:
                return self.reply(401, {'error': 'Nieprawidłowy klucz API'})
            docs = json.loads(data('documents.json'))
            return self.reply(200, [d for d in docs if d['doc_type'] == q.get('doc_type', [''])[0]])
        self.reply(404, {'error': 'Nie znaleziono'})

    def do_POST(self):
        url = urlsplit(self.path)
        m = re.search(r'/order/(\d+)/addFileAttachment$', url.path)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if not m:
            return self.reply(404, {'error': 'Nie znaleziono'})
        message = email.parser.BytesParser(policy=email.policy.default).parsebytes(
            b'Content-Type: ' + self.headers.get('Content-Type', '').encode() + b'\r\n\r\n' + body)
        fields, files = {k: v[0] for k, v in parse_qs(url.query).items()}, {}
        for part in message.iter_parts():
            name = part.get_param('name', header='content-disposition')
            if part.get_filename():
                files[name] = (os.path.basename(part.get_filename()), part.get_payload(decode=True))
            else:
                fields[name] = part.get_content().strip()
        if fields.get('key') != json.loads(data('settings.json'))['api_key']:
            return self.reply(401, {'error': 'Nieprawidłowy klucz API'})
        if 'file' not in files:
            return self.reply(400, {'error': 'Brak pliku'})
        folder = os.path.join(args.state, 'uploads', m.group(1))
        os.makedirs(folder, exist_ok=True)
        filename, content = files['file']
        with open(os.path.join(folder, filename), 'wb') as f:
            f.write(content)
        record('uploads.jsonl', {'order': int(m.group(1)), 'type': fields.get('type'), 'attachmentId': fields.get('attachmentId'), 'file': filename, 'size': len(content)})
        self.reply(200, {'status': 'ok'})


def main():
    global args
    p = argparse.ArgumentParser()
    p.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data'))
    p.add_argument('--state', default='/tmp/syrorex-stub')
    p.add_argument('--port', type=int, default=8480)
    p.add_argument('--https-port', type=int, default=443)
    p.add_argument('--cert')
    p.add_argument('--key')
    args = p.parse_args()
    os.makedirs(args.state, exist_ok=True)
    servers = [ThreadingHTTPServer(('127.0.0.1', args.port), Handler)]
    if args.cert:
        https = ThreadingHTTPServer(('127.0.0.1', args.https_port), Handler)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.key)
        https.socket = context.wrap_socket(https.socket, server_side=True)
        servers.append(https)
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    servers[0].serve_forever()


if __name__ == '__main__':
    main()
