#!/usr/bin/python3
"""A launcher of Debian's GStreamer RTSP server on loopback, for trying the example's RTSP
session by hand (not for CI: the tests use their own loopback peers).

Needs Debian's packages: gir1.2-gst-rtsp-server-1.0 python3-gi gstreamer1.0-plugins-base
gstreamer1.0-plugins-good gstreamer1.0-plugins-ugly (apt-get install -y ...). Its first line runs it with
Debian's python3, the one that python3-gi serves:
  example/rtsp-server.py --port 8554 --path /test [--user U --password P --auth digest|basic]
It serves rtsp://127.0.0.1:PORT/PATH: an H.264 test-pattern video track and a G.711 tone track,
with relative control ids. With --user, every request must authenticate by the scheme given.
Stop it with Ctrl-C or by killing its process id.
"""
import argparse
import gi
gi.require_version("Gst", "1.0")
gi.require_version("GstRtsp", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import Gst, GstRtsp, GstRtspServer, GLib

ap = argparse.ArgumentParser()
ap.add_argument("--port", default="8554")
ap.add_argument("--path", default="/test")
ap.add_argument("--user")
ap.add_argument("--password", default="")
ap.add_argument("--auth", choices=["digest", "basic"], default="digest")
a = ap.parse_args()

Gst.init(None)
server = GstRtspServer.RTSPServer()
server.set_address("127.0.0.1")
server.set_service(a.port)
factory = GstRtspServer.RTSPMediaFactory()
factory.set_launch("( videotestsrc is-live=true ! video/x-raw,width=160,height=120,framerate=10/1 "
                   "! x264enc tune=zerolatency speed-preset=ultrafast ! rtph264pay name=pay0 pt=96 "
                   "audiotestsrc is-live=true ! audio/x-raw,rate=8000,channels=1 ! mulawenc ! rtppcmupay name=pay1 pt=0 )")
factory.set_shared(True)
if a.user:
    auth = GstRtspServer.RTSPAuth()
    token = GstRtspServer.RTSPToken()
    token.set_string(GstRtspServer.RTSP_TOKEN_MEDIA_FACTORY_ROLE, "user")
    if a.auth == "digest":
        auth.set_supported_methods(GstRtsp.RTSPAuthMethod.DIGEST)
        auth.add_digest(a.user, a.password, token)
    else:
        auth.set_supported_methods(GstRtsp.RTSPAuthMethod.BASIC)
        auth.add_basic(GstRtspServer.RTSPAuth.make_basic(a.user, a.password), token)
    server.set_auth(auth)
    perms = GstRtspServer.RTSPPermissions()
    perms.add_permission_for_role("user", GstRtspServer.RTSP_PERM_MEDIA_FACTORY_ACCESS, True)
    perms.add_permission_for_role("user", GstRtspServer.RTSP_PERM_MEDIA_FACTORY_CONSTRUCT, True)
    factory.set_permissions(perms)
server.get_mount_points().add_factory(a.path, factory)
server.attach(None)
print(f"serving rtsp://127.0.0.1:{a.port}{a.path}", flush=True)
GLib.MainLoop().run()
