#!/usr/bin/env python3
"""Stand-in for Cyvebex's release server (https://updates.example), for tests on this machine only.

It has its own RSA release key and its own CA, made once by `keys`; the real release server and the
maker's key replace both. The crypto and the HTTPS serving are openssl's.

  server.py keys                         make the release key, the CA and the updates.example
                                         certificate here, and write the public key as .NET XML to
                                         Cyvebex/src/ReleaseKey.xml
  server.py publish DIR INSTALLER VERSION
                                         write DIR/releases/Cyvebex-Setup-VERSION.exe and
                                         DIR/release.json, a signed envelope of {version, url,
                                         sha256, bytes, notes}
  server.py serve DIR                    serve DIR over HTTPS on port 443 until stopped
  server.py trust                        point updates.example at 127.0.0.1 and have Mono trust the CA
"""
import base64, hashlib, json, os, re, shutil, subprocess, sys

HERE = os.path.dirname(os.path.abspath(__file__))
KEY, CA, CA_KEY, CERT, CERT_KEY = (os.path.join(HERE, name) for name in
                                   ("release-key.pem", "ca.pem", "ca-key.pem", "server.pem", "server-key.pem"))


def openssl(*args, data=None):
    return subprocess.run(["openssl", *args], input=data, capture_output=True, check=True).stdout


def b64(number):
    return base64.b64encode(number.to_bytes((number.bit_length() + 7) // 8, "big")).decode()


def keys():
    openssl("genrsa", "-out", KEY, "2048")
    modulus = int(openssl("rsa", "-in", KEY, "-noout", "-modulus").decode().strip().split("=")[1], 16)
    exponent = int(re.search(r"publicExponent: (\d+)", openssl("rsa", "-in", KEY, "-noout", "-text").decode()).group(1))
    with open(os.path.join(HERE, "..", "..", "Cyvebex", "src", "ReleaseKey.xml"), "w") as f:
        f.write(f"<RSAKeyValue><Modulus>{b64(modulus)}</Modulus><Exponent>{b64(exponent)}</Exponent></RSAKeyValue>\n")
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", CA_KEY, "-out", CA, "-days", "3650",
            "-subj", "/CN=Cyvebex update stand-in CA")
    request = openssl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-keyout", CERT_KEY, "-subj", "/CN=updates.example")
    extensions = os.path.join(HERE, "server.ext")
    with open(extensions, "w") as f:
        f.write("subjectAltName=DNS:updates.example\n")
    try:
        openssl("x509", "-req", "-CA", CA, "-CAkey", CA_KEY, "-CAcreateserial", "-days", "3650", "-out", CERT,
                "-extfile", extensions, data=request)
    finally:
        # The CA signs this one certificate only, so its key is not kept.
        for made in (extensions, CA_KEY, os.path.join(HERE, "ca.srl")):
            if os.path.exists(made):
                os.remove(made)


def publish(folder, installer, version):
    name = f"Cyvebex-Setup-{version}.exe"
    os.makedirs(os.path.join(folder, "releases"), exist_ok=True)
    shutil.copyfile(installer, os.path.join(folder, "releases", name))
    with open(installer, "rb") as f:
        data = f.read()
    payload = json.dumps({"version": version, "url": f"https://updates.example/releases/{name}",
                          "sha256": hashlib.sha256(data).hexdigest(), "bytes": len(data),
                          "notes": f"Cyvebex {version}"}).encode()
    signature = openssl("dgst", "-sha256", "-sign", KEY, data=payload)
    with open(os.path.join(folder, "release.json"), "w") as f:
        json.dump({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}, f)


def serve(folder):
    os.chdir(folder)
    os.execvp("openssl", ["openssl", "s_server", "-quiet", "-accept", "443", "-WWW", "-cert", CERT, "-key", CERT_KEY])


def trust():
    with open("/etc/hosts") as f:
        hosts = f.read()
    if not re.search(r"^127\.0\.0\.1\s+updates\.example\s*$", hosts, re.M):
        with open("/etc/hosts", "a") as f:
            f.write("127.0.0.1 updates.example\n")
    subprocess.run(["cert-sync", "--quiet", "--user", CA], check=True)


if __name__ == "__main__":
    command, args = sys.argv[1], sys.argv[2:]
    {"keys": keys, "publish": publish, "serve": serve, "trust": trust}[command](*args)
