#!/usr/bin/env python3
"""Web stand-in for the sites PixelDL downloads from (5ch, open2ch, Ameblo, the Google album
archive, Instagram) and for its licence server, which are outside and cannot be reached here.

One HTTP proxy, reached through the http_proxy variable. It answers CONNECT with TLS under a
certificate authority made for this run (the caller trusts stubs-state/ca.crt for the run only),
and builds every page from a JSON data file in the shapes the site classes parse. Images are real
PNG bytes of the width and height the data gives. The licence endpoint always refuses.

Usage: webstub.py STATE_DIR [--data FILE] [--port PORT]
"""
import argparse
import io
import json
import os
import re
import ssl
import struct
import subprocess
import zipfile
import zlib
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))


def png(width, height):
    """A solid PNG image of the given size."""
    def chunk(kind, data):
        return struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data))
    rows = (b'\x00' + b'\x30\x80\xc0' * width) * height
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))


def key(url):
    """Pages and images are looked up by host and path: the scheme and the query do not count."""
    parts = urlsplit(url)
    return (parts.hostname or '') + parts.path.rstrip('/')


def html(body):
    return '<html><head><title>stand-in</title></head><body>' + body + '</body></html>'


def shared_data(data):
    return html('<script type="text/javascript">window._sharedData = ' + json.dumps(data) + ';</script>')


def af_init_data(data):
    return html("<script>AF_initDataCallback({key: 'ds:0', isError: false, data:function(){return "
                + json.dumps(data) + "}});</script>")


