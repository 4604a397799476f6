#!/usr/bin/env python3
"""Stand-in for CommuniGate Pro's CLI server, which can't be had here: ADSync-CGP's tests and
tries talk to it instead. One command per line, one answer per line (INLINE mode), accounts
and groups kept in memory and written to a JSON state file after each change.

  python3 stubs/cgpro.py --port 106 --user postmaster --password PASS --state state.json
"""
import argparse
import hashlib
import json
import os
import socketserver
import ssl
import subprocess
import threading
import uuid

lock = threading.Lock()
accounts = {}  # name -> {"settings": {}, "aliases": []}
groups = {}    # name -> {"settings": {}, "members": []}


class CLIError(Exception):
    def __init__(self, code, text):
        super().__init__("%d %s" % (code, text))


def parse_value(text, i):
    """Parses a string, atom, #NULL#, {dictionary} or (array) at text[i]; returns (value, next i)."""
    while text[i] == " ":
        i += 1
    if text[i] == '"':
        value, i = "", i + 1
        while text[i] != '"':
            if text[i] == "\\":
                i += 1
            value, i = value + text[i], i + 1
        return value, i + 1
    if text[i] == "{":
        result, i = {}, i + 1
        while text[i:].lstrip()[0] != "}":
            key, i = parse_value(text, i)
            i = text.index("=", i) + 1
            result[key], i = parse_value(text, i)
            i = text.index(";", i) + 1
        return result, text.index("}", i) + 1
    if text[i] == "(":
        result, i = [], i + 1
        while text[i:].lstrip()[0] != ")":
            value, i = parse_value(text, i)
            result.append(value)
            i += len(text[i:]) - len(text[i:].lstrip())
            if text[i] == ",":
                i += 1
        return result, text.index(")", i) + 1
    start = i
    while i < len(text) and text[i] not in ' =;,(){}"':
        i += 1
    if start == i:
        raise CLIError(500, "syntax error at: " + text[start:])
    return (None if text[start:i] == "#NULL#" else text[start:i]), i


def parse_args(text):
    values, i = [], 0
    while text[i:].strip():
        value, i = parse_value(text, i)
        values.append(value)
    return values


def save():
    if options.state:
        with open(options.state + ".tmp", "w") as f:
            json.dump({"accounts": accounts, "groups": groups}, f, indent=1, sort_keys=True)
        os.replace(options.state + ".tmp", options.state)


def update(settings, changes):
    for key, value in changes.items():
        if value is None:
            settings.pop(key, None)
        else:
            settings[key] = value


def account(name):
    if name not in accounts:
        raise CLIError(513, "Unknown user account")
    return accounts[name]


def group(name):
    if name not in groups:
        raise CLIError(552, "Unknown group")
    return groups[name]


def set_group(name, settings):
    settings = dict(settings)
    members = settings.pop("Members", [])
    groups[name] = {"settings": {k: v for k, v in settings.items() if v is not None}, "members": members}


def run_script(program, params):
    path = os.path.join(options.scripts or "", program)
    if not options.scripts or not os.path.isfile(path):
        raise CLIError(500, "program not found: " + program)
    try:
        run = subprocess.run([path], input=json.dumps(params), capture_output=True, text=True, timeout=30)
    except (OSError, subprocess.TimeoutExpired) as e:
        raise CLIError(500, "program failed: %s" % e)
    if run.returncode != 0:
        raise CLIError(500, "program failed: " + run.stderr.strip().replace("\n", " "))
    return " ".join(run.stdout.split())


