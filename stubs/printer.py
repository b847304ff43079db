#!/usr/bin/env python3
# Stand-in for the web address book of a Kyocera ECOSYS M6630cidn printer, a device that is not here.
# Start: python3 stubs/printer.py ADDRESS [COUNT]. Serves on ADDRESS, port 80, and keeps the address
# book in memory, starting with COUNT entries; a posted form is saved under its number. The lists that
# the menu and a post answer with carry arg3, which the list that GoPage loads leaves empty.
import html, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FIELDS = ["arg07_Name", "arg25_furi", "arg08_Email", "arg09_SMBAddress", "arg38", "arg10_SMBPathName", "arg11_SMBLoginName", "SMBPassword", "arg13_FTPAddress", "arg17_FAXNumber"]
book = {n: {"arg07_Name": "주소%d" % n, "arg25_furi": "Juso %d" % n} for n in range(1, int(sys.argv[2]) + 1 if len(sys.argv) > 2 else 1)}
TOP = """<body><h1>ECOSYS M6630cidn</h1><a href="#" onclick="document.getElementById('sub').hidden=false;return false">주소장</a>
<div id="sub" hidden><a href="/list?arg1=1&arg2=0&arg3=1" target="main">본체 주소장</a></div><iframe name="main" width="900" height="600"></iframe>"""

def listing(page):
    numbers = sorted(book)[(page - 1) * 10:page * 10]
    first = (page - 1) * 10 + 1 if numbers else 0
    rows = "".join('<tr><td><input type="checkbox" id="cusdoc%d"></td><td><a href="/entry?arg4=%d">%d</a></td><td><a href="/entry?arg4=%d">%s</a></td></tr>' % (n, n, n, n, html.escape(book[n]["arg07_Name"])) for n in numbers)
    return ('<div id="anchor"><b>%d</b></div><img data-bind="click: AddrxAdd" alt="+" width="16" height="16" onclick="location.href=\'/entry?arg4=0\'">'
            '<table>%s</table><span data-bind="html: addressText">%d - %d / %d</span>' % (page, rows, first, first + len(numbers) - 1 if numbers else 0, len(book)))

def entry(number):
    values = book.get(number) or {}
    if number == 0:
        number = next(n for n in range(1, 251) if n not in book)
    inputs = "".join('<p>%s <input name="%s" type="%s" value="%s"></p>' % (f, f, "password" if f == "SMBPassword" else "text", html.escape(values.get(f, ""), True)) for f in FIELDS)
    return '<form method="post" action="/list?arg1=1&arg2=0&arg3=1"><input name="arg06_sID" value="%d">%s<input type="submit" name="submit001" value="OK"></form>' % (number, inputs)

class Printer(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        query = urllib.parse.parse_qs(url.query)
        if url.path == "/":
            self.answer(TOP)
        elif url.path == "/list":
            self.answer(listing(int(query.get("arg1", ["1"])[0])))
        elif url.path == "/entry":
            self.answer(entry(int(query["arg4"][0])))
        else:
            self.send_error(404)

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers["Content-Length"])).decode(), keep_blank_values=True)
        book[int(form["arg06_sID"][0])] = {f: form.get(f, [""])[0] for f in FIELDS}
        self.answer(listing(1))

    def answer(self, body):
        data = ('<!DOCTYPE html><html><head><meta charset="utf-8"><title>ECOSYS M6630cidn</title></head>' + body + "</html>").encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass

ThreadingHTTPServer((sys.argv[1], 80), Printer).serve_forever()
