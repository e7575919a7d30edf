#!/usr/bin/env python3
# Local AWS STS for the lab: runs moto's server on 127.0.0.1 with real SigV4 checks
# after the setup calls (IAM user + access key), then prints the key and serves.
import argparse, logging, os, signal

# moto reads this once, at import time (moto/settings.py): the first N actions skip auth.
LLAMADAS_SIN_AUTH = 2  # CreateUser, CreateAccessKey
os.environ["INITIAL_NO_AUTH_ACTION_COUNT"] = str(LLAMADAS_SIN_AUTH)

# Stop signals: blocked before any thread starts, taken only by sigwait() at the end
# (SIG_DFL first: a background job from a script may inherit SIGINT ignored).
SENALES = {signal.SIGTERM, signal.SIGINT}
for senal in SENALES:
    signal.signal(senal, signal.SIG_DFL)
signal.pthread_sigmask(signal.SIG_BLOCK, SENALES)

import boto3  # noqa: E402
from moto.server import ThreadedMotoServer  # noqa: E402

USUARIO = "velmera-auditor"

if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8651)
    puerto = p.parse_args().port
    logging.getLogger("werkzeug").setLevel(logging.ERROR)
    servidor = ThreadedMotoServer(ip_address="127.0.0.1", port=puerto, verbose=False)
    servidor.start()
    iam = boto3.client("iam", endpoint_url=f"http://127.0.0.1:{puerto}", region_name="us-east-1",
                       aws_access_key_id="setup", aws_secret_access_key="setup")
    iam.create_user(UserName=USUARIO)
    clave = iam.create_access_key(UserName=USUARIO)["AccessKey"]
    # sts:GetCallerIdentity needs no policy (moto, like AWS, always allows it).
    print(f"AWS_ACCESS_KEY_ID={clave['AccessKeyId']} AWS_SECRET_ACCESS_KEY={clave['SecretAccessKey']}")
    print(f"listo http://127.0.0.1:{puerto}/", flush=True)
    signal.sigwait(SENALES)
    servidor.stop()
