#!/usr/bin/env python3
"""Stand-in for the game's lobby web service (GetLobbyEntries.php, SetLobbyEntries.php) and the public-IP page
(checkip.dyndns.org), outside servers that can't be had here. It answers as an HTTP proxy, so the game's URLs stay
as they are and http_proxy=http://127.0.0.1:PORT points them at it. Its rooms live for as long as it runs.
Start: python3 stubs/lobby_server.py [PORT]   (8080 when none is given)"""
import sqlite3
import sys
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

COLUMNS = ['lobbyname', 'ip', 'lan', 'port']
# What SetLobbyEntries.php does for each action, and the form fields that fill the statement's parameters.
ACTIONS = {'insert': ('INSERT INTO HorrorLobby VALUES (?, ?, ?, ?)', COLUMNS),
           'delete': ('DELETE FROM HorrorLobby WHERE ip = ? AND port = ?', ['ip', 'port'])}
db = sqlite3.connect(':memory:')
db.execute('CREATE TABLE HorrorLobby (lobbyname TEXT, ip TEXT, lan TEXT, port INTEGER)')


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def form(self):
        head = b'Content-Type: ' + self.headers['Content-Type'].encode() + b'\r\n\r\n'
        message = BytesParser().parsebytes(head + self.rfile.read(int(self.headers['Content-Length'])))
        return {part.get_param('name', header='content-disposition'): part.get_payload(decode=True).decode()
                for part in message.get_payload()}

    def do_POST(self):
        page = urlsplit(self.path).path
        if page.endswith('/GetLobbyEntries.php'):
            form = self.form()
            columns = [column.strip() for column in form['sel'].split(',')]
            if form['table'] != 'HorrorLobby' or not set(columns) <= set(COLUMNS):
                return self.answer('0')
            rows = db.execute('SELECT %s FROM HorrorLobby' % ', '.join(columns)).fetchall()
            self.answer(''.join('<:>'.join(map(str, row)) + '<|>' for row in rows) or '0')
        elif page.endswith('/SetLobbyEntries.php'):
            form = self.form()
            try:
                statement, fields = ACTIONS[form['action']]
                db.execute(statement, [form[field] for field in fields])
                db.commit()
                self.answer('1')
            except KeyError:
                self.answer('0')
        else:
            self.do_GET()

    def do_GET(self):
        self.answer('<html><head><title>Current IP Check</title></head><body>Current IP Address: %s</body></html>'
                    % self.client_address[0])

    def answer(self, text):
        body = text.encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/html; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.send_header('Connection', 'close')
        self.end_headers()
        self.wfile.write(body)
        self.close_connection = True


if __name__ == '__main__':
    HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Handler).serve_forever()