def execute(command, args):
    """Runs one command of a logged-in client; returns the answer line."""
    if command == "NOOP" or command == "INLINE":
        return "200 OK"
    if command == "CREATEACCOUNT":
        if args[0] in accounts:
            raise CLIError(520, "Account with this name already exists")
        accounts[args[0]] = {"settings": {}, "aliases": []}
        update(accounts[args[0]]["settings"], args[1] if len(args) > 1 else {})
    elif command == "UPDATEACCOUNTSETTINGS":
        update(account(args[0])["settings"], args[1])
    elif command == "RENAMEACCOUNT":
        account(args[0])
        if args[2] in accounts:
            raise CLIError(520, "Account with this name already exists")
        accounts[args[2]] = accounts.pop(args[0])
    elif command == "DELETEACCOUNT":
        account(args[0])
        del accounts[args[0]]
    elif command == "CREATEGROUP":
        if args[0] in groups:
            raise CLIError(523, "Group with this name already exists")
        set_group(args[0], args[1] if len(args) > 1 else {})
    elif command == "SETGROUP":
        group(args[0])
        set_group(args[0], args[1])
    elif command == "DELETEGROUP":
        group(args[0])
        del groups[args[0]]
    elif command == "GETACCOUNTALIASES":
        return "201 (%s)" % ",".join(account(args[0])["aliases"])
    elif command == "SETACCOUNTALIASES":
        account(args[0])["aliases"] = args[1]
    elif command == "ROUTE":
        for name, data in accounts.items():
            if args[0] == name or args[0] in data["aliases"]:
                return "201 (LOCAL,%s,%s)" % (name, args[0])
        return "201 (SMTP,%s,%s)" % (args[0].split("@")[-1], args[0])
    elif command == "RUNSCRIPT":
        return "201 " + run_script(args[2], args[4] if len(args) > 4 else {})
    else:
        raise CLIError(500, "Unknown command: " + command)
    save()
    return "200 OK"


class Session(socketserver.StreamRequestHandler):
    def handle(self):
        salt = "<%s@cgpro.stand-in>" % uuid.uuid4().hex
        self.answer("200 CommuniGate Pro stand-in CLI ready " + salt)
        user, logged_in = None, False
        for raw in self.rfile:
            line = raw.decode("utf-8").strip()
            command, _, rest = line.partition(" ")
            command = command.upper()
            try:
                if command == "QUIT":
                    self.answer("200 bye")
                    return
                if command == "USER":
                    user = rest.strip()
                    self.answer("300 enter password")
                elif command == "PASS" or command == "APOP":
                    if command == "APOP":
                        user, _, given = rest.strip().partition(" ")
                        expected = hashlib.md5((salt + options.password).encode()).hexdigest()
                    else:
                        given, expected = rest, options.password
                    logged_in = user == options.user and given == expected
                    if not logged_in:
                        raise CLIError(515, "Incorrect password or account name")
                    self.answer("200 login OK")
                elif not logged_in:
                    raise CLIError(500, "Please login first")
                else:
                    with lock:
                        self.answer(execute(command, parse_args(rest) if rest.strip() else []))
            except CLIError as e:
                self.answer(str(e))
            except (IndexError, ValueError, KeyError, AttributeError, TypeError):
                self.answer("500 syntax error: " + line)

    def answer(self, line):
        self.wfile.write((line + "\r\n").encode("utf-8"))
        self.wfile.flush()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True

    def get_request(self):
        connection, address = super().get_request()
        if options.cert:
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            context.load_cert_chain(options.cert, options.key)
            connection = context.wrap_socket(connection, server_side=True)
        return connection, address


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="CommuniGate Pro CLI stand-in")
    parser.add_argument("--address", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=106)
    parser.add_argument("--user", default="postmaster", help="the postmaster's name")
    parser.add_argument("--password", required=True, help="the postmaster's password")
    parser.add_argument("--scripts", help="folder of the programs that RUNSCRIPT runs")
    parser.add_argument("--cert", help="certificate (PEM) for TLS from the first byte")
    parser.add_argument("--key", help="private key (PEM) of --cert")
    parser.add_argument("--state", help="JSON file rewritten after each change")
    options = parser.parse_args()
    save()
    Server((options.address, options.port), Session).serve_forever()
