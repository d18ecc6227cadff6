/*
 * Keeps a modded game installation up to date and starts it. A signed update channel is read and
 * verified, and the mod pack and a Java runtime are fetched from the channel host by SHA-256. The
 * base game, Forge and asset files are checked by SHA-1 and filled in from an existing
 * installation or from official hosts. Run holds a named mutex while RunLocked goes through
 * channel, pack, Java and runtime in that order, because the Forge installer needs the Java path.
 * GetModeStatus separately asks the game server for its player count using the server-list status
 * exchange.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class LauncherCore {
    private static readonly HttpClient OfficialHttp = CreateOfficialClient();
    internal const string ProjectName = "ZMine";
    private const string CurrentModeId = "zhigriefsrv";
    internal const string CurrentModeName = "ZHiGriefSrv";
    private const string LauncherVersion = "1.2.4";
    /// <summary>
    /// Static field initializers run in textual order, so Home must stay above Game and Cache,
    /// which combine it. If it were moved below them it would still be null, and Path.Combine would
    /// throw during type initialization.
    /// </summary>
    internal static readonly string Home = FindModeHome();
    internal static readonly string DefaultMinecraft = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
    private static readonly string Game = Path.Combine(Home, "game");
    private static readonly string Cache = Path.Combine(Home, "cache");
    /// <summary>
    /// This is a property, not a field, so it is recomputed from Home on every use.
    /// </summary>
    private static string ManagedRuntime { get { return Path.Combine(Home, "runtime"); } }
    private const string SkinConfig = "CustomSkinLoader/CustomSkinLoader.json";
    /// <summary>
    /// Both values can be overridden by environment variables. Channel is joined to relative paths
    /// by plain concatenation, so it must end with a slash.
    /// </summary>
    internal static readonly string DefaultServer = Environment.GetEnvironmentVariable("ZMINE_SERVER") ?? "192.168.88.17:25565";
    private static readonly string Channel = Environment.GetEnvironmentVariable("ZMINE_CHANNEL") ?? "http://192.168.88.17:18080/";
    /// <summary>
    /// Used only for the update channel. Redirects are not followed and no proxy is used, so a 3xx
    /// reply fails EnsureSuccessStatusCode instead of leading elsewhere.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) {
        Timeout = TimeSpan.FromMinutes(20)
    };
    /// <summary>
    /// Parsed once from an embedded resource. It supplies the file lists, hashes, main class and
    /// argument templates used below.
    /// </summary>
    private static readonly RuntimeSpec Runtime = ReadRuntime();
    /// <summary>
    /// Field initializers, including the |= in CreateOfficialClient, run before this body. After
    /// type initialization the protocol setting is therefore exactly TLS 1.2.
    /// </summary>
    static LauncherCore() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }
    /// <summary>
    /// GetAsync without ResponseHeadersRead buffers the whole body, so MaxResponseContentBufferSize
    /// caps each official file at 32 MiB. The connection limit of 16 matches the 16 parallel asset
    /// downloads in EnsureRuntime.
    /// </summary>
    private static HttpClient CreateOfficialClient() {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        ServicePointManager.FindServicePoint(new Uri("https://resources.download.minecraft.net")).ConnectionLimit = 16;
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        return new HttpClient(handler) {
            Timeout = TimeSpan.FromSeconds(45),
            MaxResponseContentBufferSize = 32 * 1024 * 1024
        };
    }
    /// <summary>
    /// Library paths come first, in spec order, and the client jar is always the last entry.
    /// </summary>
    private static string[] BuildClasspath(string root) {
        return Runtime.Libraries.Select(delegate (RuntimeFile file) { return Path.Combine(root, file.Path); })
            .Concat(new[] { Path.Combine(root, Runtime.Client.Path) })
            .ToArray();
    }

    /// <summary>
    /// Checks a game directory without changing it and returns its classpath. A blank argument
    /// selects the managed runtime folder. Any missing or mismatched file throws
    /// InvalidDataException, which EnsureRuntime treats as a signal to try the next candidate.
    /// </summary>
    internal string[] PrepareRuntime(string minecraft) {
        var root = string.IsNullOrWhiteSpace(minecraft) ? ManagedRuntime : Path.GetFullPath(minecraft);
        // The asset index is hashed here before ReadAssets parses it, so a corrupt index is
        // reported as a bad file rather than as a parse error.
        var missing = Runtime.Libraries.Concat(Runtime.ForgeFiles)
            .Concat(new[] { Runtime.Client, Runtime.AssetIndexFile })
            .FirstOrDefault(delegate (RuntimeFile file) { return !MatchesRuntimeFile(root, file); });
        if (missing != null) {
            throw new InvalidDataException("Файл Minecraft или Forge отсутствует либо повреждён: " + missing.Path);
        }
        // Assets are checked by size only, which keeps this pass cheap. Full SHA-1 checks happen
        // only when assets are copied or downloaded.
        if (ReadAssets(root).Any(delegate (MinecraftAsset file) { return !HasAsset(root, file); })) {
            throw new InvalidDataException("Установлены не все игровые ресурсы Minecraft.");
        }
        return BuildClasspath(root);
    }

    private static bool MatchesRuntimeFile(string root, RuntimeFile file) {
        var path = Path.Combine(root, file.Path);
        return HasSha1(path, file.Sha1, file.Bytes);
    }
    /// <summary>
    /// A bytes value of zero or less skips the length check, which InstallForge relies on.
    /// Otherwise a wrong length fails before any hashing is done.
    /// </summary>
    private static bool HasSha1(string path, string hash, long bytes) {
        var file = new FileInfo(path);
        if (!file.Exists || bytes > 0 && file.Length != bytes) return false;
        using (var stream = file.OpenRead())
        using (var sha1 = SHA1.Create()) return string.Equals(hash, Hex(sha1.ComputeHash(stream)), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Objects live under a folder named by the first two hex digits, so a hash ab12… is stored at
    /// assets/objects/ab/ab12….
    /// </summary>
    private static string AssetPath(string root, MinecraftAsset asset) {
        return Path.Combine(root, "assets", "objects", asset.Hash.Substring(0, 2), asset.Hash);
    }
    private static bool HasAsset(string root, MinecraftAsset asset) {
        var file = new FileInfo(AssetPath(root, asset));
        return file.Exists && file.Length == asset.Size;
    }
    /// <summary>
    /// Tries to reuse an object from another installation instead of downloading it. The source is
    /// verified, copied to a .import file, verified again and then swapped in. A false result tells
    /// the caller to download, and the finally block removes any leftover .import file.
    /// </summary>
    private static bool CopyInstalledAsset(string existing, MinecraftAsset asset, string destination) {
        if (string.IsNullOrWhiteSpace(existing)) return false;
        var source = AssetPath(existing, asset);
        if (!HasSha1(source, asset.Hash, asset.Size)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        var temporary = destination + ".import";
        try {
            File.Copy(source, temporary, true);
            if (!HasSha1(temporary, asset.Hash, asset.Size)) return false;
            // File.Replace needs an existing target, so a new target is created with Move instead.
            if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
            return true;
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    /// <summary>
    /// Several index names can share one object. Grouping by hash keeps one entry per object, so
    /// each file is fetched only once.
    /// </summary>
    private static MinecraftAsset[] ReadAssets(string root) {
        var index = Json.Deserialize<MinecraftAssetIndex>(File.ReadAllText(Path.Combine(root, Runtime.AssetIndexFile.Path)));
        if (index == null || index.Objects == null) throw new InvalidDataException("Не удалось прочитать список ресурсов Minecraft.");
        var assets = index.Objects.Values.GroupBy(delegate (MinecraftAsset asset) { return asset.Hash; }).Select(delegate (IGrouping<string, MinecraftAsset> group) { return group.First(); }).ToArray();
        // Requiring 40 lowercase hex digits guarantees that Substring(0, 2) succeeds and that the
        // hash holds no path characters. A single bad entry rejects the whole index.
        if (assets.Any(delegate (MinecraftAsset asset) { return asset.Size < 0 || !Regex.IsMatch(asset.Hash ?? "", "\\A[0-9a-f]{40}\\z"); })) throw new InvalidDataException("Некорректная запись ресурса Minecraft.");
        return assets;
    }

/// <summary>
/// Accepts only HTTPS URLs on the listed hosts. The body is written to a .part file, which replaces
/// the destination only after its SHA-1 and size match.
/// </summary>
private static void DownloadOfficial(string address, string destination, string sha1, long size) {
        var source = new Uri(address);
        var allowed = new[] { "piston-meta.mojang.com", "piston-data.mojang.com", "libraries.minecraft.net", "resources.download.minecraft.net", "maven.minecraftforge.net" };
        if (source.Scheme != Uri.UriSchemeHttps || !allowed.Contains(source.Host)) throw new InvalidDataException("Неизвестный источник файла Minecraft.");
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        var temporary = destination + ".part";
        // Allows at most three attempts. I/O, HTTP and timeout errors on attempts 1 and 2 wait 500
        // ms and then 1000 ms before retrying, and a third failure propagates. A checksum mismatch
        // throws InvalidDataException, which is not an IOException, so it is never retried.
        for (int attempt = 1; ; attempt++) {
            try {
                using (var response = OfficialHttp.GetAsync(source).GetAwaiter().GetResult()) {
                    response.EnsureSuccessStatusCode();
                    using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                }
                if (!HasSha1(temporary, sha1, size)) throw new InvalidDataException("Контрольная сумма файла не совпала: " + Path.GetFileName(destination));
                if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
                break;
            } catch (Exception error) when (attempt < 3 && (error is IOException || error is HttpRequestException || error is TaskCanceledException)) {
                Thread.Sleep(500 * attempt);
            } finally {
                // This runs after every attempt, including the successful one, where the .part
                // file has already been moved away.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
private static void EnsureOfficialFile(string root, RuntimeFile file) {
        if (!MatchesRuntimeFile(root, file)) DownloadOfficial(file.Url, Path.Combine(root, file.Path), file.Sha1, file.Bytes);
    }
    /// <summary>
    /// Returns a folder holding a complete, verified game runtime. Complete candidates are
    /// preferred: the managed runtime first, then the user's own installation. If neither is
    /// complete, the managed runtime is filled in piece by piece and verified again at the end.
    /// </summary>
    private string EnsureRuntime(Release release, string existing, string java, IProgress<string> progress) {
        progress.Report("Проверяю Minecraft и Forge");
        // Blank paths are skipped, and Distinct drops the user path when it equals the managed
        // path.
        foreach (var path in new[] { ManagedRuntime, existing }.Where(delegate (string candidate) { return !string.IsNullOrWhiteSpace(candidate); }).Distinct()) {
            try { PrepareRuntime(path); return path; } catch (InvalidDataException) { }
        }
        Directory.CreateDirectory(ManagedRuntime);
        progress.Report("Загрузка Minecraft 1.20.1 с серверов Mojang");
        // The asset index is fetched here because ReadAssets below reads it.
        EnsureOfficialFile(ManagedRuntime, Runtime.Client);
        EnsureOfficialFile(ManagedRuntime, Runtime.AssetIndexFile);
        // Forge is installed only when one of its files is missing or wrong, using the Java from
        // GetJava.
        if (Runtime.ForgeFiles.Any(delegate (RuntimeFile file) { return !MatchesRuntimeFile(ManagedRuntime, file); })) InstallForge(release.Forge, java, progress);
        foreach (var library in Runtime.Libraries) EnsureOfficialFile(ManagedRuntime, library);
        var missing = ReadAssets(ManagedRuntime).Where(delegate (MinecraftAsset asset) { return !HasAsset(ManagedRuntime, asset); }).ToArray();
        var complete = 0;
        if (missing.Length > 0) progress.Report("Загрузка ресурсов Minecraft · 0 / " + missing.Length);
        try {
            // Processes up to 16 assets at once. The counter uses Interlocked because this
            // delegate runs on several threads. Progress is reported every 32 completions, for
            // example at 32, 64 and 96.
            Parallel.ForEach(missing, new ParallelOptions { MaxDegreeOfParallelism = 16 }, delegate (MinecraftAsset asset) {
                var destination = AssetPath(ManagedRuntime, asset);
                if (!CopyInstalledAsset(existing, asset, destination)) DownloadOfficial("https://resources.download.minecraft.net/" + asset.Hash.Substring(0, 2) + "/" + asset.Hash, destination, asset.Hash, asset.Size);
                var value = Interlocked.Increment(ref complete);
                if (value % 32 == 0) progress.Report("Загрузка ресурсов Minecraft · " + value + " / " + missing.Length);
            });
        } catch (AggregateException error) {
            // Parallel.ForEach wraps failures in AggregateException. Only the first inner message
            // is shown, and the full exception is kept as the inner exception.
            throw new IOException("Не удалось загрузить ресурсы Minecraft. " + error.Flatten().InnerExceptions[0].Message, error);
        }
        PrepareRuntime(ManagedRuntime);
        return ManagedRuntime;
    }
    /// <summary>
    /// Download checks the Forge archive from the channel by SHA-256. The installer inside it is
    /// then checked against the SHA-1 from the runtime description, both to skip extraction and
    /// again after extracting.
    /// </summary>
    private static void InstallForge(Asset forge, string java, IProgress<string> progress) {
        if (forge == null) throw new InvalidDataException("На сервере обновлений отсутствует установщик Forge.");
        var archive = Download(forge, progress, "Загрузка Forge с ZMine");
        var installerName = "forge-1.20.1-47.4.16-installer.jar";
        var installer = Path.Combine(ManagedRuntime, installerName);
        if (!HasSha1(installer, Runtime.ForgeInstallerSha1, 0)) {
            using (var zip = ZipFile.OpenRead(archive)) {
                var entry = zip.GetEntry(installerName);
                if (entry == null) throw new InvalidDataException("В архиве отсутствует установщик Forge.");
                entry.ExtractToFile(installer, true);
            }
        }
        if (!HasSha1(installer, Runtime.ForgeInstallerSha1, 0)) throw new InvalidDataException("Контрольная сумма Forge не совпала с официальной.");
        var profiles = Path.Combine(ManagedRuntime, "launcher_profiles.json");
        if (!File.Exists(profiles)) File.WriteAllText(profiles, "{\"profiles\":{}}");
        var log = Path.Combine(ManagedRuntime, "forge-install.log");
        progress.Report("Установка Forge 47.4.16");
        // Starts java.exe from the same bin folder as the given javaw.exe, runs it headless, and
        // installs the client into the managed runtime.
        var start = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(java), "java.exe"), "-Djava.awt.headless=true -jar " + Quote(installer) + " --installClient " + Quote(ManagedRuntime)) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = ManagedRuntime,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (var process = Process.Start(start)) {
            // Both streams are read asynchronously before waiting, so a full output pipe cannot
            // stall the installer while this thread waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // 600000 ms is the 10-minute limit named in the message. On timeout the process is
            // killed.
            if (!process.WaitForExit(600000)) { process.Kill(); throw new IOException("Установка Forge не ответила в течение 10 минут."); }
            File.WriteAllText(log, output.GetAwaiter().GetResult() + Environment.NewLine + error.GetAwaiter().GetResult());
            // Success needs exit code 0 and every Forge file matching afterwards. The log is
            // written first, so it already exists when this throws.
            if (process.ExitCode != 0 || Runtime.ForgeFiles.Any(delegate (RuntimeFile file) { return !MatchesRuntimeFile(ManagedRuntime, file); })) {
                throw new IOException("Forge не установился. Журнал: " + log);
            }
        }
    }

    /// <summary>
    /// Returns the player counts the game server reports. The address comes from the channel:
    /// cached text is allowed, but the cache is not rewritten. Network failures fall back to
    /// DefaultServer, while other channel errors, such as a bad signature, propagate.
    /// </summary>
    internal PlayerCount GetModeStatus() {
        var address = DefaultServer;
        try { address = SelectMode(ReadChannel(true, false)).Server; }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        // Only host:port with a decimal port from 1 to 65535 is accepted. NumberStyles.None
        // rejects signs and spaces, and an address with more than one colon fails the two-part
        // check.
        var parts = address.Split(':');
        int port;
        if (parts.Length != 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) {
            throw new InvalidDataException("Некорректный адрес игрового сервера.");
        }
        using (var client = new TcpClient { ReceiveTimeout = 4000, SendTimeout = 4000 }) {
            var connect = client.ConnectAsync(parts[0], port);
            // WhenAny returns whichever task finished first. If that is the 3.5 s delay, the
            // connect counts as a timeout. Otherwise GetResult rethrows any connection error.
            if (!ReferenceEquals(Task.WhenAny(connect, Task.Delay(3500)).GetAwaiter().GetResult(), connect)) throw new TimeoutException("Игровой сервер не ответил.");
            connect.GetAwaiter().GetResult();
            using (var network = client.GetStream()) {
                // The handshake body is packet id 0, protocol version 763, the host as a
                // length-prefixed UTF-8 string, the port and then next state 1 for status. It is
                // built in memory so its length can be sent first as a VarInt.
                using (var request = new MemoryStream()) {
                    WriteVarInt(request, 0);
                    WriteVarInt(request, 763);
                    var host = Encoding.UTF8.GetBytes(parts[0]);
                    WriteVarInt(request, host.Length);
                    request.Write(host, 0, host.Length);
                    // The port is written big-endian, so port 0x1234 is sent as 0x12 and then
                    // 0x34.
                    request.WriteByte((byte)(port >> 8));
                    request.WriteByte((byte)port);
                    WriteVarInt(request, 1);
                    WriteVarInt(network, (int)request.Length);
                    request.WriteTo(network);
                }
                // The status request is a frame of length 1 that holds only packet id 0.
                network.WriteByte(1);
                network.WriteByte(0);
                // The reply frame is read in full, within ReadBytes' limit. Its packet id must be
                // 0, and the JSON string length must cover exactly the rest of the frame.
                using (var response = new MemoryStream(ReadBytes(network, ReadVarInt(network)))) {
                    if (ReadVarInt(response) != 0) throw new InvalidDataException("Сервер вернул неизвестный статус.");
                    var length = ReadVarInt(response);
                    if (length != response.Length - response.Position) throw new InvalidDataException("Некорректный размер статуса сервера.");
                    var json = Encoding.UTF8.GetString(ReadBytes(response, length));
                    var status = Json.Deserialize<MinecraftStatus>(json);
                    var players = status == null ? null : status.Players;
                    if (players == null || players.Online == null || players.Max == null || players.Online < 0 || players.Max < 0) {
                        throw new InvalidDataException("Сервер не прислал количество игроков.");
                    }
                    return players;
                }
            }
        }
    }
    /// <summary>
    /// Writes 7 bits per byte, lowest first, and sets 0x80 on every byte but the last. For example,
    /// 763 is 0x2FB: the first byte is 0x7B | 0x80 = 0xFB, then 763 &gt;&gt; 7 = 5, giving FB 05.
    /// </summary>
    private static void WriteVarInt(Stream stream, int value) {
        while (value >= 0x80) {
            stream.WriteByte((byte)(value & 0x7F | 0x80));
            value >>= 7;
        }
        stream.WriteByte((byte)value);
    }
    /// <summary>
    /// Reads at most five bytes. The fifth byte (shift 28) may only be 0 to 7, so the result never
    /// reaches the sign bit. A larger fifth byte or a truncated stream throws.
    /// </summary>
    private static int ReadVarInt(Stream stream) {
        var result = 0;
        for (var shift = 0; shift <= 28; shift += 7) {
            var value = stream.ReadByte();
            if (value < 0) throw new EndOfStreamException("Соединение со статусом сервера разорвано.");
            if (shift == 28 && value > 7) break;
            result |= (value & 0x7F) << shift;
            if (value < 0x80) return result;
        }
        throw new InvalidDataException("Некорректный заголовок статуса сервера.");
    }
    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so this loops until the buffer is full. A
    /// zero-byte read means the connection closed early. Lengths must be between 1 and 262144 (256
    /// KiB).
    /// </summary>
    private static byte[] ReadBytes(Stream stream, int length) {
        if (length < 1 || length > 262144) throw new InvalidDataException("Некорректный размер статуса сервера.");
        var data = new byte[length];
        var offset = 0;
        while (offset < data.Length) {
            var count = stream.Read(data, offset, data.Length - offset);
            if (count == 0) throw new EndOfStreamException("Соединение со статусом сервера разорвано.");
            offset += count;
        }
        return data;
    }
    /// <summary>
    /// Returns a new serializer on each access, so no serializer state is shared between calls.
    /// </summary>
    private static JavaScriptSerializer Json { get { return new JavaScriptSerializer(); } }
    /// <summary>
    /// An environment variable overrides the location, and the first name wins when both are set.
    /// Otherwise the per-mode folder is used, except that the older folder is kept when it exists
    /// and the per-mode one does not.
    /// </summary>
    private static string FindModeHome() {
        var configured = Environment.GetEnvironmentVariable("ZMINE_LAUNCHER_DATA") ?? Environment.GetEnvironmentVariable("OBRITO_LAUNCHER_DATA");
        if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var legacy = Path.Combine(local, "ObriToLauncher");
        var modeHome = Path.Combine(local, ProjectName, "modes", CurrentModeId);
        return Directory.Exists(modeHome) || !Directory.Exists(legacy) ? modeHome : legacy;
    }
    private static RuntimeSpec ReadRuntime() {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("obrito.runtime"))
        using (var reader = new StreamReader(stream)) return Json.Deserialize<RuntimeSpec>(reader.ReadToEnd());
    }

    /// <summary>
    /// Only ArgumentException, which JavaScriptSerializer throws for malformed JSON, falls back to
    /// the defaults; I/O errors propagate. The defaults are the standard game folder, 6 GiB of
    /// memory and an empty nick.
    /// </summary>
    internal static LocalSettings LoadSettings() {
        var path = Path.Combine(Home, "launcher-settings.json");
        try {
            if (File.Exists(path)) return Json.Deserialize<LocalSettings>(File.ReadAllText(path));
        } catch (ArgumentException) { }
        return new LocalSettings { Minecraft = DefaultMinecraft, MemoryGiB = 6, Nick = "" };
    }
    /// <summary>
    /// One 10-second token covers both the request and the body reads. Reading stops with
    /// InvalidDataException once the body would pass 64 KiB.
    /// </summary>
    private static string ReadChannelText() {
        using (var request = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        using (var response = Http.GetAsync(new Uri(Channel + "channel.json"), HttpCompletionOption.ResponseHeadersRead, request.Token).GetAwaiter().GetResult()) {
            response.EnsureSuccessStatusCode();
            using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (var output = new MemoryStream()) {
                var buffer = new byte[8192];
                int read;
                while ((read = stream.ReadAsync(buffer, 0, buffer.Length, request.Token).GetAwaiter().GetResult()) != 0) {
                    if (output.Length + read > 65536) throw new InvalidDataException("Размер манифеста превышает допустимый.");
                    output.Write(buffer, 0, read);
                }
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }
    }
    /// <summary>
    /// Returns the verified release. allowCache lets network failures fall back to the last saved
    /// channel text, and storeCache decides whether freshly fetched text is saved. In every case
    /// the text must carry a valid signature, a version of at least 1.2.0 and well-formed assets.
    /// </summary>
    internal Release ReadChannel(bool allowCache = false, bool storeCache = true) {
        var cache = Path.Combine(Home, "last-channel.json");
        string text;
        var offline = false;
        try {
            text = ReadChannelText();
        } catch (Exception error) {
            // The cache is used only for HTTP or timeout failures, only when allowCache is set,
            // and only if a cache file exists. Any other error is rethrown unchanged.
            if (!(allowCache && File.Exists(cache) && (error is HttpRequestException || error is TaskCanceledException))) throw;
            text = File.ReadAllText(cache);
            offline = true;
        }
        var envelope = Json.Deserialize<ChannelEnvelope>(text);
        var payload = Convert.FromBase64String(envelope.Payload);
        // The payload is verified with the embedded RSA public key and SHA-256 before anything in
        // it is parsed. The key is not kept in the key container.
        using (var key = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.NoFlags }) { PersistKeyInCsp = false }) {
            key.FromXmlString(LauncherTrust.PublicKey);
            if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.Signature))) throw new InvalidDataException("Подпись обновления не совпала.");
        }
        var release = Json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
        Version version;
        // For example, "1.1.9" or an unparsable string is refused, while "1.2.0" passes.
        if (!Version.TryParse(release.Version, out version) || version < new Version(1, 2, 0)) throw new InvalidDataException("Получена неизвестная версия сборки.");
        ValidateAsset(SelectMode(release).Pack);
        ValidateAsset(release.Java);
        if (release.Forge != null) ValidateAsset(release.Forge);
        // Only freshly fetched text that passed these checks is cached, and offline reads never
        // rewrite the cache.
        if (!offline && storeCache) {
            Directory.CreateDirectory(Home);
            File.WriteAllText(cache, text);
        }
        return release;
    }
    /// <summary>
    /// Picks this launcher's mode entry. A release of version 1.2.0 with no Project and no Modes is
    /// mapped to DefaultServer. Otherwise the project name must match, and exactly one mode must
    /// carry this Id; duplicates make SingleOrDefault throw InvalidOperationException. That mode's
    /// Name must also match, and its Server must look like host:port.
    /// </summary>
    private static ModeRelease SelectMode(Release release) {
        if (release.Project == null && release.Modes == null && release.Version == "1.2.0") {
            return new ModeRelease { Id = CurrentModeId, Name = CurrentModeName, Server = DefaultServer, Pack = release.Pack };
        }
        if (!string.Equals(release.Project, ProjectName, StringComparison.Ordinal) || release.Modes == null) throw new InvalidDataException("Получен канал обновлений другого проекта.");
        var mode = release.Modes.SingleOrDefault(delegate (ModeRelease item) { return item != null && item.Id == CurrentModeId; });
        if (mode == null || !string.Equals(mode.Name, CurrentModeName, StringComparison.Ordinal) || !Regex.IsMatch(mode.Server ?? "", "\\A[a-zA-Z0-9][a-zA-Z0-9.-]*:[0-9]{1,5}\\z")) {
            throw new InvalidDataException("В канале обновлений отсутствует " + CurrentModeName + ".");
        }
        return mode;
    }
    /// <summary>
    /// Checks a channel asset before it is used in a URL or cache name: 1 byte to 2 GiB, a path of
    /// the form releases/&lt;folder&gt;/&lt;name&gt;.zip, and a 64-digit hex SHA-256. For example,
    /// releases/1.2.4/pack.zip passes, while releases/../pack.zip matches the pattern but fails the
    /// ".." check.
    /// </summary>
    private static void ValidateAsset(Asset asset) {
        if (asset == null || asset.Bytes <= 0 || asset.Bytes > 2147483648 || !Regex.IsMatch(asset.Path ?? "", "\\Areleases/[a-zA-Z0-9._-]+/[a-zA-Z0-9_-]+\\.zip\\z") || asset.Path.Contains("..") || !Regex.IsMatch(asset.Sha256 ?? "", "\\A[a-fA-F0-9]{64}\\z")) throw new InvalidDataException("Некорректный файл обновления.");
    }
    /// <summary>
    /// Checks SHA-256 and always requires the exact size, unlike HasSha1, which can skip the size
    /// check.
    /// </summary>
    private static bool Matches(string path, string hash, long size) {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != size) return false;
        using (var stream = file.OpenRead())
        using (var sha = SHA256.Create()) return string.Equals(Hex(sha.ComputeHash(stream)), hash, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns a cache path named by the lowercase SHA-256. A verified cached copy is returned
    /// without sending any request.
    /// </summary>
    private static string Download(Asset asset, IProgress<string> progress, string label) {
        Directory.CreateDirectory(Cache);
        var path = Path.Combine(Cache, asset.Sha256.ToLowerInvariant() + ".zip");
        if (Matches(path, asset.Sha256, asset.Bytes)) return path;
        var temporary = path + ".part";
        try {
            using (var response = Http.GetAsync(new Uri(Channel + asset.Path), HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
                response.EnsureSuccessStatusCode();
                using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[256 * 1024];
                    int read; var percent = -1;
                    while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                        // The declared size is an upper bound while streaming, and Matches
                        // requires it exactly afterwards.
                        if (output.Length + read > asset.Bytes) throw new InvalidDataException("Получено больше данных, чем заявлено.");
                        output.Write(buffer, 0, read);
                        // Progress is reported only when the percentage changes. For a
                        // 1,000,000-byte asset, the first 262,144-byte read reports 26%.
                        var next = (int)(100 * output.Length / asset.Bytes);
                        if (next != percent) progress.Report(label + " " + next + "%");
                        percent = next;
                    }
                }
            }
            if (!Matches(temporary, asset.Sha256, asset.Bytes)) throw new InvalidDataException("Контрольная сумма обновления не совпала.");
            // File.Move does not overwrite, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
            return path;
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    /// <summary>
    /// Rejects any entry whose resolved path leaves the target folder or whose name contains a
    /// colon. With payload set, only options.txt, the skin config, mods/ and saves/ are allowed.
    /// ExtractToFile does not overwrite, so callers pass a fresh folder and delete it afterwards,
    /// which also clears files written before a rejected entry.
    /// </summary>
    private static void Extract(string archive, string into, bool payload) {
        Directory.CreateDirectory(into);
        var root = Path.GetFullPath(into) + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(archive)) {
            foreach (var entry in zip.Entries) {
                var name = entry.FullName.Replace('\\', '/');
                if (name.EndsWith("/")) continue;
                if (payload && name != "options.txt" && name != SkinConfig && !name.StartsWith("mods/", StringComparison.Ordinal) && !name.StartsWith("saves/", StringComparison.Ordinal)) throw new InvalidDataException("В обновлении найден незнакомый путь.");
                var destination = Path.GetFullPath(Path.Combine(into, name));
                // The root ends with a separator, so a sibling folder such as <into>-x cannot pass
                // the prefix test.
                if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase) || name.Contains(":")) throw new InvalidDataException("Обновление содержит недопустимый путь.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                entry.ExtractToFile(destination);
            }
        }
    }
    /// <summary>
    /// Installs the pack into Game and records the version and SHA-256 as two lines in the marker.
    /// Older versions than the marker are refused. The work is skipped when version and hash match
    /// and mods holds exactly one classkit-*.jar, unless force is set.
    /// </summary>
    private static void InstallPack(string version, Asset pack, IProgress<string> progress, bool force) {
        Directory.CreateDirectory(Game);
        var marker = Path.Combine(Home, "installed-version.txt");
        var mods = Path.Combine(Game, "mods");
        var installed = File.Exists(marker) ? File.ReadAllLines(marker) : new string[0];
        Version oldVersion;
        if (installed.Length > 0 && Version.TryParse(installed[0].Trim(), out oldVersion)) {
            var next = new Version(version);
            if (next < oldVersion) throw new InvalidDataException("Сервер предложил более старую версию сборки.");
            if (!force && next == oldVersion && installed.Length > 1 && installed[1] == pack.Sha256 && Directory.Exists(mods) && Directory.GetFiles(mods, "classkit-*.jar").Length == 1) return;
        }
        // Extraction uses a unique temporary folder that is always deleted. The current mods
        // folder is moved aside under another unique name so it can be restored.
        var archive = Download(pack, progress, "Загрузка сборки");
        progress.Report("Установка модов и карт");
        var temporary = Path.Combine(Home, "pack-" + Guid.NewGuid().ToString("N"));
        var previous = Path.Combine(Home, "mods-previous-" + Guid.NewGuid().ToString("N"));
        try {
            Extract(archive, temporary, true);
            var newMods = Path.Combine(temporary, "mods");
            // A pack without a mods folder makes GetFiles throw rather than reaching this count.
            if (Directory.GetFiles(newMods, "classkit-*.jar").Length != 1) throw new InvalidDataException("Сборка неполная.");
            if (Directory.Exists(mods)) Directory.Move(mods, previous);
            // If moving the new mods in fails, the old folder is moved back before the error
            // propagates.
            try { Directory.Move(newMods, mods); } catch { if (Directory.Exists(previous)) Directory.Move(previous, mods); throw; }
            var savesFrom = Path.Combine(temporary, "saves");
            var saves = Path.Combine(Game, "saves");
            Directory.CreateDirectory(saves);
            // Only worlds not already present are added, so existing saves are never replaced.
            if (Directory.Exists(savesFrom)) foreach (var save in Directory.GetDirectories(savesFrom)) {
                var target = Path.Combine(saves, Path.GetFileName(save));
                if (!Directory.Exists(target)) Directory.Move(save, target);
            }
            var options = Path.Combine(Game, "options.txt");
            // options.txt is placed only when the player has none, while the skin config is always
            // overwritten.
            if (!File.Exists(options) && File.Exists(Path.Combine(temporary, "options.txt"))) File.Move(Path.Combine(temporary, "options.txt"), options);
            var package = Path.Combine(temporary, SkinConfig);
            if (File.Exists(package)) { var destination = Path.Combine(Game, SkinConfig); Directory.CreateDirectory(Path.GetDirectoryName(destination)); File.Copy(package, destination, true); }
            // The marker is written only after mods are in place, so an interrupted install
            // reinstalls on the next run.
            File.WriteAllLines(marker, new[] { version, pack.Sha256 });
            if (Directory.Exists(previous)) Directory.Delete(previous, true);
        } finally {
            if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
        }
    }
    /// <summary>
    /// Uses java17 if javaw.exe is already there. Otherwise it extracts the channel's Java archive
    /// without the payload filter and moves the single top-level folder containing bin/javaw.exe
    /// into place; SingleOrDefault throws if several folders qualify.
    /// </summary>
    private static string GetJava(Release release, IProgress<string> progress) {
        var java = Path.Combine(Home, "java17", "bin", "javaw.exe");
        if (File.Exists(java)) return java;
        var archive = Download(release.Java, progress, "Загрузка Java 17");
        var extract = Path.Combine(Home, "java-" + Guid.NewGuid().ToString("N"));
        try {
            Extract(archive, extract, false);
            var root = Directory.GetDirectories(extract).SingleOrDefault(delegate (string folder) { return File.Exists(Path.Combine(folder, "bin", "javaw.exe")); });
            if (root == null) throw new InvalidDataException("В архиве Java отсутствует javaw.exe.");
            Directory.Move(root, Path.Combine(Home, "java17"));
            return java;
        } finally {
            if (Directory.Exists(extract)) Directory.Delete(extract, true);
        }
    }
    /// <summary>
    /// If connect is null, this installs only and returns null. False launches without joining, and
    /// true also joins the mode's server. A nick of 3 to 16 letters, digits or underscores is
    /// required for both launch modes.
    /// </summary>
    internal Process Run(LocalSettings settings, bool? connect, IProgress<string> progress) {
        if (connect != null && !Regex.IsMatch(settings.Nick ?? "", "\\A[A-Za-z0-9_]{3,16}\\z")) {
            throw new ArgumentException("Ник должен содержать от 3 до 16 латинских букв, цифр или знаков подчёркивания.");
        }
        using (var mutex = new Mutex(false, "Local\\ObriToLauncherUpdate")) {
            bool owned;
            // An abandoned mutex is still acquired by this thread, so it counts as owned.
            // WaitOne(0) never blocks, so a second window fails at once.
            try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new InvalidOperationException("Обновление уже выполняет другое окно лаунчера.");
            try { return RunLocked(settings, connect, progress); } finally { mutex.ReleaseMutex(); }
        }
    }
    private Process RunLocked(LocalSettings settings, bool? connect, IProgress<string> progress) {
        Directory.CreateDirectory(Home);
        // Settings are saved before any network work, so they persist even if the update then
        // fails.
        File.WriteAllText(Path.Combine(Home, "launcher-settings.json"), Json.Serialize(settings));
        progress.Report("Читаю канал обновлений ZMine");
        // The cached channel is allowed only when connect is false.
        var release = ReadChannel(connect == false, true);
        var mode = SelectMode(release);
        var gameLock = Path.Combine(Game, "launcher-game.lock");
        int old;
        // The lock file holds the process id of the last launched game. If that id is still
        // running as javaw, the run is refused. GetProcessById throws ArgumentException for ids
        // that are not running, which lets the run continue.
        if (File.Exists(gameLock) && int.TryParse(File.ReadAllText(gameLock), out old)) {
            try {
                if (Process.GetProcessById(old).ProcessName.Equals("javaw", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Сначала закрой Minecraft этой сборки.");
            } catch (ArgumentException) { }
        }
        // Java must exist before EnsureRuntime, which may run the Forge installer with it. An
        // install-only run (connect null) forces the pack to be reinstalled.
        InstallPack(release.Version, mode.Pack, progress, connect == null);
        var java = GetJava(release, progress);
        var minecraft = EnsureRuntime(release, settings.Minecraft, java, progress);
        if (connect == null) {
            progress.Report("Установлена сборка " + release.Version);
            return null;
        }
        var classpath = BuildClasspath(minecraft);
        var natives = Path.Combine(Game, "natives");
        Directory.CreateDirectory(natives);
        // These are the values for the ${name} placeholders in the runtime's JVM and game argument
        // templates. auth_uuid is derived from the nick by OfflineUuid.
        var variables = new Dictionary<string, string> {
            { "library_directory", Path.Combine(minecraft, "libraries") }, { "classpath_separator", ";" },
            { "classpath", string.Join(";", classpath) }, { "natives_directory", natives }, { "version_name", Runtime.Version },
            { "version_type", "release" }, { "launcher_name", ProjectName }, { "launcher_version", LauncherVersion }, { "game_directory", Game },
            { "assets_root", Path.Combine(minecraft, "assets") }, { "assets_index_name", Runtime.AssetIndex },
            { "auth_player_name", settings.Nick }, { "auth_uuid", OfflineUuid(settings.Nick) }, { "auth_access_token", "0" },
            { "clientid", "0" }, { "auth_xuid", "0" }, { "user_type", "legacy" }
        };
        // Initial heap is 512 MiB and the maximum is MemoryGiB, so 6 gives -Xmx6G.
        var arguments = new List<string> { "-Xms512M", "-Xmx" + settings.MemoryGiB + "G", "-Dfile.encoding=UTF-8" };
        arguments.Add("-Dzmine.server.address=" + mode.Server);
        arguments.AddRange(Runtime.Jvm.Select(delegate (string item) { return Expand(item, variables); }));
        arguments.Add(Runtime.Main);
        arguments.AddRange(Runtime.Game.Select(delegate (string item) { return Expand(item, variables); }));
        if (connect == true) arguments.AddRange(new[] { "--quickPlayMultiplayer", mode.Server });
        // Each argument is quoted by Quote, then joined with spaces into one command line.
        var start = new ProcessStartInfo(java, string.Join(" ", arguments.Select(delegate (string item) { return Quote(item); }))) {
            WorkingDirectory = Game, UseShellExecute = false
        };
        var process = Process.Start(start);
        File.WriteAllText(gameLock, process.Id.ToString(CultureInfo.InvariantCulture));
        progress.Report("Minecraft запущен · сборка " + release.Version);
        return process;
    }
    /// <summary>
    /// Replaces each ${name} with its value, turning backslashes into forward slashes. For example,
    /// ${natives_directory} with C:\Game\natives becomes C:/Game/natives. An unknown name throws
    /// KeyNotFoundException.
    /// </summary>
    private static string Expand(string item, Dictionary<string, string> variables) {
        return Regex.Replace(item, "\\$\\{([^}]+)\\}", delegate (Match match) { return variables[match.Groups[1].Value].Replace('\\', '/'); });
    }
    /// <summary>
    /// Hashes "OfflinePlayer:" + nick with MD5, then sets the version nibble to 3 (byte 6) and the
    /// variant bits to 10 (byte 8), as for RFC 4122 name-based ids. The result is returned as 32
    /// lowercase hex digits without dashes.
    /// </summary>
    private static string OfflineUuid(string nick) {
        using (var md5 = MD5.Create()) {
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + nick));
            bytes[6] = (byte)((bytes[6] & 15) | 48);
            bytes[8] = (byte)((bytes[8] & 63) | 128);
            return Hex(bytes);
        }
    }
    private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Quotes an argument for the Windows command-line parser. Backslashes before a quote are
    /// doubled and the quote is escaped, and trailing backslashes are doubled so the closing quote
    /// survives. For example, a"b becomes "a\"b" and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string argument) {
        return "\"" + Regex.Replace(argument, "(\\\\*)\"|([\\\\]+)$", delegate (Match match) { return match.Groups[1].Success ? match.Groups[1].Value + match.Groups[1].Value + "\\\"" : match.Value + match.Value; }) + "\"";
    }
}
