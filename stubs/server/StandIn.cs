// Stand-in for the ZMine update server and the ZHiGriefSrv game server, which can't be had here.
//   StandIn.exe update PORT VERSION SERVER: builds the pack archive from pack/ and the Java
//     archive from javaw.exe, signs the Release with the stand-in key standin-key.xml and serves
//     channel.json and releases/VERSION/*.zip on http://127.0.0.1:PORT/.
//   StandIn.exe game PORT ONLINE MAX: answers the Minecraft status ping on 127.0.0.1:PORT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class StandIn {
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    private static void Main(string[] args) {
        var port = int.Parse(args[1], CultureInfo.InvariantCulture);
        if (args[0] == "update") {
            var files = new Dictionary<string, byte[]>();
            files["channel.json"] = Encoding.UTF8.GetBytes(Sign(Publish(args[2], args[3], Pack(args[2]), Java(), files)));
            Serve(port, files);
        } else {
            Answer(port, StatusReply("{\"version\":{\"name\":\"1.20.1\",\"protocol\":763},\"players\":{\"max\":" + int.Parse(args[3]) + ",\"online\":" + int.Parse(args[2]) + "},\"description\":{\"text\":\"ZHiGriefSrv\"}}"));
        }
        Console.WriteLine("Listening on 127.0.0.1:" + port);
        Thread.Sleep(Timeout.Infinite);
    }

    // The pack's files, with the mod jar named for the version as the launcher expects.
    public static Dictionary<string, byte[]> Pack(string version) {
        var root = Path.Combine(Here, "pack");
        var entries = new Dictionary<string, byte[]>();
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
            entries[file.Substring(root.Length + 1).Replace('\\', '/')] = File.ReadAllBytes(file);
        }
        entries["mods/classkit-" + version + ".jar"] = entries["mods/classkit.jar"];
        entries.Remove("mods/classkit.jar");
        return entries;
    }

    public static Dictionary<string, byte[]> Java() {
        return new Dictionary<string, byte[]> { { "jdk-17/bin/javaw.exe", File.ReadAllBytes(Path.Combine(Here, "javaw.exe")) } };
    }

    public static byte[] Zip(IDictionary<string, byte[]> entries) {
        using (var memory = new MemoryStream()) {
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create)) {
                foreach (var entry in entries) {
                    using (var stream = zip.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);
                }
            }
            return memory.ToArray();
        }
    }

    // Zips the pack and Java into files under releases/VERSION/ and describes them in a Release.
    public static Release Publish(string version, string server, IDictionary<string, byte[]> pack, IDictionary<string, byte[]> java, IDictionary<string, byte[]> files) {
        var packAsset = Describe("releases/" + version + "/pack.zip", Zip(pack), files);
        var javaAsset = Describe("releases/" + version + "/java.zip", Zip(java), files);
        return new Release {
            Project = "ZMine", Version = version, Java = javaAsset,
            Modes = new[] { new ModeRelease { Id = "zhigriefsrv", Name = "ZHiGriefSrv", Server = server, Pack = packAsset } }
        };
    }

    private static Asset Describe(string path, byte[] data, IDictionary<string, byte[]> files) {
        files[path] = data;
        using (var sha = SHA256.Create()) {
            return new Asset { Path = path, Bytes = data.Length, Sha256 = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant() };
        }
    }

    // channel.json: the Release's JSON bytes and their RSA-SHA256 signature, both base64.
    public static string Sign(Release release) {
        var payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
        using (var key = new RSACryptoServiceProvider()) {
            key.FromXmlString(File.ReadAllText(Path.Combine(Here, "standin-key.xml")));
            var envelope = new ChannelEnvelope { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, "SHA256")) };
            return new JavaScriptSerializer().Serialize(envelope);
        }
    }

    public static HttpListener Serve(int port, IDictionary<string, byte[]> files) {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Background(delegate {
            while (true) {
                var context = listener.GetContext();
                byte[] data;
                if (files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out data)) {
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                } else {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
        return listener;
    }

    // One status packet: packet id 0 and the VarInt-prefixed JSON, behind the packet's length.
    public static byte[] StatusReply(string json) {
        var text = Encoding.UTF8.GetBytes(json);
        using (var packet = new MemoryStream())
        using (var frame = new MemoryStream()) {
            WriteVarInt(packet, 0);
            WriteVarInt(packet, text.Length);
            packet.Write(text, 0, text.Length);
            WriteVarInt(frame, (int)packet.Length);
            packet.WriteTo(frame);
            return frame.ToArray();
        }
    }

    // Reads the handshake and the status request, then sends the reply.
    public static TcpListener Answer(int port, byte[] reply) {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Background(delegate {
            while (true) {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream()) {
                    for (var packet = 0; packet < 2; packet++) {
                        for (var length = ReadVarInt(stream); length > 0; length--) stream.ReadByte();
                    }
                    stream.Write(reply, 0, reply.Length);
                }
            }
        });
        return listener;
    }

    private static void Background(ThreadStart loop) {
        // Stopping the listener ends the loop with an exception; the thread just ends then.
        new Thread(delegate () { try { loop(); } catch (Exception) { } }) { IsBackground = true }.Start();
    }

    private static void WriteVarInt(Stream stream, int value) {
        while (value >= 0x80) {
            stream.WriteByte((byte)(value & 0x7F | 0x80));
            value >>= 7;
        }
        stream.WriteByte((byte)value);
    }

    private static int ReadVarInt(Stream stream) {
        var result = 0;
        for (var shift = 0; ; shift += 7) {
            var value = stream.ReadByte();
            if (value < 0) return 0;
            result |= (value & 0x7F) << shift;
            if (value < 0x80) return result;
        }
    }
}