class Sites:
    def __init__(self, data):
        self.data = data
        self.images = {key(url): image for url, image in data.get('images', {}).items()}

    def image_file(self, url):
        image = self.images[key(url)]
        return png(image['width'], image['height'])

    def answer(self, url):
        """(status, content type, body, extra headers) for a GET of url."""
        parts = urlsplit(url)
        host, path = parts.hostname or '', parts.path
        k = key(url)
        if k in self.images:
            name = self.images[k].get('filename')
            headers = {'Content-Disposition': 'attachment; filename="%s"' % name} if name else {}
            return 200, 'image/png', self.image_file(url), headers
        for page, posts in self.data.get('fivech', {}).items():
            if key(page) == k:
                return 200, 'text/html', html(''.join(self.fivech_post(n, p) for n, p in enumerate(posts, 1))), {}
        for page, posts in self.data.get('open2ch', {}).items():
            if key(page) == k:
                return 200, 'text/html', html(''.join(self.open2ch_post(n, p) for n, p in enumerate(posts, 1))), {}
        match = re.fullmatch(r'/([^/]+)/imagelist-(\d{6})\.html', path)
        if host == 'ameblo.jp' and match and match.group(1) in self.data.get('ameblo', {}):
            return 200, 'text/html', self.ameblo_month(match.group(1), match.group(2)), {}
        if host == 'get.google.com':
            return self.google(path)
        if host == 'www.instagram.com':
            return self.instagram(path)
        for album in self.google_albums():
            if album.get('zip') and key(album['zip']) == k:
                return 200, 'application/zip', self.zip(album), {
                    'Content-Disposition': 'attachment; filename="%s.zip"' % album['id']}
        return 404, 'text/plain', 'not found', {}

    def fivech_post(self, number, post):
        links = ''.join('<a href="http://jump.5ch.net/?%s" target="_blank">%s</a><br>' % (url, url)
                        for url in post['images'])
        return ('<div class="post" id="%d"><div class="meta"><span class="number">%d</span>'
                '<span class="date">%s</span></div><div class="message"><span class="escaped">%s</span></div></div>'
                % (number, number, post['date'], links))

    def open2ch_post(self, number, post):
        images = ''.join('<img src="%s">' % url for url in post.get('images', []))
        links = ''.join('<a href="%s">%s</a>' % (url, url) for url in post.get('links', []))
        return '<dl><dt>%d ：名無しさん：%s<dd>%s%s</dd></dl>' % (number, post['date'], images, links)

    def ameblo_month(self, user, month):
        items = ''.join('<li><a href="#"><noscript><img alt="%s" src="%s"></noscript></a></li>' % (i['alt'], i['src'])
                        for i in self.data['ameblo'][user] if urlsplit(i['src']).path.split('/')[2].startswith(month))
        return html('<ul>' + items + '</ul>')

    def google_albums(self):
        return [album for account in self.data.get('google', {}).values() for album in account]

    def google(self, path):
        match = re.fullmatch(r'/u/0/albumarchive/([^/]+)/(albums/photos-from-posts|album/([^/]+))', path)
        if not match or match.group(1) not in self.data.get('google', {}):
            return 404, 'text/plain', 'not found', {}
        albums = self.data['google'][match.group(1)]
        if match.group(3) is None:
            listed = [[album['images'][0], {'1': [[album['id'], album['date'], None, None, None, None, None, None,
                                                   album.get('zip')]]}] for album in albums]
            return 200, 'text/html', af_init_data([[[match.group(1)]], listed]), {}
        album = next((a for a in albums if a['id'] == match.group(3)), None)
        if album is None:
            return 404, 'text/plain', 'not found', {}
        return 200, 'text/html', af_init_data([None, None, None, None, [None, [[None, url] for url in album['images']]]]), {}

    def zip(self, album):
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, 'w') as archive:
            for url in album['images']:
                archive.writestr(os.path.basename(urlsplit(url).path), self.image_file(url))
        return buffer.getvalue()

    def edges(self, shortcodes):
        posts = self.data.get('instagram', {}).get('posts', {})
        return {'edges': [{'node': {'shortcode': code, 'taken_at_timestamp': self.timestamp(posts[code]['date'])}}
                          for code in shortcodes]}

    @staticmethod
    def timestamp(date):
        return int(datetime.strptime(date, '%Y-%m-%d').replace(tzinfo=timezone.utc).timestamp())

    def instagram(self, path):
        data = self.data.get('instagram', {})
        match = re.fullmatch(r'/p/([^/]+)/?', path)
        if match and match.group(1) in data.get('posts', {}):
            images = data['posts'][match.group(1)]['images']
            media = {'shortcode': match.group(1), 'display_url': images[0]}
            if len(images) > 1:
                media['edge_sidecar_to_children'] = {'edges': [{'node': {'display_url': url}} for url in images]}
            return 200, 'text/html', shared_data({'entry_data': {'PostPage': [{'graphql': {'shortcode_media': media}}]}}), {}
        match = re.fullmatch(r'/explore/tags/([^/]+)/?', path)
        if match and match.group(1) in data.get('tags', {}):
            tag = data['tags'][match.group(1)]
            hashtag = {'edge_hashtag_to_top_posts': self.edges(tag['top']), 'edge_hashtag_to_media': self.edges(tag['recent'])}
            return 200, 'text/html', shared_data({'entry_data': {'TagPage': [{'graphql': {'hashtag': hashtag}}]}}), {}
        match = re.fullmatch(r'/([^/]+)/?', path)
        if match and match.group(1) in data.get('users', {}):
            user = {'edge_owner_to_timeline_media': self.edges(data['users'][match.group(1)])}
            return 200, 'text/html', shared_data({'entry_data': {'ProfilePage': [{'graphql': {'user': user}}]}}), {}
        return 404, 'text/plain', 'not found', {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    scheme = 'http'

    def log_message(self, format, *args):
        pass

    def url(self):
        if self.path.startswith('http://') or self.path.startswith('https://'):
            return self.path
        return '%s://%s%s' % (self.scheme, self.headers.get('Host', 'localhost'), self.path)

    def send(self, status, content_type, body, headers):
        body = body.encode('utf-8') if isinstance(body, str) else body
        self.send_response(status)
        self.send_header('Content-Type', content_type + ('; charset=utf-8' if content_type.startswith('text') else ''))
        self.send_header('Content-Length', str(len(body)))
        for name, value in headers.items():
            self.send_header(name, value)
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    def do_GET(self):
        self.send(*self.server.sites.answer(self.url()))

    do_HEAD = do_GET

    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if urlsplit(self.url()).path == '/licence':
            # The licence server refuses every request: an unlicensed install keeps its limit.
            self.send(200, 'application/json', json.dumps({'authenticated': False, 'limit': 30}), {})
        else:
            self.send(404, 'text/plain', 'not found', {})

    def do_CONNECT(self):
        self.send_response(200, 'Connection established')
        self.end_headers()
        self.close_connection = True
        try:
            connection = self.server.tls.wrap_socket(self.connection, server_side=True)
            type('TlsHandler', (Handler,), {'scheme': 'https'})(connection, self.client_address, self.server)
        except (ssl.SSLError, OSError):
            pass


def hosts(data):
    found = set(re.findall(r'https?://([^/:"?]+)', json.dumps(data)))
    return sorted(found | {'ameblo.jp', 'www.instagram.com', 'get.google.com', 'localhost'})


def make_certificates(state, names):
    """A certificate authority for this run and one server certificate for every host in the data."""
    def openssl(*args):
        subprocess.run(('openssl',) + args, check=True, capture_output=True)
    ca, key_file, csr, crt = (os.path.join(state, n) for n in ('ca', 'server.key', 'server.csr', 'server.crt'))
    openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', ca + '.key', '-out', ca + '.crt', '-days', '2',
            '-subj', '/CN=PixelDL web stand-in CA', '-addext', 'basicConstraints=critical,CA:TRUE',
            '-addext', 'keyUsage=critical,keyCertSign,cRLSign')
    openssl('req', '-newkey', 'rsa:2048', '-nodes', '-keyout', key_file, '-out', csr, '-subj', '/CN=PixelDL web stand-in')
    with open(os.path.join(state, 'server.ext'), 'w') as ext:
        ext.write('subjectAltName=' + ','.join('DNS:' + n for n in names) + '\nextendedKeyUsage=serverAuth\n')
    openssl('x509', '-req', '-in', csr, '-CA', ca + '.crt', '-CAkey', ca + '.key', '-CAcreateserial', '-out', crt,
            '-days', '2', '-extfile', os.path.join(state, 'server.ext'))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(crt, key_file)
    return context


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('state')
    parser.add_argument('--data', default=os.path.join(HERE, 'sites.json'))
    parser.add_argument('--port', type=int, default=18080)
    args = parser.parse_args()
    os.makedirs(args.state, exist_ok=True)
    with open(args.data, encoding='utf-8') as file:
        data = json.load(file)
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.daemon_threads = True
    server.sites = Sites(data)
    server.tls = make_certificates(args.state, hosts(data))
    open(os.path.join(args.state, 'ready'), 'w').close()
    server.serve_forever()


if __name__ == '__main__':
    main()
